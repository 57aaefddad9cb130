/*
 * Removes every item that matches predicate from a collection. Matches are first copied into a
 * list so that removing them does not disturb the enumeration. A null source or predicate does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core
{
    public static class CollectionExtension
    {
        public static void RemoveAllHelper<T>(this ICollection<T> source, Func<T, bool> predicate)
        {
            if (source!=null&&predicate!=null)
            {
                foreach (T item in source.Where(predicate).ToList())
                {
                    source.Remove(item);
                }
            }
        }
    }
}
