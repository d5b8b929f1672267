using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a user control for displaying reports
	/// </summary>
	public class Report : UserControl
	{
		#region Private Fields

		private Container _components = null;
		private ReportItemCollection _items = new ReportItemCollection();

		/// <summary>
		/// Both bars start hidden. UpdateScrollBars sets their visibility and ranges from the
		/// items' extent.
		/// </summary>
		private HScrollBar _hscroll = new HScrollBar();
		private VScrollBar _vscroll = new VScrollBar();

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the collection of items to draw on the report
		/// </summary>
		public ReportItemCollection Items
		{
			get { return _items; }
			set { _items = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a default instance of the Report class
		/// </summary>
		public Report()
		{
			this.BackColor = Color.White;
			InitializeComponent();
			// Double buffering combined with AllPaintingInWmPaint keeps scrolling from flickering.
			// ResizeRedraw repaints the control on every resize.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

			_hscroll.Visible = false;
			_vscroll.Visible = false;

			Controls.Add(_hscroll);
			Controls.Add(_vscroll);
			// Every change of scroll position repaints the control, including changes made from
			// code.
			_hscroll.ValueChanged += hscroll_ValueChanged;
			_vscroll.ValueChanged += vscroll_ValueChanged;
		}

		#endregion

		#region IDispoable

		/// <summary>
		/// Clean up any resources being used
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				if (_components != null)
					_components.Dispose();
			base.Dispose(disposing);
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			_components = new Container();
			MouseWheel += Report_MouseWheel;
		}
		#endregion

		#region Overrides

		/// <summary>
		/// Arrow and page keys move the visible bar by SmallChange or LargeChange, clamped to
		/// Minimum..Maximum - LargeChange + 1, and return true to consume the key. When the matching bar is hidden,
		/// the key falls through to the base handler.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Move the selection "down"...
			if (keyData == Keys.Down)
			{
				if (_vscroll.Visible)
				{
					if (_vscroll.Value + _vscroll.SmallChange <= _vscroll.Maximum - _vscroll.LargeChange + 1)
						_vscroll.Value += _vscroll.SmallChange;
					else
						_vscroll.Value = _vscroll.Maximum - _vscroll.LargeChange + 1;
					return true;
				}
			}
			else if (keyData == Keys.Up)
			{
				if (_vscroll.Visible)
				{
					if (_vscroll.Value - _vscroll.SmallChange >= _vscroll.Minimum)
						_vscroll.Value -= _vscroll.SmallChange;
					else
						_vscroll.Value = _vscroll.Minimum;
					return true;
				}
			}
			else if (keyData == Keys.Right)
			{
				if (_hscroll.Visible)
				{
					if (_hscroll.Value + _hscroll.SmallChange <= _hscroll.Maximum - _hscroll.LargeChange + 1)
						_hscroll.Value += _hscroll.SmallChange;
					else
						_hscroll.Value = _hscroll.Maximum - _hscroll.LargeChange + 1;
					return true;
				}
			}
			else if (keyData == Keys.Left)
			{
				if (_hscroll.Visible)
				{
					if (_hscroll.Value - _hscroll.SmallChange >= _hscroll.Minimum)
						_hscroll.Value -= _hscroll.SmallChange;
					else
						_hscroll.Value = _hscroll.Minimum;
					return true;
				}
			}
			else if (keyData == Keys.PageDown)
			{
				if (_vscroll.Visible)
				{
					if (_vscroll.Value + _vscroll.LargeChange <= _vscroll.Maximum - _vscroll.LargeChange + 1)
						_vscroll.Value += _vscroll.LargeChange;
					else
						_vscroll.Value = _vscroll.Maximum - _vscroll.LargeChange + 1;
					return true;
				}
			}
			else if (keyData == Keys.PageUp)
			{
				if (_vscroll.Visible)
				{
					if (_vscroll.Value - _vscroll.LargeChange >= _vscroll.Minimum)
						_vscroll.Value -= _vscroll.LargeChange;
					else
						_vscroll.Value = _vscroll.Minimum;
					return true;
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		#endregion

		#region Events

		private void Report_MouseWheel(object sender, MouseEventArgs e)
		{
			// Each wheel notch is 120. One notch up with 3 scroll lines gives 120*3/120*8 = 24 px.
			// The division happens before the *8, so with 3 lines a delta under 40 scrolls
			// nothing.
			int delta = e.Delta * SystemInformation.MouseWheelScrollLines / 120 * 8;

			// A positive delta scrolls up. A step that would pass Minimum or the last position
			// (Maximum - LargeChange + 1) is dropped, not clamped.
			if (delta > 0)
			{
				int newValue = _vscroll.Value - delta;
				if (newValue <= _vscroll.Maximum && newValue >= _vscroll.Minimum)
					_vscroll.Value = newValue;
			}
			else if (delta < 0)
			{
				int newValue = _vscroll.Value - delta;
				if (newValue >= _vscroll.Minimum && newValue <= _vscroll.Maximum - _vscroll.LargeChange + 1)
					_vscroll.Value = newValue;
			}

			Invalidate();
		}

		/// <summary>
		/// Draws the report
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			// Enumerate the items and print each item that intersects with the client area
			foreach (ReportItem item in _items)
			{
				// Bounds are in report coordinates. Subtracting the scroll values moves them into
				// client coordinates, so only visible items are drawn.
				Rectangle itemBounds = item.Bounds;
				itemBounds.X -= _hscroll.Value;
				itemBounds.Y -= _vscroll.Value;
				if (itemBounds.IntersectsWith(ClientRectangle))
					item.Draw(e.Graphics, -_hscroll.Value, -_vscroll.Value);
			}

			// If both scrollbars are visible, make the lower right corner look nice
			if (_hscroll.Visible == true && _vscroll.Visible == true)
				e.Graphics.FillRectangle(SystemBrushes.Control, ClientSize.Width - _vscroll.Width, ClientSize.Height - _hscroll.Height, _vscroll.Width, _hscroll.Height);
		}

		/// <summary>
		/// A resize changes how much content fits, so the scroll ranges are recomputed.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			UpdateScrollBars();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Updates the grid control's scroll bars based on the grid's rows and columns
		/// </summary>
		public void UpdateScrollBars()
		{
			// With no items, both bars keep their previous state.
			if (_items.Count == 0)
				return;

			// Start with the minimum size and let the width/height to be calculated
			int width = 0, height = 0;

			// Calculate the width and height
			foreach (ReportItem item in _items)
			{
				// The extent is the furthest right and bottom edge of any item, measured from 0,0.
				int tempWidth = item.X + item.Width;
				int tempHeight = item.Y + item.Height;
				if (width < tempWidth)
					width = tempWidth;
				if (height < tempHeight)
					height = tempHeight;
			}

			// Leave room for the vertical scrollbar if the height doesn't fit
			// Use the client, not the window size
			if (height > ClientSize.Height)
				width += _vscroll.Width;

			// Make the X scroller calculations
			// Show the scrollbars in necessary
			_hscroll.Visible = (width > ClientSize.Width);
			if (_hscroll.Visible)
			{
				// Adjust the scrollbar
				_hscroll.Location = new Point(0, Height - _hscroll.Height);
				_hscroll.Width = ClientSize.Width;
				_hscroll.Minimum = 0;
				// Maximum is the full content width. The bar itself is shortened later if the
				// vertical bar also shows.
				_hscroll.Maximum = width;

				// Adjust the height data
				height += _hscroll.Height;
				// height now includes the horizontal bar, so the vertical bar may become necessary
				// even if the content alone fit.
				if (height > ClientSize.Height)
					_hscroll.Maximum += _vscroll.Width;

				// Update the scrolling increments
				_hscroll.SmallChange = ClientSize.Width / 10;
				// A client 400 px wide gives steps of 40 and 200 px.
				_hscroll.LargeChange = ClientSize.Width / 2;
			}
			else
				_hscroll.Value = 0;

			// Make the Y scroller calculations
			// Show the scrollbar if necessary
			_vscroll.Visible = (height > ClientSize.Height);
			if (_vscroll.Visible)
			{
				_vscroll.Minimum = 0;
				_vscroll.Maximum = height;

				if (_hscroll.Visible)
				{
					// Adjust for the horizontal scrollbar
					_hscroll.Width -= _vscroll.Width;
					// The vertical bar stops above the horizontal one, which leaves the square
					// corner that OnPaint fills.
					_vscroll.Height = ClientSize.Height - _hscroll.Height;
					_vscroll.Maximum += _hscroll.Height;
				}
				else
				{
					// Don't adjust for the horizontal scrollbar
					_vscroll.Height = ClientSize.Height;
				}

				// Adjust the scrollbar
				_vscroll.Location = new Point(ClientSize.Width - _vscroll.Width, 0);

				// Update the scrolling increments
				_vscroll.SmallChange = ClientSize.Height / 10;
				_vscroll.LargeChange = ClientSize.Height / 2;
			}
			else
				_vscroll.Value = 0;
		}

		#endregion

		#region Private Methods

		private void hscroll_ValueChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		private void vscroll_ValueChanged(object sender, EventArgs e)
		{
			Invalidate();
		}

		#endregion
}
}
