/*
 * Handles the host's exam-finished event by sending a GET to an upload URL supplied in the event
 * parameters and handing the raw response back through the callback. The metadata registers it for
 * ExamFinished under its own ID. OnExecute first checks the same Plugin.ESCloud.Enabled flag that
 * the patient plugin uses.
 */
using System;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Plugin;

namespace ESCloudPlugin
{
    /// <summary>
    /// 这个类是ESCloud 插件的容器.
    /// 继承IPlugin 和 IPluginMetaDataProvider　并实现接口.
    /// </summary>
    public class ESCloudSyncExam : IPlugin, IPluginMetaDataProvider
    {
        public static PluginMetaData Meta
        {
            get
            {
                var meta = new PluginMetaData()
                {
                    // 插件ID ＝ "ESCloudSyncExam"，配置文件中需要根据此ID找到本插件
                    ID = "ESCloudSyncExam",

                    // 插件描述
                    Description = "Syncronize exam with ES Cloud",

                    // 是否启用本插件, 改成false，即便配置文件中配置了本插件也不会被执行
                    Enabled = true,

                    // 插件在FibroView中有相应的事件被触发时 才执行OnExecute方法。触发策略。
                    EventType = PluginEventType.ExamFinished//触发策略是：检查完成后。
                };
                return meta;
            }
        }

        /// <summary>
        /// metadata
        /// </summary>
        /// <returns></returns>
        public PluginMetaData Get()
        {
            return Meta;
        }

        /// <summary>
        /// 实际处理逻辑，当元数据中指定的事件产生时，触发本方法
        /// </summary>
        /// <param name="context">FibroView 调用此次上下文 </param>
        /// <param name="callback">回调方法，用于返回结果给FibroView</param>
        /// <returns></returns>
        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            //2.判断此插件是否启用,FibroView通过此Configuration传入。
            var esCloudEnabled = context.Configuration.GetValue<bool>("Plugin.ESCloud.Enabled");
            // When the flag is false, or when no uploadUrl parameter is present, the callback is
            // never invoked.
            if (esCloudEnabled)
            {
                if (context.Parameters.TryGetValue("uploadUrl", out var url))
                {
                    // The parameter is cast to string, so a non-string value throws an
                    // InvalidCastException. The response is requested as a plain object, and the
                    // whole response wrapper, errors included, is passed to the callback, not just
                    // its value.
                    var respRoot = await (context.WebClient.Get<object>((string)url, null));
                    callback?.Invoke(respRoot);
                }
            }
        }
    }
}
