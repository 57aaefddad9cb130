/*
 * Serves a Web API endpoint that reads the server's log file under the workspace root and returns
 * its text inside a JSON LogHttpInfo, plus an endpoint that launches a restart script. Download
 * calls GetLogFilePath, passes that path to GetData, and stores the text in the static data field,
 * which all controller instances share. The static resultTime is set once, when the type is first
 * initialized, so every response reports that moment rather than the request time.
 */
using Telvevan.Core;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Garvoza.FSConnect.LogManagementModule.http
{ 
    public class LogDownloadController : ApiController
    {
        private static string resultTime = DateTime.Now.ToString();
        private static string data = "";
        private static string signature = "";
        private IServerWorkspace _serverWorkspace;

        /// <summary>
        /// Api LogDownloadController构造函数
        /// </summary>
        /// <param name="container"></param>
        public LogDownloadController(IServiceContainer container)
        {
            // The workspace resolved here supplies the root directory that GetLogFilePath
            // searches.
            this._serverWorkspace = container.Resolve<IServerWorkspace>();
        }


        /// <summary>
        /// Api Download 下载日志
        /// </summary>
        /// <returns></returns>
        [HttpPost, AllowAnonymous]
        public async Task<IHttpActionResult> Download()
        {
            LogHttpInfo systemResponse = new LogHttpInfo();
            try
            {
                Console.WriteLine("\r\n LogWebServer: The request was received.......");

                systemResponse.ResultCode = signature;
            
                systemResponse.ResultMessage = "true" ;
                systemResponse.ResultTime = resultTime != null ? resultTime : "";

                var path = GetLogFilePath();
                // 获取log文件中的数据
                data = GetData(path);
                if (data == "")
                {
                    // An empty log, or the empty path GetLogFilePath returns when the root is
                    // missing, ends the request with a null result instead of a JSON body.
                    return null;
                }
                systemResponse.Data = data;

            }
            catch (Exception e)
            {
                // A failure while locating or reading the file lands here, so the client still
                // gets JSON, with the exception text appended to the message and Data left unset.
                systemResponse.ResultMessage = "fasle," + e.Message;
            }

            return Json<LogHttpInfo>(systemResponse);
        }

        /// <summary>
        /// Restarts the server the way the database migration does (MigratedataQuartzJob): the
        /// service's restart script script/netstart.cmd beside the server.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> RebootService()
        {
            try
            {
                await Task.Run(() =>
                {
                    // The path is built from the process's current working directory, not the
                    // workspace root, and Process.Start returns once the script is launched
                    // without waiting for it to finish.
                    Process.Start(Environment.CurrentDirectory + "/script/netstart.cmd");
                });
                return Ok(true);
            }
            catch (Exception e)
            {
                // An exception thrown by Process.Start inside Task.Run is rethrown by the await
                // and reported as a 500 response.
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// 获取log文件路径
        /// </summary>
        private string GetLogFilePath()
        {
           var mainPath =  _serverWorkspace.Root.FullName;
            if (Directory.Exists(mainPath))
            {
                DirectoryInfo folder = new DirectoryInfo(mainPath);
                // Only the first match is used, and if nothing matches, indexing the empty array
                // throws, which Download catches.
                return folder.GetFiles(Path.Combine("log", "logfile.txt"))[0].FullName;
            }
            else
            {
                return "";
            }
          

        }

        /// <summary>
        /// 打开日志文件，读取日志内容
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string GetData(string filePath)
        {
            if (filePath != "")
            {
                string log = "";

                // Sharing ReadWrite lets the file be opened while another process still holds it
                // open for writing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fileStream, System.Text.Encoding.Default))
                {
                    log = reader.ReadToEnd();
                }

                //一定要是utf-8格式字符串，不能Json接不到
                log = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetBytes(log));


                return log;
            }
            else
            {
                return "";
            }
                 
         
        }


    }
}
