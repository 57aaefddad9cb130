/*
 * Holds the connection details for an IBM MQ queue, with credentials, a message handler object and
 * a polling interval.
 */
using Telvevan.FsConnect.OpenAPI.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class IbmMqConnectionSetting
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public int CCSID { get; set; }

        public string Channel { get; set; }
        public string QueueManager { get; set; }
        public string QueueName { get; set; }

        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// This is nullable, so null means no open options were given.
        /// </summary>
        public int? OpenOptions { get; set; }

        public IMessageHandler MessageHandler { get; set; }

        public int Interval { get; set; }
    }
}
