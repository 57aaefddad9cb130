/*
 * Adds patient, appointment and device identifiers under the same FibxUploadRequest root. A body
 * without them still deserializes as V3, with those three fields left null.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxUploadRequest", Namespace = "http://www.telvevan.com/hr/definition")]
    public class FibxUploadRequestV3 : FibxUploadRequest
    {
        /// <summary>
        /// 外部患者ID
        /// </summary>
        public string DsPatientUId { get; set; }
        /// <summary>
        /// 外部预约ID
        /// </summary>
        public string AppointmentId { get; set; }

        /// <summary>
        /// 设备内部Uid
        /// </summary>
        public string Uid { get; set; }
    }
}
