/*
 * Describes a rectangular block of cells by its top-left row and column and its width and height
 * counted in cells.
 */
namespace Evrivik.Windows.Forms {
	public class GridSelection {
		private int _row;
		private int _column;
		private int _width;
		private int _height;

		#region Public properties

		public int Row {
			get { return _row; }
			set { _row = value; }
		}

		public int Column {
			get { return _column; }
			set { _column = value; }
		}

		public int Width {
			get { return _width; }
			set { _width = value; }
		}

		public int Height {
			get { return _height; }
			set { _height = value; }
		}

		#endregion

		#region Public methods

		public GridSelection() { }
		public GridSelection(int row, int column, int width, int height) { _row = row; _column = column; _width = width; _height = height; }

		public bool Contains(int row, int column) {
			// The bounds are half-open: row 2, column 1, width 3, height 2 covers rows 2–3 and
			// columns 1–3. A width or height of zero or less contains no cell.
			return row >= _row && row < (_row + _height) && column >= _column && column < (_column + _width);
		}

		#endregion
	}
}
