namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// A single point on a chart.
	/// </summary>
	public class ChartPoint
	{
		private float _x;
		private float _y;
		private object _tag;

		/// <summary>
		/// Gets or sets x.
		/// </summary>
		public float X
		{
			get { return _x; }
			set { _x = value; }
		}

		/// <summary>
		/// Gets or sets y.
		/// </summary>
		public float Y
		{
			get { return _y; }
			set { _y = value; }
		}

		/// <summary>
		/// Gets or sets tag.
		/// </summary>
		public object Tag
		{
			get { return _tag; }
			set { _tag = value; }
		}

		/// <summary>
		/// Initializes a new instance.
		/// </summary>
		public ChartPoint()
		{

		}

		/// <summary>
		/// Initializes a new instance with x and y.
		/// </summary>
		public ChartPoint(int x, int y)
		{
			// The int arguments widen to float, which holds integers exactly only up to 2^24 in
			// magnitude.
			_x = x;
			_y = y;
		}

		/// <summary>
		/// Initializes a new instance with x and y.
		/// </summary>
		public ChartPoint(float x, float y)
		{
			_x = x;
			_y = y;
		}

		/// <summary>
		/// Initializes a new instance with x, y and tag.
		/// </summary>
		public ChartPoint(int x, int y, object tag)
		{
			_x = x;
			_y = y;
			_tag = tag;
		}

		/// <summary>
		/// Initializes a new instance with x, y and tag.
		/// </summary>
		public ChartPoint(float x, float y, object tag)
		{
			_x = x;
			_y = y;
			_tag = tag;
		}

		/// <summary>
		/// Returns a string representation of an object.
		/// </summary>
		public override string ToString()
		{
			// Both axes are rounded to four decimal places, so a point at 1.5, 2 prints as
			// "1.5000, 2.0000" in the current culture.
			return string.Format("{0:0.0000}, {1:0.0000}", X, Y);
		}

		/// <summary>
		/// Swaps X and Y.
		/// </summary>
		internal void Swap()
		{
			// The old X is held in a local so it survives the overwrite; calling Swap twice
			// restores the point.
			float x = _x;
			_x = _y;
			_y = x;
		}
	}
}
