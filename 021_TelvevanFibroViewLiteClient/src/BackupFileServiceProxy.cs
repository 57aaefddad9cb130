/*
 * Asks the backup service to move folders and files into the backup folder, and to start or end
 * the scheduled backup task. Each method posts an empty body to its own path under the inherited
 * Url and awaits the reply. Only an exception thrown by the web client reaches the caller.
 */
using System;
using System.Threading.Tasks;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    public class BackupFileServiceProxy : DataServiceProxy, IBackupFileServiceProxy
    {
        private readonly IWebClient _http;
        private readonly IServiceManager _serviceManager;

        public BackupFileServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// 将文件夹及文件移动到备份文件夹
        /// </summary>
        /// <returns></returns>
        public async Task MoveToBackupForDirectory()
        {
            // The response is stored but never inspected, so a reply flagged with an error still
            // completes normally.
            var resp = await _http.Post<object>(Url + "/MoveToBackupForDirectory", null);
        }

        /// <summary>
        /// 开始启动备份计划任务
        /// </summary>
        /// <returns></returns>
        public async Task BeginBackUp()
        {
            var resp = await _http.Post<object>(Url + "/BeginBackupTask", null);
        }

        /// <summary>
        /// 结束备份任务
        /// </summary>
        /// <returns></returns>
        public async Task EndBackUp()
        {
            var resp = await _http.Post<object>(Url + "/EndBackupTask", null);
        }
    }
}
