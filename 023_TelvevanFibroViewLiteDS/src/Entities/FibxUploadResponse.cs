/*
 * XML reply to an upload piece. IsUploadSuccess is a string, while IsUploadCompleted is a bool.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxUploadResponse", Namespace = "http://www.telvevan.com/hr/definition")]
    public class FibxUploadResponse
    {

        public string IsUploadSuccess { get; set; }

        public bool IsUploadCompleted { get; set; }
    }
}
