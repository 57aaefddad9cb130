using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 患者上送请求
    /// </summary>
    [XmlRoot("PatientUploadRequest", Namespace = "http://www.telvevan.com/hr/definition")]
    public class PatientUploadRequest
    {
        /// <summary>
        /// fibx值
        /// </summary>
        [XmlElement("fibxESUID")]
        public string FibxUid { get; set; }

        /// <summary>
        /// 患者
        /// </summary>
        [XmlElement("Patient")]
        public TransfertModelPatient Patient { get; set; }
    }
}
