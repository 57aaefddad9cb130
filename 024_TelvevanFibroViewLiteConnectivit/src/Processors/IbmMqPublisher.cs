/*
 * Publishes a job message's data to IBM MQ through a single put task built at construction. The
 * configured message handler turns the message data into a body and headers, which are assigned
 * onto that shared task before CanExecute and Execute run on a thread-pool task. The outcome is
 * logged to the channel context and recorded on the message.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.MQ;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    public class IbmMqPublisher : IOutBoundProcessor
    {
        /// <summary>
        /// One task for the life of the publisher; each message overwrites its Message and Headers,
        /// so those values belong to whichever message is being processed.
        /// </summary>
        private readonly IbmMqPutTask _task;
        private IMessageHandler _messageHandler;

        public string Name => "OutBound.IbmMQPublisher";

        public OutBoundMethod Type => OutBoundMethod.IBMMQ;
        public IbmMqConnectionSetting Setting { get; }

        public IbmMqPublisher(IbmMqConnectionSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            // Both the setting and its message handler are required, and a missing one throws at
            // construction.
            _messageHandler = Setting.MessageHandler??throw new ArgumentNullException(nameof(Setting.MessageHandler));
            _task = new IbmMqPutTask(setting);
        }

        /// <summary>
        /// Only Process rejects a null message; RunOnce skips this check.
        /// </summary>
        public async Task Process(ChannelContext context, JobMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            await ProcessInternal(context, message);
        }

        public Task RunOnce(ChannelContext context, JobMessage message)
        {
            return ProcessInternal(context, message);
        }

        private Task ProcessInternal(ChannelContext context, JobMessage message)
        {
            return Task.Run(() =>
            {
                try
                {
                    context.Info($"{Name}: start to process message#{message.ID}");
                    var data = message.Data;
                    if (data != null)
                    {
                        _task.Message = _messageHandler.Build(data);
                        _task.Headers= _messageHandler.BuildHeaders(data);

                        // When CanExecute fails, nothing is sent and the message is marked unsuccessful.
                        var res = _task.CanExecute();
                        context.Log(res);

                        if (res.IsSuccess)
                        {
                            // The Execute result is only logged, and the message is marked
                            // successful whatever it reports.
                            var res2 = _task.Execute();
                            context.Log(res2);
                        }
                        else
                        {
                            message.IsSuccess = false;
                            return;
                        }
                    }
                    else
                    {
                        context.Info("message data size is null, skip to execute");
                    }

                    // Also reached when the data is null.
                    message.IsSuccess = true;
                    message.Status = JobStatus.Completed;
                }
                catch (Exception ex)
                {
                    context.Error($"{Name}, error occours when processing message#{message.ID}", ex);
                    message.IsSuccess = false;
                }
            });
        }

        public object GetSetting()
        {
            return Setting;
        }
    }
}
