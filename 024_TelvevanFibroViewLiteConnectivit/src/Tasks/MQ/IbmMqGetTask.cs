/*
 * Reads every message waiting on the configured IBM MQ queue in one Execute and reports the result
 * in a TaskResult. MQ errors are caught separately so their ReasonCode is logged.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MQ
{
    using Telvevan.Core.Connectivity;
    using Telvevan.FibroViewLite.Connectivity.Model;
    using System;

    public class IbmMqGetTask : IbmMqTask
    {
        public IbmMqGetTask(IbmMqConnectionSetting setting)
            : base(setting)
        {
        }

        public override string Name => "IbmMqGetTask";

        public override ITaskResult Execute()
        {
            var mqDesc = $"IBM MQ (channel={Setting.Channel}, queue={Setting.QueueName})";
            var result = new TaskResult().Info($"start to GET messages from {mqDesc}.");
            try
            {
                var messages = this.GetMessage();
                result.Info($"successfully GOT {messages?.Count} message(s) from {mqDesc}. messageIds: {string.Join(",", messages.Keys)}.");
                // Data receives only the message bodies; the message ids appear only in the info
                // text.
                result.Data = messages.Values;
            }
            catch (IBM.WMQ.MQException ibmMQException)
            {
                // This catch comes before the general one, so MQ errors keep their ReasonCode in
                // the logged message.
                result.Error($"IBM.MQException: ReasonCode={ibmMQException.ReasonCode}, {ibmMQException.Message}"
                    , ibmMQException);
            }
            catch (Exception ex)
            {
                result.Error($"failed to GET messages from {mqDesc}", ex);
            }
            return result;
        }
    }
}
