using System.Drawing;
using System.Drawing.Drawing2D;
using EVRIVIK.Progress;

namespace EVRIVIK.GUI.ProgressControl
{
    /// <summary>
    /// Supplies the 16x16 icon shown for each progress status: a dot in the status' color.
    /// </summary>
    public static class StatusImageManager
    {
        /// <summary>
        /// One color per ProgressStatus value, in enum order.
        /// </summary>
        private static readonly Color[] s_Colors =
        {
            Color.LightGray,    // NotScheduled
            Color.Silver,       // NotStarted
            Color.LightSteelBlue, // Scheduled
            Color.LightSkyBlue, // PreparingExecution
            Color.RoyalBlue,    // Executing
            Color.SteelBlue,    // WrapUp
            Color.Orange,       // Canceling
            Color.ForestGreen,  // Complete
            Color.Gold,         // Incomplete
            Color.DarkOrange,   // Canceled
            Color.Red,          // Failed
            Color.Gray,         // Skipped
            Color.DarkRed,      // Aborted
            Color.YellowGreen,  // PartiallyComplete
            Color.OrangeRed,    // PartiallyFailed
        };

        public static Bitmap LoadStatusImage(ProgressStatus status)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Brush brush = new SolidBrush(s_Colors[(int)status]))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(brush, 3, 3, 10, 10);
                g.DrawEllipse(Pens.DimGray, 3, 3, 10, 10);
            }
            return bmp;
        }
    }
}
