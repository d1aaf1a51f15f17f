using System;
using System.Collections.Generic;
using System.Linq;

namespace Landedex.Utilities
{
    /// <summary>
    /// A version as installed products name it ("3", "3.11", "3.11.4"), kept as written.
    /// </summary>
    public class ProductVersion
    {
        private readonly string _text;
        private readonly int[] _parts;

        public ProductVersion(string text)
        {
            _text = text;
            _parts = text.Split('.').Select(p => int.TryParse(p, out int n) ? n : -1).ToArray();
        }

        /// <summary>
        /// The highest of the available versions whose leading parts are the requested ones, so
        /// "3" finds the newest 3.x and "3.8" the newest 3.8.x; null when none fits.
        /// </summary>
        public static ProductVersion FindMax(string requested, ProductVersion[] available)
        {
            var wanted = new ProductVersion(requested.Trim());
            return available
                .Where(v => v._parts.Length >= wanted._parts.Length && wanted._parts.Select((p, i) => v._parts[i] == p).All(b => b))
                .OrderByDescending(v => v, Comparer<ProductVersion>.Create((a, b) => Compare(a._parts, b._parts)))
                .FirstOrDefault();
        }

        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : -1, y = i < b.Length ? b[i] : -1;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        public override string ToString() => _text;
    }
}
