using System;
using System.Collections.Generic;
using System.Linq;

namespace BRASATEC.Extensions.Core
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The sequence itself when it already is an array, otherwise a new array of its items.
        /// </summary>
        public static T[] AsArray<T>(this IEnumerable<T> source)
        {
            return source as T[] ?? source.ToArray();
        }

        /// <summary>
        /// Sets every element to the value.
        /// </summary>
        public static void Initialize<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// The position of the first item that matches, or -1 when none does.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// True when the sequence holds at least one of the items.
        /// </summary>
        public static bool ContainsAny<T>(this IEnumerable<T> source, params T[] items)
        {
            return source.Any(items.Contains);
        }
    }
}
