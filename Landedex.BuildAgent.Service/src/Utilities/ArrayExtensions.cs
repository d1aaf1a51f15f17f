using System.Collections.Generic;
using System.Linq;

namespace Landedex.Utilities
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// The array in pieces of at most the given size, in order.
        /// </summary>
        public static IEnumerable<T[]> Split<T>(this T[] source, int size)
        {
            return source.Chunk(size);
        }
    }
}
