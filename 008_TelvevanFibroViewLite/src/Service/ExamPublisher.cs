/*
 * Publishes exam reports as files under the workspace report root and can withdraw them again,
 * notifying the command service after each file operation. Publishing decodes a base64 payload and
 * writes it to root/patientId/examuid.ext. It then sends an UploadReport command carrying the
 * extension and the same base64 text, and returns the patient folder's URL. Recall moves the files
 * named examuid.* out of the patient folder into a recall folder, then sends a RecallReport
 * command. Each path built from patientId or examuid is checked against its parent folder before
 * use.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public interface IExamPublisher
    {
        Task<string> PublishBase64(string examid, string patientId, string fileBase64, string extension = "PDF");

        Task<bool> Recall(string examuid, string patientId);
    }

    public class ExamPublisher : IExamPublisher
    {
        private ICommandService _commandService;
        private IServerWorkspace _workspace;
        private IConnectivityService _connectivityService;
        private IConfiguration _configuration;
        private ILogger _log;

        public ExamPublisher(IConnectivityService connectivityService, ICommandService commandService, IServerWorkspace workSpace, IConfiguration configuration, ILogger log)
        {
            _log = log;
            _workspace = workSpace;
            _commandService = commandService;
            _connectivityService = connectivityService;
            _configuration = configuration;
        }

        /// <summary>
        /// Publish the report to the published location
        /// </summary>
        /// <param name="examuid"></param>
        /// <param name="patientId"></param>
        /// <param name="fileBase64"></param>
        /// <param name="extension">The extension of the file to publish, ex. PDF</param>
        /// <returns></returns>
        public async Task<string> PublishBase64(string examuid, string patientId, string fileBase64, string extension = "PDF")
        {
            // Building the path also creates the patient directory. That directory therefore
            // exists even if the base64 decode below throws a FormatException to the caller.
            var reportFilePath = GetReportPath(patientId, examuid, extension);

            // Write failures are logged inside PublishInternal and reported through its bool
            // result rather than as an exception.
            await PublishInternal(reportFilePath, System.Convert.FromBase64String(fileBase64));

            // Parameter joins the extension and the original base64 text with a colon, in the form
            // "PDF:<base64>".
            await _commandService.Send(new FsConnectCommand
            {
                Type           = CommandType.UploadReport,
                CommandName    = CommandType.UploadReport.ToString(),
                ExamUid        = examuid,
                Parameter      = extension + ":" + fileBase64
            });

            // The URL names the root folder by its Name only. A root named "reports" and patient
            // "P1" give "/reports/P1/".
            return GetReportUrl(patientId);
        }


        /// <summary>
        /// Remove the published report and send recall report command
        /// </summary>
        /// <param name="examuid"></param>
        /// <param name="patientId"></param>
        /// <returns></returns>
        public async Task<bool> Recall(string examuid, string patientId)
        {
            try
            {
                foreach (var file in GetReportToRecall(patientId, examuid))
                {
                    if (file.Exists)
                    {
                        var recallFilePath = GetRecallReportPath(patientId, examuid, file.Extension);
                        // Copying with overwrite and then deleting acts as a move, replacing any
                        // earlier recalled copy with the same target name.
                        file.CopyTo(recallFilePath, true);
                        file.Delete();
                    }
                }

                // The recall command is sent even when no report files were found.
                await _commandService.Send(new FsConnectCommand
                {
                    Type        = CommandType.RecallReport,
                    CommandName = CommandType.RecallReport.ToString(),
                    ExamUid     = examuid,
                    Parameter   = string.Empty
                });

                return true;
            }
            catch (Exception e)
            {
                // Any failure in the block is logged and returned as false instead of thrown. This
                // includes a path rejected by EnsureWithin, a file I/O error, or an error from
                // sending the command.
                _log.Error("Error during recall the report " + examuid, e);
                return false;
            }
        }

        private System.Collections.Generic.IEnumerable<FileInfo> GetReportToRecall(string patientId, string examuid)
        {
            var patientDir = $"{_workspace.ReportRoot}/{patientId}";
            EnsureWithin($"{_workspace.ReportRoot}", patientDir);

            var dir = new DirectoryInfo(patientDir);

            if (dir.Exists)
            {
                // The pattern matches every extension stored for the exam, for example both E1.PDF
                // and E1.html.
                return dir.GetFiles(examuid + ".*");
            }

            // A missing patient folder yields no files rather than an error.
            return Enumerable.Empty<FileInfo>();
        }

        private string GetReportUrl(string patientId)
        {
            return "/" + _workspace.ReportRoot.Name + "/" + patientId + "/";
        }

        private string GetReportPath(string patientId, string examuid, string ext)
        {
            var root = $"{_workspace.ReportRoot}";
            var patientDir = $"{root}/{patientId}";
            var filePath = $"{patientDir}/{examuid}.{ext}";

            EnsureWithin(root, patientDir);
            EnsureWithin(patientDir, filePath);

            _workspace.EnsureDirectory(Path.GetDirectoryName(filePath));

            return filePath;
        }

        private string GetRecallReportPath(string patientId, string examuid, string ext)
        {
            // The recall folder sits inside the report root itself, at recall/patientId.
            var recallRoot = $"{_workspace.ReportRoot}/recall";
            var patientDir = $"{recallRoot}/{patientId}";
            var filePath = $"{patientDir}/{examuid}.{ext}";

            EnsureWithin(recallRoot, patientDir);
            EnsureWithin(patientDir, filePath);

            _workspace.EnsureDirectory(Path.GetDirectoryName(filePath));

            return filePath;
        }

        private static void EnsureWithin(string baseDir, string path)
        {
            // The base gets exactly one trailing separator, so a sibling folder such as "reports2"
            // does not pass as being inside "reports".
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // For example, base C:\data\reports and path C:\data\reports/../x resolve to
            // C:\data\reports\ and C:\data\x. There is no prefix match, so this throws. The
            // comparison ignores case.
            if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Path is outside the report folder: " + path);
            }
        }

        /// <summary>
        /// Publish the report file to disk
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private async Task<bool> PublishInternal(string filePath, byte[] file)
        {
            try
            {
                // FileMode.Create overwrites an existing report with the same name. FileShare.None
                // blocks other access during the write, and the final true enables asynchronous
                // I/O.
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    await fs.WriteAsync(file, 0, file.Length);
                }

                return true;
            }
            catch (Exception e)
            {
                _log.Error("Failed to publish report", e);
                return false;
            }
        }
    }
}
