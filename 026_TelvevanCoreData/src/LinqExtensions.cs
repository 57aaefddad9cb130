/*
 * Adds one-based paging to an IQueryable, returning the page along with the total row and page
 * counts.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Telvevan.Core.Data
{
    public static class LinqExtensions
    {
        /// <summary>
        /// A pageIndex of 0 becomes 1, a pageSize of 0 becomes 10, and an index past the end is
        /// clamped to the last page. With 25 rows and pageSize 10, totalPage is 3, so pageIndex 5
        /// becomes 3 and the page skips 20 rows and takes the final 5. Count runs the query at
        /// once, but the returned page stays deferred.
        /// </summary>
        public static IQueryable<T> ForPage<T>(this IQueryable<T> query, int pageSize, int pageIndex, out int totalCount, out int totalPage)
        {
            if (pageIndex == 0)
            {
                pageIndex = 1;
            }
            if (pageSize == 0)
            {
                pageSize = 10;
            }
            totalCount = query.Count();
            totalPage = Convert.ToInt32(Math.Ceiling((decimal)totalCount/ (decimal)pageSize));
            // With no rows totalPage is 0, so pageIndex is left as given and the page is empty.
            if (pageIndex > totalPage && totalPage > 0)
            {
                pageIndex = totalPage;
            }
            query = query.Skip((pageIndex - 1) * pageSize).Take(pageSize);

            return query;
        }
    }
}
