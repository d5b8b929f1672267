using System.Collections;
using System.Drawing;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// A chart signal.
	/// </summary>
	public class ChartSignal
	{
		/// <summary>
		/// Points is an untyped list, so nothing stops non-ChartPoint items from being added.
		/// </summary>
		private ArrayList _points = new ArrayList();
		private Color _color = Color.Black;
		/// <summary>
		/// Name starts empty rather than null.
		/// </summary>
		private string _name = "";
		private bool _active = true;

		/// <summary>
		/// Gets or sets active.
		/// </summary>
		public bool Active
		{
			get { return _active; }
			set { _active = value; }
		}

		/// <summary>
		/// Gets or sets name.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Gets or sets points.
		/// </summary>
		public ArrayList Points
		{
			get { return _points; }
			// The setter replaces the list reference without copying, so the caller and the signal
			// share one list.
			set { _points = value; }
		}

		/// <summary>
		/// Gets or sets color.
		/// </summary>
		public Color Color
		{
			get { return _color; }
			set { _color = value; }
		}

		/// <summary>
		/// Initializes a new instance.
		/// </summary>
		public ChartSignal()
		{

		}
	}
}
