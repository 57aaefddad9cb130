/*
 * Builds an HL7 message for each outbound job and sends it over MLLP to the configured host and
 * port, waiting at most a fixed timeout for the acknowledgement. The HL7 text comes from a message
 * template rendered against the message data, from a "Message" field, or from an "HL7Message"
 * field, depending on the template setting. After an acknowledgement arrives, the sent message is
 * archived under the workspace backup root. The job is then marked Finished. Any exception during
 * lookup, sending, timeout or archiving is caught and recorded on the message as an error.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Model;
using Polly;
using NHapiTools.Base.Net;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    /// <summary>
    /// HL7处理动作
    /// </summary>
    public class MLLPClientPublisher : IOutBoundProcessor
    {
        private IServerWorkspace _workspace;
        private ILogger _log;
        /// <summary>
        /// 编码类型
        /// </summary>
        private Encoding _encoding;

        public string Name
        {
            get { return "OutBound.MLLPClientPublisher"; }
        }

        public OutBoundMethod Type { get { return OutBoundMethod.MLLPClientPublisher; } }

        public MLLPConnectionSetting Setting { get; }

        public MLLPClientPublisher(MLLPConnectionSetting setting, IServerWorkspace workspace, ILogger log)
        {
            _log = log;
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _workspace = workspace;
            // Encoding.GetEncoding throws for an unknown encoding name, so a bad
            // ClientReceiveEncoding setting fails when the publisher is constructed.
            _encoding = Encoding.GetEncoding(setting.ClientReceiveEncoding);
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            // Process and RunOnce both reject a null message up front and run the same internal
            // path.
            await ProcessInternal(context, message);
        }

        public Task RunOnce(ChannelContext context, JobMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            return ProcessInternal(context, message);
        }

        private async Task ProcessInternal(ChannelContext context, JobMessage message)
        {
            try
            {
                context.Info(String.Format("{0}: start to process message#{1}", Name, message.ID));
                // If no source below supplies text, hl7 stays empty and the job is marked as an
                // error without sending.
                string hl7 = string.Empty;
                //获取内容配置
                if (Setting.MessageTemplateID != null)
                {
                    var data = message.Data;
                    var templateService = context.Container.Resolve<IMessageTemplateService>();
                    if (!string.IsNullOrEmpty(Setting.MessageTemplateID))
                    {
                        var messageTemplate = await templateService.GetById(Setting.MessageTemplateID);
                        if (messageTemplate != null)
                        {
                            // Null message data is replaced with an empty MessageData, so the
                            // template still renders.
                            hl7 = MessageTemplateParser.Parse(data ?? new MessageData(), messageTemplate.TemplateText, messageTemplate.TemplateEngine);
                        }
                        else
                        {
                            context.Warning($"{Name}, can not find message template id#{Setting.MessageTemplateID}");
                        }
                    }
                    else if (data.ContainsKey("Message"))
                    {
                        hl7 = data.GetStringValue("Message");
                    }
                }
                else if (message.Data.TryGetValue("HL7Message", out object value))
                {
                    hl7 = value?.ToString();
                }

                if (!string.IsNullOrEmpty(hl7))
                {
                    string result = SendWithTimeOutAsync(hl7, context);

                    context.Info("Ack message:" + Environment.NewLine + result);
                    //归档Outbound消息
                    Utility.ArchiveHL7Outbound(_workspace.BackupRoot.FullName, hl7, _log);
                    message.IsSuccess = true;
                    message.Status = JobStatus.Finished;
                }
                else
                {
                    context.Error(String.Format("No HL7 Message been sent."));
                    message.IsSuccess = false;
                    message.Status = JobStatus.Error;
                }
            }
            catch (Exception ex)
            {
                context.Error(String.Format("{0}, error occours when processing message#{1}", Name, message.ID));
                context.Error(ex.Message, ex);
                message.IsSuccess = false;
                message.Status = JobStatus.Error;
                // The exception itself is kept on the message, in addition to the error status and
                // log entries.
                message.Error = ex;
            }
        }



        /// <summary>
        /// This method blocks the calling thread until the acknowledgement arrives or the timeout
        /// expires; the default is 10 seconds.
        /// </summary>
        private string SendWithTimeOutAsync(string hl7message, ChannelContext context, int timeoutinseconds = 10)
        {
            //用源代码生成的客户端会一直卡住，换用SimpleMLLPClient方式

            SimpleMLLPClient client = new SimpleMLLPClient(Setting.Host, Setting.Port, _encoding);
            // A pessimistic Polly timeout stops waiting after the limit even though SendHL7Message
            // cannot be cancelled. ExecuteAndCapture returns the outcome instead of throwing, and
            // the timeout callback does nothing.
            var results = Policy
              .Timeout(timeoutinseconds, Polly.Timeout.TimeoutStrategy.Pessimistic, (cxt, ts, task) =>
              {
                  //will happen when timeout
              })
              .ExecuteAndCapture(() =>
              {
                  // Send errors are logged and rethrown, so they end up in FinalException along
                  // with the timeout.
                  try
                  {
                      return client.SendHL7Message(hl7message);
                  }
                  catch (Exception ex)
                  {
                      context.Error(ex.ToString());
                      throw;
                  }
              });

            // The client is disposed once the outcome is captured, whether the send succeeded,
            // failed or timed out.
            client?.Dispose();

            if (results.Outcome == OutcomeType.Failure && results.FinalException != null)
            {
                // The captured exception, such as Polly's TimeoutRejectedException on timeout, is
                // rethrown and caught by ProcessInternal.
                throw results.FinalException;
            }
            // On success the result is the acknowledgement text returned by the client.
            return results.Result;
        }

        public object GetSetting()
        {
            return Setting;
        }
    }
}
