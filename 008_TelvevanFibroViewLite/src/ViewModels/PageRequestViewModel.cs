/*
 * Paging envelope holding page index and size, totals, string-keyed search and order-by maps, and
 * an untyped Data payload; no defaults or checks are applied.
 */
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.ViewModels
{
    public class PageRequestViewModel
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPage { get; set; }
        public Dictionary<string,string> Search { get; set; }
        public Dictionary<string, string> OrderBy { get; set; }
        public object Data { get; set; }
    }
}
