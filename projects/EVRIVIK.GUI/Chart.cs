/*
 * Draws a float series as a line graph inside a Windows Forms user control. Every public setter
 * stores its value in a field and calls Redraw, which invalidates the control unless updates are
 * locked. OnPaint then renders through DrawChart into an off-screen bitmap and copies it to the
 * screen, and Save renders the same way into an image file. DrawChart reads all the shared fields
 * together: the visible index window, the Y range override, the calibration range for X labels,
 * the narrative marker indices and the colours. LockUpdateAdaptor lets callers batch several
 * changes and repaint once when a using block ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace EVRIVIK.GUI
{
	/// <summary>
	/// Line chart control; float.MinValue, float.MaxValue and -1 act as "unset" sentinels in its
	/// fields.
	/// </summary>
	public class Chart : System.Windows.Forms.UserControl
	{

        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Series to plot, with the array index as the X position; while null, only background,
        /// border and axes are drawn.
        /// </summary>
        private float[] m_data;
        /// <summary>
        /// First and last visible indices, -1 meaning unset; DrawChart raises a negative first
        /// index to 0 and lowers a last index past the data to Length-1.
        /// </summary>
        private int   m_nFst = -1;
        private int   m_nLst = -1;
        /// <summary>
        /// Fixed Y range; a bound left at its sentinel is taken from the minimum or maximum of the
        /// visible data instead.
        /// </summary>
        private float m_fMin = float.MinValue;
        private float m_fMax = float.MaxValue;
        /// <summary>
        /// Value range spread over the whole data array for X labels; while either end is still at
        /// its sentinel, labels show raw indices.
        /// </summary>
        private float m_fCalibrateMin = float.MinValue;
        private float m_fCalibrateMax = float.MaxValue;
        private Color m_clrNarrative = Color.Red;
        private Color m_clrBackground = Color.White;
        private Color m_clrBorder = Color.Black;
        private Color m_clrText = Color.Black;
        /// <summary>
        /// Color.Empty turns the zero line or the axes off.
        /// </summary>
        private Color m_clrZeroLine = Color.Empty;
        private Color m_clrAxes = Color.Empty;
        private Color m_clrChart = Color.Blue;
        /// <summary>
        /// Indices marked with vertical lines and, when X labels are on, with their own labels.
        /// </summary>
        private int[] m_narrative;
        private bool  m_bDrawBorderLines;
        private bool  m_bYLabels;
        private bool  m_bXLabels;
        /// <summary>
        /// While true, Redraw returns at once, so setters only store their values.
        /// </summary>
        private bool  m_bLockUpdate;
        /// <summary>
        /// Border width, label text height and Y label text width in pixels; DrawChart takes these
        /// out of the plot area.
        /// </summary>
        private int   m_bw = 1;
        private int   m_th = 10;
        private int   m_tw = 50;


        public Chart()
		{

            InitializeComponent();

        }


        #region Public

        [DllImport("gdi32.dll")]
        private static extern long BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        // IDisposable
        public LockUpdateAdaptor EnterLockUpdate()
        {
            // Locks updates until the returned object is disposed, for use in a using block;
            // disposing unlocks and repaints only if the chart was unlocked before.
            return new LockUpdateAdaptor(this);
        }

        public float[] Data
        {
            get { return m_data; }
            // Stores the reference without copying, so element changes made later show on the next
            // paint.
            set {m_data = value; Redraw(); }
        }


        public void ResetZoom()
        {
            // -1 for both ends shows the whole series.
            Zoom(-1, -1);
        }


        /// <summary>
        /// Indices are stored as given; DrawChart clamps them at paint time.
        /// </summary>
        public void Zoom(int nFst, int nLst)
        {

            m_nFst = nFst;
            m_nLst = nLst;
            Redraw();

        }


        public void ResetScale()
        {

            // Sentinels make DrawChart fit the Y range to the visible data again.
            ScaleChart(float.MinValue, float.MaxValue);

        }


        /// <summary>
        /// Either end may stay at its sentinel to fit only that end to the data; if the final low
        /// exceeds the high, DrawChart swaps them.
        /// </summary>
        public void ScaleChart(float fMin, float fMax)
        {

            m_fMin = fMin;
            m_fMax = fMax;
            Redraw();

        }


        public void ResetCalibration()
        {

            // Sentinels make X labels fall back to raw indices and make the value-based Zoom
            // overload return without effect.
            CalibrateChart(float.MinValue, float.MaxValue);

        }


        /// <summary>
        /// The bounds may come in either order; consumers take the smaller as the start of the
        /// range.
        /// </summary>
        public void CalibrateChart(float fMin, float fMax)
        {

            m_fCalibrateMin = fMin;
            m_fCalibrateMax = fMax;
            Redraw();

        }


        /// <summary>
        /// Zooms by calibrated X values instead of indices, using the inverse of
        /// CalibratedHorizontalLabel. It returns without change if calibration is unset or has zero
        /// width, there is no data, fMin exceeds fMax, or either bound lies outside the calibration
        /// range.
        /// </summary>
        public void Zoom(float fMin, float fMax)
        {

            float minCalibrated = m_fCalibrateMax > m_fCalibrateMin? m_fCalibrateMin : m_fCalibrateMax;

            float maxCalibrated = m_fCalibrateMax < m_fCalibrateMin? m_fCalibrateMin : m_fCalibrateMax;

            if
            (
                minCalibrated == float.MinValue ||
                maxCalibrated == float.MaxValue ||
                maxCalibrated == minCalibrated ||
                m_data == null ||
                m_data.Length == 0
            )
            {

                return;

            }

            if ( fMin > fMax )
            {

                return;

            }

            if ( fMax > m_fCalibrateMax || fMin < m_fCalibrateMin )
            {

                return;

            }

            float calibratedRange = maxCalibrated - minCalibrated;

            // Calibrated width of one index. Example: calibration 0..100 over 50 points gives 2
            // units, so fMin 10 maps to index 5 and fMax 31 to index 15 after truncation.
            float units = calibratedRange / m_data.Length;

            if ( fMin == float.MinValue )
            {
                m_nFst = -1;
            }
            else
            {
                m_nFst = (int)( ( fMin - minCalibrated ) / units );
            }

            if ( fMax == float.MaxValue )
            {
                m_nLst = -1;
            }
            else
            {
                m_nLst = (int)( ( fMax - minCalibrated ) / units );
            }

            Redraw();

        }


        /// <summary>
        /// When shown, the zero line and the "0" Y label appear only if the Y range spans zero.
        /// </summary>
        public Color ColorZeroLine
        {

            get
            {
                return m_clrZeroLine;
            }

            set
            {
                m_clrZeroLine = value;
                Redraw();
            }

        }


        /// <summary>
        /// When shown, DrawChart shrinks the plot by one pixel so data lines stay off the axis
        /// lines.
        /// </summary>
        public Color ColorAxes
        {

            get
            {
                return m_clrAxes;
            }

            set
            {
                m_clrAxes = value;
                Redraw();
            }

        }


        public Color ColorChart
        {

            get
            {
                return m_clrChart;
            }

            set
            {
                m_clrChart = value;
                Redraw();
            }

        }


        /// <summary>
        /// Color.Empty skips both fills: BackColor over the whole area and this colour inside the
        /// plot.
        /// </summary>
        public Color ColorBackground
        {

            get
            {
                return m_clrBackground;
            }

            set
            {
                m_clrBackground = value;
                Redraw();
            }

        }


        public Color ColorBorder
        {

            get
            {
                return m_clrBorder;
            }

            set
            {
                m_clrBorder = value;
                Redraw();
            }

        }


        public Color ColorText
        {

            get
            {
                return m_clrText;
            }

            set
            {
                m_clrText = value;
                Redraw();
            }

        }


        public Color ColorNarrative
        {

            get
            {
                return m_clrNarrative;
            }

            set
            {
                m_clrNarrative = value;
                Redraw();
            }

        }


        /// <summary>
        /// -1 clears all markers; any other value replaces them with that single index.
        /// </summary>
        public void Narrate( int nPt )
        {

            if ( nPt == -1 )
            {

                Narrate( null );

                return;

            }
            
            Narrate ( new int[] { nPt } );

        }


        /// <summary>
        /// Stores the array reference; null clears the markers. Indices outside the visible window
        /// get no line.
        /// </summary>
        public void Narrate( int[] pts )
        {
        
            m_narrative = pts;
            Redraw();

        }


        /// <summary>
        /// Insets the plot by m_bw on every side and outlines it in ColorBorder.
        /// </summary>
        public bool DrawBorderLines
        {

            get
            {
                return m_bDrawBorderLines;
            }

            set
            {
                m_bDrawBorderLines = value;
                Redraw();
            }

        }


        #endregion

        #region LockUpdate

        /// <summary>
        /// Repaint request shared by every setter; Invalidate only queues a paint, so several
        /// changes in a row are drawn in one pass.
        /// </summary>
        private void Redraw()
        {

            if ( m_bLockUpdate )
            {

                return;

            }

            Invalidate();

        }


        public bool LockUpdate
        {

            get
            {

                return m_bLockUpdate;
                
            }

            set
            {

                // Setting false repaints at once; setting true also calls Redraw, which returns
                // early because the flag is already set.
                m_bLockUpdate = value;
                Redraw();

            }

        }


        public void RedrawChart()
        {

            // Unlocking triggers the deferred repaint.
            LockUpdate = false;

        }


        #endregion
        #region Labels



        /// <summary>
        /// Reserves m_th pixels below the plot for the first, last and narrative index labels.
        /// </summary>
        public bool EnableXLabels
        {

            get
            {

                return m_bXLabels;
                
            }

            set
            {

                m_bXLabels = value;
                Redraw();

            }

        }


        /// <summary>
        /// Reserves m_tw pixels left of the plot for the top, bottom and zero value labels.
        /// </summary>
        public bool EnableYLabels
        {

            get
            {

                return m_bYLabels;
                
            }

            set
            {

                m_bYLabels = value;
                Redraw();

            }

        }


        #endregion

        #region Function

        /// <summary>
        /// Renders through the same DrawChart path as painting, into a bitmap sized to the control,
        /// and writes it to strName in fmt; the control's Graphics supplies only the bitmap's
        /// resolution.
        /// </summary>
        public void Save(string strName, ImageFormat fmt)
        {

            using (Graphics gControl = this.CreateGraphics())
            {

                using ( Image image = new Bitmap ( this.Width, this.Height, gControl ) )
                {

                    using ( Graphics graphics = Graphics.FromImage(image) )
                    {

                        DrawChart(this.Size, graphics);
                        image.Save(strName, fmt);

                    }

                }

            }

        }


        #endregion
        #region Windows

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{

            if ( disposing && components != null)
			{

                components.Dispose();

            }

            base.Dispose( disposing );

        }

        private void InitializeComponent()
		{

            //
            // Chart
            //
            this.Name = "Chart";
            this.Size = new System.Drawing.Size(200, 184);
            this.Resize += new System.EventHandler(this.Chart_Resize);

        }


        #endregion
        #region Utility

        /// <summary>
        /// Renders the whole chart for an area of szArea in a fixed order: layout, background,
        /// border, axes, Y range, zero line, narrative lines, the clipped data polyline and finally
        /// labels. Each step draws over the earlier ones.
        /// </summary>
        private void DrawChart(Size szArea, Graphics g)
        {

            bool bAxes = false;

            //
            // Size the chart portion of the control
            //

            Rectangle rectChart = new Rectangle(0, 0, szArea.Width, szArea.Height);

            // Layout example: a 200x184 area with border, X labels and Y labels gives a plot at X
            // 51, Y 1, width 148, height 172.
            if (m_bDrawBorderLines)
            {
                rectChart.X += m_bw;
                rectChart.Y += m_bw;
                rectChart.Width -= (2 * m_bw);
                rectChart.Height -= (2 * m_bw);
            }
            if (m_bXLabels)
            {
                rectChart.Height -= m_th;
            }
            if (m_bYLabels)
            {
                rectChart.X += m_tw;
                rectChart.Width -= m_tw;
            }

            //
            // Draw the background
            //
            if (m_clrBackground != Color.Empty)
            {
                // The whole area gets BackColor first, so the label margins outside the plot are
                // painted too.
                using (Brush bsh = new SolidBrush(this.BackColor ))
                {

                    using ( Brush bshBackground = new SolidBrush(m_clrBackground))
                    {

                        g.FillRectangle(bsh, 0, 0, szArea.Width, szArea.Height);
                        g.FillRectangle(bshBackground, rectChart);

                    }

                }
            }

            //
            // Draw the border lines
            //
            if (m_bDrawBorderLines)
            {
                using (Pen pen = new Pen(m_clrBorder))
                {
                    // With m_bw 1 the outline runs one pixel outside the plot on every side, from
                    // X-1 to Right and from Y-1 to Bottom.
                    g.DrawRectangle(pen, rectChart.X - m_bw, rectChart.Y - m_bw,
                        rectChart.Width + m_bw, rectChart.Height + m_bw);
                }
            }


            //
            // Draw the axes
            //
            if (m_clrAxes != Color.Empty)
            {

                // The Y axis runs down the plot's left column and the X axis along its bottom row.
                int nLf,nRt,nTop,nBtm;

                nLf = rectChart.Left;
                nTop = rectChart.Top;
                nBtm = rectChart.Bottom - 1;

                g.DrawLine(new Pen(m_clrAxes), nLf, nTop, nLf, nBtm);

                nLf = rectChart.Left;
                nRt = rectChart.Right - 1;
                nTop = rectChart.Bottom - 1;

                using (Pen pen = new Pen(m_clrAxes))
                {
                    g.DrawLine(pen, nLf, nTop, nRt, nTop);
                }

                bAxes = true;

            }

            //
            // If no content, get out
            //
            if (m_data == null)
            {
                // Without data nothing can be scaled, so only the layout, background, border and
                // axes are drawn.
                return;
            }

            // Resolves the visible window. Example: 10 points with m_nFst 3 and m_nLst 20 gives
            // indices 3..9, which is 7 points.
            int nFstPt = m_nFst != -1 ? (m_nFst < 0 ? 0 : m_nFst): 0;
            int nLstPt = m_nLst != -1 ? (m_nLst >= m_data.Length ? m_data.Length - 1 : m_nLst): m_data.Length - 1;
            int nNumPts = nLstPt - nFstPt + 1;

            //
            // Find the max and min Y-axis values for the chart scale
            //
            float fHigh = float.MinValue;
            float fLow = float.MaxValue;
            bool bZeroLine = false;

            // Minimum and maximum over the visible window only.
            for (int nPt = nFstPt; nPt <= nLstPt; nPt++)
            {
                fLow = (fLow > m_data[nPt]) ? m_data[nPt] : fLow;
                fHigh = (fHigh < m_data[nPt]) ? m_data[nPt] : fHigh;
            }

            // A ScaleChart bound that has been set replaces the data bound on its side.
            if (m_fMin != float.MinValue)
            {
                fLow = m_fMin;
            }

            if (m_fMax != float.MaxValue)
            {
                fHigh = m_fMax;
            }

            // Keeps fLow below fHigh so the Y scale is positive and finite. A flat series is
            // stretched to include zero: all 5 gives 0..5, all -2 gives -2..0, and all 0 gives
            // 0..1.
            if (fLow > fHigh)
            {

                float fTemp = fLow;
                fLow = fHigh;
                fHigh = fTemp;

            }
            else if (fLow == fHigh)
            {
                if (fLow < 0.0F)
                {
                    fHigh = 0.0F;
                }
                else if (fLow > 0.0F)
                {
                    fLow = 0.0F;
                }
                else if (fLow == 0.0F)
                {
                    fHigh = 1.0F;
                }
            }

            // Zero is a drawable level only when the range spans it.
            if ((fLow <= 0.0F) && (fHigh >= 0.0F))
            {
                bZeroLine = true;
            }

            Rectangle rectChartPoints = new Rectangle(rectChart.Location, rectChart.Size);


            // Size the points so that it is within the axes lines
            int nMinusOne = bAxes == true ? 1 : 0;
            // Shifts right by one and shrinks width and height so points do not cover the axis
            // lines.
            rectChartPoints.X += nMinusOne;
            rectChartPoints.Width -= nMinusOne;
            rectChartPoints.Height -= nMinusOne;

            //
            // Scale factors for points
            //
            float nxFactor = (float)rectChartPoints.Width / (float)(nNumPts - 1);
            // Pixels per index step and per Y unit. Example: width 148 over 5 points gives 37 px
            // per step; height 172 over the range 0..5 gives 34.4 px per unit.
            float nyFactor = (float)(rectChartPoints.Height / (fHigh - fLow));

            //
            // Draw the zero line
            //
            if ((m_clrZeroLine != Color.Empty) && bZeroLine)
            {

                int nLf = rectChartPoints.Left;
                int nRt = rectChartPoints.Right;
                // Y grows upward from the bottom row, which holds fLow. Example: fLow -2 with 10
                // px per unit puts zero 20 px above Bottom-1.
                int nY = rectChartPoints.Bottom - 1 - (int)(nyFactor * (0.0F - fLow));

                using (Pen pen = new Pen(m_clrZeroLine))
                {
                    g.DrawLine(pen, nLf, nY, nRt, nY);
                }

            }


            //
            // Line up any narrative pts
            //
            if ( m_narrative != null )
            {

                foreach ( int pt in m_narrative )
                {

                    // Markers outside the visible window are skipped.
                    if ( pt < nFstPt || pt > nLstPt )
                    {

                        continue;

                    }

                    // Index to pixel column with truncation, the same mapping used for the data
                    // points.
                    int nXNarrative = rectChartPoints.Left + (int)((pt - nFstPt) * nxFactor);
                    int nTopNarrative = rectChartPoints.Top;
                    int nBtmNarrative = rectChartPoints.Bottom - 1;

                    using (Pen pen = new Pen(m_clrNarrative))
                    {
                        g.DrawLine(pen, nXNarrative, nTopNarrative, nXNarrative, nBtmNarrative);
                    }

                }

            }


            //
            // Draw the points
            //
            using (Region regMask = new Region(rectChartPoints))
            {

                // Clipping to the plot cuts off lines for values beyond a ScaleChart range at its
                // edges; the previous clip is restored afterwards.
                Region regOld = g.Clip;

                g.Clip = regMask;

                // Each pass draws the segment from the previous index to this one, so N visible
                // points give N-1 segments.
                for (int nPt = nFstPt + 1; nPt <= nLstPt; nPt++)
                {

                    int curPoint = nPt-1;

                    int nCurPoint = nPt;

                    int nPrevXPoint = rectChartPoints.Left + (int)((curPoint - nFstPt) * nxFactor);

                    int nPrevYPoint = rectChartPoints.Bottom - 1 - (int)(nyFactor * (m_data[curPoint] - fLow));

                    int nCurXPoint = rectChartPoints.Left + (int)((nCurPoint - nFstPt) * nxFactor);

                    int nCurYPoint = rectChartPoints.Bottom - 1 - (int)(nyFactor * (m_data[nCurPoint] - fLow));


                    using (Pen pen = new Pen(m_clrChart))
                    {

                        g.DrawLine(pen, nPrevXPoint, nPrevYPoint, nCurXPoint, nCurYPoint);

                    }

                }

                g.Clip = regOld;

            }

            //
            // Draw the X-axis labels if requested
            //
            if (m_bXLabels)
            {

                // End labels use the resolved window bounds, showing either the first and last
                // visible indices or their calibrated values.
                string lexLeft = CalibratedHorizontalLabel(nFstPt);

                string lexRight = CalibratedHorizontalLabel(nLstPt);

                using (StringFormat szf = new StringFormat(StringFormatFlags.NoWrap))
                {

                    using (Brush bsh = new SolidBrush(m_clrText))
                    {

                        using (Font font = new Font("Arial", 8))
                        {

                            using (Pen pen = new Pen(m_clrText))
                            {

                                szf.Trimming = StringTrimming.EllipsisCharacter;
                                szf.LineAlignment = StringAlignment.Center;

                                Rectangle rect = new Rectangle();
                                rect.Width = m_tw;
                                rect.Height = m_th;

                                szf.Alignment = StringAlignment.Near;
                                // The left label is left-aligned under the plot start; the right
                                // one is right-aligned and ends at the plot's last column.
                                rect.Location = new Point(rectChart.Left, rectChart.Bottom);

                                g.DrawString(lexLeft, font, bsh, rect, szf);

                                szf.Alignment = StringAlignment.Far;
                                rect.Location = new Point(rectChart.Right - 1 - m_tw, rectChart.Bottom);

                                g.DrawString(lexRight, font, bsh, rect, szf);

                                if ( m_narrative != null )
                                {

                                    foreach ( int pt in m_narrative )
                                    {

                                        string lexNarrative = CalibratedHorizontalLabel( pt );

                                        // Each narrative label is centred under its marker column,
                                        // using the same index-to-pixel mapping.
                                        int nPt = rectChartPoints.Left + (int)((pt - nFstPt) * nxFactor);

                                        szf.Alignment = StringAlignment.Center;
                                        rect.Location = new Point(nPt - (m_tw/2), rectChart.Bottom);

                                        g.DrawString(lexNarrative, font, bsh, rect, szf);

                                    }

                                }

                            }

                        }

                    }

                }

            }

            //
            // Draw the y-axis if requested
            //
            if (m_bYLabels)
            {

                float fValue;

                // Y labels show the final range bounds after the overrides and the flat-series
                // adjustment.
                fValue = fLow;
                string lexBottom = fValue.ToString();

                fValue = fHigh;
                string lexTop = fValue.ToString();

                using (StringFormat szf = new StringFormat(StringFormatFlags.NoWrap))
                {

                    using (Brush bsh = new SolidBrush(m_clrText))
                    {

                        using (Font font = new Font("Arial", 8))
                        {

                            using (Pen pen = new Pen(m_clrText))
                            {

                                szf.Trimming = StringTrimming.EllipsisCharacter;
                                szf.Alignment = StringAlignment.Far;
                                szf.LineAlignment = StringAlignment.Center;

                                Rectangle rect = new Rectangle();
                                rect.Width = m_tw;
                                rect.Height = m_th;

                                // The top label's box is kept separately so the zero label can be
                                // tested against both end labels.
                                Rectangle oldRect = new Rectangle ( rect.Location, rect.Size );

                                oldRect.Location = new Point(rectChart.Left - m_tw, rectChart.Top);

                                g.DrawString(lexTop, font, bsh, oldRect, szf);

                                rect.Location = new Point(rectChart.Left - m_tw, rectChart.Bottom - 1 - m_th);

                                g.DrawString(lexBottom, font, bsh, rect, szf);

                                //
                                // Draw the zero axis if requested and if zero is within range
                                //
                                if ((m_clrZeroLine != Color.Empty) && bZeroLine)
                                {

                                    Rectangle rectZeroLabel = new Rectangle ( rect.Location, rect.Size );

                                    // The zero label is centred on the zero row and left out if it
                                    // would overlap the top or bottom label.
                                    int nPoint = rectChartPoints.Bottom - (int)(nyFactor * (0.0F - fLow));

                                    rectZeroLabel.Location = new Point(rectChart.Left - m_tw, nPoint - (m_th / 2));

                                    if (!rect.IntersectsWith(rectZeroLabel) && !oldRect.IntersectsWith(rectZeroLabel))
                                    {
                                        g.DrawString("0", font, bsh, rectZeroLabel, szf);
                                    }

                                }

                            }

                        }

                    }

                }

            }
        }



        /// <summary>
        /// Maps an index to its calibrated X value by spreading the calibration range evenly over
        /// Length indices. Example: calibration 0..100 with 50 points turns index 10 into 2*10+0 =
        /// 20. With no usable calibration or data it returns the index itself.
        /// </summary>
        public string CalibratedHorizontalLabel(int nPt)
        {

            float minCalibrated = m_fCalibrateMax > m_fCalibrateMin? m_fCalibrateMin : m_fCalibrateMax;

            float maxCalibrated = m_fCalibrateMax < m_fCalibrateMin? m_fCalibrateMin : m_fCalibrateMax;

            if
            (
                minCalibrated == float.MinValue ||
                maxCalibrated == float.MaxValue ||
                maxCalibrated == minCalibrated ||
                m_data == null ||
                m_data.Length == 0
            )
            {

                return nPt.ToString();

            }

            float calibratedRange = maxCalibrated - minCalibrated;

            float units = calibratedRange / m_data.Length;

            float floatValue = ( units * nPt ) + minCalibrated;

            return floatValue.ToString();

        }


        /// <summary>
        /// Empty, so no background erase happens before OnPaint, which draws the whole control from
        /// its bitmap.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {

        }


        protected override void OnPaint(PaintEventArgs e)
        {

            // Draws into an off-screen bitmap first, then copies the result to the screen with a
            // single DrawImage.
            using (Image image = new Bitmap ( this.Width, this.Height, e.Graphics ) )
            {

                using ( Graphics shadow = Graphics.FromImage( image) )
                {

                    DrawChart(this.Size, shadow );

                    e.Graphics.DrawImage
                    (
                        image,
                        0, 0,
                        new Rectangle(new Point(0, 0), image.Size),
                        GraphicsUnit.Pixel
                    );

                }

            }

        }

        #endregion

        #region Internal Class

        /// <summary>
        /// This class restores the 'LockUpdate' state after exiting the block in which
        /// it is defined.  Used to provisionally update the chart, then restores 'LockUpdate'
        /// to its previous state when done
        /// </summary>
        public class LockUpdateAdaptor : IDisposable
        {

            // Pointer to the parent
            private Chart m_pParent;

            /// <summary>
            /// LockUpdate state at construction. Dispose unlocks only a chart that was unlocked
            /// before, so with nested adaptors only the outermost one unlocks.
            /// </summary>
            private bool m_bOldValue;


            public LockUpdateAdaptor(Chart pParent)
            {

                m_pParent = pParent;

                m_bOldValue = m_pParent.LockUpdate;

                // Locks only when unlocked, so an already locked chart is not touched.
                if (false == m_bOldValue)
                {

                    m_pParent.LockUpdate = true;

                }

            }


            public void Dispose()
            {

                // m_pParent is null after the first Dispose, so further Dispose calls do nothing.
                if (null == m_pParent)
                {

                    return;

                }

                if (false == m_bOldValue)
                {

                    m_pParent.LockUpdate = false;

                }

                m_pParent = null;

            }

        }

        private void Chart_Resize(object sender, EventArgs e)
        {
        
            // The layout depends on the control size, so every resize needs a full repaint.
            this.Invalidate();

        }


        #endregion

    }

}
