namespace FaceDetection.Evolution
{
    using System;
    using System.Collections.Generic;

    public static class Extensions
    {
        /// <summary>
        /// Gets a random number from minus range to range.
        /// </summary>
        /// <param name="random">Random generator</param>
        /// <param name="range">Range of random numbers</param>
        public static double NextDouble(this Random random, double range)
        {
            return (random.NextDouble() * 2.0 - 1.0) * range;
        }

        /// <summary>
        /// Gets a random element from source.
        /// </summary>
        /// <param name="source">List to get a random element from</param>
        /// <param name="random">Random generator</param>
        public static T GetRandom<T>(this IList<T> source, Random random)
        {
            return source[random.Next(source.Count)];
        }

        /// <summary>
        /// Gets the source element that returns the minimum result given function selector.
        /// </summary>
        /// <param name="source">Data source</param>
        /// <param name="selector">Selector function</param>
        public static TSource MinBy<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            return MinBy(source, selector, Comparer<TResult>.Default);
        }

        /// <summary>
        /// Gets the source element that returns the minimum result given function selector.
        /// </summary>
        /// <param name="source">Data source</param>
        /// <param name="selector">Selector function</param>
        /// <param name="comparer">Comparer of TResult element</param>
        public static TSource MinBy<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector,
            Comparer<TResult> comparer)
        {
            // Throws on an empty sequence; on ties the first minimum is kept because only a
            // strictly smaller value replaces it.
            var it = source.GetEnumerator();
            if (!it.MoveNext())
            {
                throw new InvalidOperationException("Empty sequence");
            }

            TSource minElm = it.Current;
            TResult minValue = selector(minElm);

            while (it.MoveNext())
            {
                TResult current = selector(it.Current);
                if (comparer.Compare(current, minValue) < 0)
                {
                    minElm = it.Current;
                    minValue = current;
                }
            }

            return minElm;
        }

        /// <summary>
        /// The list must already be sorted by the default comparer. Returns false and leaves the
        /// list unchanged when an equal item exists.
        /// </summary>
        public static bool InsertSorted<T>(this List<T> source, T item)
        {
            var index = source.BinarySearch(item);
            if (index < 0)
            {
                // A negative BinarySearch result is the complement of the insertion point.
                source.Insert(~index, item);
                return true;
            }

            return false;
        }
    }
}
