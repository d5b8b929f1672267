/*
 * Draws an editable surface as a red wire mesh inside a rotatable isometric box, and lets the user
 * reshape it with the mouse. Callers add X and Y divisions, which size a value table indexed by X
 * then Y. They also add Z divisions, which set the height range and the grid lines. OnSizeChanged
 * lays out the floor diamond, and CoordinateToScreen maps every drawn point through that layout
 * and the current rotation. Hovering picks the nearest vertex; a left drag rewrites one value, a
 * row or a column depending on the combo box, and a right drag turns the view. Every cell written
 * during a drag is reported through ValueChanged.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// _highlight is not updated while a drag runs, so the indices it holds stay valid for the
	/// edits made in OnMouseMove.
	/// </summary>
	public class Graph3D : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Margin in pixels kept clear on every side; OnSizeChanged resets it to 50 each time.
		/// </summary>
		private int _gap = 50;
		private int _cx;
		private int _bottom;
		private int _top;
		private int _left;
		private int _right;
		
		/// <summary>
		/// Rise of the left and right floor corners above the bottom corner; it is _b divided by
		/// √3, so the floor edges slope at 30°.
		/// </summary>
		private int _a;
		/// <summary>
		/// Horizontal offset of the left and right floor corners from the bottom centre.
		/// </summary>
		private int _b;
		private int _c;
		
		/// <summary>
		/// Floor corners at rotation 0: A is (minX, minY), B is (maxX, minY), D is (minX, maxY),
		/// and C, at the top, is (maxX, maxY).
		/// </summary>
		private Point _ptA;
		private Point _ptB;
		private Point _ptC;
		private Point _ptD;
		
		/// <summary>
		/// Pixels of lift for the full Z range, measured from the top floor corner up to the top
		/// margin.
		/// </summary>
		private int _height;
		/// <summary>
		/// Hovered vertex as (X index, Y index), or (-1, -1) when none; it starts at (0, 0), so the
		/// first vertex is marked before the mouse ever moves.
		/// </summary>
		private Point _highlight = new Point(0,0);
		
		/// <summary>
		/// In degrees, kept within 0..360 by the rotate drag.
		/// </summary>
		private float _rotation;
		private Point _mousePrev = new Point(0,0);
		private bool _drag;
		private bool _dragRotate;
		/// <summary>
		/// Heights indexed [X division index, Y division index]; the table is replaced, and so
		/// zeroed, whenever an X or Y division is added.
		/// </summary>
		private float[,] _values = new float[0,0];
		private GraphSelectionMode _mode;
		private Pen _border = new Pen(Color.Black, 1);
		/// <summary>
		/// Boxed floats in insertion order, hence the (float) casts on every read; the grid and
		/// label loops treat the first and last entries as the box edges.
		/// </summary>
		private ArrayList _divX = new ArrayList();
		private ArrayList _divY = new ArrayList();
		private ArrayList _divZ = new ArrayList();

		/// <summary>
		/// Seeded by the first division added after a clear and widened by later ones;
		/// CoordinateToScreen divides by each span, so every axis needs two distinct values.
		/// </summary>
		private float _minX;
		private float _maxX;
		private float _minY;
		private float _maxY;
		private float _minZ;
		private float _maxZ;
		private System.Windows.Forms.Label _label1;
		private System.Windows.Forms.ComboBox _comboMode;

		public float[,] Values {get {return _values;}}
		public event Graph3DValueChangedEventHandler ValueChanged;
		/// <summary>
		/// The setter stores the value as given, with no wrapping and no repaint, yet OnPaint picks
		/// walls and labels by comparing against 45, 135, 225 and 315, which assumes a 0..360
		/// value.
		/// </summary>
		public float Rotation {get {return _rotation;} set {_rotation = value;}}
		
		public Graph3D()
		{
			InitializeComponent();	// This call is required by the Windows.Forms Designer.
			
			// Custom double-buffered painting, preventing flicker
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
			// Runs the layout now so the corner points hold real positions before any paint.
			OnSizeChanged(null);
			// Selecting index 0 sets _mode through comboMode_SelectedIndexChanged.
			_comboMode.SelectedIndex = 0;
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_border != null)
					_border.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._label1 = new System.Windows.Forms.Label();
			this._comboMode = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// _label1
			// 
			this._label1.Location = new System.Drawing.Point(8, 8);
			this._label1.Name = "_label1";
			this._label1.Size = new System.Drawing.Size(88, 23);
			this._label1.TabIndex = 0;
			this._label1.Text = "Selection Mode:";
			// 
			// _comboMode
			// 
			this._comboMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._comboMode.Items.AddRange(new object[] {
															"Point",
															"Row",
															"Column"});
			this._comboMode.Location = new System.Drawing.Point(96, 8);
			this._comboMode.Name = "_comboMode";
			this._comboMode.Size = new System.Drawing.Size(121, 21);
			this._comboMode.TabIndex = 1;
			this._comboMode.SelectedIndexChanged += new System.EventHandler(this.comboMode_SelectedIndexChanged);
			// 
			// Graph3D
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this._comboMode);
			this.Controls.Add(this._label1);
			this.Name = "Graph3D";
			this.Size = new System.Drawing.Size(448, 280);
			this.ResumeLayout(false);

		}
		
		/// <summary>
		/// Duplicates are kept. The table is rebuilt at the new size, so every value set so far is
		/// lost; for example, X divisions 0, 5 and 10 with two Y divisions give a 3×2 table of
		/// zeros.
		/// </summary>
		public void AddDivisionX(float div)
		{
			// The first division after construction or a clear sets both ends of the range, so
			// bounds left from earlier divisions are dropped.
			if (_divX.Count == 0)
			{
				_minX = div;
				_maxX = div;
			}
			
			_divX.Add(div);
			if (div > _maxX)
				_maxX = div;
			if (div < _minX)
				_minX = div;

			_values = new float[_divX.Count, _divY.Count];
		}
		
		public void AddDivisionY(float div)
		{
			if (_divY.Count == 0)
			{
				_minY = div;
				_maxY = div;
			}
			
			_divY.Add(div);
			if (div > _maxY)
				_maxY = div;
			if (div < _minY)
				_minY = div;

			_values = new float[_divX.Count, _divY.Count];
		}
		
		/// <summary>
		/// Z divisions only place the wall grid lines and side labels and stretch the height range;
		/// they leave the table alone, and a repeated value is not stored twice.
		/// </summary>
		public void AddDivisionZ(float div)
		{
			if (_divZ.Count == 0)
			{
				_minZ = div;
				_maxZ = div;
			}
			if (!_divZ.Contains(div))
				_divZ.Add(div);
			if (div > _maxZ)
				_maxZ = div;
			if (div < _minZ)
				_minZ = div;
		}
		
		/// <summary>
		/// Only the lists are emptied. The table keeps its size and the min/max fields keep their
		/// values until the next add sets them again; with no X or Y divisions, the paint shows "No
		/// data".
		/// </summary>
		public void ClearDivisions()
		{
			_divX.Clear();
			_divY.Clear();
			_divZ.Clear();
		}
		
		public void ClearDivisionX()
		{
			_divX.Clear();
		}
		
		public void ClearDivisionY()
		{
			_divY.Clear();
		}
		
		public void ClearDivisionZ()
		{
			_divZ.Clear();
		}
		
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged (e);
			// r is the width-to-height ratio, floored at 1, so a control wider than tall gets a
			// floor narrowed by that ratio.
			float r = (float)this.Width / (float)this.Height;
			if (r < 1.0)
				r = 1.0f;
			
			_gap = 50;
			_cx = this.ClientSize.Width/2;
			_bottom = this.ClientSize.Height - _gap;
			_top = _gap;
			_left = _gap;
			_right = this.ClientSize.Width - _gap;

			// With a 448×280 client: r = 1.6, _cx = 224, _bottom = 230, _b = (int)(174 / 1.6) =
			// 108, _a = (int)(108 / 1.732) = 62. That gives A (224,230), B (116,168), D (332,168),
			// C (224,106) and _height = 56.
			_b = (int)((_cx - _left) / r);
			_a = (int)(_b / Math.Sqrt(3));
			_c = _b * 2;

			_ptA = new Point(_cx, _bottom);
			_ptB = new Point(_cx - _b, _bottom - _a);
			_ptD = new Point(_cx + _b, _bottom - _a);
			_ptC = new Point(_cx, _bottom - (_a * 2));
			
			_height = _ptC.Y - _gap;
		}
	
		/// <summary>
		/// Paints the floor, two walls and labels, then the mesh, then the vertex markers. Later
		/// layers cover earlier ones, so this order matters.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);
			Graphics g = e.Graphics;
			g.SmoothingMode = SmoothingMode.AntiAlias;

			StringFormat sf = new StringFormat();
			sf.Alignment = StringAlignment.Far;
			sf.LineAlignment = StringAlignment.Center;

			if (_divX.Count == 0 || _divY.Count == 0)
			{
				sf.Alignment = StringAlignment.Center;
				sf.LineAlignment = StringAlignment.Center;
				g.DrawString("No data", this.Font, SystemBrushes.ControlText, this.ClientRectangle, sf);
				return;
			}
			
			// Stops when the first X division's floor edge projects above or left of the control,
			// as when the client height is under the 50-pixel margin.
			Point pt1 = CoordinateToScreen((float)_divX[0], _minY, _minZ);
			Point pt2 = CoordinateToScreen((float)_divX[0], _maxY, _minZ);
			if (pt1.X < 0 || pt1.Y < 0 || pt2.X < 0 || pt2.Y < 0)
				return;
		
			DrawBottomGridPlane(g);
			// plane A - at back
			if (_rotation < 45 || _rotation >= 225)
			{
				// For rotation below 45 or from 225 up, the wall at maxY is drawn and the X labels
				// go on the minY edge; otherwise the reverse.
				DrawGridPlaneA(g);
				DrawBottomLabelsC(g);
			}
			else
			{
				DrawGridPlaneC(g);
				DrawBottomLabelsA(g);
			}
			// plane B - at side
			if (_rotation < 135 || _rotation >= 315)
			{
				// Likewise for Y: below 135 or from 315 up, the wall at maxX is drawn with Y
				// labels on the minX edge; otherwise the reverse.
				DrawGridPlaneB(g);
				DrawBottomLabelsD(g);
			}
			else
			{
				DrawGridPlaneD(g);
				DrawBottomLabelsB(g);
			}
			DrawSideLabels(g);
            
			// draw the graph lines
			for (int i = 0; i < _divY.Count; i++)
			{
				// Each row of constant Y links neighbouring X vertices, and the same pass links
				// each vertex to the next row. The inner loop stops one short of the last column,
				// so that column is linked to the next row just below.
				for (int j = 0; j < _divX.Count - 1; j++)
				{
					Point pta = CoordinateToScreen((float)_divX[j], (float)_divY[i], _values[j, i]);
					Point ptb = CoordinateToScreen((float)_divX[j+1], (float)_divY[i], _values[j+1, i]);
					g.DrawLine(Pens.Red, pta, ptb);
					
					if (i < _divY.Count - 1)
					{
						pta = CoordinateToScreen((float)_divX[j], (float)_divY[i], _values[j, i]);
						ptb = CoordinateToScreen((float)_divX[j], (float)_divY[i+1], _values[j, i+1]);
						g.DrawLine(Pens.Red, pta, ptb);
					}
				}
				if (i < _divY.Count - 1)
				{
					int x = _divX.Count - 1;
					Point pta = CoordinateToScreen((float)_divX[x], (float)_divY[i], _values[x, i]);
					Point ptb = CoordinateToScreen((float)_divX[x], (float)_divY[i+1], _values[x, i+1]);
					g.DrawLine(Pens.Red, pta, ptb);
				}
			}

			// draw the vertices
			if (_highlight.X >= 0 && _highlight.Y >= 0)
			{
				// column
				if (_mode == GraphSelectionMode.Column)
				{
					// Column mode marks every other vertex that shares the hovered X index; Row
					// mode, below, marks those that share its Y index.
					for (int i = 0; i < _divY.Count; i++)
					{
						if (i != _highlight.Y)
						{
							Point pt = CoordinateToScreen((float)_divX[_highlight.X], (float)_divY[i], _values[_highlight.X, i]);
							g.FillEllipse(Brushes.Green, pt.X-6, pt.Y-6, 12, 12);
							g.DrawEllipse(Pens.Black, pt.X-6, pt.Y-6, 12, 12);
						}
					}
				}
				// row
				if (_mode == GraphSelectionMode.Row)
				{
					for (int i = 0; i < _divX.Count; i++)
					{
						if (i != _highlight.X)
						{
							Point pt = CoordinateToScreen((float)_divX[i], (float)_divY[_highlight.Y], _values[i, _highlight.Y]);
							g.FillEllipse(Brushes.Green, pt.X-6, pt.Y-6, 12, 12);
							g.DrawEllipse(Pens.Black, pt.X-6, pt.Y-6, 12, 12);
						}
					}
				}
				
				// the highlight
				Point pth = CoordinateToScreen((float)_divX[_highlight.X], (float)_divY[_highlight.Y], _values[_highlight.X, _highlight.Y]);
				g.FillEllipse(Brushes.Orange, pth.X-6, pth.Y-6, 12, 12);
				g.DrawEllipse(Pens.Black, pth.X-6, pth.Y-6, 12, 12);
				
				// The value tag is placed with its top-left corner one text height above the
				// vertex centre.
				string v = _values[_highlight.X, _highlight.Y].ToString("0.00");
				SizeF size = g.MeasureString(v, this.Font);
				pth.Y -= (int)size.Height;
				g.FillRectangle(SystemBrushes.Info, pth.X, pth.Y, (int)size.Width, (int)size.Height);
				g.DrawRectangle(Pens.Black, pth.X, pth.Y, (int)size.Width, (int)size.Height);
				g.DrawString(v, this.Font, Brushes.Black, pth);
			}
		}
		
		/// <summary>
		/// Hovering picks a vertex, a right drag turns the view, and a left drag edits values
		/// according to _mode.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);

			Point mouse = new Point(e.X, e.Y);
            
			if (!_drag && !_dragRotate)
			{
				Point pt2 = new Point(0, 0);
				_highlight = new Point(-1, -1);
				int distmin = int.MaxValue;
			
				for (int j = 0; j < _divY.Count; j++)
				{
					for (int i = 0; i < _divX.Count; i++)
					{
						Point pt = CoordinateToScreen((float)_divX[i], (float)_divY[j], _values[i, j]);

						int d = Distance(mouse, pt);
						// Distance is squared, so 144 means within 12 pixels; on a tie the strict
						// < keeps the vertex met first, with the lowest Y index, then the lowest X
						// index.
						if (d < distmin && d < 144)
						{
							_highlight = new Point(i, j);
							distmin = d;
						}
					}
				}

				// Repaints on every move so the highlight and its value tag follow the cursor.
				this.Invalidate();
			}
			else if (_dragRotate)
			{
				if (_mousePrev.X != mouse.X)
				{
					// Each pixel of horizontal drag turns the view 0.1°. Dragging right lowers
					// Rotation. The value is kept within 0..360.
					Rotation += (_mousePrev.X - mouse.X) * 0.1f;
					Rotation = ((Rotation % 360f) + 360f) % 360f;
					_mousePrev = mouse;
					this.Invalidate();
				}
			}
			else
			{
				// _highlight cannot be (-1, -1) here: the left drag only starts on a hovered
				// vertex, and hovering is not re-run while it lasts.
				if (_mode == GraphSelectionMode.Point)
				{
					// Point mode writes and reports the cell even when the value did not change.
					_values[_highlight.X, _highlight.Y] = ScreenToHeight(mouse, (float)_divX[_highlight.X], (float)_divY[_highlight.Y]);
					OnValueChanged(_highlight.X, _highlight.Y, _values[_highlight.X, _highlight.Y]);
				}
				else if (_mode == GraphSelectionMode.Column)
				{
					// The hovered cell's requested change is applied to its whole column. Each
					// cell then narrows the shift so that it stays in minZ..maxZ. For example, the
					// values 2, 5 and 9 in 0..10 with a shift of +3 become 3, 6 and 10, since 9
					// only has room for 1.
					float diff = ScreenToHeight(mouse, (float)_divX[_highlight.X], (float)_divY[_highlight.Y]) - _values[_highlight.X, _highlight.Y];
					for (int i = 0; i < _divY.Count; i++)
					{
						if (_values[_highlight.X, i] + diff >= _maxZ)
							diff = _maxZ - _values[_highlight.X, i];
						if (_values[_highlight.X, i] + diff <= _minZ)
							diff = _minZ - _values[_highlight.X, i];
					}
					if (diff != 0)
					{
						for (int i = 0; i < _divY.Count; i++)
						{
							_values[_highlight.X, i] += diff;
							OnValueChanged(_highlight.X, i, _values[_highlight.X, i]);
						}
					}
				}
				else if (_mode == GraphSelectionMode.Row)
				{
					// Same shifting and clamping as the column case, applied along the hovered Y
					// row.
					float diff = ScreenToHeight(mouse, (float)_divX[_highlight.X], (float)_divY[_highlight.Y]) - _values[_highlight.X, _highlight.Y];
					for (int i = 0; i < _divX.Count; i++)
					{
						if (_values[i, _highlight.Y] + diff >= _maxZ)
							diff = _maxZ - _values[i, _highlight.Y];
						if (_values[i, _highlight.Y] + diff <= _minZ)
							diff = _minZ - _values[i, _highlight.Y];
					}
					if (diff != 0)
					{
						for (int i = 0; i < _divX.Count; i++)
						{
							_values[i, _highlight.Y] += diff;
							OnValueChanged(i, _highlight.Y, _values[i, _highlight.Y]);
						}
					}
				}
				this.Invalidate();
			}
		}
		
		/// <summary>
		/// Only one drag runs at a time. A left press with no hovered vertex does nothing, and a
		/// right press records where the rotate drag begins.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			
			if (_drag || _dragRotate)
				return;
			
			if (e.Button == MouseButtons.Left && _highlight.X >= 0 && _highlight.Y >= 0)
				_drag = true;
			
			if (e.Button == MouseButtons.Right)
			{
				_dragRotate = true;
				_mousePrev = new Point(e.X, e.Y);
			}
		}
		
		/// <summary>
		/// Ends whichever drag was active; the hover highlight resumes on the next move.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);

			if (_drag)
			{
				_drag = false;
				this.Invalidate();
			}
			if (_dragRotate)
			{
				_dragRotate = false;
				this.Invalidate();
			}
		}
		
		/// <summary>
		/// Returns the squared distance, with no square root, so callers compare against squared
		/// limits; (3,4) apart gives 25.
		/// </summary>
		private int Distance(Point pt1, Point pt2)	
		{
			int x = pt1.X - pt2.X;
			int y = pt1.Y - pt2.Y;
			return x * x + y * y;
		}

		/// <summary>
		/// Writes each Z division except the first in insertion order at two vertical box corners,
		/// and the corners change with each 90° band of rotation centred on 0, 90, 180 and 270. At
		/// rotation 0, the right-hand corner gets Near alignment and the left-hand one Far, so both
		/// labels extend away from the box.
		/// </summary>
		private void DrawSideLabels(Graphics g)
		{
			Point pt = CoordinateToScreen((float)_divX[0], _maxY, _minZ);
			double angle = _rotation;

			StringFormat sf = new StringFormat();
			sf.LineAlignment = StringAlignment.Center;

			for (int i = 1; i < _divZ.Count; i++)
			{
				float v = (float)_divZ[i];
				Point pt2;
				if (_rotation < 45 || _rotation >= 315)
				{
					pt2 = CoordinateToScreen(_minX, _maxY, v);
					sf.Alignment = StringAlignment.Near;
				}
				else if (_rotation < 135)
				{
					pt2 = CoordinateToScreen(_minX, _minY, v);
					sf.Alignment = StringAlignment.Far;
				}
				else if (_rotation < 225)
				{
					pt2 = CoordinateToScreen(_maxX, _minY, v);
					sf.Alignment = StringAlignment.Near;
				}
				else
				{
					pt2 = CoordinateToScreen(_maxX, _maxY, v);
					sf.Alignment = StringAlignment.Far;
				}
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, pt2, sf);
				
				if (_rotation < 45 || _rotation >= 315)
				{
					pt2 = CoordinateToScreen(_maxX, _minY, v);
					sf.Alignment = StringAlignment.Far;
				}
				else if (_rotation < 135)
				{
					pt2 = CoordinateToScreen(_maxX, _maxY, v);
					sf.Alignment = StringAlignment.Near;
				}
				else if (_rotation < 225)
				{
					pt2 = CoordinateToScreen(_minX, _maxY, v);
					sf.Alignment = StringAlignment.Far;
				}
				else
				{
					pt2 = CoordinateToScreen(_minX, _minY, v);
					sf.Alignment = StringAlignment.Near;
				}
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, pt2, sf);
			}

		}
		
		/// <summary>
		/// Labels X divisions along the maxY floor edge, each turned by rotation − 45 degrees about
		/// a point just below-left of its tick. Between 135 and 225 the angle drops another 180 and
		/// the alignment flips. The first, middle and last labels take identical steps.
		/// </summary>
		private void DrawBottomLabelsA(Graphics g)
		{
			float v = (float)_divX[0];
			Point pt = CoordinateToScreen(v, _maxY, _minZ);
			float rot = _rotation-45;
					
			StringFormat sf = new StringFormat();
			int offset = 2;
			sf.Alignment = StringAlignment.Near;
			if (_rotation >= 135 && _rotation < 225)
			{
				sf.Alignment = StringAlignment.Far;
				rot = (float)(_rotation-45-180);
				offset = 2;
			}
			sf.LineAlignment = StringAlignment.Center;

			Matrix m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-2, pt.Y+2));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			for (int i = 1; i < _divX.Count-1; i++)
			{
				v = (float)_divX[i];
				pt = CoordinateToScreen(v, _maxY, _minZ);
				m = new Matrix();
				m.RotateAt(rot, new PointF(pt.X-2, pt.Y+2));
			
				g.Transform = m;
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			}
			v = (float)_divX[_divX.Count-1];
			pt = CoordinateToScreen(v, _maxY, _minZ);
			m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-2, pt.Y+2));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			
			// Resets the transform to identity so later drawing is not rotated.
			g.Transform = new Matrix();
		}

		/// <summary>
		/// Labels Y divisions along the maxX floor edge, turned by rotation + 45; between 135 and
		/// 225 the text is turned by a further 180 and its alignment flips.
		/// </summary>
		private void DrawBottomLabelsB(Graphics g)
		{
			float v = (float)_divY[0];
			Point pt = CoordinateToScreen(_maxX, v, _minZ);
			float rot = _rotation+45;
			
			StringFormat sf = new StringFormat();
			int offset = 2;
			sf.Alignment = StringAlignment.Far;
			if (_rotation >= 135 && _rotation < 225)
			{
				sf.Alignment = StringAlignment.Near;
				rot = (float)(_rotation+45-180);
				offset = 2;
			}
			sf.LineAlignment = StringAlignment.Center;
			
			Matrix m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-2, pt.Y+2));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			for (int i = 1; i < _divY.Count-1; i++)
			{
				v = (float)_divY[i];
				pt = CoordinateToScreen(_maxX, v, _minZ);
				m = new Matrix();
				m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
				g.Transform = m;
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			}
			v = (float)_divY[_divY.Count-1];
			pt = CoordinateToScreen(_maxX, v, _minZ);
			m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			
			g.Transform = new Matrix();
		}
		
		/// <summary>
		/// Labels X divisions along the minY floor edge, turned by rotation − 45; the 180 flip
		/// applies between 225 and 315.
		/// </summary>
		private void DrawBottomLabelsC(Graphics g)
		{
			float v = (float)_divX[0];
			Point pt = CoordinateToScreen(v, _minY, _minZ);
			float rot = _rotation-45;
					
			StringFormat sf = new StringFormat();
			int offset = 2;
			sf.Alignment = StringAlignment.Far;
			if (_rotation >= 225 && _rotation < 315)
			{
				sf.Alignment = StringAlignment.Near;
				rot = (float)(_rotation-45-180);
				offset = 2;
			}
			sf.LineAlignment = StringAlignment.Center;

			Matrix m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			for (int i = 1; i < _divX.Count-1; i++)
			{
				v = (float)_divX[i];
				pt = CoordinateToScreen(v, _minY, _minZ);
				m = new Matrix();
				m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
				g.Transform = m;
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			}
			v = (float)_divX[_divX.Count-1];
			pt = CoordinateToScreen(v, _minY, _minZ);
			m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			
			g.Transform = new Matrix();
		}

		/// <summary>
		/// Labels Y divisions along the minX floor edge, turned by rotation + 45; the 180 flip
		/// applies between 45 and 135.
		/// </summary>
		private void DrawBottomLabelsD(Graphics g)
		{
			float v = (float)_divY[0];
			Point pt = CoordinateToScreen(_minX, v, _minZ);
			float rot = _rotation+45;
			
			StringFormat sf = new StringFormat();
			int offset = 2;
			sf.Alignment = StringAlignment.Near;
			if (_rotation >= 45 && _rotation < 135)
			{
				sf.Alignment = StringAlignment.Far;
				rot = (float)(_rotation+45-180);
				offset = 2;
			}
			sf.LineAlignment = StringAlignment.Center;
			
			Matrix m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			for (int i = 1; i < _divY.Count-1; i++)
			{
				v = (float)_divY[i];
				pt = CoordinateToScreen(_minX, v, _minZ);
				m = new Matrix();
				m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
				g.Transform = m;
				g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			}
			v = (float)_divY[_divY.Count-1];
			pt = CoordinateToScreen(_minX, v, _minZ);
			m = new Matrix();
			m.RotateAt(rot, new PointF(pt.X-offset, pt.Y+offset));
			
			g.Transform = m;
			g.DrawString(v.ToString("0.00"), this.Font, Brushes.Green, new Point(pt.X-offset, pt.Y+offset), sf);
			
			g.Transform = new Matrix();
		}

		/// <summary>
		/// Floor lines at every X and Y division except the first and last added, where the border
		/// at min and max is drawn instead. Any exception from the inner lines is discarded so the
		/// border still draws.
		/// </summary>
		private void DrawBottomGridPlane(Graphics g)
		{
			try
			{
				for (int i = 1; i < _divX.Count-1; i++)
				{
					float v = (float)_divX[i];
					Point pt1 = CoordinateToScreen(v, _minY, _minZ);
					Point pt2 = CoordinateToScreen(v, _maxY, _minZ);
				
					g.DrawLine(Pens.LightBlue, pt1, pt2);
				}
				for (int i = 1; i < _divY.Count-1; i++)
				{
					float v = (float)_divY[i];
					Point pt1 = CoordinateToScreen(_minX, v, _minZ);
					Point pt2 = CoordinateToScreen(_maxX, v, _minZ);
				
					g.DrawLine(Pens.LightBlue, pt1, pt2);
				}
			}
			catch {}
	
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _minZ), CoordinateToScreen(_maxX, _minY, _minZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _minZ), CoordinateToScreen(_minX, _maxY, _minZ));
			g.DrawLine(_border, CoordinateToScreen(_maxX, _minY, _minZ), CoordinateToScreen(_maxX, _maxY, _minZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _maxY, _minZ), CoordinateToScreen(_maxX, _maxY, _minZ));
		}
		
		/// <summary>
		/// Wall at maxY: vertical lines at the inner X divisions, horizontal ones at every Z
		/// division after the first, and the three edges not shared with the floor.
		/// </summary>
		private void DrawGridPlaneA(Graphics g)
		{
			try
			{
				for (int i = 1; i < _divX.Count-1; i++)
				{
					float v = (float)_divX[i];
					Point pt1 = CoordinateToScreen(v, _maxY, _minZ);
					Point pt2 = CoordinateToScreen(v, _maxY, _maxZ);
				
					g.DrawLine(Pens.LightBlue, pt2, pt1);
				}
				for (int i = 1; i < _divZ.Count; i++)
				{
					float v = (float)_divZ[i];
					Point pt1 = CoordinateToScreen(_minX, _maxY, v);
					Point pt2 = CoordinateToScreen(_maxX, _maxY, v);
				
					g.DrawLine(Pens.LightBlue, pt1, pt2);
				}
			}
			catch {}

			g.DrawLine(_border, CoordinateToScreen(_maxX, _maxY, _minZ), CoordinateToScreen(_maxX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _maxY, _maxZ), CoordinateToScreen(_maxX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _maxY, _minZ), CoordinateToScreen(_minX, _maxY, _maxZ));
		}
		
		/// <summary>
		/// Wall at maxX, built the same way from the inner Y divisions and the Z divisions.
		/// </summary>
		private void DrawGridPlaneB(Graphics g)
		{
			try
			{
				for (int i = 1; i < _divY.Count-1; i++)
				{
					float v = (float)_divY[i];
					Point pt1 = CoordinateToScreen(_maxX, v, _minZ);
					Point pt2 = CoordinateToScreen(_maxX, v, _maxZ);
				
					g.DrawLine(Pens.LightBlue, pt2, pt1);
				}
				for (int i = 1; i < _divZ.Count; i++)
				{
					float v = (float)_divZ[i];
					Point pt1 = CoordinateToScreen(_maxX, _maxY, v);
					Point pt2 = CoordinateToScreen(_maxX, _minY, v);
			
					g.DrawLine(Pens.LightBlue, pt2, pt1);
				}
			}
			catch {}
			
			g.DrawLine(_border, CoordinateToScreen(_maxX, _maxY, _minZ), CoordinateToScreen(_maxX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_maxX, _minY, _maxZ), CoordinateToScreen(_maxX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_maxX, _minY, _minZ), CoordinateToScreen(_maxX, _minY, _maxZ));
		}

		/// <summary>
		/// Wall at minY, as for maxY but without the exception guard.
		/// </summary>
		private void DrawGridPlaneC(Graphics g)
		{
			for (int i = 1; i < _divX.Count-1; i++)
			{
				float v = (float)_divX[i];
				Point pt1 = CoordinateToScreen(v, _minY, _minZ);
				Point pt2 = CoordinateToScreen(v, _minY, _maxZ);
				
				g.DrawLine(Pens.LightBlue, pt2, pt1);
			}
			for (int i = 1; i < _divZ.Count; i++)
			{
				float v = (float)_divZ[i];
				Point pt1 = CoordinateToScreen(_minX, _minY, v);
				Point pt2 = CoordinateToScreen(_maxX, _minY, v);
				
				g.DrawLine(Pens.LightBlue, pt1, pt2);
			}
			
			g.DrawLine(_border, CoordinateToScreen(_maxX, _minY, _minZ), CoordinateToScreen(_maxX, _minY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _maxZ), CoordinateToScreen(_maxX, _minY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _minZ), CoordinateToScreen(_minX, _minY, _maxZ));
		}
		
		/// <summary>
		/// Wall at minX, as for maxX but without the exception guard.
		/// </summary>
		private void DrawGridPlaneD(Graphics g)
		{
			for (int i = 1; i < _divY.Count-1; i++)
			{
				float v = (float)_divY[i];
				Point pt1 = CoordinateToScreen(_minX, v, _minZ);
				Point pt2 = CoordinateToScreen(_minX, v, _maxZ);
				
				g.DrawLine(Pens.LightBlue, pt2, pt1);
			}
			for (int i = 1; i < _divZ.Count; i++)
			{
				float v = (float)_divZ[i];
				Point pt1 = CoordinateToScreen(_minX, _maxY, v);
				Point pt2 = CoordinateToScreen(_minX, _minY, v);

				g.DrawLine(Pens.LightBlue, pt2, pt1);
			}

			g.DrawLine(_border, CoordinateToScreen(_minX, _maxY, _minZ), CoordinateToScreen(_minX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _maxZ), CoordinateToScreen(_minX, _maxY, _maxZ));
			g.DrawLine(_border, CoordinateToScreen(_minX, _minY, _minZ), CoordinateToScreen(_minX, _minY, _maxZ));
		}

		/// <summary>
		/// Turns (x, y) about the centre of the X/Y range, scales each axis to a 0..1 fraction of
		/// its span, walks from A toward B by the X fraction and toward D by the Y fraction, then
		/// lifts by _height times the Z fraction. With the 448×280 layout at rotation 0, (maxX,
		/// maxY, maxZ) lands at (224, 50), the top margin.
		/// </summary>
		private Point CoordinateToScreen(float x, float y, float z)
		{
			// rotate coords
			PointF[] p = new PointF[] { new PointF(x, y) };
			float fx = (float)(1.0 / (_maxX - _minX));
			float fy = (float)(1.0 / (_maxY - _minY));
			double fz = 1.0 / (_maxZ - _minZ);
			
			Matrix m = new Matrix();
			// The turn happens in data units before scaling, so with unequal spans the box
			// stretches as it turns; a 10 by 1 range turned 90° scales to 0.1 by 10.
			m.RotateAt(_rotation, new PointF(_minX+(float)((_maxX-_minX)/2), _minY+(float)((_maxY-_minY)/2)));
			m.TransformPoints(p);
			x = p[0].X;
			y = p[0].Y;

			Point pt = _ptA;
			float fx1 = fx * (x - _minX);
			float fy1 = fy * (y - _minY);
			double fz1 = (z - _minZ);
			float fz2 = (float)(fz * fz1);
			pt.X = _ptA.X + (int)((_ptB.X - _ptA.X) * fx1); 
			pt.Y = _ptA.Y + (int)((_ptB.Y - _ptA.Y) * fx1);
			pt.X = pt.X + (int)((_ptD.X - _ptA.X) * fy1); 
			pt.Y = pt.Y + (int)((_ptD.Y - _ptA.Y) * fy1);
			pt.Y = pt.Y - (int)(_height * fz2);
			return pt;
		}
		
		/// <summary>
		/// Maps the mouse height linearly between the projected floor and top of the vertex's
		/// column, then clamps the result. With a floor at Y 230, a top at 174, Z from 0 to 10 and
		/// the mouse at 202, it returns 5.
		/// </summary>
		private float ScreenToHeight(Point mouse, float x, float y)
		{
			Point pt1 = CoordinateToScreen(x, y, _minZ);
			Point pt2 = CoordinateToScreen(x, y, _maxZ);

			float fz = 1f / (pt1.Y - pt2.Y);
			float v = _minZ + (pt1.Y - mouse.Y) * fz * (_maxZ - _minZ);
			if (v < _minZ)
				v = _minZ;
			if (v > _maxZ)
				v = _maxZ;
			return v;
		}
		
		/// <summary>
		/// Relies on the GraphSelectionMode values following the item order Point, Row, Column.
		/// </summary>
		private void comboMode_SelectedIndexChanged(object sender, EventArgs e)
		{
			_mode = (GraphSelectionMode)_comboMode.SelectedIndex;
		}
		
		/// <summary>
		/// Passes the cell's X index, Y index and new value to subscribers; this is raised once per
		/// cell written.
		/// </summary>
		protected virtual void OnValueChanged(int x, int y, float value)
		{
			if (ValueChanged != null)
				ValueChanged(this, x, y, value);
		}
		
		/// <summary>
		/// Leaves the divisions in place; only the value table is zeroed.
		/// </summary>
		public void ClearValues()
		{
			// Neither repaints nor raises ValueChanged.
			_values = new float[_divX.Count, _divY.Count]; 
		}
	}
}
