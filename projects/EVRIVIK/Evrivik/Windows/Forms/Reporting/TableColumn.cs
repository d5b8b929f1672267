namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a column within a report table
	/// </summary>
	public class TableColumn
	{
		#region Private Fields

		/// <summary>
		/// Defaults to 100 px. Table.Width sums these. Table.Draw reads them only for rows whose
		/// first cell contains "." or "---".
		/// </summary>
		private int _width = 100;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the width of the column
		/// </summary>
		public int Width
		{
			get { return _width; }
			set { _width = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a default instance of the TableColumn class
		/// </summary>
		public TableColumn()
		{
		}

		/// <summary>
		/// Initializes a new instance of the TableColumn class using the specified width
		/// </summary>
		/// <param name="width">The width of the column</param>
		public TableColumn(int width)
		{
			_width = width;
		}

		#endregion
	}
}
