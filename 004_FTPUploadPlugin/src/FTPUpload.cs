/*
 * Stages an exam's source file and starts FTP uploads of the staged files when an exam is saved or
 * printed. OnExecute checks an enable flag, then runs MoveToFtpStaging before Upload, so the new
 * file is already in the staging folder when Upload scans it. Staging either copies from the
 * server workspace's backup root or downloads from a configured base URL and moves the result in.
 * A static queue, keyed by full file path, tracks uploads across executions. Its completion
 * callback deletes a file only after a successful upload, so files that fail stay in staging.
 */
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Plugin;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace FTPUploadPlugin
{
    public class FTPUpload : IPlugin, IPluginMetaDataProvider
    {
        /// <summary>
        /// The expression-bodied property builds a new PluginMetaData on every access, so each call
        /// to Get returns a separate instance.
        /// </summary>
        public static PluginMetaData Meta => new PluginMetaData()
        {
            ID = "FTPUpload",
            Description = "Upload exam to ftp",
            Enabled = true,
            EventType = PluginEventType.ExamSave | PluginEventType.ExamPrint, 
            Acl = AclEnum.CanConfigure,
        };

        public PluginMetaData Get()
        {
            return Meta;
        }

        /// <summary>
        /// Static, so every plugin instance shares it, and queued uploads can outlive the OnExecute
        /// call that started them.
        /// </summary>
        private static TaskQueue _ftpQueue = new TaskQueue();

        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            try
            {
                var enabled = context.Configuration.GetValue<bool>("Plugin.FTPUpload.Enabled");

                context.Log.Info($"FTPUpload plugin is configurated as Enabled={enabled}");
                if (enabled)
                {
                    context.Log.Info($"Start execute FTPUpload");
                    //copy to local ftp staging
                    await MoveToFtpStaging(context);

                    //ftp
                    await Upload(context);

                    // "OK" means uploads were handed to the queue, not that they finished; Upload
                    // awaits nothing, and the outcome is only logged later by the queue callbacks.
                    callback?.Invoke(new { result = $"OK" });
                    context.Log.Info($"FTPUpload plugin executed, would process at backgroud");
                }
                else
                {
                    context.Log.Info($"FTPUpload plugin is configurated as Disabled, skip FTPUpload.");
                }
            }
            catch(Exception ex)
            {
                // Failures in staging or in reading configuration land here, and Upload is then
                // skipped for this run even if other staged files are waiting.
                callback?.Invoke(new { result="Error", message = ex.Message});
                context.Log.Error(ex);
            }

        }


      

        /// <summary>
        /// Move to staging
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task MoveToFtpStaging(PluginContext context)
        {
            // With no source there is nothing to stage, but OnExecute still goes on to upload
            // whatever is already in the staging folder.
            var examSource = context?.Exam?.Source;
            if (string.IsNullOrEmpty(examSource))
                return;

            var ws = context.Workspace;
            var ftpDir = EnsureFtpStagingDirectory(context);
            if (ServerWorkspaceAvailable(context))
            {
                //fast copy from local backup file folder
                var sws = ws as IServerWorkspace;
                // The exam source is treated as a path relative to the backup root, and the copy
                // keeps the same relative name under the staging folder.
                var sourcePath = Path.Combine(sws.BackupRoot.FullName, examSource);
                var destPath = Path.Combine(ftpDir.FullName, examSource);
                sws.Copy(sourcePath, destPath);
            }
            else
            {
                //the remote server: download, move in local
                var sourceUrl = context.Configuration.GetStringValue("Plugin.FTPUpload.ReportFileBaseUrl") + "/" + examSource;
                // The download lands in a temporary file, which is then moved into staging under
                // the exam's source name.
                var tempPath = await context.WebClient.DownloadFile(sourceUrl);
                ws.Move(tempPath, Path.Combine(ftpDir.FullName, examSource));
            }
        }

        /// <summary>
        /// Upload to ftp and delete thoese successfully upload grom the staging
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task Upload(PluginContext context)
        {
            //staging directory
            var dir = EnsureFtpStagingDirectory(context);

            //filter
            var filter = context.Configuration.GetStringValue("Server.ExamMonitor.FibxFilter");

            //files
            var files = dir.GetFiles(filter, SearchOption.TopDirectoryOnly) ?? Enumerable.Empty<FileInfo>();
            // Only files that match the exam monitor's filter are uploaded; other files in the
            // staging folder are left untouched.
            context.Log.Info($"{files?.Count()} fibxs loaded and to-be-FTP from {dir.FullName}");

            //conect
            var server = context.Configuration.GetStringValue("Plugin.FTPUpload.Server");
            var username = context.Configuration.GetStringValue("Plugin.FTPUpload.Username");
            var pwd = context.Configuration.GetStringValue("Plugin.FTPUpload.Password");
            var domain = context.Configuration.GetStringValue("Plugin.FTPUpload.Domain");

            //upload tasks
            foreach (var fibx in files)
            {
                try
                {
                    context.Log.Info($"FTPUpload start, fibx file=" + fibx.FullName);

                    // If a file from an earlier run is still queued, no second upload of the same
                    // path is requested.
                    if(!_ftpQueue.InQueue(fibx.FullName))
                    {
                        var uploadTask = context.WebClient.UploadFileFtp($"{server}/{fibx.Name}", fibx.FullName, username, pwd, domain);

                        // The lambda captures this iteration's fibx and uploadTask. It acts only
                        // when the callback state equals this file's full path.
                        _ftpQueue.Enqueue(fibx.FullName, uploadTask, (state) =>
                        {
                            //state is name
                            if (state == fibx.FullName)
                            {
                                var result = uploadTask.Result;
                                if (!result.HasError)
                                {
                                    context.Log.Info($"FTPUpload Success, fibx file=" + fibx.FullName);
                                    fibx.Delete();
                                    context.Log.Info($"fibx file removed from FtpStaging, fibx file=" + fibx.FullName);
                                }
                                else
                                {
                                    context.Log.Error($"FTPUpload Error, fibx file=" + fibx.FullName + ", the file is kept in FtpStaging." + $" error=" + result.Error);
                                }
                            }

                        });
                    }
                }
                catch (Exception ex)
                {
                    context.Log.Error($"FTPUpload Error, fibx file=" + fibx.FullName, ex);
                    // Removing the entry after a failure lets a later run request the upload for
                    // this file again.
                    _ftpQueue.Dequeue(fibx.FullName);
                }
            }
        }


        /// <summary>
        /// Gets or create directory under root
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private DirectoryInfo EnsureFtpStagingDirectory(PluginContext context)
        {
            var path = string.Empty;
            try
            {
                // A failed read of the setting is treated the same as an empty one, and both fall
                // back to the default folder.
                path = context.Configuration.GetStringValue("Plugin.FTPUpload.StagingFolder");
            }
            catch
            {
                path = string.Empty;
            }

            if (string.IsNullOrEmpty(path))
            {
                // CreateSubdirectory returns the existing directory if "ftpstaging" is already
                // there, so repeated calls are harmless.
                return context.Workspace.Root.CreateSubdirectory("ftpstaging");
            }
            else
            {
                return context.Workspace.EnsureDirectory(path);
            }              
        }

        private bool ServerWorkspaceAvailable(PluginContext context)
        {
            // The type test is false for a null context or workspace, so such a context takes the
            // download path.
            return context?.Workspace is IServerWorkspace;
        }


    }
}
