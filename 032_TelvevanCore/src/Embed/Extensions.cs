/*
 * String helpers for trimming a whole prefix or suffix and finding the second-to-last match, plus
 * a lookup of a resource item by dotted path through a hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Embed
{
    public static class Extensions
    {
        internal static string TrimEnd(this string str, string what)
        {
            if (!string.IsNullOrEmpty(str)
                && !string.IsNullOrEmpty(what)
                && str.EndsWith(what))
            {
                // Removes one trailing occurrence of the whole string:
                // "page.html".TrimEnd(".html") gives "page". Null or empty input passes through.
                return str.Substring(0, str.Length - what.Length);
            }

            return str;
        }

        internal static string TrimStart(this string str, string what)
        {
            if (!string.IsNullOrEmpty(str)
                && !string.IsNullOrEmpty(what)
                && str.StartsWith(what))
            {
                return str.Substring(what.Length);
            }

            return str;
        }

        internal static int PenultimateIndexOf(this string input, string pattern)
        {
            if (string.IsNullOrWhiteSpace(input))
                return -1;

            var last_index_of = input.LastIndexOf(pattern);

            // A last match at 0, or no match, leaves nothing earlier, so the result is -1.
            // Otherwise the backward search starts just before the last match: "a.b.c" with "."
            // finds 3, then 1.
            if (last_index_of <= 0)
                return -1;

            return input.LastIndexOf(pattern, last_index_of - 1);
        }

        public static HierarchicalResourceItem Navigate(this IEnumerable<HierarchicalResourceItem> hresources, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            // Slashes become dots, so "views/home" matches a Path of "views.home". Each level is
            // searched for an exact Path, then all its children together, until an empty level
            // returns null.
            var target = path.Replace('/', '.').Replace('\\', '.').Trim();
            HierarchicalResourceItem result = null;

            if (hresources != null && hresources.Count() > 0)
            {
                result = hresources.FirstOrDefault(h => h.Path == target);
                if (result == null)
                    result = hresources.SelectMany(h => h.Children).Navigate(target);
            }

            return result;
        }
    }
}
