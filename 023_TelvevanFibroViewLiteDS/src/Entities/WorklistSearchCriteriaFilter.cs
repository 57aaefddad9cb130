/*
 * One filter of a WorklistRequest: a field name, a comparison type and a value, all strings. The
 * Identity flag is not included in WorklistRequest.ToString.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 请求工作清单请求SearchCriteria实体
    /// </summary>
    [XmlRoot(ElementName = "Filter")]
    public class WorklistSearchCriteriaFilter
    {
        public string Field { get; set; }
        public bool Identity { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
