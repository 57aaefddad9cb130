/*
 * Holds the settings for an MLLP connection: the endpoint, encodings, a message filter,
 * acknowledgement options and template references.
 */
using System.Text;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class MLLPConnectionSetting
    {
        public string Host { get; set; }
        public int Port { get; set; }

        public string ClientReceiveEncoding { get; set; }

        /// <summary>
        /// 消息过滤条件
        /// </summary>
        public string MessageFilterCondition { get; set; }

        public bool AutoACK { get; set; }
        public bool? ArchiveMessage { get; set; }
        public int? SendTimeout { get; set; }

        /// <summary>
        /// This is true only when Encoding holds a non-empty string; null and empty both count as
        /// not specified.
        /// </summary>
        public bool IsEncodingSpecified => !string.IsNullOrEmpty(Encoding);

        public string Encoding { get; set; }
        public string ACKTemplateID { get; set; }

        public MessageTemplate SelectedACKTemplate { get; set; }
        public string MessageTemplateID { get; set; }
    }
}
