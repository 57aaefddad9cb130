/*
 * Writes one file per outbound message, either from base64 text in the message data or from
 * rendered text content. The file goes to a destination folder and relative path taken from the
 * setting, both rendered as DotLiquid templates against the message data. Process first loads the
 * shared FileWriterTask with bytes and paths. It then rejects relative paths that escape the
 * folder, optionally probes write access, and executes the write. The outcome is recorded on the
 * message as IsSuccess, Status and an "Error" entry. Because the single task instance holds
 * per-message state, each call overwrites the values left by the previous one.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using Telvevan.FibroViewLite.Connectivity.Tasks.IO;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    /// <summary>
    /// 文件写入处理器
    /// 将业务数据的文件字段写成为文件
    /// 用以将外部传入的Base64字段写成文件
    /// </summary>
    class FileWriter : IOutBoundProcessor
    {
        /// <summary>
        /// Shared by all calls; SettingTask replaces its bytes, folder and relative path each time
        /// a message is processed.
        /// </summary>
        private readonly FileWriterTask _task;

        public string Name => "OutBound.FileWriter";

        public FileWriterSetting Setting { get; }

        public OutBoundMethod Type => OutBoundMethod.FileWriter;

        public FileWriter(FileWriterSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _task = new FileWriterTask(setting);
        }

        public Task Process(ChannelContext context, JobMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            return Task.Run(() =>
            {
                // Must run first, since the path check and every log line read the values it sets.
                // It also decodes the file bytes, so invalid base64 throws here and faults the
                // task before any status is set.
                SettingTask(context, message);
                // Rejects paths that leave the destination folder, e.g. folder C:\out with
                // "..\x.txt" resolves to C:\x.txt and fails. An FTP or SFTP folder is a URL, not a
                // local path: its relative path alone is judged, against a folder of its own.
                bool remote = Setting.FileTarget == OutFileTarget.FtpUpload || Setting.FileTarget == OutFileTarget.SFTP;
                if (!IsInsideFolder(remote ? null : _task.DestinationFolder, _task.RelativeFilePath))
                {
                    message.IsSuccess = false;
                    message.Status = JobStatus.Error;
                    context.NewChannelLog(message.ID, Name).Error("Invalid file path：" + _task.DestinationFolder + _task.RelativeFilePath);
                    message.IsExitKeyAdd("Error", "[Error]:Invalid file path：" + _task.DestinationFolder + _task.RelativeFilePath);
                    return;
                }
                // When the check is skipped, probe stays null, but testWrite is then true, so the
                // else branch that reads probe is never reached with null.
                ITaskResult probe = Setting.SkipWriteAccessCheck ? null : _task.CanExecute();
                bool testWrite = Setting.SkipWriteAccessCheck || probe.IsSuccess;
                if (testWrite)
                {
                    context.NewChannelLog(message.ID, Name).Info("Start to upload file：" + _task.DestinationFolder + _task.RelativeFilePath);
                    // On success the message is marked Finished; on failure the task result's text
                    // is appended to both the log and the "Error" entry.
                    var rst = _task.Execute();
                    if (rst.IsSuccess)
                    {
                        //通道设置为完成
                        message.IsSuccess = true;
                        //设置Job完成
                        message.Status = JobStatus.Finished;
                        context.NewChannelLog(message.ID, Name).Info("Success to upload file：" + _task.DestinationFolder + _task.RelativeFilePath);
                    }
                    else
                    {
                        message.IsSuccess = false;
                        message.Status = JobStatus.Error;
                        context.NewChannelLog(message.ID, Name).Error("Failure to upload file：" + _task.DestinationFolder + _task.RelativeFilePath + Environment.NewLine + (rst.ToString()));
                        message.IsExitKeyAdd("Error", "[Error]:Failure to upload file：" + _task.DestinationFolder + _task.RelativeFilePath + Environment.NewLine + (rst.ToString()));
                    }
                }
                else
                {
                    message.IsSuccess = false;
                    message.Status = JobStatus.Error;
                    context.NewChannelLog(message.ID, Name).Error("Failure to upload file：" + _task.DestinationFolder + _task.RelativeFilePath + Environment.NewLine + (probe.ToString()));
                    message.IsExitKeyAdd("Error", "[Error]:Failure to upload file：" + _task.DestinationFolder + _task.RelativeFilePath + Environment.NewLine + (probe.ToString()));
                }
            });
        }

        /// <summary>
        /// 从消息提取信息，设置上传信息
        /// </summary>
        private void SettingTask(ChannelContext context, JobMessage message)
        {

            var data = message.Data;
            var fileBytes = GetFileBytes(context, message);
            string destinationFolder = Setting.DestinationFolder;
            string relativeFilePath = Setting.RelativeFilePath;
            // Only non-empty settings are rendered; a null or empty folder or path is passed to
            // the task unchanged.
            if (!string.IsNullOrEmpty(destinationFolder))
            {
                destinationFolder = DotLiquid.Template.Parse(destinationFolder).Render(DotLiquid.Hash.FromDictionary(data));
            }
            if (!string.IsNullOrEmpty(relativeFilePath))
            {
                relativeFilePath = DotLiquid.Template.Parse(relativeFilePath).Render(DotLiquid.Hash.FromDictionary(data));
            }

            _task.SourceFileBytes = fileBytes;
            _task.RelativeFilePath = relativeFilePath;
            _task.DestinationFolder = destinationFolder;
        }

        /// <summary>
        /// 判断相对路径是否位于目标文件夹之内
        /// </summary>
        private static bool IsInsideFolder(string folder, string relativePath)
        {
            // An empty relative path names the folder itself, so it is accepted.
            if (string.IsNullOrEmpty(relativePath))
                return true;
            try
            {
                // A null folder, which is used for FTP and SFTP targets, falls back to the
                // process's current directory as the base.
                string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
                // Leading slashes are stripped so "/a.txt" is joined under the base instead of
                // replacing it. A path that is still rooted after trimming, such as "D:\a.txt", is
                // rejected.
                string trimmed = relativePath.TrimStart('\\', '/');
                if (System.IO.Path.IsPathRooted(trimmed))
                    return false;
                string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, trimmed));
                // A trailing separator is ensured so that base "C:\out" gives prefix "C:\out\",
                // and "C:\outside\a.txt" does not pass the prefix test.
                string prefix = basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) || basePath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString())
                    ? basePath
                    : basePath + System.IO.Path.DirectorySeparatorChar;
                // Comparison ignores case, so "C:\OUT\a.txt" counts as inside "C:\out".
                return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath or Combine cannot handle, for example ones with illegal
                // characters, are treated as outside.
                return false;
            }
        }

        /// <summary>
        /// 获得文件写入内容
        /// 根据真实情况选择不同写入
        /// </summary>
        private byte[] GetFileBytes(ChannelContext context, JobMessage message)
        {
            // Attachment data comes from the "REPORT" field, or from ExtractFileExpression when it
            // is set; either result must be base64 text.
            if (Model.FileType.AttachmentData == Setting.FileType)
            {
                ///表示提取自REPORT字段中的内容
                ///BASE64编码
                string base64 = message.Data.GetStringValue("REPORT");
                //如果设置了写入表达式，则优先使用写入表达式
                if (!string.IsNullOrEmpty(Setting.ExtractFileExpression))
                {
                    base64 = DotLiquid.Template.Parse(Setting.ExtractFileExpression).Render(DotLiquid.Hash.FromDictionary(message.Data));
                }
                // A missing value yields no bytes; non-base64 text makes Convert.FromBase64String
                // throw a FormatException.
                if (base64 == null)
                    return null;
                return Convert.FromBase64String(base64);
            }
            else if (Model.FileType.Text == Setting.FileType)
            {
                //按设置构建写入内容
                var content = DotLiquid.Template.Parse(Setting.Content).Render(DotLiquid.Hash.FromDictionary(message.Data));
                if (!string.IsNullOrEmpty(content))
                {
                    return Encoding.UTF8.GetBytes(content);
                }
            }
            // Text content that renders empty, and any other file type, give null bytes, which are
            // handed to the task as they are.
            return null;
        }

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
