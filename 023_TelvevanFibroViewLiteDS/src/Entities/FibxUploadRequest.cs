/*
 * XML body for uploading a fibx file in pieces. Each request carries one base64 piece in
 * FibxStream, together with the file name, the device serial and MAC address, the total piece
 * count and this piece's position.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxUploadRequest", Namespace = "http://www.telvevan.com/hr/definition")]
    public class FibxUploadRequest
    {
        /// <summary>
        /// base64 字符
        /// </summary>
        public string FibxStream { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        public string SerialNumber { get; set; }

        public string MacAddress { get; set; }

        /// <summary>
        /// 本次分片总数
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// 此片索引序号
        /// </summary>
        public int Order { get; set; }
    }
}
