namespace Evrivik.Windows.Forms.Grid2
{
	/// <summary>
	/// A Cell used to hold generic information.
	/// </summary>
	public class DataCell : Cell
	{
		/// <summary>
		/// Create a DataCell with no value.
		/// </summary>
		public DataCell() {}
		/// <summary>
		/// Create a DataCell holding the specified data.
		/// </summary>
		/// <param name="data"></param>
		public DataCell(object data) : base(data) {}

		/// <summary>
		/// Create a DataCell that belongs to a row with no value.
		/// </summary>
		/// <param name="row">The Row the cell should belong to.</param>
		internal DataCell(Row row) : base(row) {}
		/// <summary>
		/// Create a DataCell that belongs to a row with a value.
		/// </summary>
		/// <param name="row">The Row the cell should belong to.</param>
		/// <param name="data">The value the cell should hold.</param>
		internal DataCell(Row row, object data) : base(row, data) {}
	}
}
