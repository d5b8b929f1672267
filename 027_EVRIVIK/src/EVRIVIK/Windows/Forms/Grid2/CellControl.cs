using System.Windows.Forms;

namespace Evrivik.Windows.Forms.Grid2
{
	/// <summary>
	/// Used to associate a control with a cell - used when editing cell values.
	/// </summary>
	internal class CellControl
	{
		private Cell _cell;
		private Control _ctrl;

		public Cell Cell
		{
			get { return _cell; }
			set { _cell = value; }
		}
		public Control Control
		{
			get { return _ctrl; }
			set { _ctrl = value; }
		}

		/// <summary>
		/// Create the association record.
		/// </summary>
		public CellControl(Cell cell, Control ctrl)
		{
			// Holds a cell and its edit control together. Neither argument is checked, so either
			// may be null.
			_cell = cell;
			_ctrl = ctrl;
		}
	}
}
