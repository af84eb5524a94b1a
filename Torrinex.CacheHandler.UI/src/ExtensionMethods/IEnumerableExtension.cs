using System;
using System.Collections.Generic;
using System.Linq;

namespace Torrinex.CacheHandler.UI.ExtensionMethods
{
    public static class IEnumerableExtension
    {
        /// <summary>
        /// Returns the next in line to the current
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        public static T NextIf<T>(this IEnumerable<T> source, T current)
        {
            // The source is enumerated once, into a list, before the index lookup.
            var asList = source.ToList();
            // When current is the last item, this gives default(T). When current is not in the
            // list, IndexOf returns -1, the skip becomes 0, and the first item is returned.
            return asList
                    .Skip(asList.IndexOf(current) + 1)
                    .Take(1)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Returns the item before the current item
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        public static T PreviousIf<T>(this IEnumerable<T> source, T current)
        {
            var asList = source.ToList();
            var index = asList.IndexOf(current);
            // For the first item, or an item not in the list, nothing is taken and default(T)
            // is returned.
            return asList
                    .Skip(index - 1)
                    .Take(index > 0 ? 1 : 0)
                    .FirstOrDefault();
        }
    }
}
