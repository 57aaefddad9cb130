/*
 * Puts Message on the configured IBM MQ queue in one Execute, with any Headers set as message
 * properties, and reports the new message id or the error in a TaskResult.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MQ
{
    using Telvevan.Core.Connectivity;
    using Telvevan.FibroViewLite.Connectivity.Model;
    using System;
    using System.Collections.Generic;

    public class IbmMqPutTask : IbmMqTask
    {
        public IbmMqPutTask(IbmMqConnectionSetting setting)
            : base(setting)
        {
        }

        public override string Name => "IbmMqPutTask";

        public string Message { get; set; }

        /// <summary>
        /// Assignable only inside this assembly; null or empty means no properties are added to the
        /// message.
        /// </summary>
        public IDictionary<string, string> Headers { get; internal set; }

        public override ITaskResult Execute()
        {
            string mqDesc = $"IBM MQ (channel={Setting.Channel}, queue={Setting.QueueName})";
            var result = new TaskResult().Info($"start to PUT a message to {mqDesc}.");
            try
            {
                // SendMessage also writes an outgoing copy to disk, including when the send fails.
                var messageId = this.SendMessage(this.Message, this.Headers);
                result.Info($"successfully PUT a message #{messageId} to {mqDesc}.");
            }
            catch (IBM.WMQ.MQException ibmMQException)
            {
                // MQ errors are reported with their ReasonCode, and anything else goes to the
                // general catch.
                result.Error($"IBM.MQException: ReasonCode={ibmMQException.ReasonCode}, {ibmMQException.Message}"
                    , ibmMQException);
            }
            catch (Exception ex)
            {
                result.Error($"failed to PUT message to {mqDesc}.", ex);
            }
            return result;
        }
    }
}
