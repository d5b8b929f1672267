/*
 * A Windows Forms control that plots lists of ChartSignal objects as polylines over a vertical
 * gradient. It draws two arrowed axes with ten ticks each, a legend of clickable checkboxes, hover
 * tooltips, and a crosshair while a point is dragged. Data values become pixels through
 * PointToClient, and mouse positions become data values through ClientToPoint. Both rely on
 * GetChartRectangle, which reads the legend size that OnPaint measures first. OnMouseDown sets
 * _ptRef, OnMouseMove drags it, and OnMouseUp clears it or handles legend clicks. A one-second
 * timer fills _tipSignal, which the next paint draws as a tooltip.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace Evrivik.Windows.Forms
{
	public class Chart : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Colours of the background gradient, which OnPaint draws from top to bottom across the
		/// client area.
		/// </summary>
		private Color _gradientTop = Color.White;
		private Color _gradientBottom = ControlPaint.LightLight(Color.MediumSlateBlue);
		private string _xAxisName = "X-Axis";
		private string _yAxisName = "Y-Axis";
		/// <summary>
		/// Holds ChartSignal objects; every loop casts its items to ChartSignal, so any other item
		/// type throws.
		/// </summary>
		private ArrayList _signals = new ArrayList();
		/// <summary>
		/// Axis ranges default to 0..1. PointToClient divides by (max - min), so equal bounds give
		/// infinite or NaN pixel positions.
		/// </summary>
		private float _yAxisMax = 1f, _yAxisMin, _xAxisMax = 1f, _xAxisMin;

		/// <summary>
		/// Formats the tick labels, and GetChartRectangle uses the same strings to size the
		/// margins.
		/// </summary>
		private IPrecisionProvider _precision = new DefaultPrecision("0.0000");

		/// <summary>
		/// Polls the cursor once a second for tooltips. OnMouseMove stops and restarts it, so a
		/// tick comes one second after the mouse rests.
		/// </summary>
		private Timer _timer = new Timer();
		/// <summary>
		/// Set to the screen cursor position on each tick, then replaced by client coordinates when
		/// a signal segment is hit; GetToolTipString and the tooltip box read it.
		/// </summary>
		private Point _tipLocation = new Point(0, 0);
		/// <summary>
		/// Client pixel position of the point under the cursor, or PointF.Empty. DrawSignal
		/// compares it for exact equality with freshly converted positions.
		/// </summary>
		private PointF _highlight = PointF.Empty;

		private Theme _theme = new Theme("button");
		private bool				_showLegend = true;
		/// <summary>
		/// Height in pixels of one legend row, set by OnPaint. OnMouseUp uses it as both the
		/// checkbox hit size and the row pitch.
		/// </summary>
		private int					_legendLine = 0;

		/// <summary>
		/// Signals with a segment within 5 pixels of the cursor at the last timer tick; null when
		/// none.
		/// </summary>
		private ArrayList			_tipSignal;
		/// <summary>
		/// Holds flags that GetToolTipString tests bitwise, so modes can be combined.
		/// </summary>
		private ChartToolTipMode	_toolTipMode = ChartToolTipMode.SignalName;

		/// <summary>
		/// Point grabbed by a left mouse down; while it is non-null, mouse moves drag it. OnMouseUp
		/// sets it back to null.
		/// </summary>
		private ChartPoint			_ptRef;
		private bool				_swap;
		private bool				_lockX;
		private bool				_lockY;

		/// <summary>
		/// These flags only drive the checked look of the last three legend rows; each flips on
		/// every call of its Deselect method.
		/// </summary>
		private bool				_deselectAll;
		private bool				_deselectOdd;
		private bool				_deselectEven;

		/// <summary>
		/// Legend box computed during OnPaint; GetChartRectangle reads its size and OnMouseUp reads
		/// its position.
		/// </summary>
		private Rectangle _legend;

		public ChartToolTipMode ToolTipMode
		{
			get { return _toolTipMode; }
			set { _toolTipMode = value; }
		}

		/// <summary>
		/// While set, a dragged point keeps its current X value; the setter repaints so the legend
		/// checkbox updates.
		/// </summary>
		public bool LockAxisX
		{
			get{ return _lockX; }
			set
			{
				_lockX = value;
				this.Invalidate();
			}
		}
		
		public bool LockAxisY
		{
			get
			{
				return _lockY;
			}
			set
			{
				_lockY = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// PointMoving is raised before each drag step with the proposed position and may cancel
		/// it; PointMoved is raised on mouse up with the dragged point.
		/// </summary>
		public event ChartCancelEventHandler PointMoving;
		public event ChartEventHandler PointMoved;

		public bool AxisSwapped
		{
			get{ return _swap; }
		}

		public bool ShowLegend
		{
			get
			{
				return _showLegend;
			}
			set
			{
				_showLegend = value;
				this.Invalidate();
			}
		}

		public IPrecisionProvider Precision
		{
			get{ return _precision; }
			set{ _precision = value; }
		}

		/// <summary>
		/// The axis range setters don't repaint; call Invalidate to see a change.
		/// </summary>
		public float YAxisMinimum
		{
			get { return _yAxisMin; }
			set { _yAxisMin = value; }
		}

		public float YAxisMaximum
		{
			get { return _yAxisMax; }
			set { _yAxisMax = value; }
		}

		public float XAxisMinimum
		{
			get { return _xAxisMin; }
			set { _xAxisMin = value; }
		}

		public float XAxisMaximum
		{
			get { return _xAxisMax; }
			set { _xAxisMax = value; }
		}

		public ArrayList Signals
		{
			get { return _signals; }
			set { _signals = value; }
		}
		
		public string XAxisName
		{
			get { return _xAxisName; }
			set { _xAxisName = value; }
		}

		public string YAxisName
		{
			get { return _yAxisName; }
			set { _yAxisName = value; }
		}

		public Color GradientTop
		{
			get
			{
				return _gradientTop;
			}
			set
			{
				_gradientTop = value;
			}
		}

		public Color GradientBottom
		{
			get
			{
				return _gradientBottom;
			}
			set
			{
				_gradientBottom = value;
			}
		}

		/// <summary>
		/// Sets up custom double-buffered painting and starts the tooltip timer.
		/// </summary>
		public Chart()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Selectable lets the control take focus, so OnKeyDown can receive the S key.
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

			//For mouse tracking
			_timer = new Timer();
			_timer.Interval = 1000;
			_timer.Tick += new EventHandler(timer_Tick);
			_timer.Start();

			// Stops the timer when the control is disposed, so ticks no longer read the cursor or
			// invalidate.
			this.Disposed += new EventHandler(Chart_Disposed);
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// Chart
			// 
			this.Name = "Chart";
			this.Size = new System.Drawing.Size(304, 248);
		}
		#endregion

		/// <summary>
		/// Measures the legend first, because GetChartRectangle subtracts its size, then draws
		/// background, axes, ticks, crosshair, signals, point label, legend and tooltip in that
		/// order.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Graphics g = e.Graphics;
			int legendLine = 0;

			// Below 150 pixels in either dimension the legend flag is cleared, and it stays
			// cleared if the control grows again.
			if(this.ClientRectangle.Width < 150 || this.ClientRectangle.Height < 150)
				_showLegend = false;

			// The legend starts at y = 10 with a 1x1 size; each row widens it to the widest label
			// and adds its height.
			_legend = new Rectangle(0, 10, 1, 1);
			SizeF labelSize = g.MeasureString("Show Legend", this.Font);
			if(_legend.Width < (int)labelSize.Width)
				_legend.Width = (int)labelSize.Width;
			_legend.Height += (int)labelSize.Height;
			// size is the row height; when the legend is shown it is replaced by the height of the
			// last row.
			int size = (int)labelSize.Height;

			if(_showLegend)
			{
				foreach(ChartSignal s in _signals)
				{
					labelSize = g.MeasureString(s.Name, this.Font);
					if(_legend.Width < (int)labelSize.Width)
						_legend.Width = (int)labelSize.Width;
					_legend.Height += (int)labelSize.Height;
					legendLine = (int)labelSize.Height;
				}

				labelSize = g.MeasureString("Swap Axis", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				legendLine = (int)labelSize.Height;

				labelSize = g.MeasureString("Lock X Axis", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				legendLine = (int)labelSize.Height;

				labelSize = g.MeasureString("Lock Y Axis", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				legendLine = (int)labelSize.Height;

				labelSize = g.MeasureString("Deselect All", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				legendLine = (int)labelSize.Height;

				labelSize = g.MeasureString("Deselect Odd", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				legendLine = (int)labelSize.Height;

				labelSize = g.MeasureString("Deselect Even", this.Font);
				if(_legend.Width < (int)labelSize.Width)
					_legend.Width = (int)labelSize.Width;
				_legend.Height += (int)labelSize.Height;
				size = (int)labelSize.Height;
			}

			_legendLine = size;
			// Adds 8 pixels of padding plus a checkbox column and a colour-swatch column of size +
			// 2 each; with size 13 the width grows by 38.
			_legend.Width += 8 + size + 2 + size + 2;
			_legend.Height += 6;

			ControlPaint.DrawBorder3D(g, this.ClientRectangle, Border3DStyle.Sunken);

			Rectangle r = this.ClientRectangle;
			r.Inflate(-2, -2);
			// Nothing is drawn inside when the 2-pixel sunken border leaves no room.
			if(r.Height <= 0 || r.Width <= 0)
				return;

			LinearGradientBrush b = new LinearGradientBrush(r, _gradientTop, _gradientBottom, 90.0f, false);
			g.FillRectangle(b, r);
			b.Dispose();

			Pen p = new Pen(Color.Black, 3.0f);
			Rectangle chart = GetChartRectangle();

			// The arrow cap starts the vertical line at the top and ends the horizontal line at
			// the right.
			p.StartCap = LineCap.ArrowAnchor;
			p.EndCap = LineCap.Round;
			g.DrawLine(p, chart.Left, chart.Top, chart.Left, chart.Bottom);

			p.StartCap = LineCap.Round;
			p.EndCap = LineCap.ArrowAnchor;
			g.DrawLine(p, chart.Left, chart.Bottom, chart.Right, chart.Bottom);

			StringFormat format = new StringFormat();

			// "No data" is centred in the plot area, and the axis names and ticks are still drawn
			// after it.
			if(_signals.Count == 0)
			{
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				g.DrawString("No data", this.Font, SystemBrushes.ControlText, chart, format);
			}

			format.Alignment = StringAlignment.Center;
			format.LineAlignment = StringAlignment.Far;
			// The Y name sits centred just above the top of the axis, and the X name sits just
			// right of the axis end.
			g.DrawString(_yAxisName, this.Font, SystemBrushes.ControlText, chart.Left, chart.Top, format);

			format.Alignment = StringAlignment.Near;
			format.LineAlignment = StringAlignment.Center;
			g.DrawString(_xAxisName, this.Font, SystemBrushes.ControlText, chart.Right, chart.Bottom, format);

			format.LineAlignment = StringAlignment.Center;
			format.Alignment = StringAlignment.Far;

			ChartPoint draw = new ChartPoint(_xAxisMin, _yAxisMin);
			// Ten ticks start at the minimum with a step of one tenth of the range, so the maximum
			// itself gets no tick; for 0..1 the labels run 0.0 to 0.9.
			float draw_inc = (_yAxisMax - _yAxisMin) / 10;

			for(int i=0; i < 10; i++)
			{
				PointF tick_draw = PointToClient(draw);
				PointF tick_left = new PointF(tick_draw.X - 10, tick_draw.Y);

				// An exception while drawing a tick is swallowed; since the increment follows the
				// drawing, later ticks then reuse the same value.
				try
				{
					g.DrawLine(Pens.Black, tick_draw, tick_left);
					g.DrawString(_precision.ToString(draw.Y), this.Font, Brushes.Black, tick_left, format);
					draw.Y += draw_inc;
				}
				catch
				{
				}
			}

			draw = new ChartPoint(_xAxisMin, _yAxisMin);
			draw_inc = (_xAxisMax - _xAxisMin) / 10;

			for(int i=0; i < 10; i++)
			{
				PointF tick_draw = PointToClient(draw);
				PointF tick_down = new PointF(tick_draw.X, tick_draw.Y + 10);
				
				try
				{
					g.DrawLine(Pens.Black, tick_draw, tick_down);
					Matrix m = new Matrix();
					
					// Each X label is rotated -45 degrees about the tick's lower end, and the
					// transform is reset before the next tick.
					m.RotateAt(-45.0f, tick_down);
					g.Transform = m;

					g.DrawString(_precision.ToString(draw.X), this.Font, Brushes.Black, tick_down, format);
					g.Transform = new Matrix();

					draw.X += draw_inc;
				}
				catch
				{
				}
			}

			//Draw the Reference;
			if(_ptRef != null)
			{
				// The crosshair lines run from the dragged point to both axes and are drawn before
				// the signals, so the signals cover them.
				PointF pf = PointToClient(_ptRef);

				Pen p2 = new Pen(Brushes.Black, 1.0f);
				g.DrawLine(p2, pf.X, pf.Y, chart.Left, pf.Y);
				g.DrawLine(p2, pf.X, pf.Y, pf.X, chart.Bottom);
				p2.Dispose();
			}

			foreach(ChartSignal s in _signals)
			{
				// Only active signals with at least two points are drawn, as DrawLines needs two.
				if(s.Active && s.Points.Count > 1)
					DrawSignal(g, s, chart);
			}

			if(_ptRef != null)
			{
				PointF pf = PointToClient(_ptRef);

				string text = _ptRef.ToString();
				SizeF sf = g.MeasureString(text, this.Font);

				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;

				// The coordinate label sits above and right of the point; if it would pass the
				// right edge, it moves left by its own width.
				Rectangle rf = new Rectangle((int)pf.X + 2, (int)pf.Y - 2 - (int)sf.Height, (int)sf.Width, (int)sf.Height);

				if(rf.Right > this.ClientRectangle.Right)
					rf.X -= rf.Width;
				g.FillRectangle(SystemBrushes.Info, rf);
				g.DrawRectangle(Pens.Black, rf);
				g.DrawString(text, this.Font, SystemBrushes.ControlText, rf, format);
			}

			// This undoes the legend reservation from GetChartRectangle. With more than one signal
			// and the legend shown, the legend goes 10 pixels right of the plot; otherwise it
			// stays in the strip at the top.
			if(Signals.Count > 1 && _showLegend)
				chart.Width += _legend.Width + 10;
			else
				chart.Height += _legend.Height + 10;

			//Draw Toggle
			_legend.X = Signals.Count > 1 && _showLegend ? chart.Right - _legend.Width : chart.Left;
			int check_x = 0;
			int lbl_x = 0;
			int lbl_y = _legend.Top + 4;
			check_x = _legend.Left + 4;
			int lbl_xx = _legend.Left + 4;
			// Each row has a checkbox at left + 4, and signal rows also get a colour swatch in the
			// second column. Labels start after both columns so all text lines up.
			if(!Theme.Themed)
				ControlPaint.DrawCheckBox(g, lbl_xx, lbl_y, size - 1, size - 1, ButtonState.Flat | (_showLegend ? ButtonState.Checked : 0));
			else
				_theme.DrawBackground(ThemeParts.Checkbox, g,
					 _showLegend ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
					 new Rectangle(lbl_xx, lbl_y, size - 1, size - 1));



			int lbl_xxx = lbl_xx + (size + 2) + (size + 2);
			g.DrawString("Show Legend", this.Font, Brushes.Black, lbl_xxx, lbl_y);

			// Rows step down by size, which matches the _legendLine steps that OnMouseUp uses for
			// hit tests.
			lbl_y += size;
			if(_showLegend)
			{
				foreach(ChartSignal s in _signals)
				{
					check_x = _legend.Left + 4;
					if(!Theme.Themed)
						ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (s.Active ? ButtonState.Checked : 0));
					else
						_theme.DrawBackground(ThemeParts.Checkbox, g,
							s.Active ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
							new Rectangle(check_x, lbl_y, size - 1, size - 1));
					lbl_x = check_x + (size + 2);
					SolidBrush sb = new SolidBrush(s.Color);
					g.FillRectangle(sb, lbl_x + 1, lbl_y + 1, size - 3, size - 3);
					lbl_xxx = lbl_x + (size + 2);
					g.DrawString(s.Name, this.Font, Brushes.Black, lbl_xxx, lbl_y);
					lbl_y += size;
					sb.Dispose();
				}

				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_swap ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _swap ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));



				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Swap Axis", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_lockX ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _lockX ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));
				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Lock X Axis", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_lockY ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _lockY ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));
				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Lock Y Axis", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_deselectAll ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _deselectAll ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));
				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Deselect All", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_deselectOdd ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _deselectOdd ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));
				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Deselect Odd", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
				check_x = _legend.Left + 4;
				if(!Theme.Themed)
					ControlPaint.DrawCheckBox(g, check_x, lbl_y, size - 1, size - 1, ButtonState.Flat | (_deselectEven ? ButtonState.Checked : 0));
				else
					_theme.DrawBackground(ThemeParts.Checkbox, g,
						 _deselectEven ? ThemeStateCheckbox.CheckedNormal : ThemeStateCheckbox.UncheckedNormal,
						 new Rectangle(check_x, lbl_y, size - 1, size - 1));
				lbl_xxx = check_x + (size + 2) + (size + 2);
				g.DrawString("Deselect Even", this.Font, Brushes.Black, lbl_xxx, lbl_y);

				lbl_y += size;
			}

			Pen p1 = new Pen(Color.Black, 2.0f);
			g.DrawRectangle(p1, _legend);
			p1.Dispose();


			// The tooltip is drawn only when the timer found signals near the cursor and the
			// legend is shown.
			if(_tipSignal == null || !_showLegend)
				return;

			ChartSignal sig = (ChartSignal)_tipSignal[0];
			
			// The box is sized to the widest line plus 2 and the sum of line heights plus 2, then
			// moved up so it ends at the cursor. Lines are drawn bottom-up, so the first signal is
			// lowest.
			Rectangle rc = new Rectangle(_tipLocation.X, _tipLocation.Y, 2, 2);
			foreach(ChartSignal s in _tipSignal)
			{
				string text = GetToolTipString(s);
				SizeF sf = g.MeasureString(text, this.Font);
				if(rc.Width < sf.Width - 2)
					rc.Width = (int)sf.Width + 2;
				rc.Height += (int)sf.Height;
			}
			rc.Y -= rc.Height;

			g.FillRectangle(SystemBrushes.Info, rc);
			g.DrawRectangle(SystemPens.ControlText, rc);

			int drawY = _tipLocation.Y;

			foreach(ChartSignal s in _tipSignal)
			{
				string text = GetToolTipString(s);
				SizeF sf = g.MeasureString(text, this.Font);

				drawY -= (int)sf.Height;
				g.DrawString(text, this.Font, Brushes.Black, _tipLocation.X, drawY);
			}
		}

		/// <summary>
		/// Scans all points of the signal for the one nearest _tipLocation in pixels, using -1 as
		/// the "no candidate yet" marker. The text is then built from the mode flags; SignalName
		/// with YValue on name "A" and y 1.234 gives "A: 1.23".
		/// </summary>
		string GetToolTipString(ChartSignal s)
		{
			ChartPoint found = null;
			float distance = -1;
			foreach(ChartPoint pt in s.Points)
			{
				float d = DistanceBetweenPoints(_tipLocation, PointToClient(pt));

				if(distance == -1)
				{
					distance = d;
					found = pt;
				}
				else
				{
					if(d < distance)
					{
						distance = d;
						found = pt;
					}
				}
			}

			string text = "";
			string prefix = "";

			if((_toolTipMode & ChartToolTipMode.SignalName) > 0)
			{
				text = s.Name;
				prefix = ": ";
			}
			if((_toolTipMode & ChartToolTipMode.XValue) > 0)
			{
				text = text + prefix + found.X.ToString("0.00");
				prefix = ", ";
			}
			if((_toolTipMode & ChartToolTipMode.YValue) > 0)
			{
				text = text + prefix + found.Y.ToString("0.00");
			}
			return text;
		}

		/// <summary>
		/// Intersects segment a-b with segment c-d in parametric form: ua is the fraction along
		/// a-b, ub the fraction along c-d, and pt the crossing on a-b. For a(0,0) b(2,2) c(0,2)
		/// d(2,0), denom is -8, ua and ub are 0.5, and pt is (1,1). Parallel segments give denom 0
		/// and return false.
		/// </summary>
		private bool Intersect(ChartPoint a, ChartPoint b, ChartPoint c, ChartPoint d, out float ua, out float ub, out PointF pt)
		{
			
			float denom = (d.Y - c.Y) * (b.X-a.X) - (d.X-c.X) * (b.Y-a.Y);

			float ua_n = (d.X-c.X)*(a.Y-c.Y) - (d.Y-c.Y)*(a.X-c.X);
			float ub_n = (b.X-a.X)*(a.Y-c.Y) - (b.Y-a.Y)*(a.X-c.X);

			ua = ua_n / denom;
			ub = ub_n / denom;

			pt = new PointF(0, 0);
			pt.X = a.X + ua*(b.X - a.X);
			pt.Y = a.Y + ua*(b.Y - a.Y);

			return (denom != 0 && ua >= 0 && ua <= 1 && ub >= 0 && ub <= 1);
		}

		/// <summary>
		/// Without a drag, this highlights any active point within 4 pixels of the cursor. During a
		/// drag, it clamps and locks the new position, collects other signals that the point's
		/// adjacent segments would cross, asks PointMoving, then moves the point. The early returns
		/// skip the timer restart at the end.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// Clearing the list hides the tooltip until the next timer tick finds signals again.
			_tipSignal = null;
			if(_ptRef == null)
			{
				foreach(ChartSignal s in _signals)
				{
					if(s.Active)
					{
						foreach(ChartPoint pt in s.Points)
						{
							PointF _pt = PointToClient(pt);

							if(Math.Abs(_pt.X - e.X) <= 4 && Math.Abs(_pt.Y - e.Y) <= 4)
							{
								_highlight = new PointF(_pt.X, _pt.Y);
								this.Invalidate();
								return;
							}
							// Reset after each point that misses, so the highlight ends Empty when
							// no point is near.
							_highlight = PointF.Empty;
						}
					}
				}
				this.Invalidate();
			}
			else
			{
				ChartPoint cp = ClientToPoint(new Point(e.X, e.Y));

				// Clamps to the axis ranges; with X range 0..1, a cursor mapping to 1.3 becomes 1.
				if(cp.X < XAxisMinimum)
					cp.X = XAxisMinimum;
				if(cp.X > XAxisMaximum)
					cp.X = XAxisMaximum;
				if(cp.Y < YAxisMinimum)
					cp.Y = YAxisMinimum;
				if(cp.Y > YAxisMaximum)
					cp.Y = YAxisMaximum;
				if(_lockX)
					cp.X = _ptRef.X;
				if(_lockY)
					cp.Y = _ptRef.Y;

				// The proposed point carries the dragged point's Tag, so handlers can tell which
				// point is moving.
				cp.Tag = _ptRef.Tag;

				if(PointMoving != null)
				{
					CancelEventArgs cancel = new CancelEventArgs(false);

					ChartSignal sOwner = null;
					int index = -1;
					foreach(ChartSignal s in _signals)
					{
						// The owner is found by reference with IndexOf. If no signal holds the
						// point, index ends at -1 and no crossings are collected.
						index = s.Points.IndexOf(_ptRef);
						if(index >= 0)
						{
							sOwner = s;
							break;
						}
					}

					ArrayList tips = new ArrayList();
					if(index >= 0)
					{
						// The new segment to the previous neighbour, and below to the next
						// neighbour, is tested against every segment of each other signal; each
						// crossing signal is listed once.
						if(index > 0)
						{
							ChartPoint _c = (ChartPoint)sOwner.Points[index-1];

							foreach(ChartSignal s in _signals)
							{
								if(s != sOwner)
								{
									for(int i = 0; i < s.Points.Count - 1; i++)
									{
										ChartPoint _a = (ChartPoint)s.Points[i];
										ChartPoint _b = (ChartPoint)s.Points[i+1];

										PointF f = new PointF(0,0);
										float _ua, _ub;

										if(Intersect(cp, _c, _a, _b, out _ua, out _ub, out f))
										{
											if(!tips.Contains(s))
											{
												tips.Add(s);
											}
										}
									}
								}
							}
						}
						if(index < sOwner.Points.Count - 1)
						{
							ChartPoint _c = (ChartPoint)sOwner.Points[index+1];

							foreach(ChartSignal s in _signals)
							{
								if(s != sOwner)
								{
									for(int i = 0; i < s.Points.Count - 1; i++)
									{
										ChartPoint _a = (ChartPoint)s.Points[i];
										ChartPoint _b = (ChartPoint)s.Points[i+1];

										PointF f = new PointF(0,0);
										float _ua, _ub;

										if(Intersect(cp, _c, _a, _b, out _ub, out _ua, out f))
										{
											if(!tips.Contains(s))
											{
												tips.Add(s);
											}
										}
									}
								}
							}
						}
					}

					// Handlers see the proposed position before it is applied; setting Cancel
					// leaves the point where it was.
					PointMoving.Invoke(this, cp, tips, cancel);
					if(cancel.Cancel)
						return;
				}

				// The point object inside the signal's list is changed in place, so the signal
				// data itself moves.
				_ptRef.X = cp.X;
				_ptRef.Y = cp.Y;

				this.Invalidate();
			}
			_timer.Stop();
			_timer.Start();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// A left press grabs the first active point within 6 pixels, or sets null if none is
			// near.
			if(e.Button == MouseButtons.Left)
				_ptRef = PointReferenceFromClient(new ChartPoint(e.X, e.Y));

			base.OnMouseDown(e);
			
		}

		/// <summary>
		/// After a drag, this raises PointMoved. Otherwise the click is tested against the legend
		/// rows, top to bottom, in the same order OnPaint draws them. The first row toggles the
		/// legend, and the rest toggle signals, swap, locks and deselection.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if(_ptRef != null && PointMoved != null)
				PointMoved.Invoke(this, _ptRef);
		

			if(_ptRef == null)
			{
				Rectangle chart = GetChartRectangle();
				int x = _legend.Left;
				int y = _legend.Top;

				if(e.X >= x && e.X < x + _legendLine && e.Y >= y && e.Y < y + _legendLine)
				{
					_showLegend = !_showLegend;
					this.Invalidate();
					return;
				}
				y += _legendLine;


				if(_showLegend)
				{
					foreach(ChartSignal s in _signals)
					{
						if(e.X >= x && e.X < x + _legendLine && e.Y >= y && e.Y < y + _legendLine)
						{
							s.Active = !s.Active;
							this.Invalidate();
							return;
						}
						y += _legendLine;
					}

					if(e.X >= x && e.X < x + _legendLine && e.Y >= y && e.Y < y + _legendLine)
					{
						SwapAxis();
						this.Invalidate();
						return;
					}

					// The rows after Swap Axis lie at successive offsets of _legendLine below it.
					int last_y1 = y + _legendLine;
					if(e.X >= x && e.X < x + _legendLine && e.Y >= last_y1 && e.Y < last_y1 + _legendLine)
					{
						_lockX = !_lockX;
						this.Invalidate();
						return;
					}

					int last_y2 = last_y1 + _legendLine;
					if(e.X >= x && e.X < x + _legendLine && e.Y >= last_y2 && e.Y < last_y2 + _legendLine)
					{
						_lockY = !_lockY;
						this.Invalidate();
						return;
					}

					int last_y3 = last_y2 + _legendLine;
					if(e.X >= x && e.X < x + _legendLine && e.Y >= last_y3 && e.Y < last_y3 + _legendLine)
					{
						DeselectAll();
						this.Invalidate();
						return;
					}

					int last_y4 = last_y3 + _legendLine;
					if(e.X >= x && e.X < x + _legendLine && e.Y >= last_y4 && e.Y < last_y4 + _legendLine)
					{
						DeselectOdd();
						this.Invalidate();
						return;
					}

					int last_y5 = last_y4 + _legendLine;
					if(e.X >= x && e.X < x + _legendLine && e.Y >= last_y5 && e.Y < last_y5 + _legendLine)
					{
						DeselectEven();
						this.Invalidate();
						return;
					}
				}
			}
			// Any drag ends here, whether or not a legend row was hit.
			_ptRef = null;

			base.OnMouseUp (e);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown (e);

			// The S key swaps axes; the control must have focus to receive it.
			if(e.KeyCode == Keys.S)
			{
				SwapAxis();
			}
		}

		/// <summary>
		/// Returns the first point, in signal and list order, whose pixel position is within 6
		/// pixels of the given client position.
		/// </summary>
		private ChartPoint PointReferenceFromClient(ChartPoint e)
		{
			foreach(ChartSignal s in _signals)
			{
				if(s.Active)
				{
					foreach(ChartPoint pt in s.Points)
					{
						PointF client = PointToClient(pt);
						if(Math.Abs(client.X - e.X) <= 6 && Math.Abs(client.Y - e.Y) <= 6)
						{
							return pt;
						}
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Inverse of PointToClient. With a plot left of 50, a width of 200 and an X range of
		/// 0..10, pixel 150 gives 0 + 100 × 0.05 = 5; Y is inverted so the bottom row is the
		/// minimum.
		/// </summary>
		private ChartPoint ClientToPoint(Point pt)
		{
			Rectangle r = GetChartRectangle();
			float xscale = (XAxisMaximum - XAxisMinimum) / (float)r.Width;
			float yscale = (YAxisMaximum - YAxisMinimum) / (float)r.Height;

			return new ChartPoint(_xAxisMin + (float)(pt.X - r.Left) * xscale, _yAxisMin - (float)(pt.Y - r.Bottom) * yscale);
		}

		/// <summary>
		/// Maps data to pixels: with the same layout, x = 5 gives 50 + 5 × 20 = 150. Each call runs
		/// GetChartRectangle again, including its string measuring.
		/// </summary>
		private PointF PointToClient(ChartPoint pt)
		{
			Rectangle r = GetChartRectangle();

			float xscale = (float)r.Width / (XAxisMaximum - XAxisMinimum);
			float yscale = (float)r.Height / (YAxisMaximum - YAxisMinimum);

			return new PointF(r.Left + (pt.X - _xAxisMin) * xscale, r.Bottom - (pt.Y - _yAxisMin) * yscale);
		}

		/// <summary>
		/// Converts all points first and skips the whole signal if any conversion is NaN. It then
		/// draws the line and a 9-pixel circle per point, yellow for the highlighted one.
		/// </summary>
		private void DrawSignal(Graphics g, ChartSignal s, Rectangle chart)
		{
			ArrayList al = new ArrayList();
			foreach(ChartPoint pt in s.Points)
			{
				PointF f = PointToClient(pt);

				if(float.IsNaN(f.X) || float.IsNaN(f.Y))
					return;

				al.Add(f);
			}

			Pen p = new Pen(s.Color, 2.0f);
			g.DrawLines(p, (PointF[])al.ToArray(typeof(PointF)));
			p.Dispose();

			SolidBrush b = new SolidBrush(Color.Turquoise);
			Pen p1 = new Pen(Color.Black, 1.0f);

			foreach(PointF pt in al)
			{
				if(pt == _highlight)
					g.FillEllipse(Brushes.Yellow, pt.X - 4, pt.Y - 4, 9, 9);
				else
					g.FillEllipse(b, pt.X - 4, pt.Y - 4, 9, 9);
				g.DrawEllipse(p1, pt.X - 4, pt.Y - 4, 9, 9);
			}
			p1.Dispose();
		}

		/// <summary>
		/// Needs at least one point, because Points[0] seeds the minimum.
		/// </summary>
		private float GetLowestX(ChartSignal s)
		{
			float _x = ((ChartPoint)s.Points[0]).X;
			foreach(ChartPoint pt in s.Points)
			{
				if(pt.X < _x)
					_x = pt.X;
			}
			return _x;
		}

		/// <summary>
		/// Smooths the signal with two passes of AverageFitSignal and draws it with a darker line
		/// in the same pixel mapping as PointToClient.
		/// </summary>
		private void FitSignal(Graphics g, ChartSignal s, Rectangle chart)
		{
			float xscale = (float)chart.Width / (XAxisMaximum - XAxisMinimum);
			float yscale = (float)chart.Height / (YAxisMaximum - YAxisMinimum);

			double ymax = _yAxisMax;
			double ymin = _yAxisMin;
			double xmax = _xAxisMax;
			double xmin = _xAxisMin;

			ArrayList vectors = new ArrayList();

			ChartPoint[] points = AverageFitSignal(AverageFitSignal((ChartPoint[])s.Points.ToArray(typeof(ChartPoint))));
			
			foreach(ChartPoint pt in points)
			{
				PointF tmp = new PointF(pt.X, pt.Y);

				vectors.Add(new PointF(
					chart.Left + (tmp.X - _xAxisMin) * xscale,
					chart.Bottom - (tmp.Y - _yAxisMin) * yscale));
			}

			Pen p = new Pen(ControlPaint.DarkDark(s.Color), 2.0f);
			g.DrawLines(p, (PointF[])vectors.ToArray(typeof(PointF)));
			p.Dispose();
		}

		/// <summary>
		/// Keeps both endpoints and replaces each interior point by the mean of itself and up to
		/// three neighbours on each side, read from the unmodified input. With x values 0..4, point
		/// 1 averages 0, 1, 2, 3 and 4 to give 2.
		/// </summary>
		private ChartPoint[] AverageFitSignal(ChartPoint[] points)
		{
			ArrayList vectors = new ArrayList();

			for(int i = 0; i < points.Length; i++)
			{
				ChartPoint _pt = points[i];
				PointF pt = new PointF(_pt.X, _pt.Y);
				if(i >= 1 && i < points.Length - 1)
				{
					float avs = 1;
					
					if(i >= 1)
					{
						pt.X += points[i-1].X;
						pt.Y += points[i-1].Y;
						avs ++;
					}
					if(i >= 2)
					{
						pt.X += points[i-2].X;
						pt.Y += points[i-2].Y;
						avs ++;
					}
					if(i >= 3)
					{
						pt.X += points[i-3].X;
						pt.Y += points[i-3].Y;
						avs ++;
					}
					
					if(i <= points.Length - 2)
					{
						pt.X += points[i+1].X;
						pt.Y += points[i+1].Y;
						avs ++;
					}
					if(i <= points.Length - 3)
					{
						pt.X += points[i+2].X;
						pt.Y += points[i+2].Y;
						avs ++;
					}
					if(i <= points.Length - 4)
					{
						pt.X += points[i+3].X;
						pt.Y += points[i+3].Y;
						avs ++;
					}

					pt.Y /= avs;
					pt.X /= avs;

				}

				vectors.Add(new ChartPoint(pt.X, pt.Y));
			}

			return (ChartPoint[])vectors.ToArray(typeof(ChartPoint));
		}

		/// <summary>
		/// Starts from the client area inset by 22 pixels. It then shrinks for the widest Y tick
		/// label, the diagonal of the rotated X labels, the Y name centred on the axis, and the X
		/// name right of the axis. Finally it reserves the legend at the right, or in a strip at
		/// the top.
		/// </summary>
		private Rectangle GetChartRectangle()
		{
			Rectangle chart = this.ClientRectangle;

			chart.Inflate(-22,-22);

			Graphics g = this.CreateGraphics();
			SizeF fsize = new SizeF(0, 0);
			// Only the labels of the minimum and maximum are measured.
			SizeF zm = g.MeasureString(_precision.ToString(_yAxisMin), this.Font);
			int mX, mY;
			mX = chart.Left - (int)zm.Width - 4;
			SizeF em = g.MeasureString(_precision.ToString(_yAxisMax), this.Font);
			if(chart.Left - (int)em.Width - 4 < mX)
				mX = chart.Left - (int)em.Width - 4;
			if(mX < 0)
			{
				chart.X += -mX;
				chart.Width += mX;
			}

			em = g.MeasureString(_precision.ToString(_xAxisMin), this.Font);
			// Rotated labels need room up to their diagonal; a 30-pixel diagonal under a 22-pixel
			// margin cuts 8 pixels from the height.
			mY = (int)Math.Sqrt(em.Height*em.Height + em.Width*em.Width);
			em = g.MeasureString(_precision.ToString(_xAxisMax),this.Font);
			int tmp = (int)Math.Sqrt(em.Height*em.Height + em.Width*em.Width);
			if(tmp > mY)
				mY = tmp;

			int _mY = this.ClientRectangle.Bottom - chart.Bottom - mY;
			if(_mY < 0)
				chart.Height -= -_mY;

			chart.X += 20;
			chart.Width -= 10;
			chart.Height -= 10;

			em = g.MeasureString(_yAxisName, this.Font);
			// The Y name is centred on the axis top, so half its width plus 5 must fit left of the
			// axis.
			mX = 5 + (int)em.Width / 2;

			if(mX > chart.Left)
			{
				chart.Width -= mX - chart.Left;
				chart.X = mX;
			}

			em = g.MeasureString(_xAxisName, this.Font);
			mY = 5 + (int)em.Width;

			if(this.ClientSize.Width - chart.Right < mY)
				chart.Width = chart.Width - (mY - (this.ClientSize.Width - chart.Right));

			g.Dispose();

			// This branch must match the one in OnPaint that adds the space back when placing the
			// legend.
			if(Signals.Count > 1 && _showLegend)
			{
				chart.Width -= _legend.Width + 10;
			}
			else
			{
				chart.Height -= _legend.Height + 10;
				chart.Y += _legend.Height + 10;
			}

			return chart;
		}

		private void SwapValue(ref float a, ref float b)
		{
			float tmp = a;
			a = b;
			b = tmp;
		}
		private void SwapValue(ref string a, ref string b)
		{
			string tmp = a;
			a = b;
			b = tmp;
		}

		private float Magnitude(PointF a, PointF b)
		{
			double x = b.X - a.X;
			float y = b.Y - a.Y;

			return (float)Math.Sqrt(x*x + (double)y*(double)y);
		}

		/// <summary>
		/// Projects pt onto the line through a and b. ratio is the projection parameter, inSegment
		/// reports whether it falls on the segment, and the return value is the perpendicular
		/// distance. For a(0,0), b(10,0) and pt(5,3), ratio is 0.5 and the distance is 3. When a
		/// equals b, ratio is NaN or infinite and inSegment is false.
		/// </summary>
		private float DistanceFromPoint(PointF a, PointF b, PointF pt, out bool inSegment)
		{
			double r = ((pt.X - a.X) * (b.X - a.X) + (pt.Y - a.Y) * (b.Y - a.Y));
			float Length = Magnitude(a, b);
			double denominator = (Length * Length);
			float ratio = (float)(r / denominator);
			float px = a.X + ratio * (b.X - a.X);
			float py = a.Y + ratio * (b.Y - a.Y);
			inSegment = ratio >= 0 && ratio <= 1;
			return Magnitude(pt, new PointF(px, py));
		}

		private float DistanceBetweenPoints(PointF a, PointF b)
		{
			return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
		}


		/// <summary>
		/// Exchanges the X and Y ranges and names and calls Swap on every point; calling it twice
		/// restores the ranges and names.
		/// </summary>
		public void SwapAxis()
		{
			_swap = !_swap;

			SwapValue(ref _xAxisMax, ref _yAxisMax);
			SwapValue(ref _xAxisMin, ref _yAxisMin);

			SwapValue(ref _xAxisName, ref _yAxisName);

			foreach(ChartSignal s in _signals)
			{
				foreach(ChartPoint p in s.Points)
					p.Swap();
			}
			this.Invalidate();
		}

		/// <summary>
		/// Flips every signal's Active state rather than clearing it, so a second call restores the
		/// previous states.
		/// </summary>
		public void DeselectAll()
		{
			_deselectAll = !_deselectAll;
			foreach(ChartSignal s in _signals)
			{
				s.Active = !s.Active;
				this.Invalidate();
			}
		}

		public void DeselectOdd()
		{
			_deselectOdd = !_deselectOdd;
			// n starts at 1, so the first, third and fifth signals (indices 0, 2 and 4) are
			// flipped.
			int n = 1;
			foreach(ChartSignal s in _signals)
			{
				if(n % 2 == 1)
				{
					s.Active = !s.Active;
					this.Invalidate();
				}
				n++;
			}
		}
		public void DeselectEven()
		{
			_deselectEven = !_deselectEven;
			// n starts at 0, so the second, fourth and sixth signals (indices 1, 3 and 5) are
			// flipped.
			int n = 0;
			foreach(ChartSignal s in _signals)
			{
				if(n % 2 == 1)
				{
					s.Active = !s.Active;
					this.Invalidate();
				}
				n++;
			}
		}

		/// <summary>
		/// Tests each segment of every active signal against the cursor. A segment hits when its
		/// line is under 5 pixels away and the projection falls on it. A signal is added once per
		/// hitting segment, and any exception is swallowed.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			try
			{
				_tipLocation = Control.MousePosition;
				_tipSignal = null;
				Point cp = base.PointToClient(Control.MousePosition);
				PointF p = new PointF(cp.X, cp.Y);
				foreach(ChartSignal s in _signals)
				{
					if(s.Active)
					{
						for(int i = 0; i < s.Points.Count - 1; i++)
						{
							PointF pt1 = PointToClient((ChartPoint)s.Points[i]);
							PointF pt2 = PointToClient((ChartPoint)s.Points[i + 1]);
							bool inRange = false;
							if(DistanceFromPoint(pt1, pt2, p, out inRange) < 5 && inRange)
							{
								if(_tipSignal == null)
									_tipSignal = new ArrayList();
								_tipSignal.Add(s);
								_tipLocation = cp;
							}
						}
					}
				}
				this.Invalidate();
			}
			catch
			{
			}
		}

		private void Chart_Disposed(object sender, EventArgs e)
		{	
			_timer.Stop();
		}
	}
}
