/*
 * Carries a cell, its row and column, and an input and an output string for grid events; every
 * value is settable.
 */
using System;

namespace Evrivik.Windows.Forms {
	public class GridEventArgs : EventArgs {
		private GridCell _cell;
		private int _row;
		private int _column;
		private string _input;
		private string _output;

		#region Public properties

		public string Input {
			get { return _input; }
			set { _input = value; }
		}

		public string Output {
			get { return _output; }
			set { _output = value; }
		}

		public GridCell Cell {
			get { return _cell; }
			set { _cell = value; }
		}

		public int Row {
			get { return _row; }
			set { _row = value; }
		}

		public int Column {
			get { return _column; }
			set { _column = value; }
		}

		#endregion

		#region Public methods

		public GridEventArgs() { }
		/// <summary>
		/// The single io string fills both Input and Output, so Output starts equal to Input until
		/// someone assigns it.
		/// </summary>
		public GridEventArgs(int row, int column, GridCell cell, string io) { _cell = cell; _row = row; _column = column; _input = io; _output = io; }
		public GridEventArgs(int row, int column, GridCell cell, string input, string output) { _cell = cell; _row = row; _column = column; _input = input; _output = output; }

		#endregion
	}
}
