/*
 * Receives HL7 v2 messages from an MLLP task and feeds them into a channel as job messages, then
 * folds each job's JSON payload into its message data. Start must run before any message arrives,
 * because it stores the context and logger that the arrival handler uses, subscribes to the task
 * and begins listening. Each arrival is handed to a background task that opens a channel log,
 * enqueues a new job and commits the log. Stop unsubscribes and stops the task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class MLLPClientListener : IInBoundListener
    {
        public string Name => "InBound.MLLPClientListener";
        public InBoundMethod Type => InBoundMethod.MLLP;

        public MLLPConnectionSetting Setting { get; }


        private ChannelContext _context;
        private ILogger _log;
        private MLLPTask _task;

        public MLLPClientListener(MLLPConnectionSetting setting)
        {
            Setting = setting ?? throw new System.ArgumentNullException(nameof(setting));
            _task = new MLLPTask(setting);
        }

        public void Start(ChannelContext context)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<ILogger>();
            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");

            // Removing the handler first keeps a repeated Start from attaching it twice, which
            // would enqueue every message twice.
            _task.MessageArrived -= Task_MessageArrived;
            _task.MessageArrived += Task_MessageArrived;

            _task.StartListen(context, _log);
        }

        private void Task_MessageArrived(HL7V2Message message)
        {
            _log.Info($"get 1 message from hl7server[MSH:{message.MessageHeader.MSH}].");

            // The arrival callback returns without waiting for the enqueue and the log commit.
            Task.Run(async () =>
            {
                var cLog = _context.NewChannelLog(null, this.Name);

                var jobMessage = JobMessage.NewArrive(message.JsonMessage, null, this.Name,
                    null, Core.Connectivity.ContentTypes.Message);
                cLog.Info($"get 1 message from hl7server[MSH:{message.MessageHeader.MSH}].");
                await _context.EnqueueMessage(jobMessage);
                await _context.CommitLog(cLog.ClogId);
            }).Forget(_log);
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
            await Task.Run(() =>
            {
                // A null message or a blank raw message leaves the job untouched.
                if (!string.IsNullOrWhiteSpace(message?.RawMessage))
                {
                    var dic = JsonConvert.DeserializeObject<IDictionary<string, dynamic>>(message.RawMessage);

                    // Job data is built from the parsed dictionary, or the dictionary is merged
                    // into data already present.
                    if (message.Data == null)
                        message.Data = new MessageData(dic);
                    else
                        message.Data.Merge(dic);

                    // A top-level ExternalId key, matched by its exact name, overrides the job's
                    // external id.
                    if (dic.ContainsKey(nameof(message.ExternalId)))
                        message.ExternalId = (string)dic[nameof(message.ExternalId)];
                }
            });
        }

        /// <summary>
        /// Execute does the same work as Process.
        /// </summary>
        public async Task Execute(ChannelContext context, JobMessage message)
        {
            await this.Process(context, message);
        }

        public void Stop()
        {
            _task.MessageArrived -= Task_MessageArrived;
            _task.StopListen();
        }


        public void Dispose() { }
    }

}
