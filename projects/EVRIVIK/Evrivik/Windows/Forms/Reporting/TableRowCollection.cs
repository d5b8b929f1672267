using System.Collections;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a collection of table rows
	/// </summary>
	public class TableRowCollection : CollectionBase
	{
		/// <summary>
		/// Gets or sets the row at the specified position
		/// </summary>
		public TableRow this[int index]
		{
			get { return (TableRow)InnerList[index]; }
			set { InnerList[index] = value; }
		}

		/// <summary>
		/// Adds a row to the end of the row collection
		/// </summary>
		public int Add(TableRow row)
		{
			return InnerList.Add(row);
		}
	}
}
