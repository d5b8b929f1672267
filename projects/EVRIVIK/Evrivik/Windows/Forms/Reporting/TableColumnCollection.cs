using System.Collections;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a collection of table columns
	/// </summary>
	public class TableColumnCollection : CollectionBase
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the column at the specified position
		/// </summary>
		public TableColumn this[int index]
		{
			// Table.Draw indexes this by column position. It needs as many columns as the largest
			// ColumnSpan total in any row that uses column widths.
			get { return (TableColumn)InnerList[index]; }
			set { InnerList[index] = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Adds a column to the end of the column collection
		/// </summary>
		public int Add(TableColumn column)
		{
			// Columns are positional: the nth one added is column n for cell spans.
			return InnerList.Add(column);
		}

		/// <summary>
		/// Removes the specified column from the collection
		/// </summary>
		public void Remove(TableColumn column)
		{
			InnerList.Remove(column);
		}

		#endregion
	}
}
