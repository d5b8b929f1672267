/*
 * Groups the cells of one table row with a height that defaults to 20. Table measures cell text
 * for row heights and never reads this value.
 */
namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a row within a report table
	/// </summary>
	public class TableRow
	{
		#region Private Fields

		private TableCellCollection _cells = new TableCellCollection();
		private int _height = 20;

		#endregion

		#region Public Properties

        public int Height
        {
            get 
            { 
                return _height; 
            }
            set 
            {
                _height = value;
            }
        }

        public TableCellCollection Cells
		{
			get { return _cells; }
        }
		#endregion
	}
}
