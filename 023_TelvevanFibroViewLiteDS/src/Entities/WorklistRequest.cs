/*
 * Search request body: an optional date range kept as raw strings, plus field filters written as
 * Filters with Filter children.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 请求工作清单请求实体
    /// </summary>
    [XmlRoot(ElementName = "Search")]
    public class WorklistRequest
    {
        public string BeginDate { get; set; }

        public string EndDate { get; set; }

        [XmlArrayItem("Filter", IsNullable = false)]
        public WorklistSearchCriteriaFilter[] Filters { get; set; }

        /// <summary>
        /// Missing dates show as ?, and filters are appended with no separator between them.
        /// Example: BeginDate "b", no EndDate and one filter Name eq x give b-?Name eq x.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append((BeginDate ?? "?") + "-" + (EndDate ?? "?"));
            if (Filters != null)
            {
                foreach (var item in Filters)
                {
                    sb.Append(item.Field + " " + item.Type + " " + item.Value);
                }
            }
            return sb.ToString();
        }
    }
}
