/*
 * Fits least-squares lines to series and turns the fits into forecasts shaped as weighted, sampled
 * normal distributions. It also provides probability, average, median and quartile-based outlier
 * helpers, most in both double and decimal forms. PredictFutureValue cuts the series with each
 * TrendScope's GetSequence, fits each cut with Trendline and measures its spread with
 * TrendlineMSE. It then samples NormalDistribution around the extrapolated value, with sqrt(MSE)
 * as sigma, and merges the samples by X in MergeDistributions before WeightedAverageX reduces them
 * to one value. Combine repeats that merge across several outputs. The outlier methods share
 * ComputeOutliers, whose quartiles come from a sorted copy and whose fences are computed through
 * NumericOps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EVRIVIK.Common;

namespace EVRIVIK.Statistics
{
    public static class Analytics
    {
        /// <summary>
        /// A point with public, mutable fields. MergeDistributions and Median change X or Y in
        /// place, but only on points they create themselves, so callers' points are left as they
        /// were.
        /// </summary>
        public class XY<TX, TY>
            where TX : struct, IConvertible, IComparable
            where TY : struct, IConvertible, IComparable
        {
            public TX X;
            public TY Y;
        }

        /// <summary>
        /// Orders points by X. With asc false the CompareTo result is multiplied by -1, which
        /// reverses the order without needing a second comparer.
        /// </summary>
        private class XYComparerByX<TX, TY> : IComparer<XY<TX, TY>>
            where TX : struct, IConvertible, IComparable
            where TY : struct, IConvertible, IComparable
        {
            private bool m_bAsc;

            public XYComparerByX(bool asc)
            {
                m_bAsc = asc;
            }

            public int Compare(XY<TX, TY> x, XY<TX, TY> y)
            {
                return x.X.CompareTo(y.X) * (m_bAsc ? 1 : -1);
            }
        }

        /// <summary>
        /// Orders points by Y. Median uses it to rank raw values before turning them into equally
        /// weighted ranks.
        /// </summary>
        private class XYComparerByY<TX, TY> : IComparer<XY<TX, TY>>
            where TX : struct, IConvertible, IComparable
            where TY : struct, IConvertible, IComparable
        {
            private bool m_bAsc;

            public XYComparerByY(bool asc)
            {
                m_bAsc = asc;
            }

            public int Compare(XY<TX, TY> x, XY<TX, TY> y)
            {
                return x.Y.CompareTo(y.Y) * (m_bAsc ? 1 : -1);
            }
        }

        #region linear trendline based on least squares

        /// <summary>
        /// Fits y = alpha*x + beta to the values, using their indexes 0..n-1 as x. For [1,3,5]:
        /// n=3, sX=3, sY=9, sXY=13 and sSqrX=5, so alpha=(39-27)/(15-9)=2 and beta=(9-2*3)/3=1.
        /// </summary>
        public static void Trendline_SE(double[] sequence, out double alpha, out double beta)
        {
            alpha = 0d;
            beta = 0d;

            // A single value would make the denominator n*sSqrX - sX*sX equal 1*0-0=0, so one
            // value is treated like no values and both outputs stay 0. For two or more indexes the
            // denominator is always positive.
            if (sequence.IsNullOrEmpty() || sequence.Length == 1) return;

            double sX = 0;
            double sY = 0;
            double sXY = 0;
            double sSqrX = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                sX += i;
                sY += sequence[i];
                sXY += i * sequence[i];
                // i is cast to double before squaring because an int i*i overflows once i passes
                // 46340.
                sSqrX += (double)i * i;
            }

            // Alpha is the least-squares slope against x = 0..n-1, and beta is the intercept, the
            // same as Trendline.
            alpha = (sequence.Length * sXY - sX * sY) / (sequence.Length * sSqrX - sX * sX);
            // This is mean(y) - alpha*mean(x). It equals the intercept that Trendline computes
            // directly from the sums.
            beta = (sY - alpha * sX) / sequence.Length;
        }
        /// <summary>
        /// Decimal form of the same fit. Decimal sums keep exact base-10 values but throw
        /// OverflowException where double would reach infinity.
        /// </summary>
        public static void Trendline_SE(decimal[] sequence, out decimal alpha, out decimal beta)
        {
            alpha = 0;
            beta = 0;

            if (sequence.IsNullOrEmpty() || sequence.Length == 1) return;

            decimal sX = 0;
            decimal sY = 0;
            decimal sXY = 0;
            decimal sSqrX = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                sX += i;
                sY += sequence[i];
                sXY += i * sequence[i];
                sSqrX += (decimal)i * i;
            }

            alpha = (sequence.Length * sXY - sX * sY) / (sequence.Length * sSqrX - sX * sX);
            beta = (sY - alpha * sX) / sequence.Length;
        }

        /// <summary>
        /// Solves the least-squares normal equations for x = 0..n-1 and computes slope and
        /// intercept independently, each from the same four sums. For [2,2,2]: sX=3, sY=6, sXY=6
        /// and sSqrX=5, so intercept=(30-18)/6=2 and slope=(18-18)/6=0. Null, empty or single-value
        /// input leaves both at 0.
        /// </summary>
        public static void Trendline(double[] sequence, out double slope, out double intercept)
        {
            slope = 0d;
            intercept = 0d;

            if (sequence.IsNullOrEmpty() || sequence.Length == 1) return;

            double sX = 0;
            double sY = 0;
            double sXY = 0;
            double sSqrX = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                sX += i;
                sY += sequence[i];
                sXY += i * sequence[i];
                sSqrX += (double)i * i;
            }

            intercept = (sY * sSqrX - sX * sXY) / (sequence.Length * sSqrX - sX * sX);
            slope = (sequence.Length * sXY - sX * sY) / (sequence.Length * sSqrX - sX * sX);
        }
        /// <summary>
        /// Decimal form of Trendline. It keeps the same sums, and the same zero results for fewer
        /// than two values.
        /// </summary>
        public static void Trendline(decimal[] sequence, out decimal slope, out decimal intercept)
        {
            slope = 0;
            intercept = 0;

            if (sequence.IsNullOrEmpty() || sequence.Length == 1) return;

            decimal sX = 0;
            decimal sY = 0;
            decimal sXY = 0;
            decimal sSqrX = 0;

            for (int i = 0; i < sequence.Length; i++)
            {
                sX += i;
                sY += sequence[i];
                sXY += i * sequence[i];
                sSqrX += (decimal)i * i;
            }

            intercept = (sY * sSqrX - sX * sXY) / (sequence.Length * sSqrX - sX * sX);
            slope = (sequence.Length * sXY - sX * sY) / (sequence.Length * sSqrX - sX * sX);
        }

        /// <summary>
        /// Returns the residual sum of squares divided by n-2, the two degrees of freedom used by
        /// slope and intercept. Fewer than 3 values return 0 because the divisor would be 0 or
        /// negative. For [1,3,6] with slope 2.5 and intercept 5/6 the residuals are 1/6, -1/3 and
        /// 1/6, so the result is 1/6 divided by 1.
        /// </summary>
        public static double TrendlineMSE(double[] sequence, double slope, double intercept)
        {
            if (sequence.Length < 3) return 0;

            double mse = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                double x = i;
                double y = sequence[i];
                double estimatedY = slope * x + intercept;

                mse += (y - estimatedY) * (y - estimatedY);
            }

            return mse / (sequence.Length - 2);
        }
        /// <summary>
        /// Sums residuals in decimal and converts only the final quotient to double, the type
        /// PredictFutureValue takes the square root of.
        /// </summary>
        public static double TrendlineMSE(decimal[] sequence, decimal slope, decimal intercept)
        {
            if (sequence.Length < 3) return 0;

            decimal mse = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                decimal x = i;
                decimal y = sequence[i];
                decimal estimatedY = slope * x + intercept;

                mse += (y - estimatedY) * (y - estimatedY);
            }

            return (double)(mse / (sequence.Length - 2));
        }

        /// <summary>
        /// Same normal equations as the index form, but X comes from each point, so the points need
        /// not be evenly spaced or sorted. At least two distinct X values are needed. If all X are
        /// equal the denominator is zero and the double results become NaN or infinity.
        /// </summary>
        public static void Trendline<TX>(List<XY<TX, double>> sequence, out double slope, out double intercept)
            where TX : struct, IConvertible, IComparable
        {
            slope = 0d;
            intercept = 0d;

            if (sequence.IsNullOrEmpty() || sequence.Count == 1) return;

            double sX = 0;
            double sY = 0;
            double sXY = 0;
            double sSqrX = 0;

            for (int i = 0; i < sequence.Count; i++)
            {
                var el = sequence[i];
                // Conversion goes through IConvertible, so an X type that does not convert to
                // double, such as DateTime, throws here.
                var X = Convert.ToDouble(el.X);

                sX += X;
                sY += el.Y;
                sXY += X * el.Y;
                sSqrX += X * X;
            }

            intercept = (sY * sSqrX - sX * sXY) / (sequence.Count * sSqrX - sX * sX);
            slope = (sequence.Count * sXY - sX * sY) / (sequence.Count * sSqrX - sX * sX);
        }
        /// <summary>
        /// Decimal form. With all X equal its denominator is zero and decimal division throws
        /// DivideByZeroException instead of returning NaN.
        /// </summary>
        public static void Trendline<TX>(List<XY<TX, decimal>> sequence, out decimal slope, out decimal intercept)
            where TX : struct, IConvertible, IComparable
        {
            slope = 0;
            intercept = 0;

            if (sequence.IsNullOrEmpty() || sequence.Count == 1) return;

            decimal sX = 0;
            decimal sY = 0;
            decimal sXY = 0;
            decimal sSqrX = 0;

            for (int i = 0; i < sequence.Count; i++)
            {
                var el = sequence[i];
                var X = Convert.ToDecimal(el.X);

                sX += X;
                sY += el.Y;
                sXY += X * el.Y;
                sSqrX += X * X;
            }

            intercept = (sY * sSqrX - sX * sXY) / (sequence.Count * sSqrX - sX * sX);
            slope = (sequence.Count * sXY - sX * sY) / (sequence.Count * sSqrX - sX * sX);
        }

        /// <summary>
        /// Residuals are measured at each point's own X, which must be converted the same way as in
        /// the fit that produced slope and intercept. A null, empty or under-3 list returns 0.
        /// </summary>
        public static double TrendlineMSE<TX>(List<XY<TX, double>> sequence, double slope, double intercept)
            where TX : struct, IConvertible, IComparable
        {
            if (sequence.IsNullOrEmpty() || sequence.Count < 3) return 0;

            double mse = 0;
            foreach (var el in sequence)
            {
                var x = Convert.ToDouble(el.X);
                var y = el.Y;
                var estimatedY = slope * x + intercept;

                mse += (y - estimatedY) * (y - estimatedY);
            }

            return mse / (sequence.Count - 2);
        }
        /// <summary>
        /// The decimal residual sum is turned into double before dividing, so the result matches
        /// the double form's type.
        /// </summary>
        public static double TrendlineMSE<TX>(List<XY<TX, decimal>> sequence, decimal slope, decimal intercept)
            where TX : struct, IConvertible, IComparable
        {
            if (sequence.IsNullOrEmpty() || sequence.Count < 3) return 0;

            decimal mse = 0;
            foreach (var el in sequence)
            {
                var x = Convert.ToDecimal(el.X);
                var y = el.Y;
                var estimatedY = slope * x + intercept;

                mse += (y - estimatedY) * (y - estimatedY);
            }

            return (double)((double)mse / (sequence.Count - 2));
        }

        #endregion
        
        #region Predictive analytics
        /// <summary>
        /// Groups the scope, fit and result types used by the forecasting methods for one X type
        /// and one value type.
        /// </summary>
        public class PredictiveAnalytics<TX, TY>
            where TX : struct, IConvertible, IComparable
            where TY : struct, IConvertible, IComparable
        {
            /// <summary>
            /// Chooses which tail of a series one trend line is fitted to. StartIndex wins when it
            /// is not -1. Otherwise a positive PointsBack is used, then a StartPoint above -1, and
            /// otherwise the whole series. Weight scales this scope's distribution when scopes are
            /// merged.
            /// </summary>
            public class TrendScope
            {
                public int StartIndex = -1;
                public int PointsBack = -1;
                /// <summary>
                /// The -1 here is a sentinel. GetSequence compares StartPoint with the same
                /// converted -1 to tell whether a start X was given.
                /// </summary>
                public TX StartPoint = (TX)Convert.ChangeType(-1, typeof(TX));
                public double Weight;
                /// <summary>
                /// Keeps every Step-th point, counted backwards from the last point. A Step of zero
                /// or less makes GetSequence loop forever.
                /// </summary>
                public int Step = 1;
                
                /// <summary>
                /// Returns the chosen points in ascending index order. It never changes the source
                /// list, though the points are shared with it.
                /// </summary>
                public List<XY<TX, TY>> GetSequence(List<XY<TX, TY>> sequence)
                {
                    var result = new List<XY<TX, TY>>();
                    int startIndex = StartIndex;

                    if (startIndex == -1)
                    {
                        if (PointsBack > 0)
                        {
                            // For 10 points and PointsBack 3 the start is 7, giving indexes 7, 8
                            // and 9. A PointsBack larger than the count is clamped to 0, which
                            // means the whole series.
                            startIndex = sequence.Count - PointsBack;
                            if (startIndex < 0) startIndex = 0;
                        }
                        else if (StartPoint.CompareTo((TX)Convert.ChangeType(-1, typeof(TX))) > 0)
                        {
                            // Takes the first point whose X is at or after StartPoint, which means
                            // the tail only when the series is sorted by X. If no point qualifies,
                            // startIndex stays -1 and the result is empty.
                            for (int i = 0; i < sequence.Count; i++)
                            {
                                var xy = sequence[i];
                                var x = xy.X;
                                if (StartPoint.CompareTo(x) <= 0)
                                {
                                    startIndex = i;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            startIndex = 0;
                        }
                    }

                    // A StartIndex at or beyond the count, or left at -1 by the search above,
                    // gives an empty list.
                    if (startIndex >= 0 && startIndex < sequence.Count)
                    {
                        // Walking back from the last index always keeps the newest point, and
                        // inserting at the front restores ascending order. For 10 points, start 2
                        // and Step 3 the indexes are 9, 6 and 3, returned as [3, 6, 9]; index 2 is
                        // skipped.
                        for (int i = sequence.Count - 1; i >= startIndex; i -= Step)
                            result.Insert(0, sequence[i]);
                    }

                    return result;
                }
            }

            /// <summary>
            /// One fitted line per scope. MeanFutureValue is the line evaluated at the requested
            /// future X, and MSE later becomes sigma squared for the distribution around it.
            /// </summary>
            public class TrendLine
            {
                public TrendScope Scope;
                public TY Slope;
                public TY Intersept;
                public double MSE;
                public TY MeanFutureValue;
            }

            /// <summary>
            /// Distribution holds value-to-weighted-density points sorted by value, and
            /// WeightedAverage is their density-weighted mean value, the point forecast.
            /// </summary>
            public class Output
            {
                public List<XY<TY, TY>> Distribution;
                public TY WeightedAverage;
            }
        }

        /// <summary>
        /// Fits one line to the whole series: StartIndex 0 selects every point, and weight 1 leaves
        /// the density heights unscaled.
        /// </summary>
        public static PredictiveAnalytics<TX, double>.Output PredictFutureValue<TX>(
                List<XY<TX, double>> sequence,
                TX futurePoint,
                double distributionPrecision)
            where TX : struct, IConvertible, IComparable
        {
            return PredictFutureValue(
                sequence, 
                new List<PredictiveAnalytics<TX, double>.TrendScope>()
                {
                    new PredictiveAnalytics<TX, double>.TrendScope()
                    {
                        StartIndex = 0,
                        Weight = 1d
                    }
                },
                futurePoint, 
                distributionPrecision);
        }
        /// <summary>
        /// Builds one weighted normal curve per usable scope around that scope's extrapolated
        /// value, sums the curves by value and returns the combined curve with its weighted mean.
        /// </summary>
        public static PredictiveAnalytics<TX, double>.Output PredictFutureValue<TX>(
                List<XY<TX, double>> sequence,
                List<PredictiveAnalytics<TX, double>.TrendScope> scopes,
                TX futurePoint,
                double distributionPrecision)
            where TX : struct, IConvertible, IComparable
        {
            // Null or empty input gives null, not an empty Output.
            if (sequence.IsNullOrEmpty()) return null;

            var trendLines = new List<PredictiveAnalytics<TX, double>.TrendLine>();

            foreach (var scope in scopes)
            {
                var items = scope.GetSequence(sequence);
                // Fewer than 3 points are skipped because TrendlineMSE needs n-2 above zero. If
                // every scope is skipped the output has an empty distribution and a
                // WeightedAverage of 0.
                if (items.Count < 3) continue;

                double a, b;
                Analytics.Trendline(items, out a, out b);
                var mse = Analytics.TrendlineMSE(items, a, b);
                var trendLine = new PredictiveAnalytics<TX, double>.TrendLine()
                {
                    Scope = scope,
                    Slope = a,
                    Intersept = b,
                    MSE = mse,
                    MeanFutureValue = a * Convert.ToDouble(futurePoint) + b
                };

                trendLines.Add(trendLine);
            }

            var distributions = new List<List<XY<double, double>>>();
            List<XY<double, double>> dist = null;
            double averageX;

            foreach (var trendline in trendLines)
            {
                // sqrt(MSE) is the residual standard error, and 2 limits sampling to mean ± 2
                // sigma. For a mean of 10, an MSE of 4 and a precision of 0.5, samples run 6, 6.5
                // … 14, which is 17 points. A perfect fit gives sigma 0 and a single point.
                dist = Analytics.NormalDistribution(trendline.MeanFutureValue, Math.Sqrt(trendline.MSE), distributionPrecision, 2, trendline.Scope.Weight);

                distributions.Add(dist);
            }

            // No weights are passed because each scope's weight is already in its heights. Curves
            // only add at X values that are exactly equal as doubles, so points from different
            // scopes combine only where their sample grids line up.
            dist = Analytics.MergeDistributions(distributions);
            // Reduces the merged curve to one forecast value, the density-weighted mean X.
            averageX = Analytics.WeightedAverageX(dist);

            return new PredictiveAnalytics<TX, double>.Output()
            {
                Distribution = dist,
                WeightedAverage = averageX
            };
        }

        /// <summary>
        /// Merges the distributions of several forecasts, scaling each by its weight. A null or
        /// empty weights list means every weight is 1, and a weights list of a different length
        /// throws.
        /// </summary>
        public static PredictiveAnalytics<TX, double>.Output Combine<TX>(List<PredictiveAnalytics<TX, double>.Output> outputs,  List<double> weights = null)
            where TX : struct, IConvertible, IComparable
        {
            if (outputs.IsNullOrEmpty()) return null;

            if (weights.IsNotEmpty() && outputs.Count != weights.Count) throw new ArgumentException("Both collections must be of the same dimensions");

            var distributions = new List<List<XY<double, double>>>();
            var _weights = new List<double>();

            for (int i = 0; i < outputs.Count; i++)
            {
                distributions.Add(outputs[i].Distribution);
                // Indexing weights by i is in range here because the length check above guarantees
                // one weight per output.
                _weights.Add(weights.IsNotEmpty() ? weights[i] : 1);
            }

            var merged = Analytics.MergeDistributions(distributions, _weights);
            var combinedAvgX = Analytics.WeightedAverageX(merged);

            return new PredictiveAnalytics<TX, double>.Output()
            {
                Distribution = merged,
                WeightedAverage = combinedAvgX
            };
        }

        /// <summary>
        /// Sums Y across lists for identical X, multiplying each list's Y by its weight, and
        /// returns the sums in ascending X. For [(1,0.2),(2,0.3)] with weight 1 and
        /// [(2,0.5),(3,0.1)] with weight 2 the result is (1,0.2), (2,1.3), (3,0.2).
        /// </summary>
        private static List<XY<double, double>> MergeDistributions(List<List<XY<double, double>>> distributions, List<double> weights = null)
        {
            var distX = new List<XY<double, double>>();
            var distDict = new Dictionary<double, XY<double, double>>();

            for (int h = 0; h < distributions.Count; h++)
            {
                var xyList = distributions[h];

                // When weights is given it must have an entry for every list index h. Combine
                // guarantees that, and PredictFutureValue passes none.
                double weight = weights.IsNotEmpty() ? weights[h] : 1;

                foreach (var xy in xyList)
                {
                    // Each X gets a new point holding its weighted Y, so the source points stay
                    // unchanged and later points at the same X add their weighted Y to it.
                    var y = xy.Y * weight;

                    // The dictionary finds the point already created for an X in constant time,
                    // while distX keeps the same instances for sorting and returning.
                    if (distDict.ContainsKey(xy.X))
                        distDict[xy.X].Y += y;
                    else
                    {
                        var point = new XY<double, double>() { X = xy.X, Y = y };
                        distX.Add(point);
                        distDict.Add(xy.X, point);
                    }
                }
            }
            
            // Sorting is needed because distX holds points in order of first appearance across all
            // lists, not by X.
            distX.Sort(new XYComparerByX<double, double>(true));

            return distX;
        }

        /// <summary>
        /// Decimal form of the whole-series forecast. Weight stays a double because
        /// TrendScope.Weight is double for every value type.
        /// </summary>
        public static PredictiveAnalytics<TX, decimal>.Output PredictFutureValue<TX>(
                List<XY<TX, decimal>> sequence,
                TX futurePoint,
                decimal distributionPrecision)
            where TX : struct, IConvertible, IComparable
        {
            return PredictFutureValue(
                sequence,
                new List<PredictiveAnalytics<TX, decimal>.TrendScope>()
                {
                    new PredictiveAnalytics<TX, decimal>.TrendScope()
                    {
                        StartIndex = 0,
                        Weight = 1d
                    }
                },
                futurePoint,
                distributionPrecision);
        }
        /// <summary>
        /// Decimal form of PredictFutureValue. The fit and extrapolation run in decimal, while
        /// sigma comes from the double MSE.
        /// </summary>
        public static PredictiveAnalytics<TX, decimal>.Output PredictFutureValue<TX>(
                List<XY<TX, decimal>> sequence,
                List<PredictiveAnalytics<TX, decimal>.TrendScope> scopes,
                TX futurePoint,
                decimal distributionPrecision)
            where TX : struct, IConvertible, IComparable
        {
            // Null or empty input gives null, as in the double form.
            if (sequence.IsNullOrEmpty()) return null;

            var trendLines = new List<PredictiveAnalytics<TX, decimal>.TrendLine>();

            foreach (var scope in scopes)
            {
                var items = scope.GetSequence(sequence);
                // Scopes under 3 points are skipped for the same n-2 reason as in the double form.
                if (items.Count < 3) continue;

                decimal a, b;
                Analytics.Trendline(items, out a, out b);
                var mse = Analytics.TrendlineMSE(items, a, b);
                var trendLine = new PredictiveAnalytics<TX, decimal>.TrendLine()
                {
                    Scope = scope,
                    Slope = a,
                    Intersept = b,
                    MSE = mse,
                    MeanFutureValue = a * Convert.ToDecimal(futurePoint) + b
                };

                trendLines.Add(trendLine);
            }

            var distributions = new List<List<XY<decimal, decimal>>>();
            List<XY<decimal, decimal>> dist = null;
            decimal averageX;

            foreach (var trendline in trendLines)
            {
                // The square root is taken in double, and the decimal NormalDistribution accepts a
                // double sigma while sampling on a decimal grid.
                dist = Analytics.NormalDistribution(trendline.MeanFutureValue, Math.Sqrt(trendline.MSE), distributionPrecision, 2, trendline.Scope.Weight);

                distributions.Add(dist);
            }

            // Merged without weights because each scope's weight is already applied to its
            // heights.
            dist = Analytics.MergeDistributions(distributions);
            averageX = Analytics.WeightedAverageX(dist);

            return new PredictiveAnalytics<TX, decimal>.Output()
            {
                Distribution = dist,
                WeightedAverage = averageX
            };
        }

        /// <summary>
        /// Decimal form of Combine, with the same length check. Its weights are doubles that
        /// MergeDistributions casts to decimal.
        /// </summary>
        public static PredictiveAnalytics<TX, decimal>.Output Combine<TX>(List<PredictiveAnalytics<TX, decimal>.Output> outputs, List<double> weights = null)
            where TX : struct, IConvertible, IComparable
        {
            if (outputs.IsNullOrEmpty()) return null;

            if (weights.IsNotEmpty() && outputs.Count != weights.Count) throw new ArgumentException("Both collections must be of the same dimensions");

            var distributions = new List<List<XY<decimal, decimal>>>();
            var _weights = new List<double>();

            for (int i = 0; i < outputs.Count; i++)
            {
                distributions.Add(outputs[i].Distribution);
                _weights.Add(weights.IsNotEmpty() ? weights[i] : 1);
            }

            var merged = Analytics.MergeDistributions(distributions, _weights);
            var combinedAvgX = Analytics.WeightedAverageX(merged);

            return new PredictiveAnalytics<TX, decimal>.Output()
            {
                Distribution = merged,
                WeightedAverage = combinedAvgX
            };
        }

        /// <summary>
        /// Decimal form of MergeDistributions. Decimal keys make equal grid values match exactly
        /// more often than double keys after repeated addition.
        /// </summary>
        private static List<XY<decimal, decimal>> MergeDistributions(List<List<XY<decimal, decimal>>> distributions, List<double> weights = null)
        {
            var distX = new List<XY<decimal, decimal>>();
            var distDict = new Dictionary<decimal, XY<decimal, decimal>>();

            for (int h = 0; h < distributions.Count; h++)
            {
                var xyList = distributions[h];

                double weight = weights.IsNotEmpty() ?  weights[h] : 1;

                foreach (var xy in xyList)
                {
                    // Each double weight is cast to decimal before scaling, keeping the summed
                    // heights in decimal.
                    var y = xy.Y * (decimal)weight;

                    if (distDict.ContainsKey(xy.X))
                        distDict[xy.X].Y += y;
                    else
                    {
                        var point = new XY<decimal, decimal>() { X = xy.X, Y = y };
                        distX.Add(point);
                        distDict.Add(xy.X, point);
                    }
                }
            }

            // Sorted for the same reason as the double form: insertion order follows first
            // appearance.
            distX.Sort(new XYComparerByX<decimal, decimal>(true));

            return distX;
        }
        #endregion

        #region Probability functions
        //conficence intervals see https://ru.wikipedia.org/wiki/%D0%94%D0%BE%D0%B2%D0%B5%D1%80%D0%B8%D1%82%D0%B5%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9_%D0%B8%D0%BD%D1%82%D0%B5%D1%80%D0%B2%D0%B0%D0%BB
        //normal distribution see https://ru.wikipedia.org/wiki/%D0%9D%D0%BE%D1%80%D0%BC%D0%B0%D0%BB%D1%8C%D0%BD%D0%BE%D0%B5_%D1%80%D0%B0%D1%81%D0%BF%D1%80%D0%B5%D0%B4%D0%B5%D0%BB%D0%B5%D0%BD%D0%B8%D0%B5
        //Gauss (normal) distribution see https://ru.wikipedia.org/wiki/%D0%9D%D0%BE%D1%80%D0%BC%D0%B0%D0%BB%D1%8C%D0%BD%D0%BE%D0%B5_%D1%80%D0%B0%D1%81%D0%BF%D1%80%D0%B5%D0%B4%D0%B5%D0%BB%D0%B5%D0%BD%D0%B8%D0%B5_%D0%B2_%D1%82%D0%B5%D0%BE%D1%80%D0%B8%D0%B8_%D0%B2%D0%B5%D1%80%D0%BE%D1%8F%D1%82%D0%BD%D0%BE%D1%81%D1%82%D0%B5%D0%B9

        public static List<XY<double, double>> NormalDistribution(double mean, double sigma, double step, int noSigmas = 2, double weight = 1d)
        {
            // A sigma of zero, as from a perfect fit, puts the whole weight on the mean: one point
            // whose height times the step is the weight, as with the area under the curve.
            if (sigma == 0) return new List<XY<double, double>>() { new XY<double, double>() { X = mean, Y = weight / step } };
            // The sample range is symmetric, noSigmas standard deviations on each side of the
            // mean.
            double minX = mean - noSigmas * sigma;
            double maxX = mean + noSigmas * sigma;
            // some constants
            double koeff = 1 / (sigma * Math.Sqrt(2 * Math.PI));
            // koeff is the peak height 1/(sigma*sqrt(2π)) and koeff2 is the 2σ² divisor in the
            // exponent, so each y is the normal density at i.
            double koeff2 = 2 * sigma * sigma;

            var result = new List<XY<double, double>>();

            // Samples run from mean - noSigmas*sigma in increments of step for as long as they do
            // not pass the upper bound. Rounding in double may drop the last point. A step of zero
            // or less never ends.
            for (double i = minX; i <= maxX; i = i + step)
            {
                // For mean 0 and sigma 1 this gives about 0.3989 at i=0 and about 0.2420 at i=1.
                double y = koeff * Math.Exp(-1 * (i - mean) * (i - mean) / (koeff2));
                // Heights are scaled by weight, so the sum of Y times step over this ±2σ grid
                // comes to roughly 0.954 times weight, the share of normal mass within two sigmas.
                result.Add(new XY<double, double>() { X = i, Y = weight * y });
            }
            return result;
        }
        /// <summary>
        /// Decimal form. The grid is stepped in decimal, so X values land on exact multiples of
        /// step from minX, while each density value is computed in double. A step of zero or less
        /// never ends, as in the double form.
        /// </summary>
        public static List<XY<decimal, decimal>> NormalDistribution(decimal mean, double sigma, decimal step, int noSigmas = 2, double weight = 1d)
        {
            // A zero sigma gives one point whose height is weight divided by step, so that height
            // times step equals the weight, matching the double form.
            if (sigma == 0) return new List<XY<decimal, decimal>>() { new XY<decimal, decimal>() { X = mean, Y = (decimal)weight / step } };
            decimal minX = mean - (decimal)(noSigmas * sigma);
            decimal maxX = mean + (decimal)(noSigmas * sigma);
            // some constants
            double koeff = 1 / (sigma * Math.Sqrt(2 * Math.PI));
            double koeff2 = 2 * sigma * sigma;

            var result = new List<XY<decimal, decimal>>();

            for (decimal i = minX; i <= maxX; i = i + step)
            {
                // The squared distance is computed in decimal and converted to double only for
                // Math.Exp.
                decimal y = (decimal)(koeff * Math.Exp((double)(decimal.MinusOne * (i - mean) * (i - mean) / (decimal)koeff2)));
                result.Add(new XY<decimal, decimal>() { X = i, Y = (decimal)weight * y });
            }
            return result;
        }

        /// <summary>
        /// Returns the population standard deviation, or the sample one when asSample divides by
        /// count-1. For [2,4,4,4,5,5,7,9] the mean is 5 and the squares sum to 32, giving 2 for the
        /// population and about 2.138 for a sample. Fewer than two values return 0.
        /// </summary>
        public static double StdDev(List<double> values, bool asSample)
        {
            if (values.Count <= 1) return 0;

			// Get the mean.
            double m = 0;
			foreach (var v in values) m += v;

            double mean = m / values.Count;

			// Get the sum of the squares of the differences between each value and the mean.
			double sum = 0;
			foreach (var value in values)
			{
				sum += (value - mean) * (value - mean);
			}

			// Divide by count (count-1 for a sample) to get the variance.
			double variance = sum / (values.Count - (asSample ? 1 : 0));

			// The standard deviation is the square root of the variance.
			return Math.Sqrt(variance);
        }
        /// <summary>
        /// Sums in decimal but takes the variance and square root in double, because decimal has no
        /// square root function.
        /// </summary>
        public static decimal StdDev(List<decimal> values, bool asSample)
        {
            if (values.Count <= 1) return decimal.Zero;

			// Get the mean.
            decimal m = 0;
			foreach (var v in values) m += v;
			
            decimal mean = m / values.Count;

			// Get the sum of the squares of the differences between each value and the mean.
            decimal sum = 0;
			foreach (var value in values)
			{
				sum += (value - mean) * (value - mean);
			}

			// Divide by count (count-1 for a sample) to get the variance.
			double variance = (double)sum / (values.Count - (asSample ? 1 : 0));

			// The standard deviation is the square root of the variance.
            return (decimal)Math.Sqrt(variance);
        }

		/// <summary>
		/// Estimates the mean and the population standard deviation (asSample false) of the values
		/// as normal-distribution parameters. An empty list gives 0 for both.
		/// </summary>
		public static void ProcessNormalDistribution(List<double> values, out double average, out double sigma)
		{
			average = Average(values);
			sigma = StdDev(values, false);
		}
		/// <summary>
		/// Decimal form, built from the decimal Average and StdDev.
		/// </summary>
		public static void ProcessNormalDistribution(List<decimal> values, out decimal average, out decimal sigma)
		{
			average = Average(values);
			sigma = StdDev(values, false);
		}

        /// <summary>
        /// Maps a two-sided confidence level, given as a whole percentage, to its standard normal
        /// z-value. With 95 the interval is mean ± 1.96 sigma. Any level not listed throws.
        /// </summary>
        public static double ConfidenceIntervalKoefficient(int confidenceInterval)
        {
            switch (confidenceInterval)
            {
                case 80: return 1.28;
                case 85: return 1.44;
                case 90: return 1.645;
                case 95: return 1.96;
                case 99: return 2.58;
                default: throw new ArgumentException("Unsupported confindence interval");
            }
        }

        /// <summary>
        /// Holds the normalizing constant 1/sqrt(2π) so it is computed once per probability call.
        /// It is passed by ref to every density evaluation.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DensityConstants
        {
            public double koeff;
        }

        /// <summary>
        /// Estimates P(X ≤ position) for a normal distribution. It integrates the standard density
        /// from -(considerSigmas+1) up to the z-score, averaging a trapezoid sum and a midpoint sum
        /// at steps 1e-4, 1e-5 and 1e-6. It stops early once two passes differ by less than
        /// epsilon, then rounds the result. Mass left of the starting point is left out.
        /// </summary>
        public static double NormalProbabilityLeft(double mean, double sigma, double position, int considerSigmas = 5, int roundingDigits = 4)
        {
            DensityConstants constants;
            constants.koeff = 1 / Math.Sqrt(2 * Math.PI);


            int startFrom = 4;
            int finishOn = 6;
            // Integration starts one sigma beyond considerSigmas. A z-score below that start runs
            // no step, so the result is 0.
            double start = (-1) * (considerSigmas + 1);
            // The tolerance is the density at -considerSigmas, about 1.49e-6 for the default of 5.
            double epsilon = StandardDensity((-1) * considerSigmas, ref constants);

            // The -1 sentinel makes the first pass's difference double.MaxValue, so at least two
            // step sizes always run. A result of 0 keeps prob at 0 and never counts as converged,
            // so all three passes run.
            double prob = -1;
            // The position is standardized to a z-score, so only the standard density is
            // integrated. A sigma of zero puts all the mass on the mean.
            if (sigma == 0) return position < mean ? 0 : 1;
            // After standardizing, only the standard density is integrated; a position one sigma
            // above the mean becomes x = 1.
            double x = (position - mean) / sigma;
            for (int i = startFrom; i <= finishOn; i++)
            {
                double pw = Math.Pow(10, -1 * i);
                // Each step is split into 5 sub-segments, and the two rules are averaged because
                // their errors tend to partly offset.
                double v = (IntegrateLeft(start, x, pw, 5, ref constants) + IntegrateRight(start, x, pw, 5, ref constants)) / 2;

                double epsilonCurrent = prob > 0 ? Math.Abs(prob - v) : double.MaxValue;

                prob = v;

                if (epsilonCurrent < epsilon) break;
            }

            // With the defaults, a position equal to the mean gives about 0.5.
            return Math.Round(prob, roundingDigits); ;
        }

		/// <summary>
		/// The complement of the left tail, rounded again so the subtraction leaves no stray digits
		/// past roundingDigits.
		/// </summary>
		public static double NormalProbabilityRight(double mean, double sigma, double position, int considerSigmas = 5, int roundingDigits = 4)
		{
            return Math.Round(1 - NormalProbabilityLeft(mean, sigma, position, considerSigmas, roundingDigits), roundingDigits);
		}

		/// <summary>
		/// The difference of two left tails. Each tail is already rounded, and a left position
		/// above the right one gives a negative result. For mean 0, sigma 1 and bounds -1.96 to
		/// 1.96 the result is about 0.95.
		/// </summary>
		public static double NormalProbabilityRange(double mean, double sigma, double positionLeft, double positionRight, int considerSigmas = 5, int roundingDigits = 4)
		{
            return Math.Round(NormalProbabilityLeft(mean, sigma, positionRight, considerSigmas, roundingDigits) - NormalProbabilityLeft(mean, sigma, positionLeft, considerSigmas, roundingDigits), roundingDigits);
		}

		/// <summary>
		/// Decimal overloads convert to double and reuse the double integration.
		/// </summary>
		public static double NormalProbabilityLeft(decimal mean, decimal sigma, decimal position, int considerSigmas = 5, int roundingDigits = 4)
		{
            return NormalProbabilityLeft((double)mean, (double)sigma, (double)position, considerSigmas, roundingDigits);
		}

		public static double NormalProbabilityRight(decimal mean, decimal sigma, decimal position, int considerSigmas = 5, int roundingDigits = 4)
		{
			return NormalProbabilityRight((double)mean, (double)sigma, (double)position, considerSigmas, roundingDigits);
		}

		public static double NormalProbabilityRange(decimal mean, decimal sigma, decimal positionLeft, decimal positionRight, int considerSigmas = 5, int roundingDigits = 4)
		{
			return NormalProbabilityRange((double)mean, (double)sigma, (double)positionLeft, (double)positionRight, considerSigmas, roundingDigits);
		}

		/// <summary>
		/// Returns the points whose Y is strictly greater than both neighbours, in input order. The
		/// first and last points only need to beat their one neighbour, and a single point always
		/// qualifies. For Y = 1,3,2,2,5 the points with 3 and 5 are returned. Because the
		/// comparisons are strict, equal neighbours, as in a plateau, are never returned.
		/// </summary>
		public static List<Analytics.XY<TX, TY>> LocalMaximums<TX, TY>(List<Analytics.XY<TX,TY>> sequence)
			where TX : struct, IConvertible, IComparable
			where TY : struct, IConvertible, IComparable
		{
			List<Analytics.XY<TX, TY>> result = new List<XY<TX, TY>>();

			for (int i = 0; i < sequence.Count; i++)
			{
				// && binds tighter than ||, so each test reads (has a neighbour and is greater) or
				// is at the edge.
				if (i > 0 && sequence[i].Y.CompareTo(sequence[i - 1].Y) > 0 || i == 0)
					if (i < sequence.Count - 1 && sequence[i].Y.CompareTo(sequence[i + 1].Y) > 0 || i == sequence.Count - 1)
						result.Add(sequence[i]);
			}

			return result;
		} 
		#endregion

		#region averages
		/// <summary>
		/// Averages only the Y values of the points.
		/// </summary>
		public static double Average(List<Analytics.XY<double, double>> sequence)
		{
			var list = new List<double>();
			foreach (var el in sequence) list.Add(el.Y);

			return Average(list);
		}
		/// <summary>
		/// Null or empty input gives 0 instead of dividing by zero.
		/// </summary>
		public static double Average(List<double> sequence)
		{
			if (sequence.IsNullOrEmpty()) return 0;
			double res = 0;
			foreach (var el in sequence)
			{
				res += el;
			}

			return res / sequence.Count;
		}
		public static decimal Average(List<Analytics.XY<decimal, decimal>> sequence)
		{
			var list = new List<decimal>();
			foreach (var el in sequence) list.Add(el.Y);

			return Average(list);
		}
		/// <summary>
		/// Decimal form, with the same 0 for null or empty input.
		/// </summary>
		public static decimal Average(List<decimal> sequence)
		{
			if (sequence.IsNullOrEmpty()) return 0;
			decimal res = 0;
			foreach (var el in sequence)
			{
				res += el;
			}

			return res / sequence.Count;
		}

		/// <summary>
		/// Returns the median value only, discarding its rank.
		/// </summary>
		public static double Median(List<double> sequence)
		{
			int index;
			double res;
			Median(sequence, out index, out res);
			return res;
		}
		/// <summary>
		/// Finds the median through the weighted median below. It pairs each value with a rank
		/// after sorting, so index is the median's position in sorted order, not in the input. For
		/// [5,1,3] the sorted values are 1, 3 and 5, so index 1 and median 3 are returned. An empty
		/// list gives index 0 and median 0.
		/// </summary>
		public static void Median(List<double> sequence, out int index, out double median)
		{
			var seq = new List<XY<double, double>>();
			foreach (var s in sequence)
			{
				seq.Add(new XY<double, double>() { X = 0, Y = s });
			}
			seq.Sort(new XYComparerByY<double, double>(true));
			for (int i = 0; i < seq.Count; i++)
			{
				// After sorting by value, X becomes the rank. Every rank gets weight 1 below, so the
				// weighted median over ranks is the middle element, the lower one of two.
				seq[i].X = i;
			}
			double medianX, medianY;
			// ConvertAll builds fresh points with X as rank and Y as 1, so seq keeps the sorted
			// values for the lookup below.
			Median(seq.ConvertAll(xy => new XY<double, double>() { X = xy.X, Y = 1 }), out medianX, out medianY);
			index = (int) medianX;
			median = seq.Count > 0 ? seq[index].Y : 0;
		}
		/// <summary>
		/// Works on a sorted copy, so the caller's list keeps its order. A null or empty list
		/// leaves both outputs at 0.
		/// </summary>
		public static void Median(List<XY<double, double>> sequence, out double medianX, out double medianY)
		{
			medianX = 0;
			medianY = 0;
			if (sequence.IsNullOrEmpty()) return;
			// sorting by x
			List<XY<double, double>> tempSequence = new List<XY<double, double>>(sequence);
			tempSequence.Sort(new XYComparerByX<double, double>(true));

			double sumOfAllY = 0;	// area under trendline
			foreach (var xy in tempSequence) sumOfAllY += xy.Y;

			double sum = 0;

			foreach (var xy in tempSequence)
			{
				sum += xy.Y;	// current sum of Y
				medianX = xy.X;
				medianY = xy.Y;
				// This is a weighted median: the Y values act as weights along X. It returns the
				// first point whose running sum reaches half the total. For Y = 1,1,1,1 the total
				// is 4 and the second point's sum 2 reaches 2, so the second point is returned.
				if (sum >= sumOfAllY / 2d)
				{
					break;
				}
			}
		}

		public static decimal Median(List<decimal> sequence)
		{
			int index;
			decimal res;
			Median(sequence, out index, out res);
			return res;
		}
		/// <summary>
		/// Decimal form of the rank-based median, with the same lower-middle choice for even
		/// counts.
		/// </summary>
		public static void Median(List<decimal> sequence, out int index, out decimal median)
		{
			var seq = new List<XY<decimal, decimal>>();
			foreach (var s in sequence)
			{
				seq.Add(new XY<decimal, decimal>() { X = 0, Y = s });
			}
			seq.Sort(new XYComparerByY<decimal, decimal>(true));
			for (int i = 0; i < seq.Count; i++)
			{
				seq[i].X = i;
			}
			decimal medianX, medianY;
			Median(seq.ConvertAll(xy => new XY<decimal, decimal>() { X = xy.X, Y = 1 }), out medianX, out medianY);
			index = (int)medianX;
			median = seq.Count > 0 ? seq[index].Y : 0;
		}
		/// <summary>
		/// Decimal form of the weighted median: it sorts a copy by X and stops at the first running
		/// sum that reaches half the total Y.
		/// </summary>
		public static void Median(List<XY<decimal, decimal>> sequence, out decimal medianX, out decimal medianY)
		{
			medianX = 0;
			medianY = 0;
			if (sequence.IsNullOrEmpty()) return;
			// sorting by x
			List<XY<decimal, decimal>> tempSequence = new List<XY<decimal, decimal>>(sequence);
			tempSequence.Sort(new XYComparerByX<decimal, decimal>(true));

			decimal sumOfAllY = 0;	// area under trendline
			foreach (var xy in tempSequence) sumOfAllY += xy.Y;

			decimal sum = 0;

			foreach (var xy in tempSequence)
			{
				sum += xy.Y;	// current sum of Y
				medianX = xy.X;
				medianY = xy.Y;
				if (sum >= sumOfAllY / 2)
				{
					break;
				}
			}
		}

        #endregion

        #region OutliersInfo
        /// <summary>
        /// Holds the two quartiles with their positions in the sorted data and derives Tukey fences
        /// from them on every read: weak fences 1.5 IQR and strong fences 3 IQR beyond the
        /// quartiles. For Q1 10 and Q3 20 the IQR is 10, the weak fences are -5 and 35, and the
        /// strong fences are -20 and 50.
        /// </summary>
        public class OutliersInfo<T>
            where T : struct, IComparable, IConvertible
        {
            /// <summary>
            /// Supplies arithmetic for the generic T. ComputeOutliers sets it, and every derived
            /// property calls through it.
            /// </summary>
            internal NumericOps<T> _Ops;

            public T Q1 { get; set; }
			public int Q1Index { get; set; }
            public T Q3 { get; set; }
			public int Q3Index { get; set; }
			public T IQR { get { return _Ops.Sub(Q3, Q1); } }
			public T LowStrongOutlier { get { return _Ops.Sub(Q1, _Ops.Multi(IQR, 3d)); } }
			public T LowWeakOutlier { get { return _Ops.Sub(Q1, _Ops.Multi(IQR, 1.5)); } }
			public T HighWeakOutlier { get { return _Ops.Add(Q3, _Ops.Multi(IQR, 1.5)); } }
			public T HighStrongOutlier { get { return _Ops.Add(Q3, _Ops.Multi(IQR, 3d)); } }
        }

		#region NumericOPs
		/// <summary>
		/// Lets generic code add, subtract, scale and divide values of T, which C# operators cannot
		/// do on an unconstrained generic type. Each scale and divide comes in double and decimal
		/// factor forms.
		/// </summary>
		internal abstract class NumericOps<T> where T : struct, IComparable, IConvertible
		{
			public abstract T Add(T a, T b);
			public abstract T Sub(T a, T b);
			public abstract T Multi(T a, double factor);
			public abstract T Multi(T a, decimal factor);
			public abstract T Div(T a, double factor);
			public abstract T Div(T a, decimal factor);
		}
		private class DecimalOps : NumericOps<decimal>
		{
			public override decimal Add(decimal a, decimal b) { return a + b; }
			public override decimal Sub(decimal a, decimal b) { return a - b; }
			public override decimal Multi(decimal a, decimal factor) { return a * factor; }
			public override decimal Multi(decimal a, double factor) { return a * (decimal)factor; }
			public override decimal Div(decimal a, decimal factor) { return a / factor; }
			public override decimal Div(decimal a, double factor) { return a / (decimal)factor; }
		}
		private class DoubleOps : NumericOps<double>
		{
			public override double Add(double a, double b) { return a + b; }
			public override double Sub(double a, double b) { return a - b; }
			public override double Multi(double a, double factor) { return a * factor; }
			public override double Multi(double a, decimal factor) { return a * (double)factor; }
			public override double Div(double a, double factor) { return a / factor; }
			public override double Div(double a, decimal factor) { return a / (double)factor; }
		}
		#endregion

		/// <summary>
		/// Creates the arithmetic helper through the new() constraint on R, then reads both
		/// quartiles from a sorted copy of the values.
		/// </summary>
		private static OutliersInfo<T> ComputeOutliers<T, R>(List<T> sequence) 
            where T : struct, IComparable, IConvertible
			where R : NumericOps<T>, new()
        {
            var result = new OutliersInfo<T>();
			result._Ops = new R();

            // An empty list has no quartiles, so it gives null, as the callers expect. A null list
            // throws at Count.
            if (sequence.Count == 0) return null;
            // With 1 to 3 values, Q1 is the minimum and Q3 the maximum of the sorted copy.
            if (sequence.Count < 4)
            {
                result.Q1Index = 0;
                result.Q3Index = sequence.Count - 1;
            }
            else
            {
                // The quartile indexes are positions in the sorted copy. For 10 values Q1Index = 2
                // and Q3Index = 7, a quarter and three quarters of the count. With fewer than 4
                // values the quartiles are the minimum and the maximum.
                result.Q1Index = sequence.Count / 4;
                result.Q3Index = sequence.Count * 3 / 4;
            }

            // The sort runs on a copy, so the caller's order is kept. That order is what the
            // index-returning methods below report.
            var tempSequence = new List<T>(sequence);
            tempSequence.Sort();

            result.Q1 = tempSequence[result.Q1Index];
            result.Q3 = tempSequence[result.Q3Index];

            return result;
        }
        /// <summary>
        /// Returns the values inside the chosen fences in their original order. A value exactly on
        /// a fence is kept because both tests are strict. An empty list comes back as the same
        /// instance, not a copy.
        /// </summary>
        private static List<T> TrimOutliers<T, R>(List<T> sequence, bool strong)
            where T : struct, IComparable, IConvertible
			where R : NumericOps<T>, new()
        {
            var info = ComputeOutliers<T, R>(sequence);
            if (info == null) return sequence;
            var result = new List<T>();

            foreach (var item in sequence)
            {
                bool isOutlier = item.CompareTo(strong ? info.HighStrongOutlier : info.HighWeakOutlier) > 0 ||
                                 item.CompareTo(strong ? info.LowStrongOutlier : info.LowWeakOutlier) < 0;
                if (!isOutlier)
                    result.Add(item);
            }

            return result;
        }
        /// <summary>
        /// Returns the positions, in the caller's order, of values beyond the chosen fences. An
        /// empty list gives an empty result.
        /// </summary>
        private static List<int> ListOfOutliers<T, R>(List<T> sequence, bool strong)
            where T : struct, IComparable, IConvertible
			where R : NumericOps<T>, new()
        {
            var info = ComputeOutliers<T, R>(sequence);
            if (info == null) return new List<int>();
            var result = new List<int>();

            for (int i = 0; i < sequence.Count; i++)
            {
                T item = sequence[i];
                bool isOutlier = item.CompareTo(strong ? info.HighStrongOutlier : info.HighWeakOutlier) > 0 ||
                                 item.CompareTo(strong ? info.LowStrongOutlier : info.LowWeakOutlier) < 0;
                if (isOutlier)
                    result.Add(i);
            }

            return result;
        }
        /// <summary>
        /// Returns the positions of the values that ListOfOutliers leaves out, in the caller's
        /// order.
        /// </summary>
        private static List<int> ListOfNonOutliers<T, R>(List<T> sequence, bool strong)
            where T : struct, IComparable, IConvertible
			where R : NumericOps<T>, new()
        {
            var info = ComputeOutliers<T, R>(sequence);
            var result = new List<int>();

            for (int i = 0; i < sequence.Count; i++)
            {
                T item = sequence[i];
                // ComputeOutliers returns null only for an empty list, which has no index to report.
                bool isOutlier = info != null && (item.CompareTo(strong ? info.HighStrongOutlier : info.HighWeakOutlier) > 0 ||
                                                 item.CompareTo(strong ? info.LowStrongOutlier : info.LowWeakOutlier) < 0);
                if (!isOutlier)
                    result.Add(i);
            }

            return result;
        }

        /// <summary>
        /// Double overloads bind the generic methods to DoubleOps.
        /// </summary>
        public static OutliersInfo<double> ComputeOutliers(List<double> sequence)
        {
            return ComputeOutliers<double, DoubleOps>(sequence);
        }
        public static List<double> TrimOutliers(List<double> sequence, bool strong)
        {
            return TrimOutliers<double, DoubleOps>(sequence, strong);
        }
        public static List<int> ListOfOutliers(List<double> sequence, bool strong)
        {
            return ListOfOutliers<double, DoubleOps>(sequence, strong);
        }
        public static List<int> ListOfNonOutliers(List<double> sequence, bool strong)
        {
            return ListOfNonOutliers<double, DoubleOps>(sequence, strong);
        }

        /// <summary>
        /// Decimal overloads bind the generic methods to DecimalOps.
        /// </summary>
        public static OutliersInfo<decimal> ComputeOutliers(List<decimal> sequence)
        {
            return ComputeOutliers<decimal, DecimalOps>(sequence);
        }
        public static List<decimal> TrimOutliers(List<decimal> sequence, bool strong)
        {
            return TrimOutliers<decimal, DecimalOps>(sequence, strong);
        }
        public static List<int> ListOfOutliers(List<decimal> sequence, bool strong)
        {
            return ListOfOutliers<decimal, DecimalOps>(sequence, strong);
        }
        public static List<int> ListOfNonOutliers(List<decimal> sequence, bool strong)
        {
            return ListOfNonOutliers<decimal, DecimalOps>(sequence, strong);
        }

        /// <summary>
        /// Integer overloads widen to double, so fences can be fractional; for Q1 1 and Q3 2 the
        /// weak low fence is -0.5.
        /// </summary>
        public static OutliersInfo<double> ComputeOutliers(List<int> sequence)
        {
            var seq = new List<double>();
            foreach (var xy in sequence) seq.Add(xy);
            return ComputeOutliers<double, DoubleOps>(seq);
        }
        /// <summary>
        /// Kept values are cast back to int exactly, because they came from ints.
        /// </summary>
        public static List<int> TrimOutliers(List<int> sequence, bool strong)
        {
            var tempSequence = new List<double>();
            foreach (var xy in sequence) tempSequence.Add(xy);
            tempSequence = TrimOutliers<double, DoubleOps>(tempSequence, strong);
            var result = new List<int>();
            foreach (var xy in tempSequence) result.Add((int)xy);

            return result;
        }
        public static List<int> ListOfOutliers(List<int> sequence, bool strong)
        {
            var seq = new List<double>();
            foreach (var xy in sequence) seq.Add(xy);
            return ListOfOutliers<double, DoubleOps>(seq, strong);
        }
        public static List<int> ListOfNonOutliers(List<int> sequence, bool strong)
        {
            var seq = new List<double>();
            foreach (var xy in sequence) seq.Add(xy);
            return ListOfNonOutliers<double, DoubleOps>(seq, strong);
        }
        #endregion

        #region weighted averages

        /// <summary>
        /// Returns sum(X*Y) / sum(Y), the mean X with each Y as its weight. For (1,1) and (3,3) the
        /// result is (1+9)/4 = 2.5. Null or empty input gives 0. With all Y zero the double
        /// division yields NaN or infinity.
        /// </summary>
        public static double WeightedAverageX(List<XY<double, double>> sequence)
        {
            if (sequence.IsNullOrEmpty()) return 0;
            double sum = 0;
            double sumY = 0;

            foreach (var xy in sequence)
            {
                sum += xy.X * xy.Y;
                sumY += xy.Y;
            }

            return sum / sumY;
        }
        /// <summary>
        /// Decimal form. Here a total Y of zero throws DivideByZeroException instead of returning
        /// NaN.
        /// </summary>
        public static decimal WeightedAverageX(List<XY<decimal, decimal>> sequence)
        {
            if (sequence.IsNullOrEmpty()) return 0;
            decimal sum = 0;
            decimal sumY = 0;

            foreach (var xy in sequence)
            {
                sum += xy.X * xy.Y;
                sumY += xy.Y;
            }

            return sum / sumY;
        }

        #endregion

        #region Math integration

        /// <summary>
        /// The standard normal density, koeff times exp(-x²/2), which is about 0.3989 at 0.
        /// </summary>
        private static double StandardDensity(double x, ref DensityConstants constants)
        {
            return constants.koeff * Math.Exp(-1 * (x * x) / 2);
        }

        #region integration by left hand segments

        /// <summary>
        /// Sums trapezoid areas of n sub-segments for each block [x-step, x], as x runs from `from`
        /// in steps while it stays at or below `to`. The covered range is therefore from
        /// `from`-step up to the last x reached. Rounding in double may stop that x just below
        /// `to`.
        /// </summary>
        private static double IntegrateLeft(double from, double to, double step, int n, ref DensityConstants constants)
        {
            double sum = 0;
            double segmentStep = step / n;

            for (double x = from; x <= to; x = x + step)
            {
                for (int i = 0; i < n; i++)
                {
                    // i counts back from x, so the n sub-segments tile the block [x-step, x]
                    // without gaps.
                    double segmentPart = x - i * segmentStep;
                    sum += SegmentArea(segmentPart, segmentStep, ref constants);
                }
            }

            return sum;
        }

        /// <summary>
        /// Returns the trapezoid area over [x-s, x], since min + (max-min)/2 is the mean of the two
        /// heights. For heights 0.4 and 0.3 and s = 0.1 the area is 0.035.
        /// </summary>
        private static double SegmentArea(double x, double s, ref DensityConstants constants)
        {
            double y1 = StandardDensity(x, ref constants);
            double y2 = StandardDensity(x - s, ref constants);

            double min = Math.Min(y1, y2);
            double max = Math.Max(y1, y2);

            return (min + (max - min) / 2) * s;
        } 
        #endregion

        #region integration by right hand segments
        /// <summary>
        /// Covers the same sub-segments as IntegrateLeft but applies the midpoint rule, taking the
        /// density at each sub-segment's center times its width.
        /// </summary>
        private static double IntegrateRight(double from, double to, double step, int n, ref DensityConstants constants)
		{
            double sum = 0;
            double segmentStep = step / n;

            for (double x = from; x <= to; x = x + step)
            {
                for (int i = 0; i < n; i++)
                {
                    double segmentPart = x - i * segmentStep;
                    // The center of the sub-segment [segmentPart-segmentStep, segmentPart] is half
                    // a width below its right end.
                    double y = StandardDensity(segmentPart - segmentStep / 2, ref constants);
                    sum += y * segmentStep;
                }
            }

            return sum;
		} 
		#endregion
		#endregion
	}
}
