/*
 * Sends an HTTP request for each outbound message through a single HttpTask built from the
 * setting. After a successful CanExecute, the message data is bound to the task, the request runs,
 * and the response data is checked against the configured assert script. The message succeeds only
 * if both the request and the assertion succeed. The response object is also stored on the
 * message. Every step is logged to a channel log that is committed at the end.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.Http;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    /// <summary>
    /// HTTP动作处理器
    /// </summary>
    public class HttpProcessor : IOutBoundProcessor
    {
        /// <summary>
        /// One task per processor; BindData writes each message's data onto this same instance
        /// before the request is sent.
        /// </summary>
        private readonly HttpTask _httpTask;

        public HttpProcessor(HttpSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _httpTask = new HttpTask(setting);
        }

        /// <summary>
        /// 动作名称
        /// </summary>
        public string Name => "OutBound.HttpAction";

        public OutBoundMethod Type => OutBoundMethod.Http;

        public HttpSetting Setting { get; }

        /// <summary>
        /// 处理动作
        /// </summary>
        public async Task Process(ChannelContext context, JobMessage message)
        {
            context.NewChannelLog(message.ID, Name);
            context.Info(string.Format("{0}: channel#{1} message#{2} start to process.", Name, context.ChannelId, message.ID));
            var canExecute = _httpTask.CanExecute();
            context.Log(canExecute);
            // When CanExecute fails, nothing is sent and the message is marked unsuccessful.
            if (canExecute.IsSuccess)
            {
                _httpTask.BindData(message.Data);
                context.Info(Name + ": bind context data to http settings.");
                var rst = await _httpTask.ExecuteAsync();
                context.Log(rst);
                // The assertion runs even when the request failed, so its outcome is always
                // logged; IsSuccess needs both results to be true.
                var assertRst = _httpTask.Assert(rst.Data, Setting.AssertScript);
                context.Log(assertRst);
                message.IsSuccess = rst.IsSuccess && assertRst.IsSuccess;
                if (rst.Data == null && false.Equals(rst.IsSuccess))
                {
                    // When the request failed with no response data, the entry at index Count - 1
                    // of the task's Results is stored as the error.
                    message.IsExitKeyAdd("Error", (rst as TaskResult).Results[rst.Count - 1]);
                }
                if (rst.Data != null && rst.Data is HttpResponse)
                {
                    message.IsExitKeyAdd("HttpResponse", (rst.Data as HttpResponse));
                }
            }
            else
            {
                message.IsSuccess = false;
            }
            context.Info(string.Format("{0}: message#{1} end of process.", Name, message.ID));
            // The log is committed on both branches, including when CanExecute failed and nothing
            // was sent.
            await context.CommitLog();
        }

        /// <summary>
        /// 测试运行
        /// </summary>
        public Task RunOnce(ChannelContext context, JobMessage message)
        {
            return Process(context, message);
        }

        public object GetSetting()
        {
            return Setting;
        }
    }
}
