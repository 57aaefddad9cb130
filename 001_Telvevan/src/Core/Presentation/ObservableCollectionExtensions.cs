using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Helpers for the bindable collections view models expose.
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        /// <summary>A new ObservableCollection holding the items; an empty one for null.</summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
        {
            return items == null ? new ObservableCollection<T>() : new ObservableCollection<T>(items);
        }

        /// <summary>A new ObservableCollection of the selector's result for each item.</summary>
        public static ObservableCollection<TResult> ToObservableCollection<TSource, TResult>(this IEnumerable<TSource> items, Func<TSource, TResult> selector)
        {
            return (items ?? Enumerable.Empty<TSource>()).Select(selector).ToObservableCollection();
        }

        /// <summary>Adds the items at the end, one by one (each raises CollectionChanged).</summary>
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
                return;
            foreach (var item in items.ToList())
                collection.Add(item);
        }

        /// <summary>Removes the items that match and returns how many were removed.</summary>
        public static int RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> match)
        {
            var count = collection.Count;
            collection.RemoveAllHelper(match);
            return count - collection.Count;
        }

        /// <summary>The first item that matches, or the default of T.</summary>
        public static T Find<T>(this ObservableCollection<T> collection, Predicate<T> match)
        {
            foreach (var item in collection)
            {
                if (match(item))
                    return item;
            }
            return default(T);
        }
    }
}
