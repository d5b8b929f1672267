using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace Evrivik.Windows.Forms.Grid2
{
	/// <summary>
	/// Represents a cell in teh grid.
	/// </summary>
	public abstract class Cell
	{
		// Events
		public event EventHandler EditBegin;
		public event EventHandler EditBeginning;
		public event CancelEventHandler EditEnding;
		public event EventHandler EditEnd;

		// Data members
		private Size _requiredSize = new Size(0, 0);
		private HorizontalTextAlign _horizontalAlign = HorizontalTextAlign.Right;
		private VerticalTextAlign _verticalAlign = VerticalTextAlign.Center;
		private Color _backColor = Color.White;
		private Color _foreColor = Color.Black;

		private Row _row;
		private object _value;
		private string _format;
		private bool _selected;
		private Rectangle _lastDisplayRect;
		private Control _editControl;
		private int _index;
		private bool _readOnly;
		private object _editValue;

		/// <summary>
		/// If this is true, the cell will render in a manner indicating that it is read-only.
		/// </summary>
		public virtual bool ReadOnly
		{
			get { return _readOnly; }
			set { _readOnly = value; if (_row != null) Invalidate(); }
		}

		/// <summary>
		/// The index of this cell.
		/// </summary>
		public virtual int Index
		{
			get { return _index; }
			set { _index = value; }
		}

		/// <summary>
		/// If true, the user is currently editing the value held in the cell.
		/// </summary>
		public virtual bool IsEditing
		{
			get { return _editControl != null; }
		}

		/// <summary>
		/// If this grid is editing the value, this property contains the edit control.
		/// </summary>
		public virtual Control EditControl
		{
			get { return _editControl; }
		}

		/// <summary>
		/// If true, the cell is the grid's active cell.
		/// </summary>
		public virtual bool IsActive
		{
			// Needs the cell to belong to a row. A cell created without one throws here.
			get { return (_row.Parent.ActiveCell == this); }
		}

		public virtual bool Selected
		{
			get { return _selected; }
		}

		/// <summary>
		/// The format used to display the data.
		/// </summary>
		public virtual string Format
		{
			get { return _format; }
			set { _format = value; }
		}

		/// <summary>
		/// The value held in this cell.
		/// </summary>
		public virtual object Value
		{
			get { return _value; }
			set {
				// Assigning Value runs the whole edit event sequence, so edit handlers also fire
				// for changes made in code. During those handlers EditValue returns the incoming
				// value.
				_editValue = value;
				OnEditBeginning(EventArgs.Empty);
				OnEditBegin(EventArgs.Empty);
				CancelEventArgs e = new CancelEventArgs(false);
				OnEditEnding(e);
				// A veto keeps the old value, and EditEnd does not fire.
				if (e.Cancel) { _editValue = null; return; }
				_value = value;
				OnEditEnd(e);
				_editValue = null;
				// Re-measures so the required size follows the new text. This does nothing for a
				// cell with no row.
				Measure(); 
			}
		}

		/// <summary>
		/// This will always contain the data as a string.
		/// </summary>
		public virtual string Text
		{
			get {
				if (_value == null) return "";
				// Format becomes the inner part of a composite format item. For example, Format
				// "N2" with 1234.5 gives "1,234.50" under an en-US culture.
				return (_format == null ? _value.ToString() : string.Format("{0:" + _format + "}", _value));
			}
		}

		/// <summary>
		/// The parent grid.
		/// </summary>
		public virtual Grid Parent
		{
			get { return _row.Parent; }
		}
		/// <summary>
		/// The row this cell belongs in.
		/// </summary>
		public virtual Row Row
		{
			get { return _row; }
		}

		/// <summary>
		/// Useful for getting the value from the editor.
		/// </summary>
		public virtual object EditValue {
			// While editing, this returns the editor's text. Otherwise it returns the pending
			// value during a Value assignment, and null at other times.
			get { return (_editControl == null ? _editValue : _editControl.Text); }
			set { if (_editControl != null) _editControl.Text = value.ToString(); }
		}

		/// <summary>
		/// Create a generic cell with no value.
		/// The Value parameter can optionally be set after construction.
		/// </summary>
		public Cell() {}

		/// <summary>
		/// Create a generic cell with the given value.
		/// </summary>
		/// <param name="value">The value to store in the cell.</param>
		public Cell(object value)
		{
			_value = value;
			Measure();
		}
		
		/// <summary>
		/// Create a cell that belongs to a row.
		/// </summary>
		/// <param name="row">The row the cell belongs to.</param>
		internal Cell(Row row)
		{
			_row = row;
		}

		/// <summary>
		/// Create a cell that belongs to a row with the specified value.
		/// </summary>
		/// <param name="row">The row the cell belongs to.</param>
		/// <param name="value">The value of the cell.</param>
		internal Cell(Row row, object value)
		{
			_row = row;
			_value = value;
			Measure();
		}

		/// <summary>
		/// Begin editing this cell's value.
		/// </summary>
		public virtual void BeginEdit(object initialData)
		{
			// Does nothing when already editing or read-only, so a second editor is never created.
			if (_editControl != null || _readOnly) return;
			OnEditBeginning(EventArgs.Empty);
			TextBox editor = new TextBox();
			_editControl = editor;
			// The editor covers the rectangle from the last draw. A cell that was never drawn gets
			// an empty rectangle.
			_editControl.Location = _lastDisplayRect.Location;
			_editControl.Size = _lastDisplayRect.Size;
			_editControl.Text = (_value == null ? "" : _value.ToString());
			_row.Parent.RegisterControl(this, _editControl);
			// initialData replaces the text set above and must not be null. The caret is placed at
			// the end.
			editor.Text = initialData.ToString();
			editor.Select(editor.Text.Length, 0);
			_editControl.Focus();
			OnEditBegin(EventArgs.Empty);
		}
		/// <summary>
		/// Terminate editing.
		/// </summary>
		public virtual bool EndEdit(bool cancel)
		{
			// Returns true when nothing is being edited, so callers can treat that case as done.
			if (_editControl == null) return true;

			if (!cancel) {
				CancelEventArgs e = new CancelEventArgs(false);
				OnEditEnding(e);
				// A veto keeps the editor open and returns false.
				if (e.Cancel) return false;
				// On commit, Value becomes the editor's string, whatever type it held before.
				_value = _editControl.Text;				
			}
			// On cancel the old value stays. In either case the editor is removed and disposed
			// before EditEnd fires.
			_row.Parent.UnregisterControl(_editControl);
			_editControl.Dispose();
			_editControl = null;

			OnEditEnd(EventArgs.Empty);
			return true;
		}

		/// <summary>
		/// Indicate that the size of the cell should be re-evaluated.
		/// </summary>
		protected virtual void Measure()
		{
			// Cells not attached to a row keep a required size of zero.
			if (_row == null) return;
			SizeF s;
			using (Graphics g = _row.Parent.CreateGraphics()) s = g.MeasureString(Text, GetFont());
			// Truncating and adding 1 rounds up, so 40.3 x 13.8 becomes 41 x 14.
			_requiredSize = new Size((int)s.Width + 1, (int)s.Height + 1);
		}

		internal void Select()
		{
			_selected = true;
		}
		internal void Select(bool select)
		{
			_selected = select;
		}
		internal void Deselect()
		{
			_selected = false;
		}

		/// <summary>
		/// Called when the cell should be drawn.
		/// </summary>
		/// <param name="origin">The point where drawing should start.</param>
		/// <param name="g">The Graphics context used for drawing.</param>
		/// <param name="width">The width of this cell to draw in.</param>
		/// <param name="height">The height of this cell to draw in.</param>
		internal void Draw(Point origin, Graphics g, int width, int height)
		{
			DrawItem(origin, g, width, height);
		}

		/// <summary>
		/// Called by Draw.  Override to change rendering behavior.
		/// </summary>
		/// <param name="origin">The point where drawing should start.</param>
		/// <param name="g">The Graphics context used for drawing.</param>
		/// <param name="width">The width of this cell to draw in.</param>
		/// <param name="height">The height of this cell to draw in.</param>
		protected virtual void DrawItem(Point origin, Graphics g, int width, int height)
		{
			// Saved for Invalidate and for placing the edit control.
			_lastDisplayRect = new Rectangle(origin.X, origin.Y, width, height);
			// Fill priority is selected, then active, then read-only gray, then the cell's own
			// back color.
			Brush b = (_selected ?
				(new SolidBrush(_row.Parent.SelectedColor)) : (IsActive ?
				(new SolidBrush(_row.Parent.ActiveColor)) : (_readOnly ?
				(new SolidBrush(Color.LightGray)) :
				(new SolidBrush(_backColor)))));
			g.FillRectangle(b, origin.X, origin.Y, width, height);
			StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
			format.LineAlignment = (StringAlignment) _verticalAlign;
			format.Alignment = (StringAlignment) _horizontalAlign;
			format.Trimming = StringTrimming.EllipsisPath;
			b.Dispose();

			Brush txt = new SolidBrush(_foreColor);
			g.DrawString(Text, GetFont(), txt, new Rectangle(origin.X, origin.Y, width, height), format);

			if (IsActive) {
				Pen p = new Pen(_row.Parent.LineColor);
				// One pixel is taken off the width and height because DrawRectangle covers one
				// pixel beyond the given size. This keeps the border inside the cell.
				g.DrawRectangle(p, origin.X, origin.Y, width - 1, height - 1);
				p.Dispose();
			}

			txt.Dispose();
		}

		/// <summary>
		/// Cause this cell to redraw.
		/// </summary>
		internal void Invalidate()
		{
			// Redraws only the area from the last draw. A cell that was never drawn passes an
			// empty rectangle.
			Parent.Redraw(_lastDisplayRect);
		}

		internal Font GetFont()
		{
			return _row.Parent.Font;
		}

		#region Event Methods
		protected virtual void OnEditBeginning(EventArgs e)
		{
			if (EditBeginning != null) EditBeginning(this, e);
		}
		protected virtual void OnEditBegin(EventArgs e)
		{
			if (EditBegin != null) EditBegin(this, e);
		}
		protected virtual void OnEditEnding(CancelEventArgs e)
		{
			if (EditEnding != null) EditEnding(this, e);
		}
		protected virtual void OnEditEnd(EventArgs e)
		{
			if (EditEnd != null) EditEnd(this, e);
		}
		#endregion
	}
}
