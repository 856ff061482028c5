/*
 * Renders items as "[a, b]" using each item's ToString; an empty sequence gives "[]", and null
 * items print as empty.
 */
using System.Collections.Generic;

namespace Shared.Extensions
{
    public static class EnumerableExtensions
    {
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return $"[{string.Join(", ", items)}]";
        }
    }
}
