/*
 * Implements a spreadsheet-style Windows Forms control: rows of cells under a list of columns,
 * painted by the control itself with scrolling, a selection, an active cell and in-place editing
 * through a temporary TextBox. Layout depends on _offsetX and _offsetY, the pixels taken by axis
 * labels, the header and row names, and on the scrollbar values, which count whole rows and
 * columns skipped rather than pixels. PointToCell, GetCellRectangle, DisplaySize and the painting
 * methods all walk the collections the same way from those values. Mouse and key handlers move
 * _activeCell and build the GridSelection list, EditCell and EditCellEnd open and commit the
 * editor, and most writes go through SetCellData so CellEndEdit handlers can veto or rewrite each
 * value. Row and column collection events trigger column auto-sizing, scrollbar updates and
 * repaints, which BeginUpdate and EndUpdate hold back during batches.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Drawing2D;
namespace Evrivik.Windows.Forms
{
	using Data = System.Windows.Forms.DataFormats;
	/// <summary>
	/// Cells are owned by rows (row.Cells), while columns carry header text, width and auto-size
	/// flags. MaximizeCells, RemoveCells and AddRow keep each row's cell count equal to the column
	/// count, and painting indexes _columns by a row's cell index.
	/// </summary>
	public class Grid : UserControl
	{
		#region Enums
		#endregion

		#region Fields (private)
		#region Customizable fields

		/// <summary>
		/// Padding and step size feed every auto-size width: the measured text width plus
		/// _cellPadding, rounded up to the next whole multiple of _columnStepSize.
		/// </summary>
		private int _cellPadding = 15;
		private int _columnStepSize = 20;
		private bool _allowCopy = true;
		/// <summary>
		/// Width of the row-name column; the RowColumnWidth and ShowRowColumn setters rebuild
		/// _offsetX from it.
		/// </summary>
		private int _rowColumnWidth = 100;
		private int _defaultRowHeight = 20;
		private int _headerHeight = 20;
		private int _labelHeight = 20;
		/// <summary>
		/// _offsetY is the pixel height above the first cell row: _headerHeight plus _labelHeight
		/// while axis labels show (20 + 20 = 40 by default). _offsetX is likewise _rowColumnWidth
		/// plus _labelHeight (100 + 20 = 120). ShowAxisLabels, ShowRowColumn and RowColumnWidth
		/// keep both in step.
		/// </summary>
		private int _offsetY = 40;
		private int _offsetX = 120;
		private GridColumnCollection _columns = new GridColumnCollection();
		private GridRowCollection _rows = new GridRowCollection();
		/// <summary>
		/// Cell coordinates throughout use X for the column and Y for the row; this is the cell
		/// drawn with the thick border and the one EditCell opens.
		/// </summary>
		private Point _activeCell = new Point(0, 0);
		private bool _showRowColumn = true;
		private Color _lineColor = SystemColors.ControlDark;
		/// <summary>
		/// Selections are rectangles that may overlap; when the list is empty, SelectedCells falls
		/// back to the active cell alone.
		/// </summary>
		private GridSelectionCollection _selection = new GridSelectionCollection();
		private bool _autoSizeRowColumn = true;
		/// <summary>
		/// Converts values to cell text in the typed SetCellData overloads and in
		/// SetCellDataNoEditEvents.
		/// </summary>
		private IPrecisionProvider _precision = new DefaultPrecision();
		private GridRowAutoSize _rowAutoSize = GridRowAutoSize.Content;
		private bool _showAxisLabels = true;
		private string _axisLabelRow = "Row Label";
		private string _axisLabelColumn = "Column Label";
		private string _debug = "";
		private Color _gradientTop = Color.White;
		private Color _gradientBottom = Color.LightBlue;
		private bool _showCheckboxes = false;
		private Theme _theme = new Theme("button");
		private IContainer _components;

		#endregion

		#region Temporary variables

		/// <summary>
		/// Painting cursor shared by OnPaint, DrawHeader and DrawRow: OnPaint sets Y to the row
		/// index, DrawHeader and DrawRow reset and advance X per column, and DrawRow compares it
		/// with _activeCell to find the active cell. PointToCell declares its own local of the same
		/// name and leaves this field alone.
		/// </summary>
		private Point _current = new Point(-2, -2);
		/// <summary>
		/// (-2, -2) means no edit is open. EditCell stores the edited cell here and EditCellEnd
		/// resets it; while it is set, clicks and arrow keys do not move _activeCell.
		/// </summary>
		private Point _editCell = new Point(-2, -2);
		private HScrollBar _hscroll = new HScrollBar();
		private VScrollBar _vscroll = new VScrollBar();
		/// <summary>
		/// Drag ends hold PointToCell results, so -1 marks a header and -2 a point outside the
		/// grid; a checkbox click sets both back to (-2, -2) so the following mouse moves select
		/// nothing.
		/// </summary>
		private Point _startDrag = new Point(-2, -2);
		private Point _endDrag = new Point(-2, -2);
		private GridCell _cornerCell = new GridCell();
		/// <summary>
		/// Pixels that AutoResizeRowColumn last took away from the row-name column. The next call
		/// adds them back to DisplaySize, which was measured with the narrower column, before
		/// deciding whether to shrink again.
		/// </summary>
		private int _rowColumnDifference = 0;
		/// <summary>
		/// Blocks re-entry into UpdateScrollbars, which assigns scrollbar values whose ValueChanged
		/// handlers call UpdateScrollbars again.
		/// </summary>
		private bool _updatingScroll = false;
		/// <summary>
		/// Set by BeginUpdate; property setters, selection methods and the collection handlers skip
		/// Invalidate while it is true, and EndUpdate clears it and repaints once.
		/// </summary>
		private bool _updating = false;
		/// <summary>
		/// Set when a header click or a drag has already built the selection, so the rest of
		/// OnMouseDown and OnMouseUp do not clear or rebuild it; OnMouseUp resets it.
		/// </summary>
		private bool _noClearSelect = false;
		/// <summary>
		/// Guard that makes a nested AutoResizeColumn(int) call return at once while one column
		/// resize is running.
		/// </summary>
		private bool _resizingColumn = false;
		/// <summary>
		/// True while EditCellEnd runs, so the editor's LostFocus handler does not call
		/// EditCellEnd(true) while the box is being removed and disposed.
		/// </summary>
		private bool _editEnding = false;

		#endregion

		#region Colors

		private Color _labelColor = SystemColors.Control;
		private Color _labelLineColor = SystemColors.ControlDark;

		private Brush _labelBrush = new SolidBrush(Color.Wheat);
		private Pen _labelPen = new Pen(Color.SlateGray);
		private Brush _labelAxisBrush = new SolidBrush(Color.LightGray);

		#endregion

		private Image _backgroundImage;
		private GridBackgroundMode _backgroundMode;
		private bool _binaryScalarDisplay;
		/// <summary>
		/// Indexed by row in OnMouseUp and given "0" or "1" when a cell is toggled, so with
		/// BinaryScalarDisplay on it needs an entry for every row that can be clicked.
		/// </summary>
		public List<string> BinaryScalarStringList = new List<string>();

		#region Edit Box (used when editing cell)

		/// <summary>
		/// Non-null only while an edit is open; EditCellEnd removes it from Controls, disposes it
		/// and sets it back to null.
		/// </summary>
		private TextBox _editBox = null;

		#endregion

		private bool _alignAllColumns = true;
		#endregion

		#region Fields (public)

		#region Custom Events

		/// <summary>
		/// BeginGroup and EndGroup bracket runs of SetCellData calls (pastes, multi-cell edits) so
		/// handlers can treat them as one update. CellEndEdit is raised for every write through
		/// SetCellData and can cancel it or change the Output it stores.
		/// </summary>
		public event EventHandler BeginGroup;
		public event GridCellCancelEventHandler CellBeginEdit;
		public event GridCellCancelEventHandler CellEndEdit;
		public event EventHandler EndGroup;
		public event GridCellChangedEventHandler CellTextChanged;
		public event GridCellEventHandler CellDataChanged;
		public event GridCellEventHandler ActiveCellChanged;
		public event GridCheckChangedEventHandler CheckChanged;
		public event EventHandler RowsChanged;
		public event EventHandler ColumnsChanged;

		#endregion

		#endregion

		#region Properties (public)
		public bool BinaryScalarDisplay
		{
			get { return _binaryScalarDisplay; }
			set { _binaryScalarDisplay = value; }
		}

		[Browsable(false)]
		private bool Ctrl
		{
			get
			{
				// Reads Control.ModifierKeys, the keyboard state at the moment of the call, and
				// tests one bit of it; Shift below works the same way with another bit.
				return ((int)ModifierKeys & 0x20000) > 0;
			}
		}

		[Browsable(false)]
		private bool Shift
		{
			get
			{
				return ((int)ModifierKeys & 0x10000) > 0;
			}
		}

		#region Behavior

		[Browsable(true)]
		[Category("Behavior")]
		public bool AllowCopy
		{
			get { return _allowCopy; }
			set { _allowCopy = value; }
		}

		/// <summary>
		/// Show checkboxes next to rows?
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public bool ShowCheckboxes
		{
			get { return _showCheckboxes; }
			set
			{
				_showCheckboxes = value;
				// During a batch update the repaint is left to EndUpdate; the other appearance
				// setters follow the same pattern.
				if (_updating) return;
				Invalidate();
			}
		}

		#endregion

		#region Appearance

		/// <summary>
		/// Control background gradient fill color
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public Color GradientTop
		{
			get { return _gradientTop; }
			set
			{
				_gradientTop = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Control background gradient fill color
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public Color GradientBottom
		{
			get { return _gradientBottom; }
			set
			{
				_gradientBottom = value;
				if (_updating) return;
				Invalidate();
			}
		}

		public Image BackgroundImage
		{
			get { return _backgroundImage; }
			set
			{
				_backgroundImage = value;
				if (_updating) return;
				Invalidate();
			}
		}

		[Browsable(true)]
		[Category("Appearance")]
		public GridBackgroundMode BackgroundMode
		{
			get { return _backgroundMode; }
			set
			{
				_backgroundMode = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets the corner cell - use this to change the appearance of the top-left cell (above the row names and left of the column names) - does not work unless ShowRowColumn is true
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public GridCell CornerCell
		{
			get { return _cornerCell; }
		}

		/// <summary>
		/// Gets or sets the distance between the text and the right of the cell (for auto-resizing column)
		/// </summary>
		[Browsable(false)]
		public int CellPadding
		{
			get { return _cellPadding; }
			set
			{
				_cellPadding = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets or sets the column size step (for auto-resizing column)
		/// </summary>
		[Browsable(true)]
		public int ColumnStepSize
		{
			get { return _columnStepSize; }
			set
			{
				_columnStepSize = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets or sets the display text for the row labels
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public string AxisLabelRow
		{
			get { return _axisLabelRow; }
			set
			{
				_axisLabelRow = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets or sets the display text for the column labels
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public string AxisLabelColumn
		{
			get { return _axisLabelColumn; }
			set
			{
				_axisLabelColumn = value;
				if (_updating) return;
				Invalidate();
			}
		}

		/// <summary>
		/// Gets or sets value indicating whether The axis labels should be displayed
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public bool ShowAxisLabels
		{
			get { return _showAxisLabels; }
			set
			{
				// Offsets move only on a real change; without this check, setting true twice would
				// push the layout out by another _labelHeight each time.
				if (value != _showAxisLabels)
				{
					_showAxisLabels = value;
					if (value)
					{
						_offsetX += _labelHeight;
						_offsetY += _labelHeight;
					}
					else
					{
						_offsetX -= _labelHeight;
						_offsetY -= _labelHeight;
					}
				}
				if (_updating) return;
				Invalidate();
			}
		}

		#endregion

		#region Computed

		/// <summary>
		/// Gets display size of spreadsheet
		/// </summary>
		[Browsable(false)]
		public Size DisplaySize
		{
			get
			{
				Size size = new Size(0, 0);

				// The 4 pixels cover the 2-pixel border on each side. Only rows and columns at or
				// after the scroll positions count, so this is the size of what would be drawn
				// from the current scroll point. Example: _offsetY 40, three 20-pixel rows,
				// vertical scroll 1: 44 + 20 + 20 = 84.
				size.Width = _offsetX + 4;
				size.Height = _offsetY + 4;
				int hscrollValue = _hscroll.Value;
				int vscrollValue = _vscroll.Value;

				foreach (GridRow row in Rows)
				{
					if (vscrollValue == 0)
						size.Height += row.Height;
					else
						vscrollValue--;
				}

				foreach (GridColumn col in Columns)
				{
					if (hscrollValue == 0)
						size.Width += col.Width;
					else
						hscrollValue--;
				}

				return size;
			}
		}

		#endregion

		#region Appearance

		/// <summary>
		/// Gets or sets whether row names should be auto sized
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public GridRowAutoSize RowAutoSize
		{
			get { return _rowAutoSize; }
			set { _rowAutoSize = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating precision provider, which is used for saving numbers or converting them to
		/// string
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public IPrecisionProvider Precision
		{
			get { return _precision; }
			set { _precision = value; }
		}

		/// <summary>
		/// Gets or sets whether to autosize the row/column display
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public bool AutoSizeRowColumn
		{
			get { return _autoSizeRowColumn; }
			set { _autoSizeRowColumn = value; }
		}

		/// <summary>
		/// Gets or sets the row names width (used if not automatically resized)
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public int RowColumnWidth
		{
			get { return _rowColumnWidth; }
			set
			{
				_rowColumnWidth = value;
				// _offsetX is rebuilt from scratch: 0 when row names are hidden, otherwise the new
				// width, plus the label strip when axis labels show; _offsetY is not changed and
				// no repaint is requested.
				_offsetX = (!ShowRowColumn) ? 0 : value;
				if (_showAxisLabels)
					_offsetX += _labelHeight;
			}
		}

		/// <summary>
		/// Gets or sets the default height of all rows
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public int DefaultRowHeight
		{
			get { return _defaultRowHeight; }
			set { _defaultRowHeight = value; }
		}

		/// <summary>
		/// Gets the column collection in the control
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		public GridColumnCollection Columns
		{
			get
			{
				return _columns;
			}
		}

		/// <summary>
		/// Gets the row collection in the control
		/// </summary>
		[Browsable(true)]
		[Category("Behavior")]
		public GridRowCollection Rows
		{
			get
			{
				return _rows;
			}
		}

		/// <summary>
		/// Gets or sets whether the row names are displayed
		/// </summary>
		[Browsable(true)]
		[Category("Appearance")]
		public bool ShowRowColumn
		{
			get { return _showRowColumn; }
			set
			{
				_showRowColumn = value;
				_offsetX = (!value) ? 0 : _rowColumnWidth;
				if (_showAxisLabels)
					_offsetX += _labelHeight;
			}
		}

		#endregion

		#region Selection and active cell

		/// <summary>
		/// Gets the active cell, the one editable - or a read-only if the active cell is read-only
		/// </summary>
		[Browsable(false)]
		public GridCell ActiveCell
		{
			// Returns null when _activeCell lies outside the grid or on a header index.
			get { return GetCell(this._activeCell); }
		}

		/// <summary>
		/// Gets all selection as a selection collection
		/// </summary>
		[Browsable(false)]
		public GridSelectionCollection Selection
		{
			get { return _selection; }
		}

		/// <summary>
		/// Gets either the currently selected cells, or the active cell if no cells are selected
		/// </summary>
		[Browsable(false)]
		public GridCellCollection SelectedCells
		{
			get
			{
				// A non-empty selection wins; otherwise a one-cell collection holds the active
				// cell, or the collection is empty when there is no active cell.
				if (_selection.Count != 0)
				{
					return GetCellsFromSelection();
				}
				else if (_activeCell.X >= 0 && _activeCell.Y >= 0 && ActiveCell != null)
					return new GridCellCollection() { ActiveCell };
				else
					return new GridCellCollection();
			}
		}

		#endregion
		/// <summary>
		/// Gets or sets whether to force all columns to match
		/// </summary>
		[Browsable(false)]
		public bool AlignAllColumns
		{
			get { return _alignAllColumns; }
			set { _alignAllColumns = value; }
		}

		#endregion

		#region Public methods

		#region Constructor

		/// <summary>
		/// Collection events are wired before any row or column exists, so every later change
		/// auto-sizes and refreshes. The grid also subscribes to its own ActiveCellChanged, so
		/// TriggerActiveCellChanged always has a handler and every active-cell change scrolls it
		/// into view.
		/// </summary>
		public Grid()
		{
			InitializeComponent();

			this.SetStyle(ControlStyles.ContainerControl |
				ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw |
				ControlStyles.Selectable |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.DoubleBuffer, true);

			this.BackColor = Color.White;

			_columns.ColumnAdded += new EventHandler(columns_ColumnAdded);
			_columns.ColumnChanged += new EventHandler(columns_ColumnChanged);
			_columns.ColumnRemoved += new EventHandler(columns_ColumnRemoved);

			_rows.RowAdded += new EventHandler(rows_RowAdded);
			_rows.RowChanged += new EventHandler(rows_RowChanged);
			_rows.RowRemoved += new EventHandler(rows_RowRemoved);

			ActiveCellChanged += new GridCellEventHandler(Grid_ActiveCellChanged);

			// sets all components, such as the scrollbars

			_vscroll = new VScrollBar();
			// Initial scrollbar placement uses the client size at construction time; OnSizeChanged
			// and UpdateScrollbars move and size the bars again later.
			_vscroll.Minimum = 0;
			_vscroll.Location = new Point(this.ClientSize.Width - _vscroll.Width, 0);

			_hscroll = new HScrollBar();
			_hscroll.Minimum = 0;
			_hscroll.Location = new Point(_offsetX, this.ClientSize.Height - _hscroll.Height);

			_hscroll.Width = this.ClientSize.Width - _vscroll.Width;
			_vscroll.Height = this.ClientSize.Height - _hscroll.Height;

			_hscroll.Value = 0;
			_vscroll.Value = 0;

			// Scroll units are rows and columns, not pixels; UpdateScrollbars overwrites
			// LargeChange and Maximum once the contents are known.
			_hscroll.LargeChange = 6;
			_hscroll.SmallChange = 1;
			_vscroll.LargeChange = 6;
			_vscroll.SmallChange = 1;

			_vscroll.ValueChanged += new EventHandler(vscroll_ValueChanged);
			_hscroll.ValueChanged += new EventHandler(hscroll_ValueChanged);

			_vscroll.TabStop = false;
			_hscroll.TabStop = false;
			_hscroll.TabIndex = 500;
			_vscroll.TabIndex = 500;
			this.TabIndex = 1;

			this.Controls.Add(_hscroll);
			this.Controls.Add(_vscroll);

			// Scrollbars must be in Controls before this call because it sets their Visible, Width
			// and Location.
			UpdateScrollbars();

			this.BackColor = SystemColors.Control;

			_cornerCell.TextChanged += new EventHandler(cornerCell_TextChanged);
		}

		#endregion

		#region Destructor

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_components != null)
					_components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._components = new System.ComponentModel.Container();
		}
		#endregion

		#region Event overrides

		/// <summary>
		/// Repaints the control when it loses focus
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		/// <summary>
		/// Updates the display if the user resizes the control
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			
			// The row-name width depends on column widths (through DisplaySize and the first
			// column's width), so it is recomputed both before and after the columns are
			// auto-sized.
			AutoResizeRowColumn();
			base.OnSizeChanged(e);
			AutoResizeColumn();
			AutoResizeRowColumn();

			// Places the bars inside the 2-pixel border; UpdateScrollbars then moves the
			// horizontal bar to start at _offsetX and resizes both according to which bars are
			// needed.
			_vscroll.Location = new Point(this.ClientSize.Width - _vscroll.Width - 2, 2);
			_hscroll.Location = new Point(2, this.ClientSize.Height - _hscroll.Height - 2);

			_hscroll.Width = this.ClientSize.Width - _vscroll.Width - 2;
			_vscroll.Height = this.ClientSize.Height - _hscroll.Height - 2;
			
			UpdateScrollbars();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Any BinaryScalarDisplay value set before the control loads is overwritten here, so
			// toggle mode has to be switched on after loading.
			BinaryScalarDisplay = false;
		}

		/// <summary>
		/// Draws the spreadsheet on a paint event
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Rectangle client = this.ClientRectangle;
			Graphics g = e.Graphics;
			int x, y;

			// The background is drawn first and even for an empty grid; with Center, Tile or
			// Stretch and no image, only base.OnPaint has filled the area.
			switch (_backgroundMode)
			{
				case GridBackgroundMode.Gradient:
					LinearGradientBrush gradient = new LinearGradientBrush(client, _gradientTop, _gradientBottom, 90, true);
					g.FillRectangle(gradient, client);
					gradient.Dispose();
					break;
				case GridBackgroundMode.Center:
					if (_backgroundImage != null)
					{
						int cx = (client.Left + client.Width / 2);
						int cy = (client.Top + client.Height / 2);

						int bx = cx - _backgroundImage.Width / 2;
						int by = cy - _backgroundImage.Height / 2;
						g.DrawImage(_backgroundImage, new Rectangle(bx, by, _backgroundImage.Width, _backgroundImage.Height), new Rectangle(0, 0, _backgroundImage.Width, _backgroundImage.Height), GraphicsUnit.Pixel);
					}
					break;
				case GridBackgroundMode.Tile:
					if (_backgroundImage != null)
					{
						int cx = client.Left;
						int cy = client.Top;

						// Tiles left to right, then starts the next row once cx passes the right
						// edge, until a row starts below the bottom; the last tile of a row may
						// overhang the edge.
						while (cy < client.Bottom)
						{
							g.DrawImage(_backgroundImage, new Rectangle(cx, cy, _backgroundImage.Width, _backgroundImage.Height), new Rectangle(0, 0, _backgroundImage.Width, _backgroundImage.Height), GraphicsUnit.Pixel);
							cx += _backgroundImage.Width;
							if (cx > client.Right)
							{
								cx = client.Left;
								cy += _backgroundImage.Height;
							}
						}
					}
					break;
				case GridBackgroundMode.Stretch:
					if (_backgroundImage != null)
					{
						g.DrawImage(_backgroundImage, new Rectangle(0, 0, client.Width, client.Height), new Rectangle(0, 0, _backgroundImage.Width, _backgroundImage.Height), GraphicsUnit.Pixel);
					}
					break;
			}

			// don't do anything if rows are not yet made

			if (_rows.Count == 0 || _columns.Count == 0) return;

			// Shrinks the drawing area by the 2-pixel 3D border drawn last.
			client.Inflate(-2, -2);

			// show headers first

			if (_showAxisLabels)
			{
				// The label strips take _labelHeight on the left and top, so the header and rows
				// start that far in.
				DrawAxisLabels(g, client);
				client.X += _labelHeight;
				client.Y += _labelHeight;
			}

			DrawHeader(g, client);

			x = client.X;
			y = client.Y + _headerHeight;

			// Rows above the vertical scroll value are counted but not drawn and do not move y;
			// rows below the visible area are still drawn, outside the client rectangle.
			_current = new Point(0, 0);
			foreach (GridRow row in _rows)
			{
				if (_current.Y >= _vscroll.Value)
				{
					DrawRow(row, g, x, y);
					y += row.Height;
				}
				_current.Y++;
			}

			// fill in unused corner hole

			if (_hscroll.Visible || _vscroll.Visible)
				g.FillRectangle(SystemBrushes.Control, this.ClientSize.Width - 2 - _vscroll.Width, this.ClientSize.Height - 2 - _hscroll.Height, _vscroll.Width, _hscroll.Height);

			// Drawn last so the sunken border stays on top of cells that run to the edge.
			ControlPaint.DrawBorder3D(g, this.ClientRectangle, Border3DStyle.Sunken);
		}
		#endregion

		#region Event overrides

		/// <summary>
		/// Responds to mouse wheels by scrolling
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);

			if (!_vscroll.Visible) return;

			// Moves exactly one row per wheel event, whatever the size of Delta, bounded by the
			// scrollbar's Minimum and Maximum.
			if (e.Delta < 0 && _vscroll.Value < _vscroll.Maximum)
				_vscroll.Value++;
			if (e.Delta > 0 && _vscroll.Value > _vscroll.Minimum)
				_vscroll.Value--;

			this.Invalidate();
		}

		/// <summary>
		/// Extends the selection while the user drags with the left mouse button
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			// Only a plain left drag extends the selection; Ctrl-drag is ignored so cells added
			// one by one with Ctrl-click are kept.
			if (e.Button != MouseButtons.Left || Ctrl) return;

			this._endDrag = PointToCell(e.X, e.Y);

			// Both ends on real cells: the selection becomes the rectangle between them, rebuilt
			// from scratch on every move.
			if (_startDrag.X >= 0 && _startDrag.Y >= 0 && _endDrag.X >= 0 && _endDrag.Y >= 0)
			{
				DeselectAll();
				SelectArea(_startDrag, _endDrag);
			}
			else if (_startDrag.Y >= 0 && _startDrag.X < 0)
			{
				// Drag started on a row header: whole rows between the start row and the current
				// row are selected.
				DeselectAll();
				SelectArea(0, _startDrag.Y, _columns.Count - 1, _endDrag.Y);
			}
			else if (_startDrag.X >= 0 && _startDrag.Y < 0)
			{
				// Drag started on a column header: whole columns between the start column and the
				// current column are selected.
				DeselectAll();
				SelectArea(_startDrag.X, 0, _endDrag.X, _rows.Count - 1);
			}
			else if (_startDrag.X >= 0 && _startDrag.Y >= 0)
			{
				// Reached when the drag started on a cell but the pointer is now over a header or
				// outside the grid; -1 maps to the first index and -2 to the last, so dragging
				// past the right edge selects up to the last column.
				if (_endDrag.X == -1)
					_endDrag.X = 0;
				else if (_endDrag.X == -2)
					_endDrag.X = _columns.Count - 1;

				if (_endDrag.Y == -1)
					_endDrag.Y = 0;
				else if (_endDrag.Y == -2)
					_endDrag.Y = _rows.Count - 1;

				DeselectAll();
				SelectArea(_startDrag.X, _startDrag.Y, _endDrag.X, _endDrag.Y);

				// Keeps OnMouseUp from rebuilding the selection from the out-of-grid end point.
				_noClearSelect = true;
			}

			// For a header or outside point, EnsureVisible scrolls back one step when a coordinate
			// is -1 and otherwise does nothing.
			EnsureVisible(_endDrag);
		}

		/// <summary>
		/// Gets when the user presses on a cell
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Point cell = this.PointToCell(e.X, e.Y);

			// Checkbox clicks are only possible in the row-name column (X = -1) of a real row.
			if (_showCheckboxes && cell.X == -1 && cell.Y >= 0)
			{
				int spacing = _showAxisLabels ? (_labelHeight + 2) : 2;

				// spacing is the left edge of the row-name column, and the hit zone is 12 pixels
				// wide from there. Example: with axis labels at the default 20, clicks with x from
				// 22 to 34 toggle the row.
				if (e.X >= spacing && e.X <= spacing + 12)
				{
					// Clearing the drag ends stops the mouse moves of this click from selecting
					// anything; the handler returns before any selection or edit handling.
					_startDrag = new Point(-2, -2);
					_endDrag = new Point(-2, -2);
					_rows[cell.Y].Checked = !_rows[cell.Y].Checked;
					if (CheckChanged != null) CheckChanged(this, _rows[cell.Y]);
					this.Invalidate();
					return;
				}
			}

			_startDrag = cell;

			// The active cell moves only onto a real cell and only while no edit is open; header
			// clicks move it through SelectFromHeader instead.
			if (cell != _activeCell && _editCell == new Point(-2, -2) && cell.X>=0 && cell.Y>=0)
			{
				_activeCell = cell;
				TriggerActiveCellChanged();
			}

			// SelectFromHeader sets _noClearSelect for header clicks, so the clearing block below
			// leaves the header selection alone.
			if (e.Button == MouseButtons.Left || (e.Button == MouseButtons.Right && Ctrl))
				SelectFromHeader(cell, false);

			if (!Ctrl && !_noClearSelect)
			{
				if (e.Button == MouseButtons.Right)
				{
					GridCell check = GetCell(cell);

					// A right click inside the current selection keeps it, so an action run from
					// that click can use the whole selection; a right click elsewhere starts over.
					if (cell.X >= 0 && cell.Y >= 0 && (check == null || !SelectedCells.Contains(check)))
					{
						DeselectAll();
						_startDrag = cell;
					}
				}
				else if (e.Button == MouseButtons.Left)
				{
					DeselectAll();
					_startDrag = cell;
				}
			}

			if (!_updating) Invalidate();

			// Header clicks leave the active cell on a real cell, so this return is taken only
			// when no cell is active.
			if (_activeCell.X < 0 || _activeCell.Y < 0) return;

			// Commits any open edit before a double-click can open a new one on the clicked cell.
			EditCellEnd(false);

			// if user has double clicked on cell, and left button down, and not holding control, and edit was successful, select all text
			if (e.Clicks == 2 && !Ctrl && e.Button == MouseButtons.Left && EditCell())
				_editBox.SelectAll();

			// Ctrl+left single click adds the clicked cell as a 1-by-1 selection on top of the
			// existing ones.
			if (e.Button == MouseButtons.Left && Ctrl && e.Clicks == 1)
				_selection.Add(new GridSelection(cell.Y, cell.X, 1, 1));
		}

		/// <summary>
		/// Gets when the user releases the mouse button from a cell
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

			// A plain left release rebuilds the selection from the drag start to the release cell;
			// SelectArea adds nothing when both are the same cell, leaving only the active cell.
			if (e.Button == MouseButtons.Left && !Ctrl && !_noClearSelect)
			{
				this._endDrag = PointToCell(e.X, e.Y);
				DeselectAll();
				SelectArea(_startDrag, _endDrag);

				// Toggle mode: releasing on a real cell flips its text between "ON" and "OFF",
				// records "0" or "1" for that row and colours the cell red.
				if (BinaryScalarDisplay)
				{
					if (_endDrag.X >= 0 && _endDrag.Y >= 0)
					{
						if (GetCellData(_endDrag.X, _endDrag.Y) == "ON")
						{
							BinaryScalarStringList[_endDrag.Y] = "0";
							// SetCellForeColor takes (row, column) while SetCellData and
							// GetCellData take (column, row).
							SetCellForeColor(Color.Red, _endDrag.Y, _endDrag.X);
							SetCellData("OFF", _endDrag.X, _endDrag.Y);
						}
						else
						{
							BinaryScalarStringList[_endDrag.Y] = "1";
							SetCellForeColor(Color.Red, _endDrag.Y, _endDrag.X);
							SetCellData("ON", _endDrag.X, _endDrag.Y);
						}
					}
				}
			}

			// Reset on every release so the next click starts with normal selection clearing.
			_noClearSelect = false;
		}

		/// <summary>
		/// Process for copy/paste cell processing
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			_debug = keyData.ToString();
			Invalidate();

			int x = 0, y = 0;

			bool shift = false;
			// When the tested bit is set, the shift flag is recorded and Keys.Shift is cleared
			// from keyData, so the plain key comparisons below also match shifted keys.
			if (((int)keyData & 0x10000) > 0)
			{
				shift = true;
				keyData &= ~Keys.Shift;
			}

			// x and y become a one-cell step; they stay 0 for keys that do not navigate.
			if (keyData == Keys.Down) y = 1;
			if (keyData == Keys.Up) y = -1;
			if (keyData == Keys.Left) x = -1;
			if (keyData == Keys.Right) x = 1;
			// Enter steps down and Tab steps right; with Shift they step up and left.
			if (keyData == Keys.Enter) y = !shift ? 1 : -1;
			if (keyData == Keys.Tab) x = !shift ? 1 : -1;
			// Escape closes the editor and discards its text; the key then falls through to base
			// processing because x and y stay 0.
			if (keyData == Keys.Escape) EditCellEnd(true);

			// Copy and paste are handled here and return true, so the keys are not processed
			// further.
			if (keyData == (Keys.C | Keys.Control))
			{
				Copy();
				return true;
			}
			else if (keyData == (Keys.V | Keys.Control))
			{
				Paste();
				return true;
			}
			else if (x != 0 || y != 0)
			{
				int cx, cy;

				// With a selection, an unshifted arrow drops it, while Enter and Tab keep it until
				// the edit has ended below.
				if (_selection.Count > 0)
				{
					if (shift == false)
					{
						if (keyData != Keys.Enter && keyData != Keys.Tab)
						{
							DeselectAll();
							if (!_updating) Invalidate();
						}
					}
					else
					{
						// Shift with several selections collapses them instead of resizing any of
						// them.
						if (_selection.Count > 1)
						{
							DeselectAll();
							if (!_updating) Invalidate();
						}
						else
						{
							// sel is a reference (Copy compares it with null), so changing its
							// fields resizes the stored selection. The active cell is the anchor:
							// a step toward it shrinks the far side, a step away grows it.
							// Example: anchor column 3, selection column 3 width 1; Shift+Right
							// gives width 2 (columns 3-4), Shift+Left then gives width 1, and
							// Shift+Left again gives column 2, width 2.
							GridSelection sel = _selection[0];

							if (x > 0)
							{
								if (sel.Column < _activeCell.X)
								{
									sel.Column++;
									sel.Width--;
								}
								else
									sel.Width++;
							}

							if (x < 0)
							{
								if ((sel.Column + sel.Width - 1) <= _activeCell.X && sel.Column > 0)
								{
									sel.Column--;
									sel.Width = _activeCell.X - sel.Column + 1;
								}
								else if ((sel.Column + sel.Width) > (_activeCell.X + 1))
								{
									sel.Width--;
								}
							}

							if (y > 0)
							{
								if (sel.Row < _activeCell.Y)
								{
									sel.Row++;
									sel.Height--;
								}
								else
									sel.Height++;
							}

							if (y < 0)
							{
								if ((sel.Row + sel.Height - 1) <= _activeCell.Y && sel.Row > 0)
								{
									sel.Row--;
									sel.Height = _activeCell.Y - sel.Row + 1;
								}
								else if ((sel.Row + sel.Height) > (_activeCell.Y + 1))
								{
									sel.Height--;
								}
							}

							// Keeps the rectangle inside the grid; the width and height checks
							// below undo a growth past the last row or column.
							if (sel.Column < 0) sel.Column = 0;
							if (sel.Row < 0) sel.Row = 0;

							if ((sel.Height + sel.Row) > _rows.Count) sel.Height--;
							if ((sel.Width + sel.Column) > _columns.Count) sel.Width--;

							// Scrolls to the edge that just moved: the bottom-right corner when
							// growing right or down, the top-left corner otherwise.
							if (x > 0 || y > 0)
								EnsureVisible(new Point(sel.Width - 1 + sel.Column, sel.Height - 1 + sel.Row));

							if (y < 0 || x < 0)
								EnsureVisible(new Point(sel.Column, sel.Row));
						}
					}
				}
				else if (shift && keyData != Keys.Enter && keyData != Keys.Tab)
				{
					// With no selection, Shift+arrow starts one covering the active cell and its
					// neighbour. At column 0, Shift+Left gives an end of -1 and SelectArea adds
					// nothing.
					DeselectAll();
					SelectArea(_activeCell.X, _activeCell.Y, _activeCell.X + x, _activeCell.Y + y);
					EnsureVisible(new Point(_activeCell.X + x, _activeCell.Y + y));
				}

				// Commits the open edit before the active cell moves, which also clears _editCell
				// so the move below can happen.
				EditCellEnd(false);

				// Enter and Tab always leave without a selection, after the edit above has been
				// committed.
				if (keyData == Keys.Enter || keyData == Keys.Tab)
				{
					DeselectAll();
					if (!_updating) Invalidate();
				}

				// watch for user tab-shifting, which should not move the ACTIVE cell, just the drawn cell
				if (!(shift && (keyData != Keys.Tab)) || keyData == Keys.Enter)
				{
					// Arrows, Enter, Tab, Shift+Enter and Shift+Tab move the active cell; Shift
					// with an arrow keeps it as the anchor of the growing selection.
					cx = x + _activeCell.X;
					cy = y + _activeCell.Y;
				}
				else
				{
					cx = _activeCell.X;
					cy = _activeCell.Y;
				}

				// check for valid cell
				if (GetCell(cx, cy) != null)
				{
					// The target must be a real cell, so moves stop at the grid edges; the active
					// cell also stays put if an edit is still open because CellEndEdit cancelled
					// it.
					if (_activeCell != new Point(cx, cy) && _editCell == new Point(-2, -2))
					{
						_activeCell = new Point(cx, cy);
						TriggerActiveCellChanged();
					}
					if (!_updating) Invalidate();
				}

				// Navigation keys always count as handled, even when the move was blocked.
				return true;
			}
			else
			{
				if (((int)keyData & 0x10000) > 0)
					return true;

				// Other keys go to base processing with the shift bit already removed from
				// keyData.
				return base.ProcessCmdKey(ref msg, keyData);
			}
		}

		/// <summary>
		/// Begins editing the current cell
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			// Control characters are left to ProcessCmdKey; any printable key opens the editor.
			if (char.IsControl(e.KeyChar)) return;

			if (!EditCell()) return;
			// The typed character replaces the old cell text and the caret is placed after it, so
			// typing continues naturally.
			_editBox.Text = e.KeyChar.ToString();
			_editBox.Select(1, 1);
		}

		#endregion
		#region Private methods

		/// <summary>
		/// Selects from a header (-1 cell value)
		/// </summary>
		private void SelectFromHeader(Point pt, bool add)
		{
			// Corner click: the active cell goes to (0, 0) and everything is selected.
			if (pt.X == -1 && pt.Y == -1)
			{
				_activeCell.X = 0;
				_activeCell.Y = 0;
				TriggerActiveCellChanged();
				EditCellEnd(false);
				SelectAll();
				_noClearSelect = true;
			}

			// Row header click: the active cell goes to the row's first column and the whole row
			// is selected; Ctrl keeps earlier selections.
			if (pt.X == -1 && pt.Y != -1)
			{
				_activeCell.X = 0;
				_activeCell.Y = pt.Y;
				TriggerActiveCellChanged();
				EditCellEnd(false);
				if (!Ctrl && !add) DeselectAll();
				SelectRow(pt.Y);
				_noClearSelect = true;
			}

			// Column header click: the active cell goes to the column's first row and the whole
			// column is selected; Ctrl keeps earlier selections.
			if (pt.Y == -1 && pt.X != -1)
			{
				_activeCell.X = pt.X;
				_activeCell.Y = 0;
				TriggerActiveCellChanged();
				EditCellEnd(false);
				if (!Ctrl && !add) DeselectAll();
				SelectColumn(pt.X);
				_noClearSelect = true;
			}
		}

		/// <summary>
		/// Gets the cells (if there are no selections, the collection is empty)
		/// </summary>
		private GridCellCollection GetCellsFromSelection()
		{
			// Overlapping selections would list a cell twice, so cells are de-duplicated by
			// reference; positions without a cell are skipped.
			GridCellCollection ret = new GridCellCollection();

			foreach (GridSelection current in _selection)
				for (int y = current.Row; y < current.Row + current.Height; y++)
					for (int x = current.Column; x < current.Column + current.Width; x++)
					{
						if (IsCellAt(y, x))
						{
							GridCell add = GetCell(x, y);
							if (!ret.Contains(add)) ret.Add(add);
						}
					}

			return ret;
		}

		/// <summary>
		/// Sets the data of a cell without raising the end-edit event
		/// </summary>
		private void SetCellDataNoEditEvents(string data, int column, int row)
		{
			// get cell

			GridCell cell = GetCell(column, row);

			if (cell == null)
				throw new Exception("Cell not found.");

			// Unlike SetCellData(string), the text passes through the precision provider, and no
			// CellEndEdit is raised here because EditCellEnd has already raised it.
			cell.Text = _precision.ToString(data);

			// The event carries the raw data, where SetCellData passes null.
			if (CellDataChanged != null)
				CellDataChanged(this, new GridEventArgs(row, column, cell, data));
		}

		/// <summary>
		/// Gets the cells in a area
		/// </summary>
		private GridCell[] GetCellsFromArea(Point pt1, Point pt2)
		{
			// Returns null when any coordinate is a header or outside value; otherwise the corners
			// are swapped into top-left and bottom-right order and the existing cells are
			// collected row by row.
			if (pt1.X < 0 || pt1.Y < 0 || pt2.X < 0 || pt2.Y < 0) return null;

			// make sure pt1 is top-left, and pt2 is bottom-right, for easy iterating
			if (pt1.X > pt2.X)
			{
				int _x = pt1.X;
				pt1.X = pt2.X;
				pt2.X = _x;
			}

			if (pt1.Y > pt2.Y)
			{
				int _y = pt1.Y;
				pt1.Y = pt2.Y;
				pt2.Y = _y;
			}

			ArrayList cells = new ArrayList();

			for (int y = pt1.Y; y <= pt2.Y; y++)
				for (int x = pt1.X; x <= pt2.X; x++)
				{
					GridCell cell = GetCell(x, y);
					if (cell != null) cells.Add(cell);
				}

			return (GridCell[])cells.ToArray(typeof(GridCell));
		}

		/// <summary>
		/// Triggers an active cell change event
		/// </summary>
		private void TriggerActiveCellChanged()
		{
			// No event when the active cell has no cell, for example after the grid has been
			// emptied.
			if (ActiveCellChanged == null)
				return;

			GridCell cell = GetCell(_activeCell);
			if (cell == null) return;

			ActiveCellChanged(this, new GridEventArgs(_activeCell.Y, _activeCell.X, cell, null));
		}

		/// <summary>
		/// Gets the data from a cell as a string
		/// </summary>
		private string GetCellData(int column, int row)
		{
			// get cell
			GridCell cell = GetCell(column, row);

			// Missing cells throw, so GetCellString and the typed getters fail for coordinates
			// outside the grid.
			if (cell != null)
				return cell.Text;
			else
				throw new Exception("Cell not found.");
		}

		/// <summary>
		/// Maximizes all cell sizes to row or column length (larger one takes precedence)
		/// </summary>
		private void MaximizeCells()
		{
			// go through all rows and add/remove cells in them

			foreach (GridRow currentRow in _rows)
			{
				// Pads rows with empty cells or trims their tail until each row has exactly one
				// cell per column.
				while (currentRow.Cells.Count < _columns.Count)
					currentRow.Cells.Add(new GridCell());
				while (currentRow.Cells.Count > _columns.Count)
					currentRow.Cells.RemoveAt(currentRow.Cells.Count - 1);
			}
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Removes cells at a certain index
		/// </summary>
		private void RemoveCells(int column)
		{
			// go through all rows and remove
			foreach (GridRow currentRow in _rows)
			{
				// Rows shorter than the removed index are left as they are.
				if (currentRow.Cells.Count > column)
					currentRow.Cells.RemoveAt(column);
			}
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Starts editing (if allowed) the current cell and returns true (or false if edit was canceled)
		/// </summary>
		private bool EditCell()
		{
			// don't continue if there is a read-only box in the area
			GridCell checkCell = GetCell(this._activeCell.X, this._activeCell.Y);

			// Read-only and missing cells never open an editor, and a CellBeginEdit handler can
			// veto the edit.
			if (checkCell == null || checkCell.ReadOnly == true) return false;

			if (CellBeginEdit != null)
			{
				CancelEventArgs args = new CancelEventArgs(false);
				CellBeginEdit(this, new GridEventArgs(this._activeCell.Y, this._activeCell.X, checkCell, checkCell.Text), args);

				if (args.Cancel) return false;
			}

			// A new borderless TextBox is created for each edit, laid over the cell and coloured
			// like it.
			TextBox editResult = new TextBox();

			Rectangle rect = GetCellRectangle(_activeCell.X, _activeCell.Y);
			editResult.Location = new Point(rect.X + 4, rect.Y + 2);
			editResult.Size = new Size(rect.Width - 4, rect.Height);
			editResult.BorderStyle = BorderStyle.None;

			editResult.Text = checkCell.Text;
			editResult.ForeColor = checkCell.ForeColor;
			editResult.BackColor = checkCell.BackColor;

			// centers the edit box vertically to fix a clipping issue with text in the boxes
			this.Controls.Add(editResult);
			// The box's real height is known only now, so it is moved down by half the spare
			// height. Example: cell height 20 and box height 13 give (20 - 13) >> 1 = 3 extra
			// pixels below the initial 2.
			editResult.Location = new Point(editResult.Location.X, editResult.Location.Y + ((rect.Height - editResult.Height) >> 1));

			editResult.Focus();
			// Recording the edit cell blocks active-cell moves until EditCellEnd resets it.
			_editCell = _activeCell;
			_editBox = editResult;
			_editBox.LostFocus += new EventHandler(editBox_LostFocus);
			_editBox.KeyDown += new KeyEventHandler(editBox_KeyDown);
			_editBox.TextChanged += new EventHandler(editBox_TextChanged);

			return true;
		}

		/// <summary>
		/// Ends editing the current cell
		/// </summary>
		private void EditCellEnd(bool cancel)
		{
			// Nothing to do when no editor is open; the collection handlers call this with cancel
			// on every row or column change.
			if (_editBox == null) return;
			_editEnding = true;

			// if not cancel, do the edit change event

			if (!cancel)
			{
				GridEventArgs args, original;
				// args and original are the same object, so an Output changed by a CellEndEdit
				// handler is what gets stored below.
				original = args = new GridEventArgs(_editCell.Y, _editCell.X, GetCell(_editCell), _editBox.Text);

				if (CellEndEdit != null)
				{
					// BeginGroup is raised only when more than one cell will receive the text.
					CancelEventArgs editResult = new CancelEventArgs(false);
					// call BeginGroup so that only one update will be called to edit all cells together
					if (BeginGroup != null && SelectedCells.Count > 1)
						BeginGroup(this, EventArgs.Empty);
					if (CellEndEdit != null)
						CellEndEdit(this, args, editResult);
					// canceling the first cell cancels the entire group edit
					if (editResult.Cancel)
					{
						// A cancelled commit returns with the editor still open and _editCell
						// unchanged, so the user can keep editing.
						if (EndGroup != null && SelectedCells.Count > 1)
							EndGroup(this, EventArgs.Empty);
						_editEnding = false;
						return;
					}
				}

				// The edited cell is written without raising CellEndEdit a second time.
				SetCellDataNoEditEvents(original.Output, _editCell.X, _editCell.Y);
			}

			// end edit
			this.Controls.Remove(_editBox);

			// _alignAllColumns stays false while the text is copied to the other selected cells
			// and turns true when one cell is left after the current one; with 3 selected cells,
			// on the second.
			_alignAllColumns = false;
			// now update all selected cells
			GridCell ancestor = GetCell(_activeCell.X, _activeCell.Y);
			int countDown = SelectedCells.Count;

			foreach (GridCell selCell in SelectedCells)
			{
				countDown--;
				if (countDown == 1)
					_alignAllColumns = true;

				// Every selected cell other than the active one gets the editor's text through
				// SetCellData, so each raises its own CellEndEdit and can be refused there.
				if (selCell != ancestor)
				{
					Point cpos = GetCellPosition(selCell);
					SetCellData(_editBox.Text, cpos.X, cpos.Y);
				}
			}
			if (EndGroup != null && SelectedCells.Count > 1)
				EndGroup(this, EventArgs.Empty);

			// The box is disposed only after its text has been copied to the other cells.
			if (_editBox != null)
			{
				_editBox.Dispose();
				_editBox = null;
			}

			_editCell = new Point(-2, -2);
			// auto size colum
			AutoResizeColumn();

			// Focus returns to the grid so keyboard navigation continues; _editEnding is cleared
			// only afterwards so the editor's LostFocus handler stays inactive.
			Focus();
			_editEnding = false;
		}

		/// <summary>
		/// Auto-resizes the row/column display
		/// </summary>
		private void AutoResizeRowColumn()
		{
			// Only the Content mode measures; other modes keep the width as set.
			if (_rowAutoSize != GridRowAutoSize.Content) return;

			float max = 0;
			Graphics g = this.CreateGraphics();
			foreach (GridRow row in _rows)
			{
				if (row.Name != "")
				{
					SizeF size = g.MeasureString(row.Name, this.Font);
					size.Width += _cellPadding;
					// Adds a full step even when the width is already a multiple. Example: text
					// 37.5 + padding 15 = 52.5; 52.5 / 20 = 2.625, plus 1 truncates to 3, giving
					// 60; text 45 gives exactly 60, which becomes 80.
					int steps = (int)((size.Width / _columnStepSize) + 1);
					size.Width = steps * _columnStepSize;
					if (size.Width > max)
						max = size.Width;
				}
			}

			// The corner text is measured the same way and can widen the column;
			// cornerCell_TextChanged calls this method for that reason.
			SizeF cornerSize = g.MeasureString(_cornerCell.Text, this.Font);
			cornerSize.Width += _cellPadding;
			int cornerSteps = (int)((cornerSize.Width / _columnStepSize) + 1);
			cornerSize.Width = cornerSteps * _columnStepSize;
			// With axis labels shown, the corner area already extends over the label strip, so
			// that much is taken off.
			if (_showAxisLabels) cornerSize.Width -= _headerHeight;
			if (cornerSize.Width > max)
				max = cornerSize.Width;

			// Leaves room for the 12-pixel checkbox that DrawRow puts in front of the name.
			if (_showCheckboxes)
				max += 16;

			Size display = DisplaySize;
			int displaySizeWidth = display.Width + _rowColumnDifference;

			// When the grid is wider than the client and the name column exceeds 100, it gives up
			// the overflow, never below 100. Example: width 700 with client 600 and max 180 gives
			// a difference of 101 and max 79, raised to 100.
			if (displaySizeWidth > this.ClientSize.Width && max > 100)
			{
				_rowColumnDifference = displaySizeWidth - this.ClientSize.Width + 1;
				max -= _rowColumnDifference;
				if (max < 100)
					max = 100;
			}
			else
				_rowColumnDifference = 0;

			// Going through the property rebuilds _offsetX.
			RowColumnWidth = (int)max;
			g.Dispose();

			// now clamp header/row name in case it would be off-screen

			if (_columns.Count > 0 && ShowRowColumn)
			{
				// Checks whether the name column and the first data column still fit side by side.
				// Example: labels shown, width 100, first column 80: 100 + 80 + 20 + 4 = 204, so a
				// 180-pixel client clamps the width to 180 - 104 = 76.
				int size = !_showAxisLabels ? _rowColumnWidth + Columns[0].Width : _rowColumnWidth + Columns[0].Width + _labelHeight + 4;

				if (this.ClientSize.Width < size)
				{
					// find new clamp
					int clampWidth;
					if (_showAxisLabels)
						clampWidth = this.ClientSize.Width - (Columns[0].Width + _labelHeight + 4);
					else
						clampWidth = this.ClientSize.Width - (Columns[0].Width + 4);

					// Below 20 only the field is set to 20, so _offsetX keeps the value set above.
					if (clampWidth >= 20)
						RowColumnWidth = clampWidth;
					else
						_rowColumnWidth = 20;
				}
			}
		}

		/// <summary>
		/// Auto-resizes a column by its index
		/// </summary>
		public void AutoResizeColumn(int column)
		{
			// column must be a valid index; the collection indexer decides what happens otherwise.
			GridColumn _column = _columns[column];

			// The flags are tested bit by bit, so Never stops every measurement even when other
			// flags are set too.
			if ((_column.AutoSize & GridColumnAutoSize.Never) > 0) return;

			if (_resizingColumn) return;
			_resizingColumn = true;

			Graphics g = this.CreateGraphics();
			SizeF size = new SizeF(0, 0);
			// 4 pixels is the width when neither the name nor the contents are measured.
			int currentWidth = 4;

			// column name
			if ((_column.AutoSize & GridColumnAutoSize.ColumnName) > 0)
			{
				// The header text gives a minimum width, rounded up to the step the same way as
				// the row names.
				size = g.MeasureString(_column.Text, this.Font);
				size.Width += _cellPadding;
				int steps = (int)((size.Width / _columnStepSize) + 1);
				size.Width = steps * _columnStepSize;
				currentWidth = (int)size.Width;
			}

			// contents
			if ((_column.AutoSize & GridColumnAutoSize.Contents) > 0)
			{
				foreach (GridRow row in _rows)
				{
					if (row.Cells.Count > column)
					{
						GridCell cell = row.Cells[column];
						// Formula cells are measured on their computed result with 2 extra pixels
						// of padding, not on their formula text.
						if (cell.Formula == true)
						{
							size = g.MeasureString(cell.GetFormulaResult(this), this.Font);
							size.Width += _cellPadding + 2;
							int steps = (int)((size.Width / _columnStepSize) + 1);
							size.Width = steps * _columnStepSize;
						}
						else
						{
							size = g.MeasureString(cell.Text, this.Font);
							size.Width += _cellPadding;
							int steps = (int)((size.Width / _columnStepSize) + 1);
							size.Width = steps * _columnStepSize;
						}
						if (size.Width > currentWidth)
							currentWidth = (int)size.Width;
					}
				}
			}

			// The column only gets the widest measured value, so it can also shrink when its texts
			// get shorter.
			if (_column.Width != currentWidth)
				_column.Width = currentWidth;

			g.Dispose();
			_resizingColumn = false;
		}

		/// <summary>
		/// Auto-resizes a column by its GridColumn object instance
		/// </summary>
		public void AutoResizeColumn(GridColumn column)
		{
			// Matches by reference and resizes every index holding that same column object.
			for (int i = 0; i < _columns.Count; i++)
			{
				if (column == _columns[i])
					AutoResizeColumn(i);
			}
		}

		/// <summary>
		/// Auto-resizes all columns
		/// </summary>
		public void AutoResizeColumn()
		{
			for (int i = 0; i < _columns.Count; i++)
				AutoResizeColumn(i);
		}

		/// <summary>
		/// Draws labels on each axis (when enabled)
		/// </summary>
		private void DrawAxisLabels(Graphics g, Rectangle client)
		{
			int x = client.X;
			int y = client.Y;

			StringFormat format = new StringFormat();
			format.Alignment = StringAlignment.Center;
			format.LineAlignment = StringAlignment.Center;

			// The column-axis strip runs from the end of the name column to the right end of the
			// displayed content; the row-axis strip runs down the left from below the header.
			Rectangle rect = new Rectangle(x + _offsetX, y, DisplaySize.Width - _offsetX - 4, _labelHeight);
			Font font = new Font(Font.Name, Font.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);

			g.FillRectangle(_labelAxisBrush, rect);
			g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Right, rect.Top);
			g.DrawLine(_labelPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
			g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
			g.DrawString(_axisLabelColumn, font, SystemBrushes.ControlText, rect, format);

			rect = new Rectangle(x, y + _offsetY, _labelHeight, DisplaySize.Height - _offsetY - 4);

			g.FillRectangle(_labelAxisBrush, rect);
			g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
			g.DrawLine(_labelPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
			g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Right, rect.Top);

			format.Alignment = StringAlignment.Center;
			format.LineAlignment = StringAlignment.Near;
			// The row label is written vertically along the strip's near end.
			format.FormatFlags = StringFormatFlags.DirectionVertical;
			g.DrawString(_axisLabelRow, font, SystemBrushes.ControlText, rect, format);

			font.Dispose();

			g.ResetTransform();
		}

		/// <summary>
		/// Draws the header withing a clipping region
		/// </summary>
		private void DrawHeader(Graphics g, Rectangle client)
		{
			int x = client.X;
			int y = client.Y;

			// With axis labels shown, the corner rectangle is moved back over the label strips so
			// it also fills the top-left square where they meet.
			Rectangle rect = new Rectangle(x, y, _offsetX, _headerHeight);
			if (_showAxisLabels)
				rect = new Rectangle(x - _labelHeight, y - _labelHeight, _offsetX, _offsetY);

			StringFormat format = new StringFormat();

			if (rect.Width > 0 && rect.Height > 0)
			{
				g.FillRectangle(_labelAxisBrush, rect);
				g.DrawLine(_labelPen, rect.Left, rect.Bottom, rect.Left, rect.Top);
				g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Right, rect.Top);

				format.Alignment = _cornerCell.HorizontalAlignment;
				format.LineAlignment = StringAlignment.Center;

				g.DrawString(_cornerCell.Text, this.Font, new SolidBrush(_cornerCell.ForeColor), rect, format);

				// Columns start after the name column only when it is shown; with it hidden they
				// start at the corner's left edge.
				if (ShowRowColumn)
					x += _rowColumnWidth;
			}

			_current.X = 0;
			foreach (GridColumn col in _columns)
			{
				rect = new Rectangle(x, y, col.Width, _headerHeight);

				// Columns left of the horizontal scroll value are counted but not drawn and do not
				// move x.
				if (_current.X >= _hscroll.Value)
				{
					g.FillRectangle(_labelBrush, rect);
					g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
					g.DrawLine(_labelPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
					g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Right, rect.Top);
					g.DrawString(col.Text, this.Font, Brushes.Black, rect, new StringFormat() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter });

					x += col.Width;
				}

				_current.X++;
			}
		}

		/// <summary>
		/// Draws a row withing a clipping region
		/// </summary>
		private void DrawRow(GridRow row, Graphics g, int x, int y)
		{
			// The row-name rectangle is reused for the cells: its X moves past the name column and
			// its Width is set per column.
			Rectangle rect = new Rectangle(x, y, _rowColumnWidth, row.Height);
			StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
			format.Alignment = StringAlignment.Near;
			format.LineAlignment = StringAlignment.Center;
			format.Trimming = StringTrimming.EllipsisPath;

			if (_showRowColumn)
			{
				g.FillRectangle(_labelBrush, rect);
				g.DrawLine(_labelPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
				g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Right, rect.Top);
				g.DrawLine(_labelPen, rect.Left, rect.Top, rect.Left, rect.Bottom);

				if (_showCheckboxes)
				{
					// Themed drawing is used when Theme reports themes as on; otherwise
					// ControlPaint draws a classic 12-pixel box, vertically centred on the row.
					if (Theme.Themed)
						_theme.DrawBackground(ThemeParts.Checkbox, g, (row.Checked ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal), new Rectangle(rect.X + 2, rect.Y + (rect.Height / 2) - 7, 12, 12));
					else
						ControlPaint.DrawCheckBox(g, rect.X + 2, rect.Y + (rect.Height / 2) - 7, 12, 12, row.Checked
							? ButtonState.Checked : ButtonState.Normal);
				}

				// The name is shifted 14 pixels right when a checkbox is in front of it.
				Rectangle nudged = rect;
				if (_showCheckboxes)
				{
					nudged.X += 14;
					nudged.Width -= 14;
				}

				format.Alignment = row.HorizontalAlignment;
				g.DrawString(row.Name, this.Font, Brushes.Black, nudged, format);
				rect.X += _rowColumnWidth;
			}

			// X becomes the column index compared with _activeCell; Y is still the row index set
			// by OnPaint.
			_current.X = 0;
			int i = 0;

			if (Columns.Count == 0) return;

			foreach (GridCell cell in row.Cells)
			{
				// Columns are looked up by the cell's index, so a row cannot hold more cells than
				// there are columns.
				rect.Width = _columns[i].Width;

				if (_current.X >= _hscroll.Value)
				{
					// Colour precedence: the cell colour, then the selection colour, then the
					// read-only colour, and for the active cell of a focused grid light green over
					// all of them.
					Color backgroundColor = cell.BackColor;

					if (IsCellSelected(cell))
						backgroundColor = Color.PaleTurquoise;
					if (cell.ReadOnly)
						backgroundColor = cell.ReadOnlyColor;


					Pen borderLine;
					// The active cell gets a 2-pixel black border and is drawn one pixel smaller,
					// so the thick line stays inside its own rectangle.
					if (_current == _activeCell)
					{
						// draw cell
						borderLine = new Pen(Color.Black, 2);
						rect.Width--;
						rect.Height--;

						// if this cell has mouse focus, do active cell style otherwise do selection style

						if (this.Focused)
							backgroundColor = Color.LightGreen;
					}
					else
						borderLine = new Pen(_lineColor);

					SolidBrush background = new SolidBrush(backgroundColor);
					SolidBrush foreground = new SolidBrush(cell.ForeColor);

					g.FillRectangle(background, rect);
					g.DrawRectangle(borderLine, rect);
					ControlPaint.DrawBorder3D(g, rect, Border3DStyle.SunkenInner);

					format.Alignment = cell.HorizontalAlignment;

					// Formula results are parsed as doubles and shown to four decimals.
					if (cell.Formula)
						g.DrawString(Double.Parse(cell.GetFormulaResult(this)).ToString("0.0000"), this.Font, foreground, rect, format);
					else
						g.DrawString(cell.Text, this.Font, foreground, rect, format);

					rect.X += _columns[i].Width;

					// Restores the height trimmed for the active cell; the width is reset at the
					// next cell anyway.
					if (borderLine.Width == 2)
						rect.Height++;

					foreground.Dispose();
					background.Dispose();
					borderLine.Dispose();
				}
				i++;
				_current.X++;
			}
		}

		/// <summary>
		/// Ensures that a certain cell is visible (does not save cell)
		/// </summary>
		private void EnsureVisible(Point cell)
		{
			// check for -1 on one axis and -2 on the other

			if (cell.X == -1 && _hscroll.Value > 0) _hscroll.Value--;
			// A -1 coordinate means a header, so the view scrolls back one step toward the first
			// row or column.
			if (cell.Y == -1 && _vscroll.Value > 0) _vscroll.Value--;

			// Only real cells go on; other negative coordinates stop here.
			if (cell.X < 0 || cell.Y < 0) return;

			// GetCellRectangle gives a zero rectangle for cells scrolled off the top or left,
			// which the loops below use to scroll back.
			Rectangle rect = GetCellRectangle(cell);
			Rectangle client = this.ClientRectangle;

			// The space under a visible horizontal bar does not count as visible.
			if (_hscroll.Visible) client.Height -= _hscroll.Height;

			// Scrolls right one column at a time until the cell's right edge fits; a grid with a
			// single column never scrolls.
			while (rect.X > client.X + client.Width && _hscroll.Value < _hscroll.Maximum && Columns.Count > 1)
			{
				_hscroll.Value++;
				rect = GetCellRectangle(cell);
			}
			while ((rect.X + rect.Width) > (client.X + client.Width) && _hscroll.Value < _hscroll.Maximum && Columns.Count > 1)
			{
				_hscroll.Value++;
				rect = GetCellRectangle(cell);
			}
			// A zero width means the cell is left of the scroll position, so the view scrolls back
			// until it appears.
			while (rect.Width == 0 && _hscroll.Value > _hscroll.Minimum && Columns.Count > 1)
			{
				_hscroll.Value--;
				rect = GetCellRectangle(cell);
			}

			// The vertical loops follow the same steps for rows.
			while (rect.Y > client.Y + client.Height && _vscroll.Value < _vscroll.Maximum && Rows.Count > 1)
			{
				_vscroll.Value++;
				rect = GetCellRectangle(cell);
			}
			while ((rect.Y + rect.Height) > (client.Y + client.Height) && _vscroll.Value < _vscroll.Maximum && Rows.Count > 1)
			{
				_vscroll.Value++;
				rect = GetCellRectangle(cell);
			}
			while (rect.Height == 0 && _vscroll.Value > _vscroll.Minimum && Rows.Count > 1)
			{
				_vscroll.Value--;
				rect = GetCellRectangle(cell);
			}
		}

		/// <summary>
		/// Updates the scrollbar to correctly reflect the columns, rows, and client size
		/// </summary>
		private void UpdateScrollbars()
		{
			// Setting Value below raises ValueChanged, whose handlers call this method again; the
			// flag makes those nested calls return at once.
			if (_updatingScroll) return;
			_updatingScroll = true;

			int rowCount = _rows.Count;
			int colCount = _columns.Count;

			// clamp values

			if (_vscroll.Value > rowCount)
				_vscroll.Value = rowCount;

			// Scroll values are kept within the number of columns and rows, for example after some
			// were removed.
			if (_hscroll.Value > colCount)
				_hscroll.Value = colCount;

			Size display = DisplaySize;
			// sizeX holds the content height and sizeY the content width.
			int sizeX = display.Height;
			int sizeY = display.Width;

			bool goHScroll;
			// The horizontal bar stays while the view is scrolled; otherwise it appears only when
			// the content is as wide as the client.
			if (_hscroll.Value > 0)
			{
				goHScroll = true;
				sizeX += _hscroll.Height;
			}
			else
			{
				if (sizeY < this.ClientSize.Width)
					goHScroll = false;
				else
				{
					goHScroll = true;
					sizeX += _hscroll.Height;
				}
			}

			bool goVScroll;
			if (_vscroll.Value > 0)
			{
				goVScroll = true;
			}
			else
			{
				// The vertical decision includes the horizontal bar's height, and a vertical bar
				// can in turn make the horizontal bar necessary by taking width away.
				if (sizeX < this.ClientSize.Height)
					goVScroll = false;
				else
				{
					goVScroll = true;
					if (sizeY + _vscroll.Width >= this.ClientSize.Width)
						goHScroll = true;
				}
			}

			// One row or column never needs scrolling, whatever its size.
			if (Rows.Count <= 1)
				goVScroll = false;
			if (Columns.Count <= 1)
				goHScroll = false;

			// Hiding a bar also returns its view to the first row or column.
			if (!goVScroll)
				_vscroll.Value = 0;

			if (!goHScroll)
				_hscroll.Value = 0;

			// The horizontal bar starts at _offsetX and ends before the vertical bar when that one
			// is shown.
			if (goVScroll)
				_hscroll.Width = this.ClientSize.Width - _offsetX - 4 - _vscroll.Width;
			else
				_hscroll.Width = this.ClientSize.Width - _offsetX - 4;

			_hscroll.Location = new Point(_offsetX, this.ClientSize.Height - _hscroll.Height);

			if (goHScroll)
				_vscroll.Height = this.ClientSize.Height - 4 - _hscroll.Height;
			else
				_vscroll.Height = this.ClientSize.Height - 4;

			int clientHeight = this.ClientSize.Height - _offsetY - 4;
			if (goHScroll) clientHeight -= _hscroll.Height;

			// Counts back from the last row how many rows fit in the visible height; rowCount is
			// left as the number that must be scrolled past to see the end. The column loop below
			// does the same with widths.
			for (int i = _rows.Count - 1; i >= 0; i--)
			{
				GridRow row = _rows[i];
				if (clientHeight - row.Height > 0)
				{
					clientHeight -= row.Height;
					rowCount--;
				}
			}

			int clientWidth = this.ClientSize.Width - _offsetX - 4;

			for (int i = _columns.Count - 1; i >= 0; i--)
			{
				GridColumn col = _columns[i];

				if (clientWidth - col.Width > 0)
				{
					clientWidth -= col.Width;
					colCount--;
				}
			}

			int x = 0;
			int y = 0;

			if (goHScroll)
			{
				int visibleCount = 0;
				int current = _offsetX;

				// Counts the columns that fit from the current scroll position; x is that count
				// minus one, but at least 1, and becomes the page size.
				for (int i = _hscroll.Value; i < Columns.Count; i++)
				{
					current += Columns[i].Width;
					if (current <= this.ClientSize.Width)
						visibleCount++;
					else
						break;
				}

				if (visibleCount <= 1)
					visibleCount = 2;

				x = visibleCount - 1;
			}

			if (goVScroll)
			{
				int visibleCount = 0;
				int current = _offsetY;

				for (int i = _vscroll.Value; i < Rows.Count; i++)
				{
					current += Rows[i].Height;
					if (current <= this.ClientSize.Height)
						visibleCount++;
					else
						break;
				}

				if (visibleCount <= 1)
					visibleCount = 2;

				y = visibleCount - 1;
			}

			// Makes colCount the highest value the user can scroll to, since a scrollbar reaches
			// at most Maximum - LargeChange + 1. Example: ten 50-pixel columns, _offsetX 120,
			// client 400: five columns fit at the end, so colCount is 5, x is 4, Maximum 8 and the
			// reachable top value 5.
			if (colCount + x - 1 > 0)
				_hscroll.Maximum = colCount + x - 1;

			if (rowCount + y - 1 > 0)
				_vscroll.Maximum = rowCount + y - 1;

			// Page sizes are the visible counts minus one, so a page step keeps one row or column
			// of overlap.
			_hscroll.LargeChange = x;
			_vscroll.LargeChange = y;

			_hscroll.Visible = goHScroll;
			_vscroll.Visible = goVScroll;

			_updatingScroll = false;
		}

		/// <summary>
		/// Focuses the edit cell if it is not null
		/// </summary>
		public void FocusEdit()
		{
			// Does nothing when no edit is open.
			if (_editBox == null) return;
			_editBox.Focus();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Checks to see if a certain row is vertically visible (does not account for horizontal visibility)
		/// </summary>
		public bool IsVisible(GridRow row)
		{
			// Walks from the first visible row, adding heights until the client height is passed;
			// rows above the scroll position are not visible.
			int currentDistance = _offsetY;

			for (int i = _vscroll.Value; i < _rows.Count; i++)
			{
				GridRow scanRow = _rows[i];

				if (scanRow == row)
					return true;

				currentDistance += scanRow.Height;
				if (currentDistance > this.ClientSize.Height) return false;
			}

			return false;
		}

		/// <summary>
		/// Ensures a cell is visible by cell instance
		/// </summary>
		public void EnsureVisible(GridCell cell)
		{
			EnsureVisible(GetCellPosition(cell));
		}

		/// <summary>
		/// Copies all selections to clipboard
		/// </summary>
		public void Copy()
		{
			// allow copying cells as well
			if (_selection.Count == 0 && _activeCell.X >= 0 && _activeCell.Y >= 0)
			{
				// With no selection only the active cell's text is copied, without tabs or a line
				// break.
				Clipboard.SetDataObject(GetCellString(_activeCell.X, _activeCell.Y));
			}
			else if (_selection.Count == 1)
			{
				// One selection is copied as tab-separated columns with CRLF after every row.
				// Example: a 2-by-2 area with a, b, c, d gives "a\tb\r\nc\td\r\n". With several
				// selections nothing is copied.
				GridSelection sel = _selection[0];
				string final = "";

				if (sel != null)
				{
					for (int y = sel.Row; y < sel.Row + sel.Height; y++)
					{
						for (int x = sel.Column; x < sel.Column + sel.Width; x++)
						{
							if (GetCellString(x, y) != null)
								final += GetCellString(x, y);

							if (x + 1 < sel.Column + sel.Width)
								final += "\t";
						}
						final += "\r\n";
					}
				}
				if (final == null) return;

				Clipboard.SetDataObject(final);
			}
		}

		/// <summary>
		/// Pastes in the clipboard (only if it is text)
		/// </summary>
		public void Paste()
		{
			if (_activeCell.X < 0 || _activeCell.Y < 0)
				return;

			// Only text data is used; other clipboard formats leave the grid unchanged.
			IDataObject clip = Clipboard.GetDataObject();
			string paste = null;

			if (clip.GetDataPresent(Data.Text))
				paste = (string)clip.GetData(Data.Text);

			if (paste == null) return;

			// Every write below goes through SetCellData, so BeginGroup and EndGroup bracket all
			// the per-cell CellEndEdit events.
			if (BeginGroup != null)
				BeginGroup(this, EventArgs.Empty);

			int i = 0;
			string result = "";
			int errors = 0;
			int row = _activeCell.Y;
			int column = _activeCell.X;

			// Parses tab-separated fields and line breaks, writing from the active cell right and
			// down. Example: "1\t2\r\n3\t4" at (0, 0) writes 1 to (0, 0), 2 to (1, 0), 3 to (0, 1)
			// and 4 to (1, 1).
			while (i < paste.Length)
			{
				if (paste[i] == '\t')
				{
					// An empty field is counted for the message below and leaves its cell
					// unchanged; fields landing outside the grid or on read-only cells are skipped
					// without being counted.
					if (result == "") errors++;
					else
						if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
							SetCellData(result, column, row);
					result = "";
					column++;
				}
				else if (paste[i] == '\r' || paste[i] == '\n')
				{
					// A line ending straight after a tab does not write again, because that field
					// was already handled at the tab.
					if (i > 0 && paste[i - 1] != '\t')
					{
						if (result == "") errors++;
						else
							if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
								SetCellData(result, column, row);
					}
					result = "";
					column = _activeCell.X;
					row++;

					// CRLF counts as one line break, so the LF is skipped.
					if (i + 1 < paste.Length && paste[i + 1] == '\n')
						i++;
				}
				else result += paste[i];
				i++;
			}

			// Text after the last separator is written too, so clipboard text without a trailing
			// newline still fills its last cell.
			if (result != "")
				if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
					SetCellData(result, column, row);

			if (EndGroup != null)
				EndGroup(this, EventArgs.Empty);

			if (errors > 0)
				MessageBox.Show(String.Format("Pasted data contained {0} empty cells.\nThese cells were skipped and no adjustment made", errors),
					"Paste", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Pastes in the clipboard - with a special filter to add the clipboard to the grid
		/// </summary>
		public void PasteSpecialAdd(bool subtract)
		{
			// Parses the clipboard like Paste but adds each number to the existing value, or
			// subtracts it when subtract is true.
			if (_activeCell.X < 0 || _activeCell.Y < 0)
				return;

			IDataObject clip = Clipboard.GetDataObject();
			string paste = null;

			if (clip.GetDataPresent(Data.Text))
				paste = (string)clip.GetData(Data.Text);

			if (paste == null) return;

			if (BeginGroup != null)
				BeginGroup(this, EventArgs.Empty);

			int i = 0;
			string result = "";
			int errors = 0;
			int row = _activeCell.Y;
			int column = _activeCell.X;

			while (i < paste.Length)
			{
				if (paste[i] == '\t')
				{
					// Here the read-only and range check comes first, so empty fields are counted
					// only for cells that exist and accept data.
					if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
					{
						if (result == "") errors++;
						// A value that cannot be parsed shows a message and stops the paste at
						// that cell; cells written before it keep their new values.
						if (!AddToCell(ref result, column, row, subtract)) return;
						SetCellData(result, column, row);
					}
					result = "";
					column++;
				}
				else if (paste[i] == '\r' || paste[i] == '\n')
				{
					if (i > 0 && paste[i - 1] != '\t')
						if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
						{
							if (result == "") errors++;
							if (!AddToCell(ref result, column, row, subtract)) return;
							SetCellData(result, column, row);
						}
					result = "";
					column = _activeCell.X;
					row++;

					if (i + 1 < paste.Length && paste[i + 1] == '\n')
						i++;
				}
				else result += paste[i];
				i++;
			}

			if (result != "")
				if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
				{
					if (result == "") errors++;
					if (!AddToCell(ref result, column, row, subtract)) return;
					SetCellData(result, column, row);
				}

			if (EndGroup != null)
				EndGroup(this, EventArgs.Empty);

			if (errors > 0)
				MessageBox.Show(String.Format("Pasted data contained {0} empty cells.\nThese cells were skipped and no adjustment made", errors),
					"Paste Special", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private bool AddToCell(ref string token, int col, int row, bool subtract)
		{
			// The cell text and the token are parsed with double.Parse under the current culture.
			string cellstring = GetCellString(col, row);
			double cellValue;
			double incrValue;
			double result;

			try
			{
				cellValue = double.Parse(cellstring);
			}
			catch
			{
				MessageBox.Show(new Form() { TopMost = true }, "Error converting original file data into a valid numeric value: " + token, "Error", MessageBoxButtons.OK);
				return false;
			}

			// An empty token writes the cell's own value back, normalised through double
			// formatting, for example "1.50" becomes "1.5".
			if (token == "")
			{
				token = cellValue.ToString();
				return true;
			}
			else
			{
				try
				{
					incrValue = double.Parse(token);
				}
				catch
				{
					MessageBox.Show(new Form() { TopMost = true }, "Error converting clip-board data into a valid numeric value: " + token, "Error", MessageBoxButtons.OK);
					return false;
				}

				// Example: cell 10 and token 2.5 give 12.5, or 7.5 when subtracting.
				if (subtract)
					result = cellValue - incrValue;
				else
					result = cellValue + incrValue;

				token = result.ToString();
				return true;
			}
		}

		/// <summary>
		/// Pastes in the clipboard - with a special filter to multiply the grid by the clipboard
		/// </summary>
		public void PasteSpecialMultiply(bool half, bool percent, bool average)
		{
			// Parses the clipboard like Paste but combines each number with the existing value
			// through MultiplyCell's modes.
			if (_activeCell.X < 0 || _activeCell.Y < 0)
				return;

			IDataObject clip = Clipboard.GetDataObject();
			string paste = null;

			if (clip.GetDataPresent(Data.Text))
				paste = (string)clip.GetData(Data.Text);

			if (paste == null) return;

			if (BeginGroup != null)
				BeginGroup(this, EventArgs.Empty);

			int i = 0;
			string result = "";
			int errors = 0;
			int row = _activeCell.Y;
			int column = _activeCell.X;

			while (i < paste.Length)
			{
				if (paste[i] == '\t')
				{
					if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
					{
						if (result == "") errors++;
						// Parse failures stop the paste at this cell, as in PasteSpecialAdd.
						if (!MultiplyCell(ref result, column, row, half, percent, average)) return;
						SetCellData(result, column, row);
					}
					result = "";
					column++;
				}
				else if (paste[i] == '\r' || paste[i] == '\n')
				{
					if (i > 0 && paste[i - 1] != '\t')
						if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
						{
							if (result == "") errors++;
							if (!MultiplyCell(ref result, column, row, half, percent, average)) return;
							SetCellData(result, column, row);
						}
					result = "";
					column = _activeCell.X;
					row++;

					if (i + 1 < paste.Length && paste[i + 1] == '\n')
						i++;
				}
				else result += paste[i];
				i++;
			}

			if (result != "")
				if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
				{
					if (result == "") errors++;
					if (!MultiplyCell(ref result, column, row, half, percent, average)) return;
					SetCellData(result, column, row);
				}

			if (EndGroup != null)
				EndGroup(this, EventArgs.Empty);

			if (errors > 0)
				MessageBox.Show(String.Format("Pasted data contained {0} empty cells.\nThese cells were skipped and no adjustment made", errors),
					"Paste Special", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private bool MultiplyCell(ref string token, int col, int row, bool half, bool percent, bool average)
		{
			double result = 0;
			string cellstring = GetCellString(col, row);
			double cellValue, incrValue;

			try
			{
				cellValue = double.Parse(cellstring);
			}
			catch
			{
				MessageBox.Show(new Form() { TopMost = true }, "Error converting original file data into a valid numeric value: " + token, "Error", MessageBoxButtons.OK);
				return false;
			}

			if (token == "")
			{
				token = cellValue.ToString();
				return true;
			}
			else
			{
				try
				{
					incrValue = double.Parse(token);
				}
				catch
				{
					MessageBox.Show(new Form() { TopMost = true }, "Error converting clip-board data into a valid numeric value: " + token, "Error", MessageBoxButtons.OK);
					return false;
				}

				// Average takes precedence over the other flags. Example with cell 200 and token
				// 10: average 105, plain 2000, half 200 × 5.5 = 1100, percent 200 × 1.1 = 220,
				// half and percent 200 × 1.05 = 210.
				if (average)
					result = (cellValue + incrValue) * 0.5;
				else if (half == false && percent == false)
					result = cellValue * incrValue;
				else if (half == true && percent == false)
					result = cellValue * ((incrValue + 1) * .5);
				else if (half == false && percent == true)
					result = cellValue * ((incrValue / 100.0) + 1);
				else if (half == true && percent == true)
					result = cellValue * ((incrValue * .5 / 100.0) + 1);

				token = result.ToString();
				return true;
			}
		}

		/// <summary>
		/// Pastes in the clipboard upside-down
		/// </summary>
		public void PasteFlipped()
		{
			if (_activeCell.X < 0 || _activeCell.Y < 0)
				return;

			IDataObject clip = Clipboard.GetDataObject();
			string paste = null;

			if (clip.GetDataPresent(Data.Text))
				paste = (string)clip.GetData(Data.Text);

			if (paste == null) return;

			if (BeginGroup != null)
				BeginGroup(this, EventArgs.Empty);

			int i = 0;
			string result = "";
			int errors = 0;
			int row = _activeCell.Y;
			int column = _activeCell.X;

			// Only the two-character CRLF separates lines, and empty lines are dropped; a bare LF
			// stays inside a field.
			string[] list = paste.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

			// Lines are written last to first starting at the active row. Example: "a\r\nb" pasted
			// at row 5 puts b in row 5 and a in row 6.
			for (int lc = list.Length - 1; lc >= 0; lc--)
			{
				string paste1 = list[lc];
				while (i < paste1.Length)
				{
					if (paste1[i] == '\t')
					{
						if (result == "") errors++;
						else
							if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
								SetCellData(result, column, row);
						result = "";
						column++;
					}
					else result += paste1[i];
					i++;
				}

				// Writes the line's last field, which has no tab after it.
				if (result != "")
					if (IsCellAt(row, column) && !GetCell(column, row).ReadOnly)
						SetCellData(result, column, row);

				// i and the field buffer are reset for the next line, and the column returns to
				// the active cell's column.
				i = 0;
				result = "";
				column = _activeCell.X;
				row++;
			}
			if (EndGroup != null)
				EndGroup(this, EventArgs.Empty);

			if (errors > 0)
				MessageBox.Show(String.Format("Pasted data contained {0} empty cells.\nThese cells were skipped and no adjustment made", errors),
					"Paste", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Gets whether a cell is selected
		/// </summary>
		public bool IsCellSelected(GridCell cell)
		{
			// GetCellPosition throws for a cell that is not in the grid.
			Point pos = this.GetCellPosition(cell);
			return IsCellSelected(pos.Y, pos.X);
		}

		/// <summary>
		/// Gets whether a cell is selected
		/// </summary>
		public bool IsCellSelected(int row, int column)
		{
			foreach (GridSelection current in _selection)
			{
				if (current.Contains(row, column))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Selects all cells
		/// </summary>
		public void SelectAll()
		{
			DeselectAll();
			// One selection covers the whole grid, replacing any others.
			_selection.Add(new GridSelection(0, 0, _columns.Count, _rows.Count));
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Selects a row
		/// </summary>
		public void SelectRow(int row)
		{
			// Adds a full-width selection without clearing earlier ones; callers deselect first
			// when they want the row alone.
			_selection.Add(new GridSelection(row, 0, _columns.Count, 1));
			TriggerActiveCellChanged();
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Selects a column
		/// </summary>
		public void SelectColumn(int column)
		{
			// Adds a full-height selection without clearing earlier ones.
			_selection.Add(new GridSelection(0, column, 1, _rows.Count));
			TriggerActiveCellChanged();
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Selects an area
		/// </summary>
		public void SelectArea(int sx, int sy, int ex, int ey)
		{
			SelectArea(new Point(sx, sy), new Point(ex, ey));
		}

		/// <summary>
		/// Selects an area
		/// </summary>
		public void SelectArea(Point start, Point end)
		{
			// A single cell gives no selection; the active cell alone then stands for it in
			// SelectedCells.
			if (end.X == start.X && end.Y == start.Y) return;

			int width = end.X - start.X;
			int height = end.Y - start.Y;
			int right = start.X;
			int bottom = start.Y;

			// adjust values to properly display area from top left to bottom right
			if (height < 0)
			{
				// After these swaps, bottom and right hold the smaller row and column, the
				// top-left corner of the area.
				height = -height;
				bottom = end.Y;
			}
			if (width < 0)
			{
				width = -width;
				right = end.X;
			}

			// add 1 to each area so the difference is the same as the end

			int w = height + 1;
			// w holds the row span and h the column span; both are passed in the order SelectRow
			// and SelectColumn use: row, column, column count, row count. Example: start (3, 5),
			// end (1, 2) gives row 2, column 1, 3 columns and 4 rows.
			int h = width + 1;

			// Areas with a header or outside corner are not added; row and column headers are
			// handled by the callers through whole-row or whole-column bounds.
			if (right < 0 || bottom < 0)
				return; // only support column-only or row-only for now

			_selection.Add(new GridSelection(bottom, right, h, w));
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Clears all cell selections
		/// </summary>
		public void DeselectAll()
		{
			_selection.Clear();
			if (_updating) return;
			Invalidate();
		}

		#endregion

		#region Accessors

		/// <summary>
		/// Gets the position of a cell object
		/// </summary>
		public Point GetCellPosition(GridCell cell)
		{
			// Finds the cell by reference, scanning rows top to bottom; throws when the cell
			// belongs to no row.
			int y = 0;

			foreach (GridRow currentRow in _rows)
			{
				int x = 0;

				foreach (GridCell currentCell in currentRow.Cells)
				{
					if (currentCell == cell) return new Point(x, y);
					x++;
				}
				y++;
			}
			throw new Exception("Cell not found.");
		}

		/// <summary>
		/// Checks existence of a cell (if the internal GetCell(column,row) is not null, this returns true)
		/// </summary>
		public bool IsCellAt(int row, int column)
		{
			// Takes (row, column) while GetCell takes (column, row).
			return GetCell(column, row) != null;
		}

		/// <summary>
		/// Checks if cell is null rather than an empty string
		/// </summary>
		public bool IsCellNull(int row, int column)
		{
			GridCell cell = GetCell(column, row);

			// Distinguishes a cell whose text is null from one holding an empty string; a missing
			// cell throws.
			if (cell != null) return cell.Text == null;
			else
				throw new Exception("Cell not found.");
		}

		/// <summary>
		/// Sets a cell's background color
		/// </summary>
		public void SetCellBackColor(Color color, int row, int column)
		{
			// A missing cell is ignored silently, unlike the data methods, which throw.
			GridCell cell = GetCell(column, row);
			if (cell == null) return;
			cell.BackColor = color;

			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Sets a cell's font color
		/// </summary>
		public void SetCellForeColor(Color color, int row, int column)
		{
			GridCell cell = GetCell(column, row);
			if (cell == null) return;
			cell.ForeColor = color;

			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Sets the row name for a row
		/// </summary>
		public void SetRowName(int row, string name)
		{
			this.Rows[row].Name = name;
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Sets the column name for a column
		/// </summary>
		public void SetColumnName(int column, string name)
		{
			this.Columns[column].Text = name;
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Starts the update batch process - no repainting on column/row changes until EndUpdate()
		/// </summary>
		public void BeginUpdate()
		{
			// A single flag, not a counter, so the first EndUpdate turns repainting back on even
			// after nested BeginUpdate calls.
			_updating = true;
		}

		/// <summary>
		/// Ends the update batch process - repaints results
		/// </summary>
		public void EndUpdate()
		{
			_updating = false;
			Invalidate();
		}

		/// <summary>
		/// Adds a number of columns to the display
		/// </summary>
		public void AddColumn(int columns)
		{
			// New names continue from the current count. Example: with 3 columns, AddColumn(2)
			// adds "Column 4" and "Column 5".
			int col = _columns.Count + 1;
			for (int i = 0; i < columns; i++)
				_columns.Add(new GridColumn() { Text = "Column " + (col++).ToString() });
			// Pads every row with empty cells for the new columns.
			MaximizeCells();
		}

		/// <summary>
		/// Adds one column to the display
		/// </summary>
		public void AddColumn()
		{
			AddColumn(1);
		}

		/// <summary>
		/// Removes a column by index
		/// </summary>
		public void RemoveColumn(int column)
		{
			// The column object is removed first, then the cell at that index from every row.
			_columns.RemoveAt(column);
			RemoveCells(column);
		}

		/// <summary>
		/// Removes a column by name
		/// </summary>
		public void RemoveColumn(string name)
		{
			// Only the first column with a matching header text is removed.
			for (int i = 0; i < _columns.Count; i++)
			{
				if (_columns[i].Text == name)
				{
					RemoveColumn(i);
					return;
				}
			}
		}

		/// <summary>
		/// Adds a number of rows to the display
		/// </summary>
		public void AddRow(int rows)
		{
			for (int i = 0; i < rows; i++)
			{
				// Each row gets one cell per current column before it is added to the collection.
				GridRow newRow = new GridRow();
				for (int j = 0; j < _columns.Count; j++)
					newRow.Cells.Add(new GridCell());
				_rows.Add(newRow);
			}
			if (_updating) return;
			Invalidate();
		}

		/// <summary>
		/// Adds one row to the display
		/// </summary>
		public void AddRow()
		{
			AddRow(1);
		}

		/// <summary>
		/// Converts from a screen point to a cell point
		/// </summary>
		public Point PointToCell(int x, int y)
		{
			return PointToCell(new Point(x, y));
		}

		/// <summary>
		/// Converts from a screen point to a cell point
		/// </summary>
		public Point PointToCell(Point pt)
		{
			// Returns a cell coordinate, using -1 for a point over a header or the axis strips and
			// -2 for a point past the last row or column.
			int x = 0;
			int y = 0;
			int tempOffsetY = _vscroll.Value;
			int tempOffsetX = _hscroll.Value;

			Point result = new Point(-2, -2);

			if (pt.Y < _offsetY)
			{
				result.Y = -1;
			}
			else
			{
				// Rows above the scroll value are passed over without using any height. Example:
				// _offsetY 40, 20-pixel rows, scroll 2, y 65: rows 0 and 1 are skipped, row 2
				// covers 40-60, and row 3 covers 60-80, so Y is 3.
				int _current = _offsetY;
				foreach (GridRow row in _rows)
				{
					if (pt.Y < (_current + row.Height) && tempOffsetY == 0)
					{
						result.Y = y;
						break;
					}
					y++;
					if (tempOffsetY == 0)
						_current += row.Height;
					else
						tempOffsetY--;
				}
			}

			// A point left of _offsetX counts as the row-name column only when that column is
			// shown.
			if (_showRowColumn && pt.X < _offsetX)
			{
				result.X = -1;
			}
			else
			{
				int _current = _offsetX;
				foreach (GridColumn col in _columns)
				{
					// x stops advancing once a column contains the point, so later columns assign
					// the same index again. Example: _offsetX 140, widths 60 and 80, no scroll, x
					// 210: column 0 ends at 200, column 1 ends at 280, so X is 1.
					if (pt.X < (_current + col.Width) && tempOffsetX == 0) result.X = x;
					else x++;
					if (tempOffsetX == 0)
						_current += col.Width;
					else
						tempOffsetX--;
				}
			}

			return result;
		}

		/// <summary>
		/// Gets a cell's client rectangle
		/// </summary>
		public Rectangle GetCellRectangle(GridCell cell)
		{
			return GetCellRectangle(GetCellPosition(cell));
		}

		/// <summary>
		/// Gets a cell's client rectangle
		/// </summary>
		public Rectangle GetCellRectangle(Point pt)
		{
			return GetCellRectangle(pt.X, pt.Y);
		}

		private Rectangle GetCellRectangle(int column, int row)
		{
			// Walks columns and rows like PointToCell, skipping those before the scroll positions,
			// and returns client coordinates.
			int tempOffsetY = _vscroll.Value;
			int tempOffsetX = _hscroll.Value;

			int c = 0, r = 0;

			int x = _offsetX;
			int y = _offsetY;

			Rectangle result = new Rectangle();

			foreach (GridColumn col in _columns)
			{
				// A column scrolled off the left never matches, so its rectangle keeps X 0 and
				// Width 0; EnsureVisible relies on that. Example: 60-pixel columns, _offsetX 120,
				// scroll 1: column 2 gives X 180, width 60.
				if (c == column && tempOffsetX == 0)
				{
					result.X = x;
					result.Width = col.Width;
					break;
				}

				c++;

				if (tempOffsetX == 0)
					x += col.Width;
				else
					tempOffsetX--;
			}

			foreach (GridRow _row in _rows)
			{
				if (r == row && tempOffsetY == 0)
				{
					result.Y = y;
					result.Height = _row.Height;
					break;
				}

				r++;

				if (tempOffsetY == 0) y += _row.Height;
				else tempOffsetY--;
			}

			// Out-of-range or scrolled-off indices leave their part of the rectangle at zero.
			return result;
		}

		/// <summary>
		/// Gets a cell instance by client screen position
		/// </summary>
		public GridCell GetCell(Point pt)
		{
			// pt is a cell coordinate, X the column and Y the row, as returned by PointToCell, not
			// a pixel position.
			return GetCell(pt.X, pt.Y);
		}

		/// <summary>
		/// Gets a cell instance by cell location
		/// </summary>
		public GridCell GetCell(int column, int row)
		{
			int r = 0, c = 0;
			// Header and outside values return null, as do rows past the end and columns past that
			// row's cell count.
			if (column < 0 || row < 0) return null;

			foreach (GridRow _row in _rows)
			{
				if (r == row && c == 0)
					return _row.Cells.Count > column ? _row.Cells[column] : null;

				r++;
				if (c > 0) c--;
			}

			return null;
		}

		#region data put

		/// <summary>
		/// Sets the data of a row and column in a row to a string
		/// </summary>
		public void SetCellData(string data, int column, int row)
		{
			// get cell
			GridCell cell = GetCell(column, row);

			// Writing to a missing cell throws instead of being ignored.
			if (cell == null)
				throw new Exception("Cell not found.");

			CancelEventArgs cancelArg = new CancelEventArgs();
			GridEventArgs endArg = new GridEventArgs(row, column, cell, data);

			// A CellEndEdit handler can cancel the write or change endArg.Output, which is what
			// gets stored.
			if (CellEndEdit != null)
				CellEndEdit(this, endArg, cancelArg);

			if (cancelArg.Cancel) return;

			// The string is stored as given, without the precision provider; the typed overloads
			// below convert first.
			cell.Text = endArg.Output;
			if (CellDataChanged != null)
				CellDataChanged(this, new GridEventArgs(row, column, cell, null));
		}

		public void SetCellData(double data, int column, int row)
		{
			// Typed overloads format the value with the precision provider and then go through the
			// same event path as strings.
			SetCellData(_precision.ToString(data), column, row);
		}
		public void SetCellData(double data, int column, int row, ref bool isBinary)
		{
			// The isBinary flag is passed on to the provider by reference, so the provider can
			// change it for the caller.
			SetCellData(_precision.ToString(data, ref isBinary), column, row);
		}
		public void SetCellData(float data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(int data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(uint data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(long data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(ulong data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(short data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(ushort data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(byte data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(sbyte data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(object data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		public void SetCellData(bool data, int column, int row)
		{
			SetCellData(_precision.ToString(data), column, row);
		}

		#endregion

		#region Data getting

		public string GetCellString(int column, int row)
		{
			return GetCellData(column, row);
		}

		public long GetCellInt64(int column, int row)
		{
			// The typed getters use the standard Parse methods, so non-numeric text throws
			// FormatException and a missing cell throws from GetCellData.
			return long.Parse(GetCellData(column, row));
		}

		public ulong GetCellUInt64(int column, int row)
		{
			return ulong.Parse(GetCellData(column, row));
		}

		public int GetCellInt32(int column, int row)
		{
			return int.Parse(GetCellData(column, row));
		}

		public uint GetCellUInt32(int column, int row)
		{
			return uint.Parse(GetCellData(column, row));
		}

		public short GetCellInt16(int column, int row)
		{
			return short.Parse(GetCellData(column, row));
		}

		public ushort GetCellUInt16(int column, int row)
		{
			return ushort.Parse(GetCellData(column, row));
		}

		public byte GetCellByte(int column, int row)
		{
			return byte.Parse(GetCellData(column, row));
		}

		public bool GetCellBool(int column, int row)
		{
			return bool.Parse(GetCellData(column, row));
		}

		public double GetCellDouble(int column, int row)
		{
			return double.Parse(GetCellData(column, row));
		}

		public float GetCellSingle(int column, int row)
		{
			return float.Parse(GetCellData(column, row));
		}

		#endregion

		public void FillCellDataDown(bool[] data, int column, int row)
		{
			int i = 0;
			// Writes consecutive rows downward from the given row until the data or the rows run
			// out. Example: with 5 rows, starting at row 3 with 4 values, rows 3 and 4 are written
			// and the other values are ignored.
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(object[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(sbyte[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(string[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(double[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(float[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(int[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(uint[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(long[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(ulong[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(short[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(ushort[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		public void FillCellDataDown(byte[] data, int column, int row)
		{
			int i = 0;
			while (row < _rows.Count && i < data.Length)
				SetCellData(data[i++], column, row++);
		}

		#endregion
		#endregion

		#region Protected method

		/// <summary>
		/// Empty hook run after the grid has scrolled the new active cell into view; derived
		/// classes can override it.
		/// </summary>
		protected virtual void OnActiveCellChanged(GridEventArgs e)
		{
		}

		#endregion

		#region Event

		private void editBox_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter in the editor commits the edit.
			if (e.KeyCode != Keys.Enter) return;
			EditCellEnd(false);
		}

		private void editBox_TextChanged(object sender, EventArgs e)
		{

			if (CellTextChanged == null)
				return;

			// Passes the editor's current text on every keystroke, before anything is written to
			// the cell.
			CellTextChanged(this, new GridEventArgs(_editCell.Y, _editCell.X, GetCell(_editCell), _editBox.Text));
		}

		private void columns_ColumnAdded(object sender, EventArgs e)
		{
			// An open edit is dropped without saving because column indices may have shifted, then
			// columns are resized and the scrollbars recalculated.
			if (!_updating) Invalidate();
			EditCellEnd(true);
			AutoResizeColumn();
			if (ColumnsChanged != null) ColumnsChanged(this, new EventArgs());
			UpdateScrollbars();
		}

		private void columns_ColumnChanged(object sender, EventArgs e)
		{
			// Only the row-name column and scrollbars are recalculated here; an open edit stays
			// open.
			if (!_updating) Invalidate();
			if (_autoSizeRowColumn) AutoResizeRowColumn();
			if (ColumnsChanged != null) ColumnsChanged(this, new EventArgs());
			UpdateScrollbars();
		}

		private void columns_ColumnRemoved(object sender, EventArgs e)
		{
			if (!_updating) Invalidate();
			AutoResizeColumn();
			EditCellEnd(true);
			if (ColumnsChanged != null) ColumnsChanged(this, new EventArgs());
			UpdateScrollbars();
		}

		void rows_RowAdded(object sender, EventArgs e)
		{
			// Row additions cancel an open edit and resize columns because new cells can change
			// the widest content.
			if (!_updating) Invalidate();
			EditCellEnd(true);
			AutoResizeColumn();
			if (RowsChanged != null) RowsChanged(this, new EventArgs());
			UpdateScrollbars();
		}

		void rows_RowChanged(object sender, EventArgs e)
		{
			// Row changes only resize the name column, when AutoSizeRowColumn is on, and repaint;
			// scrollbars are left as they are.
			if (_autoSizeRowColumn) AutoResizeRowColumn();
			if (!_updating) Invalidate();
			if (RowsChanged != null) RowsChanged(this, new EventArgs());
		}

		void rows_RowRemoved(object sender, EventArgs e)
		{
			// Row removals follow the same steps as additions.
			if (!_updating) Invalidate();
			EditCellEnd(true);
			AutoResizeColumn();
			if (RowsChanged != null) RowsChanged(this, new EventArgs());
			UpdateScrollbars();
		}

		private void vscroll_ValueChanged(object sender, EventArgs e)
		{
			// Recomputes the bar sizes, which can clamp the new value; the _updatingScroll guard
			// stops the resulting nested ValueChanged calls.
			UpdateScrollbars();

			// update edit text if visible
			if (_editBox != null)
			{
				// The editor is hidden when its row has scrolled above the view and moved to the
				// cell's new rectangle.
				if (this._editCell.Y < _vscroll.Value)
					_editBox.Visible = false;
				else
					_editBox.Visible = true;

				Rectangle rect = GetCellRectangle(_editCell);
				_editBox.Location = new Point(rect.X + 4, rect.Y + 5);
			}

			Invalidate();
		}

		private void hscroll_ValueChanged(object sender, EventArgs e)
		{
			// Same steps as the vertical handler, using the edit cell's column.
			UpdateScrollbars();

			// update edit text if visible
			if (_editBox != null)
			{
				if (this._editCell.X < _hscroll.Value)
					_editBox.Visible = false;
				else
					_editBox.Visible = true;

				Rectangle rect = GetCellRectangle(_editCell);
				_editBox.Location = new Point(rect.X + 4, rect.Y + 5);
			}

			Invalidate();
		}

		private void Grid_ActiveCellChanged(object sender, GridEventArgs e)
		{
			// Runs for every active-cell change because the constructor subscribes it.
			EnsureVisible(_activeCell);
			OnActiveCellChanged(e);
		}

		private void cornerCell_TextChanged(object sender, EventArgs e)
		{
			// The corner text takes part in the row-name width, so changing it remeasures that
			// column.
			AutoResizeRowColumn();
		}

		private void editBox_LostFocus(object sender, EventArgs e)
		{
			// While EditCellEnd runs, focus leaving the box is ignored; any other loss of focus
			// discards the edit.
			if (_editEnding)
				return;

			EditCellEnd(true);
		}
		#endregion
	}
}
