/*
 * Puts a message onto an MQ queue through one of two client implementations, chosen by
 * Setting.MQType. Process and RunOnce both reach ProcessInternal, which resolves a logger from the
 * channel container and lazily creates the queue service with that logger. On a thread-pool task
 * it then checks CanExecute, sends the text stored under MQMessage in the message data and writes
 * the returned message id back under MQResult. The service, logger and context fields stay on the
 * instance and are reused by later messages.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.MQ;
using Telvevan.FibroViewLite.IBMMQ.Common;
using Telvevan.FibroViewLite.IBMMQ7_0_0_4;
using Telvevan.FibroViewLite.IBMMQ_DradeBex;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    public class IBMMQ_NewPublisher : IOutBoundProcessor
    {
        /// <summary>
        /// Created once by InitTask and kept for the life of the publisher; null when MQType
        /// matches neither case.
        /// </summary>
        private IMQService _task;
        private Telvevan.Core.ILogger _log;
        private ChannelContext _context;

        public string Name => "OutBound.IBMMQ_NewPublisher";
        public OutBoundMethod Type => OutBoundMethod.IBMMQ2;
        public IBMMQSetting Setting { get; }

        public IBMMQ_NewPublisher(IBMMQSetting setting)
        {
            Setting = setting;
        }

        /// <summary>
        /// Needs _log resolved first, because the service is built with it. With a null Setting or
        /// an unlisted MQType no service is created, and the later CanExecute call throws inside
        /// the try, which marks the message unsuccessful.
        /// </summary>
        public void InitTask()
        {

            if (_task == null)
            {
                switch (Setting?.MQType)
                {
                    case MQType.IBM7_0_0_4:
                        _task = new IBMMQ7(Setting,_log);
                        break;
                    case MQType.Dradebex:
                        _task = new BradeTixMQSDK(Setting, _log);
                        break;
                }

            }
        }
        
        public object GetSetting()
        {
            return Setting;
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
            // Context is checked before message, and the service is initialised before the message
            // check, so a null message still leaves the service created.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<Telvevan.Core.ILogger>();
            InitTask();
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            await ProcessInternal(context, message);
        }

        /// <summary>
        /// Does not call InitTask itself; ProcessInternal initialises the service once the logger
        /// is resolved.
        /// </summary>
        public Task RunOnce(ChannelContext context, JobMessage message)
        {
            return ProcessInternal(context, message);
        }

        private Task ProcessInternal(ChannelContext context, JobMessage message)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // Keeps the logger from the first context that set it; later contexts do not replace
            // it.
            _log = _log??context.Container.Resolve<Telvevan.Core.ILogger>();
            InitTask();
            // Runs the MQ calls on the thread pool; exceptions thrown inside are caught and become
            // an unsuccessful message instead of a faulted task.
            return Task.Run(() =>
            {
                try
                {
                    context.Info($"{Name}: start to process message#{message.ID}");
                    var data = message.Data;
                    if (data != null)
                    {
                        var res = _task.CanExecute();
                        context.Log(res);
                        if (res.IsSuccess)
                        {
                            var res2 = new TaskResult().Info($"start to PUT a message to {Name}.");
                            string Message = data.GetStringValue("MQMessage");
                            // A missing MQMessage sends nothing but still ends in success; the
                            // logged lines, partly in Chinese, explain that the payload goes in
                            // Data.MQMessage and the reply id comes back in Data.MQResult.
                            if(Message!=null)
                            {
                                string mqMid = _task.SendMessage(Message);
                                res2.Info($"successfully PUT a message #" + mqMid + $" to {Name}."); 
                                message.Data["MQResult"] = mqMid;
                            }
                            else
                            {
                                res2.Info("MQ Message is null."); 
                                res2.Info("请将需要发送的消息按照$.Data.MQMessage = 消息内容  的格式填写，消息将通过消息体MQMessage进行发送.");
                                res2.Info("返回消息通过$.Data.MQResult 进行返回.");
                            }
                            context.Log(res2);
                        }
                        else
                        {
                            // A failed check returns early, so Status is not set to Completed.
                            message.IsSuccess = false;
                            return;
                        }
                    }
                    else
                    {
                        context.Info("message data size is null, skip to execute");
                    }

                    // Reached after a send, after a missing MQMessage, or when the data is null.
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
    }
}
