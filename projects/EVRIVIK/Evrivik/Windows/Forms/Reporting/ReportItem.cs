using System;
using System.Drawing;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents an item that is drawn on a report
	/// </summary>
	public abstract class ReportItem : IComparable
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the location of the item
		/// </summary>
		public abstract Point Location { get; set; }

		/// <summary>
		/// Gets or sets the size of the item
		/// </summary>
		public abstract Size Size { get; set; }

		/// <summary>
		/// Gets the bounds of the item
		/// </summary>
		public abstract Rectangle Bounds { get; }

		/// <summary>
		/// Gets or sets the width of the item in pixels
		/// </summary>
		public abstract int Width { get; set; }

		/// <summary>
		/// Gets or sets the height of the item in pixels
		/// </summary>
		public abstract int Height { get; set; }

		/// <summary>
		/// Gets or sets the horizontal location of the item in pixels
		/// </summary>
		public abstract int X { get; set; }

		/// <summary>
		/// Gets or sets the vertical location of the item in pixels
		/// </summary>
		public abstract int Y { get; set; }

		/// <summary>
		/// Gets or sets the font used to print the item
		/// </summary>
		public abstract Font Font { get; set; }

		#endregion

		#region Internal Methods

		/// <summary>
		/// The offsets are added to the item's location. Report passes the negated scroll values,
		/// so the item draws in client coordinates.
		/// </summary>
		internal abstract void Draw(Graphics g, int offsetX, int offsetY);

		#endregion

		#region IComparable

		/// <summary>
		/// By default all items compare equal. Overrides define the order that
		/// ReportItemCollection.Sort produces.
		/// </summary>
		public virtual int CompareTo(object obj)
		{
			return 0;
		}

		#endregion
	}
}
