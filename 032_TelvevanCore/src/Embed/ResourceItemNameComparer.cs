/*
 * Orders and equates resource items by Name alone. Sorting goes through NaturalComparer with
 * ordinal comparison, and equality is case-sensitive string equality, so items and their names
 * must be non-null.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.Embed
{
    internal class ResourceItemNameComparer<T> : IEqualityComparer<T>, IComparer<T>
      where T : ResourceItem
    {
        public int Compare(T x, T y)
        {
            return NaturalComparer.Compare(x.Name, y.Name, StringComparison.Ordinal);
        }
        public bool Equals(T x, T y)
        {
            return x.Name.Equals(y.Name);
        }
        public int GetHashCode(T obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
