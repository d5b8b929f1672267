using System;
using System.Windows.Forms;
using System.Drawing;

namespace Evrivik.Windows.Forms.Grid2
{
	/// <summary>
	/// Represents a column in the grid.
	/// </summary>
	public class Column
	{
		#region Events
		public event EventHandler AutoSizeChanged;
		public event EventHandler TextChanged;
		public event EventHandler WidthChanged;
		public event EventHandler HorizontalAlignmentChanged;
		public event EventHandler VerticalAlignmentChanged;
		public event EventHandler BackColorChanged;
		public event EventHandler ForeColorChanged;
		public event EventHandler MinimumWidthChanged;
		#endregion

		// Data members
		private string _text = "";
		private Grid _parent;
		private Size _requiredSize = new Size(0, 0);
		/// <summary>
		/// Starting width in pixels, used until auto-sizing or the caller changes it.
		/// </summary>
		private int _displayWidth = 100;
		private HorizontalTextAlign _horizontalAlign = HorizontalTextAlign.Center;
		private VerticalTextAlign _verticalAlign = VerticalTextAlign.Center;
		private Color _backColor = Color.LightGreen;
		private Color _foreColor = Color.Black;
		private int _cellDataWidth;
		private int _minimumWidth = 20;
		private ColumnAutoSize _autoSize;
		private int _index = -1;
		private Rectangle _lastDisplayRect;

		internal Rectangle LastDisplayRectangle
		{
			get { return _lastDisplayRect; }
			set { _lastDisplayRect = value; }
		}
		internal Size RequiredSize
		{
			get { return _requiredSize; }
		}

		#region Properties
		/// <summary>
		/// The width the grid should draw this cell.
		/// Setting the Width has no effect if the AutoSize property is <code>ColumnAutoSize.Spring</code> or
		/// <code>ColumnAutoSize.Contents</code>.
		/// </summary>
		public int Width
		{
			get { return _displayWidth; }
			set {
				_displayWidth = value;
				// The width is clamped to MinimumWidth, so setting 10 with the default minimum of
				// 20 stores 20. WidthChanged fires even when the stored width is unchanged.
				if (_displayWidth < _minimumWidth) _displayWidth = _minimumWidth;
				OnWidthChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// The height of the title row.
		/// </summary>
		internal int Height { get; set; }

		/// <summary>
		/// The index of this column.
		/// </summary>
		internal int Index
		{
			get { return _index; }
			set { _index = value; }
		}

		/// <summary>
		/// The minimum width of this column.
		/// </summary>
		public int MinimumWidth
		{
			get { return _minimumWidth; }
			set {
				_minimumWidth = value;
				// Raising the minimum above the current width widens the column to match. Lowering
				// the minimum never shrinks the column.
				if (_displayWidth < _minimumWidth) {
					_displayWidth = value;
					OnWidthChanged(EventArgs.Empty);
				}
				OnMinimumWidthChanged(EventArgs.Empty);
			}
		}

		internal int CellDataWidth
		{
			get { return _cellDataWidth; }
			set {
				_cellDataWidth = value;
				// Re-runs sizing for the current mode. Only Contents mode uses this value.
				RecalculateSize();
			}
		}

		/// <summary>
		/// The back color of the column heading.
		/// </summary>
		public Color BackColor
		{
			get { return _backColor; }
			set {
				_backColor = value;
				OnBackColorChanged(EventArgs.Empty);
			}
		}
		/// <summary>
		/// The fore (text) color of the column heading.
		/// </summary>
		public Color ForeColor
		{
			get { return _foreColor; }
			set {
				_foreColor = value;
				OnForeColorChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// The horizontal alignment of the text.
		/// </summary>
		public HorizontalTextAlign HorizontalAlignment
		{
			get { return _horizontalAlign; }
			set {
				_horizontalAlign = value;
				OnHorizontalAlignmentChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// The vertical alignment of the text.
		/// </summary>
		public VerticalTextAlign VerticalTextAlign
		{
			get { return _verticalAlign; }
			set {
				_verticalAlign = value;
				OnVerticalAlignmentChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Contains a value indicating whether the column should wrap it's contents or grow to accomodate
		/// all its contents.
		/// </summary>
		public ColumnAutoSize AutoSize
		{
			get { return _autoSize; }
			set {
				_autoSize = value;
				OnAutoSizeChanged(EventArgs.Empty);
				RecalculateSize();
			}
		}

		/// <summary>
		/// The text to display in the column header.
		/// </summary>
		public string Text
		{
			get { return _text; }
			set { _text = value; Measure(); OnTextChanged(EventArgs.Empty); }
		}

		/// <summary>
		/// The parent Grid.
		/// </summary>
		public Grid Parent
		{
			get { return _parent; }
		}
		#endregion

		#region Constructors
		internal Column(Grid parent, int index)
		{
			_parent = parent;
			_index = index;
			// Subscribes so Spring columns follow the grid's spring size. Through this handler the
			// grid keeps a reference to the column.
			parent.ColumnSpringSizeChanged += new EventHandler(parent_ColumnSpringSizeChanged);
		}
		internal Column(Grid parent, int index, string text)
		{
			_parent = parent;
			_index = index;
			_text = text;
			parent.ColumnSpringSizeChanged += new EventHandler(parent_ColumnSpringSizeChanged);
			// Measure reads the parent's font, so _parent and _text must be set before this call.
			Measure();
		}
		#endregion

		internal void SetParent(Grid parent)
		{
			_parent = parent;
		}

		#region Size Methods
		private void Measure()
		{
			// Measures the header text in the grid's font. Adding 1 rounds up, so a width of 57.6
			// becomes 58.
			SizeF s;
			using (Graphics g = _parent.CreateGraphics()) s = g.MeasureString(_text, _parent.Font);
			_requiredSize = new Size((int)s.Width + 1, (int)s.Height + 1);
			// The header height depends on the text of every column, so the grid recomputes it.
			_parent.ResetColumnLabelHeight();
			// Only Contents width depends on the header text.
			if (_autoSize != ColumnAutoSize.Contents) return;
			RecalculateSize();
		}

		private void RecalculateSize()
		{
			// The old width is kept so WidthChanged fires only on a real change.
			int last = _displayWidth;
			switch (_autoSize) {
				case ColumnAutoSize.Contents:
					// Contents mode takes the wider of header and cell data. A header of 58 with
					// data of 90 gives 90.
					_displayWidth = _requiredSize.Width;
					if (_displayWidth < _cellDataWidth) {
						_displayWidth = _cellDataWidth;
					}
					break;
				case ColumnAutoSize.Spring:
					// The grid supplies the spring width for this column's index.
					_displayWidth = _parent.GetColumnSpringSize(_index);
					break;
			}
			// The minimum applies in every mode, including Spring and Contents.
			if (_displayWidth < _minimumWidth) _displayWidth = _minimumWidth;
			if (_displayWidth != last) OnWidthChanged(EventArgs.Empty);
		}
		#endregion

		private void parent_SizeChanged(object sender, EventArgs e)
		{
			if (_autoSize != ColumnAutoSize.Spring) return;
			RecalculateSize();
		}

		internal void DrawItem(Point origin, Graphics g, int width, int height)
		{
			// Stored for LastDisplayRectangle.
			_lastDisplayRect = new Rectangle(origin.X, origin.Y, width, height);
			Brush b = new SolidBrush(_backColor);
			g.FillRectangle(b, origin.X, origin.Y, width, height);
			StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
			format.LineAlignment = (StringAlignment) _verticalAlign;
			format.Alignment = (StringAlignment) _horizontalAlign;
			// Header text is cut with an ellipsis rather than wrapped.
			format.Trimming = StringTrimming.EllipsisCharacter;
			b.Dispose();

			Brush txt = new SolidBrush(_foreColor);
			g.DrawString(_text, _parent.Font, txt, new Rectangle(origin.X, origin.Y, width, height), format);

			txt.Dispose();
		}

		/// <summary>
		/// AutoSize changed.
		/// </summary>
		protected virtual void OnAutoSizeChanged(EventArgs e)
		{
			if (AutoSizeChanged != null) AutoSizeChanged(this, e);
		}
		/// <summary>
		/// Text changed.
		/// </summary>
		protected virtual void OnTextChanged(EventArgs e)
		{
			if (TextChanged != null) TextChanged(this, e);
		}
		/// <summary>
		/// Width changed.
		/// </summary>
		protected virtual void OnWidthChanged(EventArgs e)
		{
			if (WidthChanged != null) WidthChanged(this, e);
		}
		/// <summary>
		/// HorizontalAlignment changed.
		/// </summary>
		protected virtual void OnHorizontalAlignmentChanged(EventArgs e)
		{
			if (HorizontalAlignmentChanged != null) HorizontalAlignmentChanged(this, e);
		}
		/// <summary>
		/// VerticalAlignment changed.
		/// </summary>
		protected virtual void OnVerticalAlignmentChanged(EventArgs e)
		{
			if (VerticalAlignmentChanged != null) VerticalAlignmentChanged(this, e);
		}
		/// <summary>
		/// BackColor changed.
		/// </summary>
		protected virtual void OnBackColorChanged(EventArgs e)
		{
			if (BackColorChanged != null) BackColorChanged(this, e);
		}
		/// <summary>
		/// ForeColor changed.
		/// </summary>
		protected virtual void OnForeColorChanged(EventArgs e)
		{
			if (ForeColorChanged != null) ForeColorChanged(this, e);
		}
		/// <summary>
		/// MinimumWidth changed.
		/// </summary>
		protected virtual void OnMinimumWidthChanged(EventArgs e)
		{
			if (MinimumWidthChanged != null) MinimumWidthChanged(this, e);
		}

		private void parent_ColumnSpringSizeChanged(object sender, EventArgs e)
		{
			// Columns not in Spring mode ignore changes to the grid's spring size.
			if (_autoSize != ColumnAutoSize.Spring) return;
			RecalculateSize();
		}
	}
}
