/*
 * Holds the criteria for searching the worklist: a label, a time range, status codes, a device
 * string, paging, fuzzy text and an optional institution. ToString summarizes the filter.
 */
using System.Linq;

namespace Telvevan.Core.Data
{
    public class WorklistFilter
    {
        /// <summary>
        /// 标签
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// 时间范围
        /// </summary>
        public TimeRange TimeRange { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public int[] WorkListStatusArray { get; set; }

        /// <summary>
        /// 设备UID
        /// </summary>
        public string Devices { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public string FuzzySearch { get; set; }

        public int? InstitutionId { get; set; }

        /// <summary>
        /// Puts together a leading space, the time range, the status codes joined by commas (only
        /// when the array is not null) and the devices in brackets. Example: a range with both
        /// bounds missing, statuses {1,2} and Devices A give " [?-?] [1,2][A]". A null TimeRange
        /// prints as empty text, leaving only the spaces before the status part.
        /// </summary>
        public override string ToString()
        {
            var timeRange = $"{this.TimeRange}";
            if (this.WorkListStatusArray != null)
            {
                timeRange += ($" [{string.Join(",", this.WorkListStatusArray)}]");
            }
            return $" {timeRange}[{this.Devices}]";
        }
    }
}
