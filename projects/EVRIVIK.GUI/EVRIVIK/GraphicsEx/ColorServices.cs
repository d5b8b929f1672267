using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EVRIVIK.Common;

namespace EVRIVIK.GraphicsEx
{
    // https://source.winehq.org/source/dlls/gdi32/bitmap.c#L741
    // https://en.wikipedia.org/wiki/Relative_luminance
    // https://ux.stackexchange.com/questions/107318/formula-for-color-contrast-ratio
    // https://accessibleweb.com/color-contrast-checker/   
    // https://webaim.org/resources/contrastchecker/   

    /// <summary>
    /// Set of advanced services for manipulating and calibrating colors
    /// </summary>
    public static class ColorServices
    {
        #region External Methods

        /// <summary>
        /// creates a device context (DC) for a device using the specified name
        /// </summary>
        /// <returns> If the function succeeds, the return value is the handle to a device context. If the function fails, the return value is NULL.
        /// </returns>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDC(
            string strDriver,    // pointer to string specifying the wanted driver name
            string strDevice,    // pointer to string specifying the name of the output device
            string strOutput,    // pointer to string specifying the file name or port name for the physicaloutput medium 
            IntPtr pData         // pointer to optional printer-specific data
        );

        /// <summary>
        /// deletes the specified device context (DC)
        /// </summary>
        /// <param name="hdc">A handle to the device context</param>
        /// <returns></returns>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// retrieves the RGB color of the pixel at the specified coordinates. 
        /// </summary>
        /// <param name="hdc">A handle to the device context</param>
        /// <param name="x">The x-coordinate, in logical units, of the pixel to be examined.</param>
        /// <param name="y">The y-coordinate, in logical units, of the pixel to be examined.</param>
        /// <returns>
        /// If the function succeeds, the return value is the RGB value that specifies the color of the pixel.
        /// If the pixel lies outside of the current clipping region, the return value is CLR_INVALID.
        /// </returns>
        [DllImport("gdi32.dll")]
        public static extern int GetPixel(IntPtr hdc, int x, int y);
        #endregion

        #region Transparency/Brightness
        /// <summary>
        /// Facilitates transparency calibration of a color
        /// </summary>
        /// <param name="alpha">A value representing the transparency factor (0 - 255)</param>
        /// <param name="clr">The color to calibrate transparency for</param>
        /// <returns>Color</returns>
        public static Color CalibrateTransparency(Color clr, int alpha)
        {
            // Color.FromArgb throws when alpha is outside 0..255.
            return  Color.FromArgb(alpha, (int)clr.R, (int)clr.G, (int)clr.B);
        }

        /// <summary>
        /// Facilitates transparency calibration of a color
        /// </summary>
        /// <param name="transparencyFactor">A value representing the transparency factor (0 - 1)</param>
        /// <param name="clr">The color to calibrate transparency for</param>
        /// <returns>Color</returns>
        public static Color CalibrateTransparency(Color clr, double transparencyFactor)
        {
            // The new alpha is scaled from the color's current alpha rather than set directly.
            // Example: alpha 200 with a factor of 0.5 gives 100.
            int iAlpha = (int)((double)clr.A*transparencyFactor);
            return CalibrateTransparency(clr, iAlpha);
        }

        private class RGB_HSL
        {
            private Color m_RGB;

            public RGB_HSL() { }

            public RGB_HSL(Color clr)
            {
                m_RGB = clr;
                RGB2HSL();              
            }

            private static int HSLUNDEFINED = 240;
            internal const int HSLMAX = 360;
            internal const int RGBMAX = 255;

            private int hue;
            public int Hue
            {
                get { return hue; }
                set { hue = value; }
            }

            private int sat;
            public int Sat
            {
                get { return sat; }
                set { sat = value; }
            }

            private int lum;
            public int Lum
            {
                get { return lum; }
                set { lum = value; }
            }

            public double Lum01
            {
                get { return (double) Lum/HSLMAX; }
            }

            public Color RGB
            {
                get { return m_RGB; }
                set { m_RGB = value; }
            }

            public void RGB2HSL()
            {
                int r = m_RGB.R;
                int g = m_RGB.G;
                int b = m_RGB.B;
                int max = Math.Max(Math.Max(r, g), b);
                int min = Math.Min(Math.Min(r, g), b);

                // Lightness is the average of max and min, rescaled from 0..255 to 0..360. Adding
                // RGBMAX before dividing rounds to the nearest value. Example: white gives (510 *
                // 360 + 255) / 510 = 360.
                Lum = ((max + min) * HSLMAX + RGBMAX) / (2 * RGBMAX);

                if (Lum > HSLMAX)
                    Lum = HSLMAX;

                // When max equals min, the color is gray, and the hue is set to the undefined
                // marker. Skipping this case would divide by zero in the delta computations.
                if (max == min)
                {
                    //Gray
                    Sat = 0;
                    Hue = HSLUNDEFINED;
                    return;
                }

                if (Lum <= (HSLMAX / 2))
                    Sat = ((max - min) * HSLMAX + ((max + min) / 2)) / (max + min);
                else
                    Sat = ((max - min) * HSLMAX + ((2 * RGBMAX - max - min) / 2)) / (2 * RGBMAX - max - min);

                // Each delta is that channel's distance from max, expressed in sixths of the hue
                // circle and rounded. The hue is then read from whichever channel is largest.
                int Rdelta = ((max - r) * (HSLMAX / 6) + ((max - min) / 2)) / (max - min);
                int Gdelta = ((max - g) * (HSLMAX / 6) + ((max - min) / 2)) / (max - min);
                int Bdelta = ((max - b) * (HSLMAX / 6) + ((max - min) / 2)) / (max - min);

                if (r == max)
                    Hue = Bdelta - Gdelta;
                else if (g == max)
                    Hue = (HSLMAX / 3) + Rdelta - Bdelta;
                else
                    Hue = (2 * HSLMAX / 3) + Gdelta - Rdelta;

                if (Hue < 0)
                    Hue += HSLMAX;

                if (Hue > HSLMAX)
                    Hue -= HSLMAX;
            }

            private int Hue2RGBComponent(int n1, int n2, int hue)
            {
                if (hue < 0)
                    hue += HSLMAX;
                if (hue > HSLMAX)
                    hue -= HSLMAX;
                // The hue circle is read as six sectors: rising from n1 to n2, flat at n2, falling
                // back, then flat at n1. The input hue must be within one turn of the range
                // 0..360.
                if (hue < (HSLMAX / 6))
                    return (n1 + (((n2 - n1) * hue + (HSLMAX / 12)) / (HSLMAX / 6)));
                if (hue < (HSLMAX / 2))
                    return (n2);
                if (hue < ((HSLMAX * 2) / 3))
                    return (n1 + (((n2 - n1) * (((HSLMAX * 2) / 3) - hue) + (HSLMAX / 12)) / (HSLMAX / 6)));
                else
                    return (n1);
            }

            public void HLS2RGB()
            {

                int r, g, b;                      /* RGB component values */
                int Magic1, Magic2;       /* calculated magic numbers (really!) */

                // A saturation of 0 gives equal R, G and B values taken from lightness alone, and
                // the hue is not used.
                if (sat == 0)
                {            /* achromatic case */
                    int helper = (Lum * RGBMAX) / HSLMAX;

                    r = helper; g = helper; b = helper;
                    if (Hue != HSLUNDEFINED)
                    {
                        /* ERROR */
                    }
                }
                else
                {           /* chromatic case */
                    /* set up magic numbers */
                    if (Lum <= (HSLMAX / 2))
                        Magic2 = (Lum * (HSLMAX + sat) + (HSLMAX / 2)) / HSLMAX;
                    else
                        Magic2 = Lum + sat - (((Lum * sat) + (HSLMAX / 2)) / HSLMAX);
                    // Magic2 and Magic1 are the upper and lower channel levels in 0..360 units.
                    // Hue2RGBComponent interpolates between them, and the result is rescaled to
                    // 0..255 with rounding.
                    Magic1 = 2 * Lum - Magic2;

                    /* get RGB, change units from HSLMAX to RGBMAX */
                    r = (Hue2RGBComponent(Magic1, Magic2, Hue + (HSLMAX / 3)) * RGBMAX + (HSLMAX / 2)) / HSLMAX;
                    g = (Hue2RGBComponent(Magic1, Magic2, Hue) * RGBMAX + (HSLMAX / 2)) / HSLMAX;
                    b = (Hue2RGBComponent(Magic1, Magic2, Hue - (HSLMAX / 3)) * RGBMAX + (HSLMAX / 2)) / HSLMAX;
                }

                if (r > RGBMAX)
                    r = RGBMAX;
                if (g > RGBMAX)
                    g = RGBMAX;
                if (b > RGBMAX)
                    b = RGBMAX;

                this.m_RGB = Color.FromArgb(r,g,b);
            }
        }

        /// <summary>
        /// Facilitates brightness calibration of a color
        /// </summary>
        /// <param name="based">The color to calibrate brightness for</param>
        /// <param name="brightnessFactor">A value representing the brightness factor (0 - 1)</param>
        public static Color CalibrateBightness(Color based, double brightnessFactor)
        {
            RGB_HSL hsl_color = new RGB_HSL(based);

            // Only lightness is scaled, so hue and saturation are kept. A factor above 1
            // brightens, and the result is capped at 360.
            hsl_color.Lum = (int)(brightnessFactor * hsl_color.Lum);
            if (hsl_color.Lum > RGB_HSL.HSLMAX) hsl_color.Lum = RGB_HSL.HSLMAX;
            hsl_color.HLS2RGB();

            return hsl_color.RGB;
        }

        /// <summary>
        /// computes the perceived brightness ranging in 0 to 255
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static int PerceivedBrightness(Color c)
        {
            // This is a weighted root-mean-square of the channels, giving a result in 0..255.
            // Example: pure red gives sqrt(255 * 255 * 0.299), which is about 139.
            return (int)Math.Sqrt(
                c.R * c.R * .299 +
                c.G * c.G * .587 +
                c.B * c.B * .114);
        }      

        /// <summary>
        /// computes the relative luminance based on the W3C recommended formula 
        /// R	Relative Luminance of red component of colour
        /// G	Relative Luminance of green component of colour
        /// B	Relative Luminance of blue component of colour
        /// L	RelativeLuminance
        /// L  = 0.2126 * R + 0.7152 * G + 0.0722 * B
        /// R	= if R_sRGB <= 0.03928	then R_sRGB/12.92 else ((R_sRGB+0.055)/1.055) ^ 2.4
        /// G	= if G_sRGB <= 0.03928	then G_sRGB/12.92 else ((G_sRGB+0.055)/1.055) ^ 2.4
        /// B	= if B_sRGB <= 0.03928	then B_sRGB/12.92 else ((B_sRGB+0.055)/1.055) ^ 2.4
        /// </summary>        
        /// <param name="color"></param>
        /// <returns>value raning from 0 to 1
        /// From 0 to 0.03 is darkness
        /// From 0.03 to 0.3 is darkish (a scale is also for reference )
        /// From 0.3 to 1 is lightness
        /// </returns>
        public static double RelativeLuminance(Color color)
        {
            // Each channel is linearised from sRGB before the weights are applied. The result is 0
            // for black and 1 for white.
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;

            double R = r <= 0.03928 ? r / 12.92 : Math.Pow(((r + 0.055) / 1.055), 2.4);
            double G = g <= 0.03928 ? g / 12.92 : Math.Pow(((g + 0.055) / 1.055), 2.4);
            double B = b <= 0.03928 ? b / 12.92 : Math.Pow(((b + 0.055) / 1.055), 2.4);

            //L = 0.2126 * R + 0.7152 * G + 0.0722 * B
            double L = 0.2126 * R + 0.7152 * G + 0.0722 * B;

            return L;
        }

        public static bool CompareColorFamilies(Color left, Color right)
        {
            ColorServices.RGB_HSL lftRGB_HSL = new RGB_HSL(left);
            ColorServices.RGB_HSL rgtRGB_HSL = new RGB_HSL(right);

            // Two colors count as the same family when their integer hue and saturation match
            // exactly. Lightness is ignored, so tints and shades of one color match.
            return (lftRGB_HSL.Hue == rgtRGB_HSL.Hue && lftRGB_HSL.Sat == rgtRGB_HSL.Sat);
        }

        /// <summary>
        /// obtains a contracted font color, using the perceived brightess method
        /// </summary>
        /// <param name="background"></param>
        /// <returns></returns>
        public static Color CalibrateForeColorUsingPB(Color background)
        {
            int iReferenceAgreementThreshold = 114; // standard percieved brightness threshold
            int iPerceivedBrigthess = ColorServices.PerceivedBrightness(background);

            if (iPerceivedBrigthess > iReferenceAgreementThreshold)
                return Color.Black;
            else
                return Color.White;
        }

        /// <summary>
        /// obtains a contracted font color, using the Lightness HSL method
        /// </summary>
        /// <param name="background"></param>
        /// <returns></returns>
        public static Color CalibrateForeColorUsingHSL(Color background)
        {
            ColorServices.RGB_HSL hsl = new RGB_HSL(background);

            int iReferenceAgreementThreshold = 162; // percieved lightness threshold - calculated using 1 standard deviation method.
            if (hsl.Lum > iReferenceAgreementThreshold)
                return Color.Black;
            else
                return Color.White;
        }

        /// <summary>
        /// obtains a contracted font color, using the Contrast Ratio method between W and B colors
        /// </summary>
        /// <param name="background"></param>
        /// <returns></returns>
        public static Color CalibrateForeColorUsingCR(Color background)
        {
            Color[] colors = { Color.White, Color.Black };

            double[] crs = new double[colors.Length];
            double highest = double.MinValue;
            // White is checked first and wins ties, because only a strictly greater ratio replaces
            // the current choice.
            int chNdx = int.MinValue;

            for (int i = 0; i < colors.Length; i++)
            {
                crs[i] = GetContrastRatio(colors[i], background);
                if (crs[i] > highest)
                {
                    highest = crs[i];
                    chNdx = i;
                }
            }

            return colors[chNdx];
        }

        /// <summary>
        /// obtains a contracted font color, using the Relative Luninance between W and B colors
        /// </summary>
        /// <param name="background"></param>
        /// <returns></returns>
        public static Color CalibrateForeColorUsingRL(Color background)
        {
            bool black = RelativeLuminance(background) > 0.3;

            if (black)
                return Color.Black;
            else
                return Color.White;
        }

        /// <summary>
        /// obtains a contracted font color, using the Relative Luninance between W and B colors and then using
        /// Contrast Ratio method between them
        /// </summary>
        /// <param name="background"></param>
        /// <returns></returns>
        public static Color CalibrateForeColorUsingCRRL(Color background)
        {
            // At or below a luminance of 0.3, white is always returned. Above it, the
            // contrast-ratio choice decides.
            bool bright = RelativeLuminance(background) > 0.3;

            if (bright)
                return CalibrateForeColorUsingCR(background);
            else
                return Color.White;
        }

        /// <summary>
        /// gets the Contrast Ratio between two colots. The contrast ratio can range from 1 - where both colors
        /// are a 'shade' apart or 21 indicateing highest contrast (like black vs white)
        /// 
        /// The WCAG (Web Content Accessibility Guidelines) specifies a minimum contrast ratio of 4.5 for text readability in typography for AA grading (3 for AAA grading).
        /// For a larger typography size (between 18pt or 14px bold to 24px or 18pt bold ) slightly lower threshold is required - The ratio eg becomes 3 for AA and 4.5 for AAA.
        /// This does not respect the vision impaired readers.
        /// </summary>
        /// <param name="color1"></param>
        /// <param name="color2"></param>
        /// <see cref="http://webaim.org/resources/contrastchecker/">Contrast Chacking Tool</see>
        /// <returns></returns>
        public static double GetContrastRatio(Color color1, Color color2)
        {
            double lum1 = RelativeLuminance(color1);
            double lum2 = RelativeLuminance(color2);

            // The ratio runs from 1 for equal luminance up to 21 for black against white. The 0.05
            // offset keeps the denominator above zero.
            return (Math.Max(lum1, lum2) + 0.05) /
              (Math.Min(lum1, lum2) + 0.05);
        }
       
        #endregion

        #region Levelation Methods

        /// <summary>
        /// A set of common style for deviding a color from green to red (G-R) or the reverse
        /// </summary>
        public enum ColorGradientStyle
        {
            /// <summary>
            /// Counts colors associating each by A-4(Alpha-4) in RGB color scheme
            /// <list type="param">green =       (r:   0,           g: LightUp: 0 - 255,      b:      0)</list>
            /// <list type="param">yellow =      (r: Max: 255,      g:     255,               b:      0)</list>
            /// <list type="param">red =         (r: Max: 255,      g: LightDown: 255 - 0,    b:      0)</list>
            /// <list type="param">example 1 = (r: 0 - 255,        g: Max: 255,              b:      0)</list>
            /// <list type="param">example 2 = (r: 255 - 0,        g: 255 - 0,               b:      0)</list>
            /// Example Layout:
            /// <list type="table">
            /// <item>
            ///     <term>Front-light cast</term>
            ///     <description>Such colors are as in their basic form</description>
            /// </item>
            /// <item>
            ///     <term>Material in stock</term>
            ///     <description>The basic cast is generally used to convey Alert status</description>
            /// </item>
            /// <item>
            ///     <term></term>
            ///     <description></description>
            /// </item>
            /// </list>
            /// </summary>
            RGBLight = 0,

            /// <summary>
            ///     Counts colors associating each by A-4(Alpha-4) in RGB color scheme
            /// <list type="param">green =       (r:   0,           g: StepLightUp: 128 - 255,      b:      0)</list>
            /// <list type="param">yellow =      (r: Max: 128,      g:              255,            b:      0)</list>
            /// <list type="param">red =         (r: Max: 128,      g: StepLightDown: 128 - 255,    b:      0)</list>
            /// <list type="param">example 1 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            /// <list type="param">example 2 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            ///     Color counts will be steady from RGB:(000 - 128 - 255) to RGB:(128 - 128 - 128) to RGB:(255 - 128 - 000)
            /// Example Layout:
            /// <list type="table">
            /// <item>
            ///     <term>Front-light cast</term>
            ///     <description>Such colors are as in their basic form</description>
            /// </item>
            /// <item>
            ///     <term>Material in stock</term>
            ///     <description>The basic cast is generally used to convey Alert status</description>
            /// </item>
            /// <item>
            ///     <term></term>
            ///     <description></description>
            /// </item>
            /// </list>
            /// </summary>
            RGBStepLight = 1,

            /// <summary>
            ///     Counts colors associating each by A-4(Alpha-4) in RGB color scheme
            /// <list type="param">green =       (r:   0,           g: GradLight-Up: 128 - 255,     b:      0)</list>
            /// <list type="param">yellow =      (r: MaxGLY: 128,   g:               255,           b:      0)</list>
            /// <list type="param">red =         (r: MaxGLY: 128,   g: GradLight-Down: 255 - 128,   b:      0)</list>
            /// <list type="param">example 1 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            /// <list type="param">example 2 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            ///     Color counts will be asteady from RGB:(000 - 128 - 255) to RGB:(128 - 128 - 128) to RGB:(255 - 128 - 000)
            /// Example Layout:
            /// <list type="table">
            /// <item>
            ///     <term>Front-light cast</term>
            ///     <description>Such colors are as in their basic form</description>
            /// </item>
            /// <item>
            ///     <term>Material in stock</term>
            ///     <description>The basic cast is generally used to convey Alert status</description>
            /// </item>
            /// <item>
            ///     <term></term>
            ///     <description></description>
            /// </item>
            /// </list>
            /// </summary>
            RGBGradientLight = 2,

            /// <summary>
            ///Counts colors associating each by B-9(Beta-9) in RGB color scheme
            ///<list type="param">green =       (r:   0,           g: LightUp: 0 - 255,      b:      0)</list>
            ///<list type="param">yellow =      (r: Max: 255,      g:     255,               b:      0)</list>
            ///<list type="param">red =         (r: Max: 255,      g: LightDown: 255 - 0,    b:      0)</list>
            ///<list type="param">example 1 =   (r: 0 - 255,       g: Max: 255,              b:      0)</list>
            ///<list type="param">example 2 =   (r: 255 - 0,       g: 255 - 0,               b:      0)</list>
            /// 
            ///Example Layout:
            ///<list type="table">
            ///<item>
            ///    <term>Front-light cast</term>
            ///    <description>Such colors are as in their basic form</description>
            ///</item>
            ///<item>
            ///    <term>Material in stock</term>
            ///    <description>The basic cast is generally used to convey Alert status</description>
            ///</item>
            ///<item>
            ///    <term></term>
            ///    <description></description>
            ///</item>
            ///</list>
            /// </summary>
            SpectrumLight = 3,

            /// <summary>
            ///Counts colors associating each by B-9(Beta-9) in RGB color scheme
            ///<list type="param">green =       (r: MaxGY: = 128,  g: Normal-(128) LightUp: 0 - 255,        b:      0)</list>
            ///<list type="param">yellow =      (r: MaxGY: = 128,  g: Normal-(128) StepLightUp: 128 - 255,  b:      0)</list>
            ///<list type="param">red =         (r: MaxGY: = 128,  g: Normal-(128) GradLight-Up: 128 - 255, b:      0)</list>
            ///<list type="param">example 1 =   (r: MaxGY: = 128,  g: Normal-(128) Hat-Up-Down: 128 - 255,  b:      0)</list>
            ///<list type="param">example 2 =   (r: MaxGY: = 128,  g: Normal-(128) InHat-Down-Up: 128 - 255,b:      0)</list>
            /// 
            ///Example Layout:
            ///<list type="table">
            ///<item>
            ///    <term>Front-light cast</term>
            ///    <description>Such colors are as in their basic form</description>
            ///</item>
            ///<item>
            ///    <term>Material in stock</term>
            ///    <description>The basic cast is generally used to convey Alert status</description>
            ///</item>
            ///<item>
            ///    <term></term>
            ///    <description></description>
            ///</item>
            ///</list>
            /// </summary>
            RGBSpectrumLight = 4,

        /// <summary>
        /// Counts colors associating each by A-4(Alpha-4) in RGB color scheme
        /// <list type="param">green =       (r:   0,           g: LightUp: 0 - 255,      b:      0)</list>
        /// <list type="param">yellow =      (r: Max: 255,      g:     255,               b:      0)</list>
        /// <list type="param">red =         (r: Max: 255,      g: LightDown: 255 - 0,    b:      0)</list>
        /// <list type="param">example 1 = (r: 0 - 255,        g: Max: 255,              b:      0)</list>
        /// <list type="param">example 2 = (r: 255 - 0,        g: 255 - 0,               b:      0)</list>
        /// Example Layout:
        /// <list type="table">
        /// <item>
        ///     <term>Front-light cast</term>
        ///     <description>Such colors are as in their basic form</description>
        /// </item>
        /// <item>
        ///     <term>Material in stock</term>
        ///     <description>The basic cast is generally used to convey Alert status</description>
        /// </item>
        /// <item>
        ///     <term></term>
        ///     <description></description>
        /// </item>
        /// </list>
        /// </summary>
        RGBDark = 5,

            /// <summary>
            ///     Counts colors associating each by A-4(Alpha-4) in RGB color scheme
            /// <list type="param">green =       (r:   0,           g: StepLightUp: 128 - 255,      b:      0)</list>
            /// <list type="param">yellow =      (r: Max: 128,      g:              255,            b:      0)</list>
            /// <list type="param">red =         (r: Max: 128,      g: StepLightDown: 128 - 255,    b:      0)</list>
            /// <list type="param">example 1 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            /// <list type="param">example 2 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            ///     Color counts will be steady from RGB:(000 - 128 - 255) to RGB:(128 - 128 - 128) to RGB:(255 - 128 - 000)
            /// Example Layout:
            /// <list type="table">
            /// <item>
            ///     <term>Front-light cast</term>
            ///     <description>Such colors are as in their basic form</description>
            /// </item>
            /// <item>
            ///     <term>Material in stock</term>
            ///     <description>The basic cast is generally used to convey Alert status</description>
            /// </item>
            /// <item>
            ///     <term></term>
            ///     <description></description>
            /// </item>
            /// </list>
            /// </summary>
            RGBStepDark = 6,

            /// <summary>
            ///     Counts colors associating each by A-4(Alpha-4) in RGB color scheme
            /// <list type="param">green =       (r:   0,           g: GradLight-Up: 128 - 255,     b:      0)</list>
            /// <list type="param">yellow =      (r: MaxGLY: 128,   g:               255,           b:      0)</list>
            /// <list type="param">red =         (r: MaxGLY: 128,   g: GradLight-Down: 255 - 128,   b:      0)</list>
            /// <list type="param">example 1 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            /// <list type="param">example 2 =   (r: 0 - 128,       g: Max: 128,                    b:      0)</list>
            ///     Color counts will be asteady from RGB:(000 - 128 - 255) to RGB:(128 - 128 - 128) to RGB:(255 - 128 - 000)
            /// Example Layout:
            /// <list type="table">
            /// <item>
            ///     <term>Front-light cast</term>
            ///     <description>Such colors are as in their basic form</description>
            /// </item>
            /// <item>
            ///     <term>Material in stock</term>
            ///     <description>The basic cast is generally used to convey Alert status</description>
            /// </item>
            /// <item>
            ///     <term></term>
            ///     <description></description>
            /// </item>
            /// </list>
            /// </summary>
            RGBGradientDark = 7,

            /// <summary>
            ///Counts colors associating each by B-9(Beta-9) in RGB color scheme
            ///<list type="param">green =       (r:   0,           g: LightUp: 0 - 255,      b:      0)</list>
            ///<list type="param">yellow =      (r: Max: 255,      g:     255,               b:      0)</list>
            ///<list type="param">red =         (r: Max: 255,      g: LightDown: 255 - 0,    b:      0)</list>
            ///<list type="param">example 1 =   (r: 0 - 255,       g: Max: 255,              b:      0)</list>
            ///<list type="param">example 2 =   (r: 255 - 0,       g: 255 - 0,               b:      0)</list>
            /// 
            ///Example Layout:
            ///<list type="table">
            ///<item>
            ///    <term>Front-light cast</term>
            ///    <description>Such colors are as in their basic form</description>
            ///</item>
            ///<item>
            ///    <term>Material in stock</term>
            ///    <description>The basic cast is generally used to convey Alert status</description>
            ///</item>
            ///<item>
            ///    <term></term>
            ///    <description></description>
            ///</item>
            ///</list>
            /// </summary>
            SpectrumDark = 8,

            /// <summary>
            ///Counts colors associating each by B-9(Beta-9) in RGB color scheme
            ///<list type="param">green =       (r: MaxGY: = 128,  g: Normal-(128) LightUp: 0 - 255,        b:      0)</list>
            ///<list type="param">yellow =      (r: MaxGY: = 128,  g: Normal-(128) StepLightUp: 128 - 255,  b:      0)</list>
            ///<list type="param">red =         (r: MaxGY: = 128,  g: Normal-(128) GradLight-Up: 128 - 255, b:      0)</list>
            ///<list type="param">example 1 =   (r: MaxGY: = 128,  g: Normal-(128) Hat-Up-Down: 128 - 255,  b:      0)</list>
            ///<list type="param">example 2 =   (r: MaxGY: = 128,  g: Normal-(128) InHat-Down-Up: 128 - 255,b:      0)</list>
            /// 
            ///Example Layout:
            ///<list type="table">
            ///<item>
            ///    <term>Front-light cast</term>
            ///    <description>Such colors are as in their basic form</description>
            ///</item>
            ///<item>
            ///    <term>Material in stock</term>
            ///    <description>The basic cast is generally used to convey Alert status</description>
            ///</item>
            ///<item>
            ///    <term></term>
            ///    <description></description>
            ///</item>
            ///</list>
            /// </summary>
            RGBSpectrumDark = 9,
        }
        
        /// <summary>
        /// Defines a number of known color families
        /// </summary>
        public enum ColorSectionType
        {
            /// <summary>
            /// ColorSection with predominant green color
            /// </summary>
            GreenYellow,
            /// <summary>
            /// ColorSection (reversely set) with predominant green color
            /// </summary>
            YellowGreen,
            /// <summary>
            /// ColorSection with predominant yellow color
            /// </summary>
            YellowRed,
            /// <summary>
            /// ColorSection (reversely set) with predominant yellow color
            /// </summary>
            RedYellow,
        
            /// <summary>
            /// CompositeColorSection like GreenYellow+YellowRed
            /// </summary>
            GreenRed,
            /// <summary>
            /// CompositeColorSection like RedYellow-YellowGreen
            /// </summary>
            RedGreen,

            /// <summary>
            /// ColorSection with predominant dark red color
            /// </summary>
            DarkRed,

            /// <summary>
            /// ColorSection (reversely set) with predominant dark green color
            /// </summary>
            DarkGreen,

            /// <summary>
            /// ColorSection (reversely set) with predominant dark red color
            /// </summary>
            RedDark,

            /// <summary>
            /// ColorSection with predominant dark green color
            /// </summary>
            GreenDark,
        }

        /// <summary>
        /// Defines how a set of colors is split by a divider
        /// </summary>
        public enum DividerStyle
        {
            GreenRed = 0,
            RedGreen = 1,
            GreenRedGreen = 2,
            RedGreenRed = 3,
        }

        /// <summary>
        /// Holds the style and up to 2 split positions of a color set
        /// </summary>
        public class Divider
        {
            public DividerStyle Style;
            public int Position1 = int.MinValue;
            public int Position2 = int.MinValue;

            public Divider()
            {
            }

            public Divider(DividerStyle style, int position1, int position2)
            {
                Style = style;
                Position1 = position1;
                Position2 = position2;
            }
        }

        /// <summary>
        /// Supplies list of colors for a given non CompositeColorSection ColorSectionType
        /// </summary>
        /// <param name="size">size of colors to be supplied</param>
        /// <param name="type">ColorSection type</param>
        /// <param name="blevel">brightness factor (0 - 1)</param>
        /// <returns></returns>
        public static Color[] SupplyColorsForCompositeSection(int size,
                                                              ColorSectionType type,
                                                              double blevel = 1,
                                                              Color? clrSeed = null)
        {
            return SupplyColorsForCompositeSection(size, type, ColorGradientStyle.RGBLight, blevel, clrSeed);
        }

        /// <summary>
        /// Supplies list of colors for a given non CompositeColorSection ColorSectionType
        /// </summary>
        /// <param name="size">size of colors to be supplied</param>
        /// <param name="type">ColorSection type</param>
        /// <param name="cgs">Determines the color section type</param>
        /// <param name="blevel">brightness factor (0 - 1)</param>
        /// <returns></returns>
        public static Color[] SupplyColorsForCompositeSection(int size,
                                                              ColorSectionType type,
                                                              ColorGradientStyle cgs,
                                                              double blevel = 1,
                                                              Color? clrSeed = null)
        {
            if (type == ColorSectionType.GreenRed ||
                type == ColorSectionType.RedGreen)
            {
                Color[] firstColorSet = null;
                Color[] secondColorSet = null;

                if (type == ColorSectionType.GreenRed)
                {
                    // The first half receives size / 2 colors and the second half receives the
                    // rest. Example: size 7 is split into 3 and 4, so the two halves always fill
                    // the size-long array exactly.
                    firstColorSet = SupplyColorsForCompositeSection(size / 2, ColorSectionType.GreenYellow, cgs, blevel);
                    secondColorSet = SupplyColorsForCompositeSection(size - (size / 2), ColorSectionType.YellowRed, cgs, blevel);
                }
                else if (type == ColorSectionType.RedGreen)
                {
                    firstColorSet = SupplyColorsForCompositeSection(size / 2, ColorSectionType.RedYellow, cgs, blevel);
                    secondColorSet = SupplyColorsForCompositeSection(size - (size / 2), ColorSectionType.YellowGreen, cgs, blevel);
                }

                Color[] colors = new Color[size];
                Array.Copy(firstColorSet, 0, colors, 0, firstColorSet.Length);
                Array.Copy(secondColorSet, 0, colors, firstColorSet.Length, secondColorSet.Length);
                return colors;
            }
            //GreenYellow YellowGreen YellowRed RedYellow

            if (type == ColorSectionType.YellowGreen ||
                type == ColorSectionType.RedYellow)
            {
                Color[] colors = null;
                if (type == ColorSectionType.YellowGreen)
                {
                    colors = SupplyColorsForCompositeSection(size, ColorSectionType.GreenYellow, cgs, blevel);
                }

                if (type == ColorSectionType.RedYellow)
                {
                    colors = SupplyColorsForCompositeSection(size, ColorSectionType.YellowRed, cgs, blevel);
                }

                // The reversed types are built as their forward counterparts and then flipped. The
                // forward branch must therefore never redirect back here, or the calls would
                // recurse without end.
                Array.Reverse(colors);
                return colors;          
            }

            if (type == ColorSectionType.RedDark ||
                type == ColorSectionType.DarkGreen)
            {
                Color[] colors = null;
                if (type == ColorSectionType.RedDark)
                {
                    colors = SupplyColorsForCompositeSection(size, ColorSectionType.DarkRed, cgs, blevel);
                }

                if (type == ColorSectionType.DarkGreen)
                {
                    colors = SupplyColorsForCompositeSection(size, ColorSectionType.GreenDark, cgs, blevel);
                }

                Array.Reverse(colors);
                return colors;
            }

            Color[] colorListToSupply = new Color[size];
            int[] rcomponents = null;
            int[] gcomponents = null;

            int green = 0;
            int red = 0;

            // The seed only affects the DarkRed and GreenDark branches. The other types ignore it,
            // and the recursive calls above do not pass it down.
            if (clrSeed != null)
            {
                green = clrSeed.Value.G;
                red = clrSeed.Value.R;
            }

            if (type == ColorSectionType.GreenYellow)
            {
                switch (cgs)
                {
                    case ColorGradientStyle.RGBLight:
                        gcomponents = Constant(255, size, blevel);
                        rcomponents = LinearUp(0, 255, size, blevel);
                        break;

                    case ColorGradientStyle.RGBDark:
                        gcomponents = Constant(128, size, blevel);
                        rcomponents = LinearUp(0, 128, size, blevel);
                        break;

                    case ColorGradientStyle.RGBStepLight:
                        gcomponents = LinearHut(128, 255, size, blevel);
                        rcomponents = LinearUp(0, 128, size, blevel);
                        break;

                    case ColorGradientStyle.RGBStepDark:
                        gcomponents = LinearHut(64, 128, size, blevel);
                        rcomponents = LinearUp(0, 64, size, blevel);
                        break;

                    case ColorGradientStyle.RGBGradientLight:
                        gcomponents = LinearDown(128, 255, size, blevel);
                        rcomponents = LinearUp(0, 128, size, blevel);
                        break;

                    case ColorGradientStyle.RGBGradientDark:
                        gcomponents = LinearDown(64, 128, size, blevel);
                        rcomponents = LinearUp(0, 64, size, blevel);
                        break;

                    case ColorGradientStyle.SpectrumLight:
                        gcomponents = NormalDown(0, 255, 2 * size, blevel);
                        rcomponents = NormalUp(0, 255, 2 * size, blevel);
                        break;

                    case ColorGradientStyle.SpectrumDark:
                        gcomponents = NormalDown(0, 128, 2 * size, blevel);
                        rcomponents = NormalUp(0, 128, 2 * size, blevel);
                        break;

                    case ColorGradientStyle.RGBSpectrumLight:
                        gcomponents = Constant(255, size, blevel);
                        rcomponents = NormalUp(0, 255, size, blevel);
                        break;

                    case ColorGradientStyle.RGBSpectrumDark:
                        gcomponents = Constant(128, size, blevel);
                        rcomponents = NormalUp(0, 128, size, blevel);
                        break;
                }
            }
            else if (type == ColorSectionType.YellowRed)
            {
                switch (cgs)
                {
                    case ColorGradientStyle.RGBLight:
                        rcomponents = Constant(255, size, blevel);
                        gcomponents = LinearDown(0, 255, size, blevel);
                        break;

                    case ColorGradientStyle.RGBDark:
                        rcomponents = Constant(128, size, blevel);
                        gcomponents = LinearDown(0, 128, size, blevel);
                        break;

                    case ColorGradientStyle.RGBStepLight:
                        rcomponents = LinearHut(128, 255, size, blevel);
                        gcomponents = LinearDown(0, 128, size, blevel);
                        break;

                    case ColorGradientStyle.RGBStepDark:
                        rcomponents = LinearHut(64, 128, size, blevel);
                        gcomponents = LinearDown(0, 64, size, blevel);
                        break;

                    case ColorGradientStyle.RGBGradientLight:
                        gcomponents = LinearDown(0, 128, size, blevel);
                        rcomponents = LinearUp(128, 255, size, blevel);
                        break;

                    case ColorGradientStyle.RGBGradientDark:
                        gcomponents = LinearDown(0, 64, size, blevel);
                        rcomponents = LinearUp(64, 128, size, blevel);
                        break;

                    case ColorGradientStyle.SpectrumLight:
                        gcomponents = NormalDown(0, 255, 2 * size, blevel);
                        rcomponents = NormalUp(0, 255, 2 * size, blevel);
                        break;

                    case ColorGradientStyle.SpectrumDark:
                        gcomponents = NormalDown(0, 128, 2 * size, blevel);
                        rcomponents = NormalUp(0, 128, 2 * size, blevel);
                        break;

                    case ColorGradientStyle.RGBSpectrumLight:
                        rcomponents = Constant(255, size, blevel);
                        gcomponents = NormalDown(0, 255, size, blevel);
                        break;

                    case ColorGradientStyle.RGBSpectrumDark:
                        rcomponents = Constant(128, size, blevel);
                        gcomponents = NormalDown(0, 128, size, blevel);
                        break;
                }
            }
            else if (type == ColorSectionType.DarkRed)
            {
                switch (cgs)
                {
                    case ColorGradientStyle.RGBLight:
                    case ColorGradientStyle.RGBStepLight:
                    case ColorGradientStyle.RGBGradientLight:
                    case ColorGradientStyle.SpectrumLight:
                    case ColorGradientStyle.RGBSpectrumLight:
                        // A missing or zero seed falls back to full red. Without a seed, green is
                        // 0, so the green curve stays at 0 and red rises from half to full.
                        red = red <= 0 ? 255 : red;
                        gcomponents = NormalUp(0, green, size, blevel);
                        rcomponents = NormalUp(red/2, red, size, blevel);
                        break;

                    case ColorGradientStyle.RGBDark:
                    case ColorGradientStyle.RGBStepDark:
                    case ColorGradientStyle.RGBGradientDark:
                    case ColorGradientStyle.SpectrumDark:
                    case ColorGradientStyle.RGBSpectrumDark:
                        red = red <= 0 ? 128 : red;
                        gcomponents = NormalUp(0, green, size, blevel);
                        rcomponents = NormalUp(red / 2, red, size, blevel);
                        break;
                }
            }

            else if (type == ColorSectionType.GreenDark)
            {
                switch (cgs)
                {
                    case ColorGradientStyle.RGBLight:
                    case ColorGradientStyle.RGBStepLight:
                    case ColorGradientStyle.RGBGradientLight:
                    case ColorGradientStyle.SpectrumLight:
                    case ColorGradientStyle.RGBSpectrumLight:
                        green = green <= 0 ? 255 : green;
                        gcomponents = NormalDown(green / 2, green, size, blevel);
                        rcomponents = NormalDown(0, red, size, blevel);
                        break;

                    case ColorGradientStyle.RGBDark:
                    case ColorGradientStyle.RGBStepDark:
                    case ColorGradientStyle.RGBGradientDark:
                    case ColorGradientStyle.SpectrumDark:
                    case ColorGradientStyle.RGBSpectrumDark:
                        // A missing or zero green seed falls back to half intensity green.
                        green = green <= 0 ? 128 : green;
                        gcomponents = NormalDown(green / 2, green, size, blevel);
                        rcomponents = NormalDown(0, red, size, blevel);
                        break;
                }
            }

            // The spectrum styles build their curves over 2 * size entries and keep only the
            // second half. That half runs from the middle of the bell curve to its peak or foot,
            // so the colors change smoothly instead of starting at the flat tail.
            if (rcomponents.Length == 2*size)
            {
                int[] arr = new int[size];
                Array.Copy(rcomponents, size, arr, 0, arr.Length);
                rcomponents = arr;
            }

            if (gcomponents.Length == 2*size)
            {
                int[] arr = new int[size];
                Array.Copy(gcomponents, size, arr, 0, arr.Length);
                gcomponents = arr;
            }

            for (int i = 0; i < size; i++)
                colorListToSupply[i] = Color.FromArgb(rcomponents[i], gcomponents[i], 0);

            return colorListToSupply;
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="position">The position dot</param>
        /// <param name="type">type of gradient color</param>
        /// <returns></returns>
        public static Color ColorForValue(int min, int max, int position, ColorSectionType type)
        {
            // The palette has one color per integer in [min, max]. The position is clamped
            // afterwards, so out-of-range values map to the end colors.
            Color[] colors = SupplyColorsForCompositeSection(max - min + 1, type);

            if (position < min)
                position = min;

            if (position > max)
                position = max;

            return colors[position - min];
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="position">The position dot</param>
        /// <param name="divider">The position that divides the gradient into 2 (named K) to construct (... to K:green,
        /// K+1 to size:type, new size is size-divider)</param>
        /// <param name="type">construct for the after divided (K+1 to size:type)</param>
        /// <returns>The color</returns>
        public static Color ColorForValue(int min,   
                                        int max,   
                                        int position,
                                        int divider,   
                                        ColorSectionType type)
        {
            // A divider only applies to the two composite types, and only when it lies inside
            // [min, max]. In every other case, the plain gradient is used.
            if ((type != ColorSectionType.RedGreen &&
                type != ColorSectionType.GreenRed) ||
                (divider < min) ||
                (divider > max))
            {
                return ColorForValue(min, max, position, type);
            }


            int fullRange = max - min + 1;

            if (position < min)
                position = min;

            if (position > max)
                position = max;

            // The first part covers min through divider inclusive. The second part gets the rest
            // of the range and can be empty when the divider equals max.
            int rangeOne = divider - min + 1;
            int rangeTwo = fullRange - rangeOne;

            Color[] cs1 = SupplyColorsForCompositeSection(rangeOne, type == ColorSectionType.GreenRed
                ? ColorSectionType.GreenYellow
                : ColorSectionType.RedYellow);

            Color[] cs2 = SupplyColorsForCompositeSection(rangeTwo, type == ColorSectionType.GreenRed
                ? ColorSectionType.YellowRed
                : ColorSectionType.YellowGreen);

            Color[] colors = new Color[fullRange];
            Array.Copy(cs1, 0, colors, 0, cs1.Length);
            Array.Copy(cs2, 0, colors, cs1.Length, cs2.Length);

            return colors[position - min];
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="value">The position dot</param>
        /// <param name="type">type of gradient color</param>
        /// <returns></returns>
        public static Color ColorForValueCalibrated(int min, int max, int position, ColorSectionType type)
        {
            return ColorForValueCalibrated(min, max, position, int.MinValue, type);
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="value">The position dot</param>
        /// <param name="divider">The position that divides the gradient into 2 (named K) to construct
        /// (... to K:green, K+1 to size:type, new size is size-divider)</param>
        /// <param name="type">construct for the after divided (K+1 to size:type)</param>
        /// <returns>The color</returns>
        public static Color ColorForValueCalibrated(int min, int max, int position, int divider, ColorSectionType type)
        {
            return ColorForValueCalibrated(min, max, position, divider, type, 100);
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="value">The position dot</param>
        /// <param name="type">type of gradient color</param>
        /// <returns></returns>
        public static Color ColorForValueCalibrated(int min, int max, int position, ColorSectionType type, int granularity)
        {
            return ColorForValueCalibrated(min, max, position, int.MinValue, type, granularity);
        }

        /// <summary>
        /// From a given range (green:0...red:position...yellow:size-1) obtains the color that suits
        /// the position given
        /// </summary>
        /// <param name="size">size of the range (green ... yellow)</param>
        /// <param name="value">The position dot</param>
        /// <param name="divider">The position that divides the gradient into 2 (named K) to construct
        /// (... to K:green, K+1 to size:type, new size is size-divider)</param>
        /// <param name="type">construct for the after divided (K+1 to size:type)</param>
        /// <returns>The color</returns>
        public static Color ColorForValueCalibrated(int min, int max, int position, int divider, ColorSectionType type, int granularity)
        {
            if (position < min)
                position = min;

            if (position > max)
                position = max;

            int _min = 0;
            int _max = granularity;
            // The position is rescaled from [min, max] onto [0, granularity], so the gradient
            // holds granularity + 1 colors whatever the span of the input. Example: min 10, max
            // 30, position 20 and granularity 100 give 10 * 100 / 20 = 50. Integer division
            // truncates, and max == min divides by zero.
            int _position = (position - min) * granularity / (max - min);

            if (divider < min || divider > max)
                return ColorForValue(_min, _max, _position, type);

            int _divider = (divider - min) * granularity / (max - min);

            return ColorForValue(_min, _max, _position, _divider, type);
        }

        /// <summary>
        /// Supplies colors for a given divider that contais more than 1 split
        /// </summary>
        /// <param name="size">overall size of the color list to be supplied</param>
        /// <param name="divider">the divider type object. Such object contains up to 2 positions avialble
        /// if needed.
        /// If there is position available the set if of colors will be split on that position and on
        ///</param>
        /// <returns></returns>
        public static Color[] SupplyColorsBasedOnDividerStyle(int size, Divider divider)
        {
            ColorSectionType cst1 = ColorSectionType.GreenRed;
            ColorSectionType cst2 = ColorSectionType.GreenRed;
            ColorSectionType cst3 = ColorSectionType.GreenRed;
            ColorSectionType cst4 = ColorSectionType.GreenRed;

            int size1 = 0;
            int size2 = 0;
            int size3 = 0;
            int size4 = 0;

            // A position past size is treated as absent. A negative position other than the marker
            // is kept and is not checked here. The caller's Divider object is changed in place.
            if (divider.Position1 > size)
                divider.Position1 = int.MinValue;

            if (divider.Position2 > size)
                divider.Position2 = int.MinValue;

            // After normalisation, Position1 is always set before Position2, and when both are
            // set, Position1 <= Position2.
            if (divider.Position1 == int.MinValue && divider.Position2 != int.MinValue)
            {
                divider.Position1 = divider.Position2;
                divider.Position2 = int.MinValue;
            }
            else if (divider.Position1 != int.MinValue && divider.Position2 != int.MinValue)
            {
                int small = Math.Min(divider.Position1, divider.Position2);
                int big = Math.Max(divider.Position1, divider.Position2);

                divider.Position1 = small;
                divider.Position2 = big;
            }

            if (divider.Position1 == int.MinValue)
            {
                size1 = size;
                cst1 = (divider.Style == DividerStyle.GreenRed || divider.Style == DividerStyle.GreenRedGreen)
                           ? ColorSectionType.GreenRed
                           : ColorSectionType.RedGreen;
            }
            else if (divider.Position2 == int.MinValue)
            {
                size1 = divider.Position1;
                size2 = size - size1;

                if (divider.Style == DividerStyle.GreenRed || divider.Style == DividerStyle.GreenRedGreen)
                {
                    cst1 = ColorSectionType.GreenYellow;
                    cst2 = ColorSectionType.YellowRed;
                }
                else if (divider.Style == DividerStyle.RedGreen || divider.Style == DividerStyle.RedGreenRed)
                {
                    cst1 = ColorSectionType.RedYellow;
                    cst2 = ColorSectionType.YellowGreen;
                }
            }
            else
            {
                // The span between the two positions is split at its midpoint. Example: size 100
                // with positions 20 and 60 gives parts of 20, 20, 20 and 40, so the colors go to
                // the far color at the midpoint and back.
                int mid_size = (divider.Position2 + divider.Position1) / 2;
                size1 = divider.Position1;

                size2 = mid_size - divider.Position1;
                size3 = divider.Position2 - mid_size;
                size4 = size - (size1 + size2 + size3);


                if (divider.Style == DividerStyle.GreenRed || divider.Style == DividerStyle.GreenRedGreen)
                {
                    cst1 = ColorSectionType.GreenYellow;
                    cst2 = ColorSectionType.YellowRed;
                    cst3 = ColorSectionType.RedYellow;
                    cst4 = ColorSectionType.YellowGreen;
                }
                else if (divider.Style == DividerStyle.RedGreen || divider.Style == DividerStyle.RedGreenRed)
                {
                    cst1 = ColorSectionType.RedYellow;
                    cst2 = ColorSectionType.YellowGreen;
                    cst3 = ColorSectionType.GreenYellow;
                    cst4 = ColorSectionType.YellowRed;
                }
            }                                    

            int[] sizes = new int[] { size1, size2, size3, size4 };
            ColorSectionType[] csts = new ColorSectionType[] { cst1, cst2, cst3, cst4 };

            ArrayList colorSetsAll = new ArrayList();

            for (int iSize = 0; iSize < sizes.Length; iSize++)
            {
                int rsize = sizes[iSize];

                // A zero-sized part is skipped; parts after it are still filled.
                if (rsize == 0)
                    continue;

                ColorSectionType cst = csts[iSize];

                Color[] clrs = SupplyColorsForCompositeSection(rsize, cst);                

                colorSetsAll.Add(clrs);
            }

            // The parts always add up to size, so copying them one after another fills the whole
            // array.
            Color[] totalColorSet = new Color[size];
            int pos = 0;
            foreach (Color[] clrs in colorSetsAll)
            {
                Array.Copy(clrs, 0, totalColorSet, pos, clrs.Length);
                pos += clrs.Length;
            }

            return totalColorSet;
        }        

        /// <summary>
        /// Supplied multiple colors similar to ColorForValue but can handle dividers style request
        /// </summary>
        /// <param name="size"></param>
        /// <param name="divider"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static Color ColorForValue(int min,    
                                          int max,    
                                          Divider divider,
                                          int position)
        {            
            int size = max - min + 1;

            if (position < min)
                position = min;

            if (position > max)
                position = max;
             
            Color[] colorSet = SupplyColorsBasedOnDividerStyle(size, divider);

            return colorSet[position - min];
        }

        /// <summary>
        /// Supplied multiple colors similar to ColorForValue but can handle dividers style request
        /// </summary>
        /// <param name="size"></param>
        /// <param name="divider"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static Color ColorForValueCalibrated(int min, int max, Divider divider, int position, int granularity)
        {
            if (position < min)
                position = min;

            if (position > max)
                position = max;

            int _min = 0;
            int _max = granularity;
            // The value range is rescaled onto [0, granularity]. Example: min 0, max 50, position
            // 25 and granularity 100 give 25 * 100 / 50 = 50. The divider positions below are
            // clamped to [min, max] first and then rescaled the same way.
            int _position = (position - min) * granularity / (max - min);

            Divider newDivider = new Divider();
            newDivider.Style = divider.Style;

            if (divider.Position1 != int.MinValue)
            {
                int divider1Position = divider.Position1;

                if (divider1Position < min)
                    divider1Position = min;

                if (divider1Position > max)
                    divider1Position = max;

                newDivider.Position1 = (divider1Position - min) * granularity / (max - min);
            }

            if (divider.Position2 != int.MinValue)
            {
                int divider2Position = divider.Position2;

                if (divider2Position < min)
                    divider2Position = min;

                if (divider2Position > max)
                    divider2Position = max;

                newDivider.Position2 = (divider2Position - min) * granularity / (max - min);
            }                                    
            return ColorForValue(_min, _max, newDivider, _position);
        }

        /// <summary>
        /// Supplied multiple colors similar to ColorForValue but can handle dividers style request
        /// </summary>
        /// <param name="size"></param>
        /// <param name="divider"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static Color ColorForValueCalibrated(int min, int max, Divider divider, int value)
        {
            return ColorForValueCalibrated(min, max, divider, value, 100);
        }

        #region Support Methods
        private static int[] Constant(int color, int size, double blevel)
        {
            int[] array = new int[size];
            for (int I = 0; I < size; I++)
                array[I] = (int)(color * blevel);

            return array;
        }

        private static int[] LinearUp(int low, int high, int size, double blevel)
        {
            // The brightness factor scales both ends before the steps are spaced. Because of this,
            // blevel below 1 narrows the range as well as darkening it.
            low = (int)(low * blevel);
            high = (int)(high * blevel);

            int[] array = new int[size];
            int scope = high - low;
            for (int I = 0; I < size; I++)
            {
                // Each step adds scope / size, so the last entry stops one step short of high.
                // Example: low 0, high 255 and size 4 give 0, 64, 128, 191. The result climbs
                // toward high but never includes it.
                double partition = I * scope / (double)size;
                partition = Math.Round(partition, 0);
                array[I] = low + (int)partition;
            }

            return array;
        }

        private static int[] LinearDown(int low, int high, int size, double blevel)
        {
            int[] array = LinearUp(low, high, size, blevel);
            Array.Reverse(array);
            return array;
        }

        private static int[] LinearHut(int low, int high, int size, double blevel)
        {
            // The first half rises and the second half falls. With an odd size, the extra element
            // goes to the falling half. Each half is built from its own length, so both halves
            // start at low, and neither half reaches high.
            int halfpos = size / 2;
            int[] half1 = LinearUp(low, high, halfpos, blevel);
            int[] half2 = LinearDown(low, high, size - halfpos, blevel);

            int[] array = new int[size];

            for (int I = 0; I < half1.Length; I++)
                array[I] = half1[I];

            for (int I = 0; I < half2.Length; I++)
                array[I + (half1.Length)] = half2[I];

            return array;
        }

        private static int[] NormalUp(int low, int high, int size, double blevel)
        {
            low = (int)(low * blevel);
            high = (int)(high * blevel);

            int[] array = new int[size];
            double div = size / 2.0; int scope = high - low;
            for (int I = 0; I < size; I++)
            {
                // This is a Gaussian curve centred on the last index, with sigma equal to size /
                // 2. The last entry gets exactly scope, and the first gets about exp(-2) * scope.
                // Example: size 4, low 0 and high 255 give 35, 98, 196, 255.
                int val = (int)Math.Round(Math.Exp(-1 * (I + 1 - size) * (I + 1 - size) / (2 * div * div)) * scope, 0);                
                array[I] = low + val;
            }

            return array;
        }

        private static int[] NormalDown(int low, int high, int size, double blevel)
        {            
            int[] array = NormalUp(low, high, size, blevel);
            Array.Reverse(array);
            return array;
        }
        #endregion
        #endregion

        #region Color At Screen Position

        public static Color ColorAtScreenPosition(int X, int Y)
        {
            // A device context for the whole display is created and deleted for each call.
            IntPtr dc = CreateDC("Display", null, null, IntPtr.Zero);
            int RGB = GetPixel(dc, X, Y);
            DeleteDC(dc);

            // GetPixel packs the color as 0x00BBGGRR, so red is in the low byte. That is why the
            // channels are unpacked in reverse order here.
            return Color.FromArgb(
                RGB & 0x000000FF,
                (RGB & 0x0000FF00) >> 8,
                (RGB & 0x00FF0000) >> 16);
        }

        public static bool CheckColorPresence(Color clrInquiry, Rectangle rcScreenArea)
        {
            IntPtr dc = CreateDC("Display", null, null, IntPtr.Zero);

            try
            {
                for (int column = rcScreenArea.Left; column <= rcScreenArea.Right; column++)
                {
                    // Every pixel in the rectangle is scanned, including the right and bottom
                    // edges. The loop stops at the first match in hue and saturation, and the
                    // device context is released on every path.
                    for (int row = rcScreenArea.Bottom; row >= rcScreenArea.Top; row--)
                    {
                        int RGB = GetPixel(dc, column, row);

                        if (CompareColorFamilies(Color.FromArgb(RGB & 0x000000FF,
                                                          (RGB & 0x0000FF00) >> 8,
                                                          (RGB & 0x00FF0000) >> 16), clrInquiry))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            finally
            {
                DeleteDC(dc);
            }
        }
        #endregion

        #region HTML

        /// <summary>
        /// This writes #RRGGBB and drops alpha. ParseColor reads the same form back.
        /// </summary>
        public  static string ToHTMLColor(this Color c)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>
        /// Obains a color from the given string
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static Color ParseColor(string color)
        {
            if (string.IsNullOrEmpty(color))
                return Color.Empty;

            // An integer string is read as a packed ARGB value, so a value with a zero top byte
            // gives a fully transparent color.
            if (((ValueAssistant)AssistedValueExtenders.AssistedStringValue(color)).IsInt)
            {
                int c = (int)(ValueAssistant)AssistedValueExtenders.AssistedStringValue(color);
                return Color.FromArgb(c);
            }

            if (color.StartsWith("#"))
            {
                try
                {
                    // This reads the form #RRGGBB. A string that is too short or not hex gives
                    // Color.Empty, not an exception.
                    string r = color.SafeSubstring(1, 2);
                    string g = color.SafeSubstring(3, 2);
                    string b = color.SafeSubstring(5, 2);

                    return Color.FromArgb(
                            Int32.Parse(r, System.Globalization.NumberStyles.HexNumber),
                            Int32.Parse(g, System.Globalization.NumberStyles.HexNumber),
                            Int32.Parse(b, System.Globalization.NumberStyles.HexNumber)
                            );
                }
                catch
                {
                    return Color.Empty;
                }
            }
            else if (color.StartsWith("Color"))
            {
                // This matches the text that Color.ToString produces for non-named colors, such as
                // "Color [A=255, R=1, G=2, B=3]".
                using (RegexAssistant ray =
                        new RegexAssistant(@"Color\s*\[A=(?<A>[0-9]{1,3}),\s*R=(?<R>[0-9]{1,3}),\s*G=(?<G>[0-9]{1,3}),\s*B=(?<B>[0-9]{1,3})\]"))
                {
                    Match m = ray.Match(color);

                    if (m != null && m.Success)
                    {
                        try
                        {
                            string sA = m.Groups["A"].Value;
                            string sR = m.Groups["R"].Value;
                            string sG = m.Groups["G"].Value;
                            string sB = m.Groups["B"].Value;

                            return Color.FromArgb(Int32.Parse(sA),
                                                  Int32.Parse(sR),
                                                  Int32.Parse(sG),
                                                  Int32.Parse(sB));
                        }
                        catch
                        {
                            return Color.Empty;
                        }
                    }
                    else return Color.Empty;
                }
            }
            else
            {
                Color clrForFromName = Color.Empty;
                try
                {
                    clrForFromName = Color.FromName(color);
                }
                catch
                {
                }

                // Color.FromName returns a color whose ToArgb is 0 for unknown names, instead of
                // throwing. Either lookup failing leaves Color.Empty.
                if (clrForFromName == Color.Empty)
                    try
                    {
                        clrForFromName = Color.FromKnownColor(color.ToEnum<KnownColor>());
                    }
                    catch 
                    {
                    }

                return clrForFromName;
            }
        }

        /// <summary>
        /// Calibrates the negative of the given color
        /// </summary>
        /// <param name="clr"></param>
        /// <returns></returns>
        public static Color CalibrateNegative(Color clr)
        {
            // The alpha is kept, and each RGB channel is mirrored around 255.
            return System.Drawing.Color.FromArgb((int)clr.A, 255 - (int)clr.R, 255 - (int)clr.G, 255 - (int)clr.B);
        }
        #endregion

        /// <summary>
        /// creates a color from given hue, satulation and brightness percentage
        /// (hue is already percentage value, ranging 0 - 360, the second two needs to be
        /// converted into percentage )
        /// </summary>
        /// <param name="hue"></param>
        /// <param name="saturation"></param>
        /// <param name="brightness"></param>
        /// <returns></returns>
        public static Color FromHSL(int hue, int saturation, int brightness)
        {
            // The parameterless constructor leaves the RGB value unset until HLS2RGB fills it in.
            ColorServices.RGB_HSL hsl_color = new RGB_HSL();
            hsl_color.Hue = hue;
            hsl_color.Sat = saturation;
            // Brightness is given as a percentage and converted to 0..360 units. Example: 50 gives
            // 180. Saturation is passed through as given, in 0..360 units.
            hsl_color.Lum = (int)((double)brightness * RGB_HSL.HSLMAX / 100);
            hsl_color.HLS2RGB();

            return hsl_color.RGB;
        }  
    }
}
