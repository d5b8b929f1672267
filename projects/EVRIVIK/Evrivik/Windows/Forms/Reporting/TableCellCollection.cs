using System.Collections;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a collection of cells within a table's row
	/// </summary>
	public class TableCellCollection : CollectionBase
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the value at the specified index
		/// </summary>
		public TableCell this[int index]
		{
			// The index must lie in 0..Count-1, or InnerList throws ArgumentOutOfRangeException.
			get { return (TableCell)InnerList[index]; }
			set { InnerList[index] = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Adds a cell to the end of the cell collection
		/// </summary>
		public int Add(TableCell cell)
		{
			// Cells are drawn in the order they were added, left to right, starting at the table's
			// first column.
			return InnerList.Add(cell);
		}

		/// <summary>
		/// Removes the specified cell from the cell collection
		/// </summary>
		public void Remove(TableCell cell)
		{
			InnerList.Remove(cell);
		}
		#endregion
	}
}
