/*
 * Builds green–yellow–red color scales as arrays of Color and returns the entry for a value within
 * a min..max range. It also changes a color's alpha, brightness or channels, and reads screen
 * pixels through GDI. Public lookups go through SupplyColorsForCompositeSection or
 * SupplyColorsBasedOnDividerStyle, which fill red and green channel arrays with the private
 * Constant/Linear/Normal helpers and always leave blue at zero. The Calibrated overloads first
 * rescale the value and any dividers onto 0..granularity, so the generated array never has more
 * than granularity+1 entries. The nested RGB_HLS type converts between RGB and an integer HLS
 * scale for the brightness and color-family methods.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EVRIVIK.GUI
{
    public class ColorServices
    {
        #region Structures
        /// <summary>
        /// Position1 and Position2 hold int.MinValue when unset. SupplyColorsBasedOnDividerStyle
        /// reads that value as "no divider", reorders the two positions, and writes its adjustments
        /// back into this same object.
        /// </summary>
        public class Divider
        {
            public DividerStyle Style;
            public int Position1 = int.MinValue;
            public int Position2 = int.MinValue;
            public Divider() { }

            public Divider(DividerStyle style, int position1, int position2)
            {
                this.Style = style;
                this.Position1 = position1;
                this.Position2 = position2;
            }
        }
        #endregion // Structures


        #region Enums
        /// <summary>
        /// Green-first styles (GreenRed, GreenRedGreen) give identical output, and so do the
        /// red-first ones. How many positions are set (none, one or two) decides whether the scale
        /// has one, two or four sections; the style name does not.
        /// </summary>
        public enum DividerStyle
        {
            GreenRed,
            RedGreen,
            GreenRedGreen,
            RedGreenRed
        }

        /// <summary>
        /// Light variants let channel values reach up to 255 and Dark variants up to 128. Step
        /// styles bend the held channel into a rise-and-fall, Gradient styles slope it, and
        /// Spectrum styles use Gaussian curves.
        /// </summary>
        public enum ColorGradientStyle
        {
            RGBLight,
            RGBStepLight,
            RGBGradientLight,
            SpectrumLight,

            RGBDark,
            RGBStepDark,
            RGBGradientDark,
            SpectrumDark
        }

        /// <summary>
        /// Only GreenYellow and YellowRed are generated directly. The reversed types are their
        /// mirror images, and GreenRed/RedGreen join one of each.
        /// </summary>
        public enum ColorSectionType
        {
            GreenYellow,
            YellowGreen,
            YellowRed,
            RedYellow,
            GreenRed,
            RedGreen
        }
        #endregion // Enums


        // Section supplemental routines
        private static int[] Constant(int color, int size)
        {
            int[] ret = new int[size];
            for (int i = 0; i < size; i++)
            {
                ret[i] = color;
            }
            return ret;
        }

        /// <summary>
        /// Entry i is low + round(i*(high-low)/size), so the array starts at low but never reaches
        /// high. For example, 0..255 with size 4 gives 0, 64, 128, 191. A size of 0 returns an
        /// empty array.
        /// </summary>
        private static int[] LinearUp(int low, int high, int size)
        {
            int[] ret = new int[size];
            int diff = high - low;
            for (int i = 0; i < size; i++)
            {
                double factor = (i * diff) / (double)size;
                // Math.Round without a mode rounds halves to even, so 127.5 becomes 128 and 62.5
                // becomes 62.
                factor = Math.Round(factor, 0);
                ret[i] = low + (int)factor;
            }
            return ret;
        }

        /// <summary>
        /// The mirror of LinearUp: it starts at its largest value, which is just below high, and
        /// ends exactly at low.
        /// </summary>
        private static int[] LinearDown(int low, int high, int size)
        {
            int[] ret = LinearUp(low, high, size);
            Array.Reverse(ret);
            return ret;
        }

        /// <summary>
        /// The first size/2 entries rise from low and the remaining size - size/2 entries fall back
        /// to low, so the peak sits just past the middle and stays below high. For example,
        /// 128..255 with size 5 gives 128, 192, 213, 170, 128.
        /// </summary>
        private static int[] LinearHut(int low, int high, int size)
        {
            int newSize = size / 2;
            int[] half1 = LinearUp(low, high, newSize);
            int[] half2 = LinearDown(low, high, size - newSize);
            int[] ret = new int[size];
            for (int i = 0; i < half1.Length; i++)
            {
                ret[i] = half1[i];
            }
            for (int i = 0; i < half2.Length; i++)
            {
                ret[i + half1.Length] = half2[i];
            }
            return ret;
        }

        /// <summary>
        /// Gaussian curve with sigma = size/2, centred on the last index. The last entry is exactly
        /// high, and the first is about low + 0.135*(high-low) for large sizes. For example, 0..255
        /// with size 4 gives 83, 155, 225, 255.
        /// </summary>
        private static int[] NormalUp(int low, int high, int size)
        {
            int[] ret = new int[size];
            double factorSigma = size / 2.0;
            int diff = high - low;
            for (int i = 0; i < size; i++)
            {
                double factor = Math.Exp(-1 * ((i + 1 - size) * (i + 1 - size) / (2 * factorSigma * factorSigma)));
                int newValue = (int)Math.Round(factor * diff, 0);
                ret[i] = low + newValue;
            }
            return ret;
        }

        /// <summary>
        /// Reversed NormalUp: the first entry is exactly high, and the values fall along the
        /// Gaussian tail.
        /// </summary>
        private static int[] NormalDown(int low, int high, int size)
        {
            int[] ret = NormalUp(low, high, size);
            Array.Reverse(ret);
            return ret;
        }

        /// <summary>
        /// Supplies continuous color range for the given section
        /// </summary>
        /// <param name="size">Number of elements to supply</param>
        /// <param name="type">Section type (entire screen range must be split into section)</param>
        /// <returns>Color array of the given size corresponding to the useful color range in a given section. All colors are softened to the white one (all color components greater than zero).</returns>
        public static Color[] SupplyColorsForCompositeSection(int size, ColorSectionType type)
        {
            return SupplyColorsForCompositeSection(size, type, ColorGradientStyle.RGBLight);
        }

        /// <summary>
        /// The two outer branches reduce every type to GreenYellow or YellowRed, and only those two
        /// reach the per-style channel tables below. Every result has alpha 255 and blue 0, and all
        /// channel values stay within 0..255 because no helper exceeds its high bound.
        /// </summary>
        public static Color[] SupplyColorsForCompositeSection(int size, ColorSectionType type, ColorGradientStyle cgs)
        {
            // Split example: GreenRed with size 7 gives 3 GreenYellow entries followed by 4
            // YellowRed entries, so the odd entry always goes to the second half.
            if (type == ColorSectionType.GreenRed || type == ColorSectionType.RedGreen)
            {
                Color[] filler1 = null;
                Color[] filler2 = null;

                if (type == ColorSectionType.GreenRed)
                {
                    filler1 = SupplyColorsForCompositeSection(size / 2, ColorSectionType.GreenYellow, cgs);
                    filler2 = SupplyColorsForCompositeSection(size - size/2, ColorSectionType.YellowRed, cgs);
                }
                else if (type == ColorSectionType.RedGreen)
                {
                    // For RedGreen, the first half runs red to yellow and the second half runs
                    // yellow to green.
                    filler1 = SupplyColorsForCompositeSection(size / 2, ColorSectionType.RedYellow, cgs);
                    filler2 = SupplyColorsForCompositeSection(size - size/2, ColorSectionType.YellowGreen, cgs);
                }

                // The two halves have lengths size/2 and size - size/2, so together they fill ret
                // exactly with no gap.
                Color[] ret = new Color[size];
                Array.Copy(filler1, 0, ret, 0, filler1.Length);
                Array.Copy(filler2, 0, ret, filler1.Length, filler2.Length);
                return ret;
            }
            else if (type == ColorSectionType.YellowGreen || type == ColorSectionType.RedYellow)
            {
                Color[] ret = null;
                if (type == ColorSectionType.YellowGreen)
                {
                    ret = SupplyColorsForCompositeSection(size, ColorSectionType.GreenYellow, cgs);
                }
                if (type == ColorSectionType.RedYellow)
                {
                    ret = SupplyColorsForCompositeSection(size, ColorSectionType.YellowRed, cgs);
                }
                // Reversing the base array means YellowGreen starts at the last GreenYellow color
                // and ends at the first.
                Array.Reverse(ret);
                return ret;
            }

            Color[] retDefaultType = new Color[size];

            int[] r = null, g = null;
            // In GreenYellow, red rises from 0 while green is held or reshaped. With RGBLight this
            // runs from (0,255,0) to just short of (255,255,0).
            if (type == ColorSectionType.GreenYellow)
            {
                switch (cgs)
                {
                    case (ColorGradientStyle.RGBLight): 
                    {
                        g = Constant(255, size);
                        r = LinearUp(0, 255, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBDark):
                    {
                        g = Constant(128, size);
                        r = LinearUp(0, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBStepLight):
                    {
                        // Green peaks near the middle of the section instead of staying level,
                        // while red rises only to below 128.
                        g = LinearHut(128, 255, size);
                        r = LinearUp(0, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBStepDark):
                    {
                        g = LinearHut(64, 128, size);
                        r = LinearUp(0, 64, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBGradientLight):
                    {
                        // Green slopes down from just under 255 toward 128 while red climbs toward
                        // 128.
                        g = LinearDown(128, 255, size);
                        r = LinearUp(0, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBGradientDark):
                    {
                        g = LinearDown(64, 128, size);
                        r = LinearUp(0, 64, size);
                        break;
                    }

                    case (ColorGradientStyle.SpectrumLight):
                    {
                        // Spectrum styles build 2*size entries, and this branch does not trim
                        // them. The final loop therefore reads only the first half: the low tail
                        // of the red curve and the high part of the green curve.
                        g = NormalDown(0, 255, 2*size);
                        r = NormalUp(0, 255, 2*size);
                        break;
                    }

                    case (ColorGradientStyle.SpectrumDark):
                    {
                        g = NormalDown(0, 128, 2 * size);
                        r = NormalUp(0, 128, 2 * size);
                        break;
                    }
                }
            }
            else if (type == ColorSectionType.YellowRed)
            {
                // In YellowRed, green falls to 0 while red is held or reshaped, so every light
                // variant ends on a strong red.
                switch (cgs)
                {
                    case (ColorGradientStyle.RGBLight): 
                    {
                        // RGBLight runs from just short of (255,255,0) down to exactly (255,0,0).
                        r = Constant(255, size);
                        g = LinearDown(0, 255, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBDark):
                    {
                        r = Constant(128, size);
                        g = LinearDown(0, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBStepLight):
                    {
                        r = LinearHut(128, 255, size);
                        g = LinearDown(0, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBStepDark):
                    {
                        r = LinearHut(64, 128, size);
                        g = LinearDown(0, 64, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBGradientLight):
                    {
                        // Unlike the GreenYellow table, red here rises from 128 toward 255 while
                        // green falls from just under 128 to 0.
                        g = LinearDown(0, 128, size);
                        r = LinearUp(128, 255, size);
                        break;
                    }

                    case (ColorGradientStyle.RGBGradientDark):
                    {
                        g = LinearDown(0, 64, size);
                        r = LinearUp(64, 128, size);
                        break;
                    }

                    case (ColorGradientStyle.SpectrumLight):
                    {
                        g = NormalDown(0, 255, 2 * size);
                        r = NormalUp(0, 255, 2 * size);
                        break;
                    }

                    case (ColorGradientStyle.SpectrumDark):
                    {
                        g = NormalDown(0, 128, 2 * size);
                        r = NormalUp(0, 128, 2 * size);
                        break;
                    }
                }
                // For Spectrum arrays this keeps the second half (indices size..2*size-1), where
                // red sits near its peak and green in its low tail. Other styles already have
                // length size, and the copy is skipped.
                if (r.Length == 2 * size)
                {
                    int[] halfR = new int[size];
                    Array.Copy(r, size, halfR, 0, halfR.Length);
                    r = halfR;
                }
                if (g.Length == 2*size)
                {
                    int[] halfG = new int[size];
                    Array.Copy(g, size, halfG, 0, halfG.Length);
                    g = halfG;
                }
        }

            // Blue is always 0, and Color.FromArgb with three arguments sets alpha to 255.
            for (int i = 0; i < size; i++)
            {
                retDefaultType[i] = Color.FromArgb(r[i], g[i], 0);
            }
            return retDefaultType;
        }

        /// <summary>
        /// Calculates color for the give value according to the color scale for the
        /// default color scale type (unidirectional)
        /// </summary>
        /// <param name="min">Low bound</param>
        /// <param name="max">High bound</param>
        /// <param name="position">Supplied value</param>
        /// <returns>Color corresponding to the given value for the current color scale style</returns>
        public static Color ColorForValue(int min, int max, int position, ColorSectionType type)
        {
            // Builds the whole RGBLight scale of max-min+1 entries on every call before indexing
            // it, so the cost grows with the range. For example, min 10, max 19, position 25 is
            // clamped to 19 and returns the entry at index 9, the last one.
            int range = max - min + 1;
            Color[] colors = SupplyColorsForCompositeSection(range, type);
            if (position < min)
            {
                position = min;
            }
            if (position > max)
            {
                position = max;
            }
            return colors[position - min];
        }

        /// <summary>
        /// Color value for values up to divider use the first section type, for the rest of color gamma, use the second, for appropriate colors generation. The types should have GreenRed or RedGreen semantics.
        /// </summary>
        public static Color ColorForValue(int min, int max, int position, int divider, ColorSectionType type)
        {
            // The divider applies only to GreenRed and RedGreen; any other type, or a divider
            // outside min..max, falls back to the undivided scale.
            if (type != ColorSectionType.RedGreen && type != ColorSectionType.GreenRed)
            {
                return ColorForValue(min, max, position, type);
            }
            if (divider < min || divider > max)
            {
                return ColorForValue(min, max, position, type);
            }
            int range = max - min + 1;
            if (position < min)
            {
                position = min;
            }
            if (position > max)
            {
                position = max;
            }
            // Values from min through divider form the first section. For example, min 0, max 9,
            // divider 3 with GreenRed gives 4 GreenYellow entries and 6 YellowRed ones, so the
            // colors pass through yellow between values 3 and 4. A divider equal to max leaves the
            // second array empty.
            int range1 = divider - min + 1;
            int range2 = range - range1;
            Color[] colors1 = SupplyColorsForCompositeSection(range1, type == ColorSectionType.GreenRed ? ColorSectionType.GreenYellow : ColorSectionType.RedYellow);
            Color[] colors2 = SupplyColorsForCompositeSection(range2, type == ColorSectionType.GreenRed ? ColorSectionType.YellowRed : ColorSectionType.YellowGreen);
            Color[] colors = new Color[range];
            Array.Copy(colors1, 0, colors, 0, colors1.Length);
            Array.Copy(colors2, 0, colors, colors1.Length, colors2.Length);
            return colors[position - min];
        }

        // Calibrated versions of the above routines
        public static Color ColorForValueCalibrated(int min, int max, int position, ColorSectionType type)
        {
            // int.MinValue is below any ordinary min, so this overload takes the undivided path.
            return ColorForValueCalibrated(min, max, position, int.MinValue, type);
        }

        public static Color ColorForValueCalibrated(int min, int max, int position, int divider, ColorSectionType type)
        {
            // The default granularity of 100 gives a scale of 101 entries.
            return ColorForValueCalibrated(min, max, position, divider, type, 100);
        }

        public static Color ColorForValueCalibrated(int min, int max, int position, ColorSectionType type, int granularity)
        {
            return ColorForValueCalibrated(min, max, position, int.MinValue, type, granularity);
        }

        /// <summary>
        /// Maps the clamped position onto 0..granularity with integer division, so the scale size
        /// does not depend on max-min. For example, min 0, max 50, position 25, granularity 100
        /// gives 25*100/50 = 50. When max equals min the integer division throws
        /// DivideByZeroException.
        /// </summary>
        public static Color ColorForValueCalibrated(int min, int max, int position, int divider, ColorSectionType type, int granularity)
        {
            if (position < min)
            {
                position = min;
            }
            if (position > max)
            {
                position = max;
            }
            int min2 = 0;
            int max2 = granularity;
            int position2 = ((position-min) * granularity) / (max - min);
            if (divider < min || divider > max)
            {
                return ColorForValue(min2, max2, position2, type);
            }
            // The divider was already checked to lie in min..max, so divider2 lies in
            // 0..granularity and the divided overload keeps it instead of falling back.
            int divider2 = ((divider - min) * granularity) / (max - min);
            return ColorForValue(min2, max2, position2, divider2, type);
        }

        // Generates sections of one type
        public static Color[] SupplyColorsBasedOnDividerStyle(int size, Divider divider)
        {
            // determine what type colors to generate
            ColorSectionType t1 = ColorSectionType.GreenRed;
            // Sections that stay unused keep GreenRed with size 0, and the fill loop skips them.
            ColorSectionType t2 = ColorSectionType.GreenRed;
            ColorSectionType t3 = ColorSectionType.GreenRed;
            ColorSectionType t4 = ColorSectionType.GreenRed;

            int s1 = 0;
            int s2 = 0;
            int s3 = 0;
            int s4 = 0;

            // we need to adjust position1 or position2 if they are outside the range
            if (divider.Position1 > size)
            {
                // A position greater than size becomes unset, while one equal to size is kept and
                // yields an empty later section. This reset, the move and the sort below all
                // change the caller's Divider object.
                divider.Position1 = int.MinValue;
            }
            if (divider.Position2 > size)
            {
                divider.Position2 = int.MinValue;
            }

            // reverse positions if they are wrong order
            if (divider.Position1 == int.MinValue && divider.Position2 != int.MinValue)
            {
                // make logic generic
                divider.Position1 = divider.Position2;
                // A lone Position2 is moved into Position1, so the code below only needs to test
                // Position1 to detect the one-divider case.
                divider.Position2 = int.MinValue;
            }
            else if (divider.Position1 != int.MinValue && divider.Position2 != int.MinValue)
            {
                // Sorting guarantees Position1 <= Position2, which keeps the section sizes
                // computed below from going negative.
                int newDivider1 = Math.Min(divider.Position1, divider.Position2);
                int newDivider2 = Math.Max(divider.Position1, divider.Position2);
                divider.Position1 = newDivider1;
                divider.Position2 = newDivider2;
            }

            // Calculate sizes of the sections
            if (divider.Position1 == int.MinValue)
            {
                // two-colored for entire space
                s1 = size;

                // With no positions there is a single section covering the whole size.
                t1 = (divider.Style == DividerStyle.GreenRed || divider.Style == DividerStyle.GreenRedGreen) ? ColorSectionType.GreenRed : ColorSectionType.RedGreen;
            }
            else // there is at least one divider position
            {
                if (divider.Position2 == int.MinValue)
                {
                    // we have two sections: each of them uses different types of color generation
                    s1 = divider.Position1;
                    // Example: size 10 with Position1 4 gives 4 GreenYellow entries then 6
                    // YellowRed ones for green-first styles, so yellow falls at the divider.
                    s2 = size - s1;

                    switch(divider.Style)
                    {
                        case (DividerStyle.GreenRed):
                            {
                                goto case DividerStyle.GreenRedGreen;
                            }
                        case (DividerStyle.GreenRedGreen):
                            {
                                t1 = ColorSectionType.GreenYellow;
                                t2 = ColorSectionType.YellowRed;
                                break;
                            }
                        case (DividerStyle.RedGreen):
                            {
                                goto case DividerStyle.RedGreenRed;
                            }
                        case (DividerStyle.RedGreenRed):
                            {
                                t1 = ColorSectionType.RedYellow;
                                t2 = ColorSectionType.YellowGreen;
                                break;
                            }
                    }
                }
                else
                {
                    // all of the three positions are given
                    int mainDivider = (divider.Position2 + divider.Position1) / 2;
                    // The midpoint splits the inner span. For example, size 20 with positions 6
                    // and 14 gives midpoint 10 and sections of 6, 4, 4, 6: green to yellow, yellow
                    // to red at 10, red back to yellow at 14, then yellow to green.
                    s1 = divider.Position1;
                    s2 = mainDivider - divider.Position1;
                    s3 = divider.Position2 - mainDivider;
                    s4 = size - (s1 + s2 + s3);
                    switch (divider.Style)
                    {
                        case (DividerStyle.GreenRed):
                            {
                                goto case DividerStyle.GreenRedGreen;
                            }
                        case (DividerStyle.GreenRedGreen):
                            {
                                t1 = ColorSectionType.GreenYellow;
                                t2 = ColorSectionType.YellowRed;
                                t3 = ColorSectionType.RedYellow;
                                t4 = ColorSectionType.YellowGreen;
                                break;
                            }
                        case (DividerStyle.RedGreen):
                            {
                                goto case DividerStyle.RedGreenRed;
                            }
                        case (DividerStyle.RedGreenRed):
                            {
                                t1 = ColorSectionType.RedYellow;
                                t2 = ColorSectionType.YellowGreen;
                                t3 = ColorSectionType.GreenYellow;
                                t4 = ColorSectionType.YellowRed;
                                break;
                            }
                    }
                }
            }
            // The sizes add up to size as long as the positions lie within 0..size, so the copy
            // below fills ret exactly.
            int[] sizes = new int[] { s1, s2, s3, s4 };
            ColorSectionType[] types = new ColorSectionType[] { t1, t2, t3, t4 };
            System.Collections.ArrayList colors = new System.Collections.ArrayList();
            for (int i = 0; i < sizes.Length; i++)
            {
                int sectionSize = sizes[i];
                // A zero-length section is skipped, and later non-empty sections are still
                // filled.
                if (sectionSize == 0)
                {
                    // nothing to fill for this section
                    continue;
                }
                ColorSectionType type = types[i];
                // Each section uses the default RGBLight style through the two-argument overload.
                Color[] oneSetOfColors = SupplyColorsForCompositeSection(sectionSize, type);
                colors.Add(oneSetOfColors);
            }

            Color[] ret = new Color[size];
            int offset = 0;
            foreach (Color[] source in colors)
            {
                Array.Copy(source, 0, ret, offset, source.Length);
                offset += source.Length;
            }
            return ret;
        }

        /// <summary>
        /// Calculates color for the given value and given dividers
        /// </summary>
        /// <param name="min">Minimal value of the range</param>
        /// <param name="max">Maximal value of the range</param>
        /// <param name="divider">Dividers and styles of sections</param>
        /// <param name="position">The given value</param>
        public static Color ColorForValue(int min, int max, Divider divider, int position)
        {
            // The divider positions are counts of entries from min, not values in min..max. For
            // example, min 100, max 199 with Position1 50 switches sections at value 150. The
            // Divider passed in may be changed by SupplyColorsBasedOnDividerStyle.
            int size = max - min + 1;
            if (position < min)
            {
                position = min;
            }
            if (position > max)
            {
                position = max;
            }
            Color[] colors = SupplyColorsBasedOnDividerStyle(size, divider);
            return colors[position - min];
        }

        /// <summary>
        /// Here, unlike the plain overload, divider positions are values in min..max. Each set
        /// position is clamped and rescaled to an offset in 0..granularity, and the results are
        /// stored in a new Divider so the caller's object is not changed. For example, min 0, max
        /// 200, Position1 50, granularity 100 gives 25.
        /// </summary>
        public static Color ColorForValueCalibrated(int min, int max, Divider divider, int position, int granularity)
        {
            if (position < min)
            {
                position = min;
            }
            if (position > max)
            {
                position = max;
            }
            int min2 = 0;
            int max2 = granularity;
            int position2 = ((position-min) * granularity) / (max - min);

            // calibrate divider positions
            Divider calibratedDivider = new Divider();
            calibratedDivider.Style = divider.Style;
            // Unset positions are not scaled and keep the int.MinValue left by the default
            // constructor, so the section logic still treats them as absent.
            if (divider.Position1 != int.MinValue)
            {
                int tmpPosition1 = divider.Position1;
                if (tmpPosition1 < min)
                {
                    tmpPosition1 = min;
                }
                if (tmpPosition1 > max)
                {
                    tmpPosition1 = max;
                }
                calibratedDivider.Position1 = ((tmpPosition1 - min) * granularity) / (max - min);
            }
            if (divider.Position2 != int.MinValue)
            {
                int tmpPosition2 = divider.Position2;
                if (tmpPosition2 < min)
                {
                    tmpPosition2 = min;
                }
                if (tmpPosition2 > max)
                {
                    tmpPosition2 = max;
                }
                calibratedDivider.Position2 = ((tmpPosition2 - min) * granularity) / (max - min);
            }
            return ColorForValue(min2, max2, calibratedDivider, position2);
        }

        public static Color ColorForValueCalibrated(int min, int max, Divider divider, int value)
        {
            return ColorForValueCalibrated(min, max, divider, value, 100);
        }

        #region P/Invokes
        /// <summary>
        /// A device context created with the "Display" driver covers the whole screen. Each
        /// CreateDC here is paired with DeleteDC.
        /// </summary>
        [DllImport("gdi32.dll")]

        public static extern IntPtr CreateDC(
                      string strDriver,
                      string strDevice,
                      string strOutput,
                      IntPtr pData);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(
                      IntPtr hdc);

        /// <summary>
        /// GetPixel returns a COLORREF with red in the low byte, green in the next and blue in the
        /// third, which the callers unpack with masks.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int GetPixel(
                      IntPtr hdc,
                      int x,
                      int y);
        #endregion //P/Invokes

        /// <summary>
        /// Supplies color with the given transparency
        /// </summary>
        /// <param name="clr">Color to be based on</param>
        /// <param name="alpha">Transparency value in range from 0 (transparent) to 255 (opaque)</param>
        /// <returns>Color with proper transparency</returns>
        public static Color CalibrateTransparency(Color clr, int alpha)
        {
            // Only the alpha channel is replaced. Color.FromArgb throws ArgumentException when
            // alpha lies outside 0..255.
            return Color.FromArgb(
                   alpha,
                   clr.R,
                   clr.G,
                   clr.B);
        }

        public static Color CalibrateTransparency(Color clr, double transparencyFactor)
        {
            // Scales the existing alpha and truncates the result: A 255 with factor 0.5 gives 127.
            // A factor above 1 on an opaque color pushes alpha past 255, and Color.FromArgb
            // throws.
            int alpha = (int)(clr.A * transparencyFactor);
            return CalibrateTransparency(clr, alpha);
        }

        /// <summary>
        /// Supplies color brightened or darknen 
        /// RGB stands for the maximal brightness
        /// </summary>
        /// <param name="based">Color to be based on</param>
        /// <param name="brightnessFactor">Brightness value in range from 0 (dark) to 1 (light)</param>
        /// <returns>Color with the given brightness</returns>
        public static Color CalibrateBightness(Color based, double brightnessFactor)
        {
            // Example: pure red becomes Hue 0, Sat 360, Lum 180; a factor of 0.5 sets Lum to 90,
            // and HLS2RGB returns (128,0,0). The result is always opaque because HLS2RGB does not
            // carry the input alpha.
            ColorServices.RGB_HLS hls = new ColorServices.RGB_HLS(based);
            hls.Lum = (int)(brightnessFactor * hls.Lum);
            hls.HLS2RGB();
            return hls.RGB;
        }

        public static bool CompareColorFamilies(Color left, Color right)
        {
            ColorServices.RGB_HLS hlsLeft = new ColorServices.RGB_HLS(left);
            ColorServices.RGB_HLS hlsRight = new ColorServices.RGB_HLS(right);
            // Luminance is ignored, so lighter and darker shades of the same hue and saturation
            // match. All grays, black and white included, get Sat 0 and Hue 240 and so match one
            // another.
            return (hlsLeft.Hue == hlsRight.Hue && hlsLeft.Sat == hlsRight.Sat);
        }

        /// <summary>
        /// Supplies color of the given QuoteColor in the given point within the entire RGB range
        /// </summary>
        /// <param name="X">X</param>
        /// <param name="Y">Y</param>
        /// <returns>QuoteColor of the give point</returns>
        public static Color ColorAtScreenPosition(int X, int Y)
        {
            // The coordinates are screen coordinates. A device context is created and deleted for
            // each single read, and a GetPixel failure value with all bits set unpacks to white.
            IntPtr hDC = CreateDC("Display", null, null, IntPtr.Zero);
            int color = GetPixel(hDC, X, Y);
            DeleteDC(hDC);
            return Color.FromArgb(
                         color & 0xFF,
                         (color & 0xFF00) >> 0x8,
                         (color & 0xFF0000) >> 0x10);
        }

        /// <summary>
        /// Determines whether the QuoteColor of the given family is present on the given rectangular area
        /// quote QuoteColor familly is the dexter for the given inQuiredColor considering only its hue without its luminisity
        /// </summary>
        /// <param name="clrInquiry">Key color (inquired)</param>
        /// <param name="rcScreenArea">Screen coordinates of the area tp be diagnozed</param>
        /// <returns>True if the given QuoteColor is present</returns>
        public static bool CheckColorPresence(Color clrInquiry, Rectangle rcScreenArea)
        {
            // The try/finally deletes the DC both on the early return and on an exception. Each
            // column is scanned from Bottom up to Top, moving left to right. Since Rectangle.Right
            // and Bottom equal Left+Width and Top+Height, the inclusive loops also read the column
            // at Right and the row at Bottom: Rectangle(0,0,2,2) reads up to 9 pixels.
            IntPtr hDC = CreateDC("Display", null, null, IntPtr.Zero);
            try
            {
                for (int X = rcScreenArea.Left; X <= rcScreenArea.Right; X++)
                {
                    for (int Y = rcScreenArea.Bottom; Y >= rcScreenArea.Top; Y--)
                    {
                        int color = GetPixel(hDC, X, Y);
                        Color clrFound = Color.FromArgb(
                                     color & 0xFF,
                                     (color & 0xFF00) >> 0x8,
                                     (color & 0xFF0000) >> 0x10);
                        // Returns on the first pixel whose hue and saturation equal those of
                        // clrInquiry; every pixel costs one GetPixel call.
                        if (ColorServices.CompareColorFamilies(clrFound, clrInquiry))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            finally
            {
                DeleteDC(hDC);
            }
        }

        /// <summary>
        /// Supplies negative color for the current given color
        /// </summary>
        public static Color CalibrateNegative(Color clr)
        {
            // Keeps alpha and inverts each channel: (200,0,50) becomes (55,255,205).
            return Color.FromArgb(clr.A, 255 - clr.R, 255 - clr.G, 255 - clr.B);
        }


        #region Internals
        /// <summary>
        /// Integer HLS with hue, saturation and luminance each on a 0..360 scale. Setting RGB does
        /// not recompute HLS, so call RGB2HSL afterwards. After changing Hue, Sat or Lum, call
        /// HLS2RGB before reading RGB.
        /// </summary>
        private class RGB_HLS
        {
            private static int HLSMAX = 360;
            private static int RGBMAX = 255;
            /// <summary>
            /// This hue is assigned to every gray, where max equals min and no hue can be computed.
            /// </summary>
            private static int HLSUNDEFINED = 240;
            private Color m_RGB;
            private int hue;
            private int sat;
            private int lum;

            /// <summary>
            /// This leaves RGB as default(Color) and Hue, Sat and Lum at 0 until they are set.
            /// </summary>
            public RGB_HLS()
            {
            }

            public RGB_HLS(Color clr)
            {
                this.m_RGB = clr;
                RGB2HSL();
            }

            public int Hue
            {
                get
                {
                    return hue;
                }
                set
                {
                    hue = value;
                }
            }

            public int Sat
            {
                get
                {
                    return sat;
                }
                set
                {
                    sat = value;
                }
            }

            public int Lum
            {
                get
                {
                    return lum;
                }
                set
                {
                    lum = value;
                }
            }

            public Color RGB
            {
                get
                {
                    return this.m_RGB;
                }
                set
                {
                    this.m_RGB = value;
                }
            }

            public void RGB2HSL()
            {
                int R = m_RGB.R;
                int G = m_RGB.G;
                int B = m_RGB.B;

                int maxval = Math.Max(Math.Max(R, G), B);
                int minval = Math.Min(Math.Min(R, G), B);

                // The average of max and min, scaled to 0..360; adding RGBMAX (half of 510) rounds
                // the division. Pure red gives (255*360+255)/510 = 180.
                Lum = ((((maxval + minval) * HLSMAX) + RGBMAX) / 510);

                // The early return also prevents the divisions by maxval - minval below from
                // dividing by zero.
                if (maxval == minval)
                {
                    Sat = 0;
                    Hue = HLSUNDEFINED;
                    return;
                }

                // The saturation denominator depends on which half of the lightness range the
                // color is in, and each added half-divisor rounds the result. Pure red gives
                // (255*360+127)/255 = 360.
                if (Lum <= (HLSMAX / 2))
                {
                    Sat = (((maxval - minval) * HLSMAX) + ((maxval + minval) / 2)) / (maxval + minval);
                }
                else
                {
                    Sat = (((maxval - minval) * HLSMAX) + ((510 - maxval - minval) / 2)) / (510 - maxval - minval);
                }
                // Each delta is a channel's distance from the maximum, scaled to 60 units per hue
                // sector (HLSMAX/6). Pure red gives Rdelta 0, Gdelta 60 and Bdelta 60, so Hue = 0.
                int Rdelta = (((maxval - R) * (HLSMAX / 6)) + ((maxval - minval) / 2)) / (maxval - minval);
                int Gdelta = (((maxval - G) * (HLSMAX / 6)) + ((maxval - minval) / 2)) / (maxval - minval);
                int Bdelta = (((maxval - B) * (HLSMAX / 6)) + ((maxval - minval) / 2)) / (maxval - minval);

                if (R == maxval)
                {
                    Hue = Bdelta - Gdelta;  // Between Yellow & Magenta
                }
                else if (G == maxval)
                {
                    Hue = (HLSMAX / 3) + Rdelta - Bdelta;//(2 * HLSMAX / 6)). Between Cyan & Yellow
                }
                else // B == cMax
                {
                    Hue = (2 * (HLSMAX / 3)) + Gdelta - Rdelta;//( 4 * HLSMAX / 6)).  Between Magenta & Cyan
                }
                // A red-dominant color with more blue than green produces a negative difference,
                // which is moved up by 360; the result stays within 0..360.
                if (Hue < 0)
                {
                    Hue += HLSMAX;
                }
                if (Hue > HLSMAX)
                {
                    Hue -= HLSMAX;
                }
            }

            /// <summary>
            /// Piecewise ramp on the 0..360 hue scale: it rises from n1 to n2 over 0..60, holds n2
            /// up to 180, falls back to n1 over 180..240, and returns n1 beyond that. Adding
            /// HLSMAX/12 rounds the division by 60. For red at half brightness, m1 is 0 and m2 is
            /// 180, and hue 120 returns 180.
            /// </summary>
            private int Hue2RGBComponent(int n1, int n2, int hue)
            {
                if (hue < 0) hue += HLSMAX;
                if (hue > HLSMAX) hue -= HLSMAX;

                if (hue < (HLSMAX / 6))
                {
                    return (n1 + (((n2 - n1) * hue + (HLSMAX / 12)) / (HLSMAX / 6)));
                }
                if (hue < (HLSMAX / 2))
                {
                    return (n2);
                }
                if (hue < ((HLSMAX * 2) / 3))
                {
                    return (n1 + (((n2 - n1) * (((HLSMAX * 2) / 3) - hue) + (HLSMAX / 12)) / (HLSMAX / 6)));
                }
                else
                {
                    return (n1);
                }
            }

            public void HLS2RGB()
            {
                int R;
                int G;
                int B;
                if (sat == 0)
                {
                    // Gray: Lum is mapped to 0..255 by truncation, so Lum 180 gives 127.
                    int n = (Lum * RGBMAX) / HLSMAX;
                    B = n;
                    G = n;
                    R = n;
                }
                else
                {
                    int m2;
                    // m2 is the upper channel level and m1 = 2*Lum - m2 the lower one, both on the
                    // 0..360 scale. R, G and B sample the ramp at hue+120, hue and hue-120, then
                    // convert to 0..255 with rounding, so m2 180 gives (180*255+180)/360 = 128.
                    if (Lum <= (HLSMAX / 2))
                    {
                        m2 = ((Lum * (HLSMAX + Sat)) + (HLSMAX / 2)) / HLSMAX;
                    }
                    else
                    {
                        m2 = Lum + Sat - ((Lum * Sat) + (HLSMAX / 2)) / HLSMAX;
                    }

                    int m1 = 2 * Lum - m2;
                    R = (Hue2RGBComponent(m1, m2, (Hue + (HLSMAX / 3))) * RGBMAX + (HLSMAX / 2)) / HLSMAX;
                    G = (Hue2RGBComponent(m1, m2, (Hue)) * RGBMAX + (HLSMAX / 2)) / HLSMAX;
                    B = (Hue2RGBComponent(m1, m2, (Hue - (HLSMAX / 3))) * RGBMAX + (HLSMAX / 2)) / HLSMAX;
                }
                // Only the upper bound is clamped. Channels can exceed 255 when Lum has been
                // scaled beyond 360.
                if (R > RGBMAX)
                {
                    R = RGBMAX;
                }
                if (G > RGBMAX)
                {
                    G = RGBMAX;
                }
                if (B > RGBMAX)
                {
                    B = RGBMAX;
                }
                // Color.FromArgb with three arguments gives alpha 255, so any alpha on the source
                // color is lost.
                m_RGB = Color.FromArgb(R, G, B);
            }
        }
        #endregion //Internals
    }
}
