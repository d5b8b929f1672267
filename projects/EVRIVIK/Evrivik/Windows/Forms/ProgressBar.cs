/*
 * Paints a progress bar itself: a sunken 3D border, a horizontal gradient fill whose width follows
 * Value's position within Minimum..Maximum, and optionally the number centered over the bar.
 * Setters that change the picture call Invalidate so OnPaint redraws. Step does not, since it only
 * affects the next PerformStep. Value throws when set out of range, while Minimum, Maximum and
 * PerformStep pull the current value into range instead.
 */
namespace Evrivik.Windows.Forms
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    public class ProgressBar : System.Windows.Forms.UserControl
    {
        private int _maximum = 100;
        private int _minimum;
        private int _step = 10;
        private int _value;
        private bool _showValue;
        /// <summary>
        /// Both gradient ends default to red, so the bar is one solid colour until either is
        /// changed.
        /// </summary>
        private Color _barColorLeft = Color.Red;
        private Color _barColorRight = Color.Red;

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Appearance")]
        public bool ShowValue
        {
            get { return _showValue; }
            set
            {
                _showValue = value;
                Invalidate();
            }
        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Appearance")]
        public Color BarColorLeft
        {
            get { return _barColorLeft; }
            set
            {
                _barColorLeft = value;
                Invalidate();
            }
        }

                [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Appearance")]
        public Color BarColorRight
        {
            get { return _barColorRight; }
            set
            {
                _barColorRight = value;
                Invalidate();
            }
        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Behavior")]
        public int Step
        {
            get { return _step; }
            set { _step = value; }

        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Behavior")]
        public int Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                // Lowering the maximum below the current value drags the value down with it; for
                // example, Value 80 followed by Maximum = 50 leaves Value at 50.
                if (_maximum < _value) _value = _maximum;
                Invalidate();
            }
        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Behavior")]
        public int Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                if (_minimum > _value) _value = _minimum;
                Invalidate();
            }

        }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Behavior")]
        public int Value
        {
            get { return _value; }
            set
            {
                // Out-of-range values are rejected here rather than clamped.
                if (value < _minimum) throw new ArgumentOutOfRangeException();
                if (value > _maximum) throw new ArgumentOutOfRangeException();
                _value = value;

                Invalidate();
            }

        }

        public ProgressBar()
        {

            //设置绘图样式
            InitializeComponent();
            // UserPaint routes all drawing through OnPaint, and ResizeRedraw repaints on every
            // resize so the fill width is recomputed. AllPaintingInWmPaint with DoubleBuffer draws
            // off-screen in one pass to limit flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);

        }

        protected override void Dispose(bool disposing)
        {
            // Clean up any resources being used.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            Name = "ProgressBar";
            Size = new System.Drawing.Size(150, 23);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            //重写OnPaint方法
            base.OnPaint(e);
            //载入Graphic
            Graphics g = e.Graphics;
            //画控件立体框
            ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.SunkenOuter);
            Rectangle rect = ClientRectangle;
            // Shrinks one pixel per side to stay inside the border; a control with no interior
            // stops after drawing only the border.
            rect.Inflate(-1, -1);
            if (rect.Width == 0 || rect.Height == 0)
            {
                return;
            }
            // Keeps the full interior so the value text is centered on the whole bar, not just on
            // the filled part.
            Rectangle fillRect = rect;

            if (_value != _minimum)
            {
                float range = _maximum - _minimum;

                // When Minimum equals Maximum no proportion exists, and painting ends here, so the
                // value text is skipped too.
                if (range == 0)
                {
                    return;
                }

                float percent = (_value - _minimum) / range;
                float width = rect.Width * percent;
                // Example: a 150x23 control has a 148x21 interior at (1,1); with range 0..100 and
                // Value 25, percent is 0.25, width is 37, and the fill width becomes 1 + 37 = 38.
                rect.Width = rect.Left + (int)width;
               

                // Angle 0 runs the gradient left to right across the filled rectangle only, so the
                // right-hand colour appears at the end of the fill, not at the end of the bar.
                LinearGradientBrush backBrush = new LinearGradientBrush(rect, _barColorLeft, _barColorRight, 0, false);

                e.Graphics.FillRectangle(backBrush, rect);
                backBrush.Dispose();

            }

            //文本输出
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            //如果不需要输出值，直接退出函数；否则输出
            if (!_showValue)
            {
                return;
            }

            SolidBrush br = new SolidBrush(ForeColor);
            g.DrawString(_value.ToString(), Font, br, fillRect, sf);
            br.Dispose();


        }

        /// <summary>
        /// Adds Step, then clamps to the range, so a negative Step moves backwards and no step can
        /// throw; for example, Value 95 with Step 10 and Maximum 100 gives 100.
        /// </summary>
        public void PerformStep()
        {
            _value += _step;
            if (_value > _maximum) _value = _maximum;
            if (_value < _minimum) _value = _minimum;
            Invalidate();
        }
    }

    /// <summary>
    /// Stores a rectangle as four edge coordinates; Right and Bottom are copied from Rectangle,
    /// where they equal X + Width and Y + Height.
    /// </summary>
    internal struct Rect
    {
        private int _left;
        private int _top;
        private int _right;
        private int _bottom;
        
        public int Left
        {
            get { return _left; }
            set { _left = value; }
        }

        public int Top
        {
            get { return _top; }
            set { _top = value; }
        }

        public int Right
        {
            get { return _right; }
            set { _right = value; }
        }

        public int Bottom
        {
            get { return _bottom; }
            set { _bottom = value; }
        }

        public Rect(System.Drawing.Rectangle r)
        {
            _left = r.Left;
            _top = r.Top;
            _right = r.Right;
            _bottom = r.Bottom;
        }
    }
}
