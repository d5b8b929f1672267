using System;
using System.Collections.Generic;
using System.Linq;

namespace EVRIVIK.Statistics
{
    /// <summary>
    /// Weighted random ordering without replacement. Items that implement
    /// IWeightDistributionSupport are drawn with a chance proportional to their Weight; other
    /// items weigh 1, so a plain list gets a uniform shuffle.
    /// </summary>
    public static class ShuffleAlgorithm
    {
        public interface IWeightDistributionSupport
        {
            int Weight { get; }
        }

        private static readonly Random s_Random = new Random();

        /// <summary>
        /// Returns the first count items of a weighted random order of items (all of them when
        /// count exceeds their number). Each item gets the key u^(1/weight), u uniform in [0,1),
        /// and the highest keys come first.
        /// </summary>
        public static List<T> Shuffle<T>(IEnumerable<T> items, int count)
        {
            var keyed = new List<KeyValuePair<double, T>>();
            lock (s_Random)
            {
                foreach (T item in items)
                {
                    var w = item as IWeightDistributionSupport;
                    double weight = w == null ? 1 : w.Weight;
                    keyed.Add(new KeyValuePair<double, T>(Math.Pow(s_Random.NextDouble(), 1 / weight), item));
                }
            }
            return keyed.OrderByDescending(kv => kv.Key).Take(count).Select(kv => kv.Value).ToList();
        }
    }
}
