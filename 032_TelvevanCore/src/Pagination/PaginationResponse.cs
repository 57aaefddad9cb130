using System;
using System.Collections.Generic;

namespace Telvevan.Core.Pagination
{
    /// <summary>
    /// One page of a query result. PageIndex counts from 0; PageCount follows from ItemsCount and
    /// PageSize.
    /// </summary>
    public class PaginationResponse<T>
    {
        public PaginationResponse()
        {
        }

        public PaginationResponse(IEnumerable<T> data, int itemsCount, int pageIndex, int pageSize)
        {
            Data = data;
            ItemsCount = itemsCount;
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        public IEnumerable<T> Data { get; set; }

        /// <summary>
        /// Number of rows over all pages.
        /// </summary>
        public int ItemsCount { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public int PageCount
        {
            get { return PageSize > 0 ? (int)Math.Ceiling((double)ItemsCount / PageSize) : 0; }
        }
    }
}
