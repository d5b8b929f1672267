using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms.Grid2
{
	// Summary:
	//     Represents a single row within a grid control.
	public class Row : IComparable
	{

		#region Private Members

		private int _index = -1;
		private Grid _parent = null;
		private Size _requiredSize = new Size(0, 0);
		private string _text = "";
		/// <summary>
		/// Displayed height. Measure and the MinimumHeight setter keep it at or above
		/// _minimumHeight, but the Height setter stores any value as given.
		/// </summary>
		private int _displayHeight = 20;
		private int _minimumHeight = 20;
		private HorizontalTextAlign _horizontalAlign;
		private VerticalTextAlign _verticalAlign = VerticalTextAlign.Center;
		private Color _backColor = Color.LightGreen;
		private Color _foreColor = Color.Black;
		private Cell[] _cells = new Cell[0];
		private Rectangle _lastDisplayRect;

		#endregion

		#region Public Events

		// Summary:
		//     This event is raised after the row's text changes.
		public event EventHandler TextChanged;
		//
		// Summary:
		//     This event is raised before the row's height changes.
		public event EventHandler HeightChanging;
		//
		// Summary:
		//     This event is raised after the row's height changes.
		public event EventHandler HeightChanged;
		//
		// Summary:
		//     This event is raised after the row's minimum height changes.
		public event EventHandler MinimumHeightChanged;
		//
		// Summary:
		//     This event is raised after the row's horizontal alignment changes.
		public event EventHandler HorizontalAlignmentChanged;
		//
		// Summary:
		//     This event is raised after the row's vertical alignment changes.
		public event EventHandler VerticalAlignmentChanged;
		//
		// Summary:
		//     This event is raised after the row's back color changes.
		public event EventHandler BackColorChanged;
		//
		// Summary:
		//     This event is raised after the row's fore color changes.
		public event EventHandler ForeColorChanged;
		//
		// Summary:
		//     This event is raised after the cell begins its edit operation.
		public event EventHandler CellEditBegin;
		//
		// Summary:
		//     This event is raised as the cell begins its edit operation.
		public event EventHandler CellEditBeginning;
		//
		// Summary:
		//     This event is raised as the cell ends its edit operation.
		public event CancelEventHandler CellEditEnding;
		//
		// Summary:
		//     This event is raised after the cell finishes its edit operation.
		public event EventHandler CellEditEnd;

		#endregion

		#region Public Properties

		// Summary:
		//     Gets the cells of the row.
		public Cell[] Cells
		{
			get { return _cells; }
		}

		/// <summary>
		/// Set by DrawItem to the area last painted, in the coordinates of the Graphics it was
		/// given.
		/// </summary>
		internal Rectangle LastDisplayRectangle
		{
			get { return _lastDisplayRect; }
			set { _lastDisplayRect = value; }
		}

		// Summary:
		//     Gets or sets the minimum row height of the row.
		public int MinimumHeight
		{
			get
			{
				return _minimumHeight;
			}
			// Raising the minimum grows a row that is now too short, but lowering it never shrinks
			// the row. The height events fire only when the height actually changes, and
			// MinimumHeightChanged always fires last.
			set
			{
				_minimumHeight = value;

				if (_displayHeight < _minimumHeight)
				{
					OnHeightChanging(EventArgs.Empty);
					_displayHeight = _minimumHeight;
					OnHeightChanged(EventArgs.Empty);
				}

				OnMinimumHeightChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets or sets the height of the row.
		public int Height
		{
			get
			{
				return _displayHeight;
			}
			// No clamp to MinimumHeight here, and both events fire even when the value is
			// unchanged.
			set
			{
				OnHeightChanging(EventArgs.Empty);
				_displayHeight = value;
				OnHeightChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets the grid that contains the row.
		public Grid Parent
		{
			get { return _parent; }
		}

		// Summary:
		//     Gets or sets the position of the row within the collection of rows.
		internal int Index
		{
			get { return _index; }
			set { _index = value; }
		}

		// Summary:
		//     Gets or sets the text within the row.
		public string Text
		{
			get
			{
				return _text;
			}
			// Measuring before TextChanged lets handlers see the new RequiredSize and Height.
			set
			{
				_text = value;
				Measure();
				OnTextChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets or sets the background color of the row.
		public Color BackColor
		{
			get
			{
				return _backColor;
			}
			set
			{
				_backColor = value;
				OnBackColorChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets or sets the text color of the row.
		public Color ForeColor
		{
			get
			{
				return _foreColor;
			}
			set
			{
				_foreColor = value;
				OnForeColorChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets or sets the horizontal text alignment of the row.
		public HorizontalTextAlign HorizontalAlignment
		{
			get
			{
				return _horizontalAlign;
			}
			set
			{
				_horizontalAlign = value;
				OnHorizontalAlignmentChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets or sets the vertical text alignment of the row.
		public VerticalTextAlign VerticalTextAlign
		{
			get
			{
				return _verticalAlign;
			}
			set
			{
				_verticalAlign = value;
				OnVerticalAlignmentChanged(EventArgs.Empty);
			}
		}

		// Summary:
		//     Gets the minimum space required to display the row using the current font.
		internal Size RequiredSize
		{
			get { return _requiredSize; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// parent must not be null and must be able to create a Graphics, because Measure runs
		/// here.
		/// </summary>
		internal Row(Grid parent, int index, string text)
		{
			_parent = parent;
			_index = index;
			_text = text;
			Measure();
		}

		#endregion

		#region Internal Methods

		internal void SetParent(Grid parent)
		{
			_parent = parent;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Height becomes the measured text height plus one, but never less than MinimumHeight. For
		/// example, text measured at 13.6 px gives RequiredSize.Height 14, and a 20 px minimum then
		/// makes the row 20 high. HeightChanging always fires, but HeightChanged fires only when
		/// the height differs from before.
		/// </summary>
		private void Measure()
		{
			SizeF size;
			using (Graphics g = _parent.CreateGraphics())
				size = g.MeasureString(_text, _parent.Font);
			// The +1 makes up for the fraction the int cast drops.
			_requiredSize = new Size((int)size.Width + 1, (int)size.Height + 1);
			int oldDisplayHeight = _displayHeight;
			OnHeightChanging(EventArgs.Empty);
			_displayHeight = _requiredSize.Height;
			if (_displayHeight < _minimumHeight)
				_displayHeight = _minimumHeight;
			int newDisplayHeight = _displayHeight;

			if (oldDisplayHeight == newDisplayHeight)
				return;

			OnHeightChanged(EventArgs.Empty);
		}

		internal void DrawItem(Point origin, Graphics g, int width, int height)
		{
			_lastDisplayRect = new Rectangle(origin.X, origin.Y, width, height);
			Brush backBrush = new SolidBrush(_backColor);
			g.FillRectangle(backBrush, origin.X, origin.Y, width, height);
			StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
			// These casts map by numeric value onto StringAlignment (Near, Center, Far).
			format.LineAlignment = (StringAlignment)_verticalAlign;
			format.Alignment = (StringAlignment)_horizontalAlign;
			format.Trimming = StringTrimming.EllipsisPath;
			backBrush.Dispose();

			Brush foreBrush = new SolidBrush(_foreColor);
			g.DrawString(_text, _parent.Font, foreBrush, new Rectangle(origin.X, origin.Y, width, height), format);
			foreBrush.Dispose();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The array grows by one element per call, so adding n cells copies on the order of n²
		/// elements in total. The cell's Index equals its array position. Its edit events are
		/// raised again by this row with the cell as sender.
		/// </summary>
		public Cell AddCell(object value)
		{
			int index = _cells.Length;
			Cell[] cells = new Cell[_cells.Length + 1];
			Array.Copy(_cells, 0, cells, 0, _cells.Length);
			_cells = cells;
			DataCell cell = new DataCell(this, value);
			cell.Index = index;
			_cells[index] = cell;

			cell.EditBegin += new EventHandler(cell_EditBegin);
			cell.EditBeginning += new EventHandler(cell_EditBeginning);
			cell.EditEnd += new EventHandler(cell_EditEnd);
			cell.EditEnding += new CancelEventHandler(cell_EditEnding);
			return cell;
		}
		#endregion

		#region Event Triggers

		protected virtual void OnTextChanged(EventArgs e)
		{
			if (TextChanged == null)
				return;
			TextChanged(this, e);
		}

		protected virtual void OnHeightChanging(EventArgs e)
		{
			if (HeightChanging == null)
				return;
			HeightChanging(this, e);
		}

		protected virtual void OnHeightChanged(EventArgs e)
		{
			if (HeightChanged == null)
				return;
			HeightChanged(this, e);
		}

		protected virtual void OnMinimumHeightChanged(EventArgs e)
		{
			if (MinimumHeightChanged == null)
				return;
			MinimumHeightChanged(this, e);
		}

		protected virtual void OnHorizontalAlignmentChanged(EventArgs e)
		{
			if (HorizontalAlignmentChanged == null)
				return;
			HorizontalAlignmentChanged(this, e);
		}

		protected virtual void OnVerticalAlignmentChanged(EventArgs e)
		{
			if (VerticalAlignmentChanged == null)
				return;
			VerticalAlignmentChanged(this, e);
		}

		protected virtual void OnBackColorChanged(EventArgs e)
		{
			if (BackColorChanged == null)
				return;
			BackColorChanged(this, e);
		}

		protected virtual void OnForeColorChanged(EventArgs e)
		{
			if (ForeColorChanged == null)
				return;
			ForeColorChanged(this, e);
		}
		
		/// <summary>
		/// Returns 0 when the grid is unsorted, when obj is this row or has the same Index, and
		/// when obj has no cell at SortColumnIndex. Only obj's cell count is checked, so this row
		/// must have a cell at that index.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (_parent.SortOrder == SortOrder.None || obj == this)
				return 0;

			int compareIndex = _parent.SortColumnIndex;

			Row compareRow = (Row)obj;
			if (compareRow.Index == Index || compareRow._cells.Length == 0)
				return 0;
			if (compareIndex >= compareRow._cells.Length)
				return 0;

			// Invert the order because sorting is based on the given array
			int result = compareRow.Cells[compareIndex].Text.CompareTo(
				_cells[compareIndex].Text);

			// Ascending yields this.Text compared to obj.Text, and Descending yields the reverse.
			return _parent.SortOrder == SortOrder.Descending ? (result) : (result * -1);
		}

		#endregion

		#region Cell_*

		private void cell_EditBegin(object sender, EventArgs e)
		{
			OnCellEditBegin((Cell)sender, e);
		}

		private void cell_EditBeginning(object sender, EventArgs e)
		{
			OnCellEditBeginning((Cell)sender, e);
		}

		private void cell_EditEnd(object sender, EventArgs e)
		{
			OnCellEditEnd((Cell)sender, e);
		}

		private void cell_EditEnding(object sender, CancelEventArgs e)
		{
			OnCellEditEnding((Cell)sender, e);
		}

		/// <summary>
		/// Handlers receive the cell, not the row, as sender.
		/// </summary>
		protected virtual void OnCellEditBeginning(Cell cell, EventArgs e)
		{
			if (CellEditBeginning == null)
				return;
			CellEditBeginning(cell, e);
		}

		protected virtual void OnCellEditBegin(Cell cell, EventArgs e)
		{
			if (CellEditBegin == null)
				return;
			CellEditBegin(cell, e);
		}

		protected virtual void OnCellEditEnding(Cell cell, CancelEventArgs e)
		{
			if (CellEditEnding == null)
				return;
			CellEditEnding(cell, e);
		}

		protected virtual void OnCellEditEnd(Cell cell, EventArgs e)
		{
			if (CellEditEnd == null)
				return;
			CellEditEnd(cell, e);
		}
		#endregion
	}
}
