/*
 * Adds field-uid/value pairs to a worklist under the same Worklist root. AdditionalFields wraps
 * the list. Because the list has XmlElement, each entry is a repeated AdditionalField element with
 * fieldUid and value children and no inner wrapper.
 */
using Newtonsoft.Json;
using Serialize.Linq.Nodes;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("Worklist", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class TransfertModelWorklistV3 : TransfertModelWorklist
    {
        [XmlElement(ElementName = "AdditionalFields")]
        public AdditionalFields AdditionalFields { get; set; }
    }

    /// <summary>
    /// 可插扩展字段
    /// </summary>
    [XmlRoot(ElementName = "AdditionalFields")]
    public class AdditionalFields
    {
        [XmlElement(ElementName = "AdditionalField")]
        public System.Collections.Generic.List<AdditionalFieldData> AdditionalFieldsData { get; set; }
    }

    /// <summary>
    /// 可捕获那种
    /// </summary>
    [XmlRoot(ElementName = "AdditionalField", Namespace = "")]
    public class AdditionalFieldData
    {
        /// <summary>
        /// 字段Uid
        /// </summary>
        [XmlElement(ElementName = "fieldUid")]
        public string FieldUid { get; set; }
        /// <summary>
        /// 内部值
        /// </summary>
        [XmlElement(ElementName = "value")]
        public string Value { get; set; }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create entries while reading.
        /// </summary>
        public AdditionalFieldData() { }

        public AdditionalFieldData(string fieldUid, string value)
        {
            this.FieldUid = fieldUid;
            this.Value = value;
        }

        /// <summary>
        /// Example: fieldUid "A" with value "1" gives A=1.
        /// </summary>
        public override string ToString()
        {
            return this.FieldUid + "=" + this.Value;
        }
    }
}
