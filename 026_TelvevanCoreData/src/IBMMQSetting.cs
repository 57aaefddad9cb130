namespace Telvevan.Core.Data
{
    /// <summary>
    /// Connection settings for the message queue. Port and CCSID default to 0 when left unset.
    /// </summary>
    public class IBMMQSetting
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public int CCSID { get; set; }

        public string Channel { get; set; }

        public string QueueManager { get; set; }

        public string QueueName { get; set; }

        /// <summary>
        /// MQ user
        /// </summary>
        public string User { get; set; }
        /// <summary>
        /// MQ Password
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// Null means no explicit open options were configured.
        /// </summary>
        public int? OpenOptions { get; set; }
        public string MessageTemplateID { get; set; }

        /// <summary>
        /// MQ Sending Message Interval like seconds
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Wait elapsed seconds until next running.
        /// </summary>

        public int WaitInternal { get; set; }

        public MQType MQType { get; set; }
    }
}
