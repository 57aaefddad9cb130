/*
 * Writes an in-memory byte array to one of four destination kinds chosen by
 * FileWriterSetting.FileTarget: a local folder, a Windows network share, an FTP server or an SFTP
 * server. The constructor copies DestinationFolder and RelativeFilePath from the setting, and
 * callers set SourceFileBytes before running the task. CanExecute calls TestAccess, which sends
 * the destination folder to a per-target probe, and then adds checks for an undefined target and
 * missing bytes. Execute builds the destination path with GetDestinationFilePath and hands it to a
 * per-target copy routine. SFTP is the exception: it gets the bare relative path, and the folder
 * URI travels in the credential's Domain.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.IO
{
    public class FileWriterTask : ITask
    {
        public string Name
        {
            get
            {
                // Example: a task that writes to the local machine is named
                // FileWriterTask[CurrentMachine].
                return string.Format("{0}[{1}]", nameof(FileWriterTask), Setting.FileTarget);
            }
        }
        public FileWriterSetting Setting { get; }
        /// <summary>
        /// The source file content.
        /// </summary>
        public byte[] SourceFileBytes { get; set; }
        public string RelativeFilePath { get; set; }
        /// <summary>
        /// Both properties start from the setting but remain settable. TestAccess and
        /// GetDestinationFilePath read these properties, while the SFTP branch of Execute reads
        /// Setting.DestinationFolder directly.
        /// </summary>
        public string DestinationFolder { get; set; }
        public FileWriterTask(FileWriterSetting setting)
        {
            // A null setting throws here, and Setting has no setter, so it is non-null for the
            // rest of the object's life.
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            DestinationFolder = Setting.DestinationFolder;
            this.RelativeFilePath = setting.RelativeFilePath;
        }
        /// <summary>
        /// Probes only the destination folder, not the final file path, and appends each probe's
        /// TaskItem to one result. A target outside the four known cases adds no item; CanExecute
        /// reports that case.
        /// </summary>
        internal ITaskResult TestAccess()
        {
            TaskResult result = new TaskResult();
            if (Setting == null)
            {
                return result.Error($"FileWriterSetting is null.");
            }
            if (string.IsNullOrEmpty(this.DestinationFolder))
            {
                return result.Error($"DestinationFolder is null.");
            }
            string destPath = this.DestinationFolder;

            switch (Setting.FileTarget)
            {
                case OutFileTarget.CurrentMachine:
                    result.Append(CanWriteAccessLocalFolder(destPath));
                    break;
                case OutFileTarget.ShareFolder:
                    result.Append(CanWriteAccessShareFolder(destPath, Setting.LoginUser, Setting.LoginPass));
                    break;
                case OutFileTarget.FtpUpload:
                    result.Append(CanWriteAccessFtpFolder(destPath, Setting.LoginUser, Setting.LoginPass));
                    break;
                case OutFileTarget.SFTP:
                    result.Append(CanWriteAccessSFTPFolder(destPath, Setting.LoginUser, Setting.LoginPass));
                    break;
                default:
                    break;
            }
            return result;
        }
        public ITaskResult CanExecute()
        {
            ITaskResult result = TestAccess();

            // TestAccess has already run at this point, so an undefined target gets a result that
            // holds no probe item, only this error.
            if (!Enum.IsDefined(typeof(OutFileTarget), Setting.FileTarget))
            {
                return result.Error($"{Setting.FileTarget} is not supported.", null);
            }
            // Only null is rejected here; an empty array passes. The SFTP copy later treats an
            // empty array as nothing to do.
            if (this.SourceFileBytes == null)
            {
                return result.Error($"SourceFile is null.", null);
            }
            return result;
        }
        /// <summary>
        /// destinationFolderPath receives the full destination file path from
        /// CopyFileToLocalMachine. The bytes are first written to a temp file, and that file is
        /// then moved onto the path.
        /// </summary>
        private void MoveFile(byte[] fileData, string destinationFolderPath)
        {
            // The file is staged under a random name directly in the temp folder, so subfolders
            // in RelativeFilePath and a blank RelativeFilePath do not affect staging.
            string tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllBytes(tempFilePath, fileData);
            string pathDest = destinationFolderPath;

            if (File.Exists(tempFilePath))
            {
                if (!File.Exists(pathDest))
                {
                    File.Move(tempFilePath, pathDest);
                }
                else
                {
                    // File.Move does not overwrite an existing file, so the old destination file
                    // is deleted first.
                    File.Delete(pathDest);
                    File.Move(tempFilePath, pathDest);
                }
            }
            else
            {
                // If the staged file is missing, the bytes are written directly to the path
                // computed from the current properties.
                File.WriteAllBytes(GetDestinationFilePath(), fileData);
            }
        }
        /// <summary>
        /// SourceFileBytes is not checked here; CanExecute is where null bytes are reported.
        /// </summary>
        public ITaskResult Execute()
        {
            // File to be copied.
            byte[] sourceFileBytes = this.SourceFileBytes;
            string destFile = this.GetDestinationFilePath();
            NetworkCredential networkCred = null;
            switch (Setting.FileTarget)
            {
                case OutFileTarget.CurrentMachine:
                    return CopyFileToLocalMachine(sourceFileBytes, destFile);

                case OutFileTarget.ShareFolder:
                    networkCred = new NetworkCredential(this.Setting.LoginUser, this.Setting.LoginPass);
                    return CopyFileToShareFolder(sourceFileBytes, destFile, networkCred);

                case OutFileTarget.FtpUpload:
                    networkCred = new NetworkCredential(this.Setting.LoginUser, this.Setting.LoginPass);
                    return CopyFileToFtpFolder(sourceFileBytes, destFile, networkCred, this.Setting.FtpRetryTimes);

                // SFTP receives RelativeFilePath, not joined with any folder, as the remote path.
                // The destination folder rides in the credential's Domain, and
                // CopyFileToSftpFolder parses it as a URI only for host and port.
                case OutFileTarget.SFTP:
                    networkCred = new NetworkCredential(this.Setting.LoginUser, this.Setting.LoginPass, this.Setting.DestinationFolder);
                    return CopyFileToSftpFolder(sourceFileBytes, RelativeFilePath, networkCred, this.Setting.FtpRetryTimes);
                default:
                    return new TaskResult().Error($"{Setting.FileTarget} is not supported, nothing to be executed.");
            }
        }
        /// <summary>
        /// Reads the folder's ACL and succeeds only when some rule grants all three write rights
        /// together and no rule denies all three. A rule that grants or denies just some of them is
        /// ignored. Rules for every identity count, not only those of the current user. If reading
        /// the ACL throws NotSupportedException, the result falls back to CanCreateFile.
        /// </summary>
        private TaskItem CanWriteAccessLocalFolder(string folderPath)
        {
            const string errMessage = "LocalFolder can NOT write access, path: ";
            try
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                System.Security.AccessControl.DirectorySecurity acl = di.GetAccessControl();
                System.Security.AccessControl.FileSystemRights writeRights = System.Security.AccessControl.FileSystemRights.Write
                    | System.Security.AccessControl.FileSystemRights.WriteData
                    | System.Security.AccessControl.FileSystemRights.WriteAttributes;

                if (null != acl)
                {
                    System.Security.AccessControl.AuthorizationRuleCollection authRules = acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                    if (null != authRules)
                    {
                        bool hasAllow = false;
                        bool hasDeny = false;

                        // Loop through each authorization rule.
                        foreach (System.Security.AccessControl.FileSystemAccessRule rule in authRules)
                        {
                            // Example: a FullControl rule contains Write, WriteData and
                            // WriteAttributes, so the masked value equals writeRights. A rule with
                            // only WriteData masks to WriteData and is skipped.
                            if ((writeRights & rule.FileSystemRights) == writeRights)
                            {

                                if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                                {
                                    // If the current rule is an Allow rule, then set the hasAllow flag
                                    // to TRUE. We do not return TRUE yet, because we must first check to
                                    // see if any of the other rules deny write access.
                                    hasAllow = true;
                                }
                                else if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny)
                                {
                                    // If the current rule is a Deny rule, then write access
                                    // is being denied. Set the hasDeny flag to TRUE.
                                    hasDeny = true;
                                }
                            }
                        }

                        // After going through all the rules, check to see if there is
                        // Allow access and no Deny access rules. If so, then the user can write
                        // locally.
                        // Else, the user cannot write to the directory locally.
                        if (hasAllow && !hasDeny)
                        {
                            return new TaskItem(TaskItemStatus.Success, "LocalFolder can write access, path: " + folderPath);
                        }
                    }
                }
                // Also reached when the ACL or its rule collection is null, which counts as no
                // write access.
                return new TaskItem(TaskItemStatus.Error, errMessage + folderPath);
            }
            catch (NotSupportedException) when (CanCreateFile(folderPath))
            {
                // The exception filter runs CanCreateFile before this block is chosen. If the
                // probe file cannot be created, the exception falls through to the general catch
                // below.
                return new TaskItem(TaskItemStatus.Success, "LocalFolder can write access, path: " + folderPath);
            }
            catch (Exception ex)
            {
                return new TaskItem(TaskItemStatus.Error, errMessage + folderPath, ex);
            }
        }

        /// <summary>
        /// Where folder ACLs cannot be read (Mono: GetAccessControl is not supported), a file
        /// created and deleted in the folder is the probe.
        /// </summary>
        private static bool CanCreateFile(string folderPath)
        {
            try
            {
                // The random name avoids clashing with existing files, and DeleteOnClose removes
                // the file when the using block ends, so a successful check leaves nothing behind.
                using (File.Create(Path.Combine(folderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Probes by listing the target directory, not by writing, and reports a successful listing
        /// as write access. Only WebException is caught. An invalid URI from new Uri is not caught
        /// and propagates out of TestAccess.
        /// </summary>
        private TaskItem CanWriteAccessFtpFolder(string targetPath, string loginUser, string loginPass)
        {
            string errMessage = "FtpWrite ERROR can NOT write access, path:" + targetPath + ", user=" + loginUser;
            try
            {
                FtpWebRequest ftp = (FtpWebRequest)FtpWebRequest.Create(new Uri(targetPath));
                ftp.Method = WebRequestMethods.Ftp.ListDirectory;
                ftp.Credentials = new NetworkCredential(loginUser, loginPass);
                ftp.UsePassive = this.Setting.FtpUsePassive; // Defaults to true
                ftp.KeepAlive = this.Setting.FtpKeepAlive; // Defaults to true
                FtpWebResponse response = (FtpWebResponse)ftp.GetResponse();

                response.GetResponseStream().Close();
                response.Close();

                return new TaskItem(TaskItemStatus.Success, "FtpWrite can write access, path:" + targetPath + ", user=" + loginUser);
            }
            catch (WebException ex)
            {
                FtpWebResponse response = (FtpWebResponse)ex.Response;

                FtpStatusCode? code = response?.StatusCode;

                // The response carried by the exception is closed so that its connection is
                // released.
                response?.Close();

                return new TaskItem(TaskItemStatus.Error, errMessage, ex);
            }
        }

        private TaskItem CanWriteAccessSFTPFolder(string targetPath, string loginUser, string loginPass)
        {
            TaskResult result = new TaskResult();
            SftpClient client = null;
            try
            {
                Uri uriTargetPath = new Uri(targetPath);
                string server = uriTargetPath.Host;
                int port = uriTargetPath.Port;

                using (client = new SftpClient(server, port, loginUser, loginPass))
                {
                    client.Connect();
                    client.Disconnect();
                    return new TaskItem(TaskItemStatus.Success, "SFTP can write access, path:" + targetPath + ", user=" + loginUser);
                }
            }
            catch (Exception ex)
            {
                result.Error(ex.Message);
            }
            return new TaskItem(TaskItemStatus.Error, $"SFTP can not write access, path:{targetPath}, user={loginUser}");
        }

        /// <summary>
        /// Opening and at once disposing a share connection is the whole probe. Success means the
        /// share accepted the credentials, not that a file could be written.
        /// </summary>
        private TaskItem CanWriteAccessShareFolder(string targetPath, string loginUser, string loginPass)
        {
            TaskResult result = new TaskResult();

            try
            {
                NetworkCredential networkCred = new NetworkCredential(loginUser, loginPass);
                using (ShareFolderConnection shareFolder = new ShareFolderConnection(targetPath, networkCred))
                {
                }

                return new TaskItem(TaskItemStatus.Success, "ShareFolder can write access, path:" + targetPath + ", user=" + loginUser);
            }
            catch (Exception ex)
            {
                return new TaskItem(TaskItemStatus.Error, "ShareFolder can NOT write access, path:" + targetPath + ", user=" + loginUser, ex);
            }
        }

        /// <summary>
        /// Makes up to retryTimes attempts and pauses 200 ms after each failed one; a success sets
        /// retryTimes to 0 to end the loop. Because this is a do-while, one attempt is made even
        /// when retryTimes is 0 or negative. Example: retryTimes 3 with every attempt failing logs
        /// currentRetry 3, 2 and 1, then stops. Errors from earlier attempts stay in the result
        /// even when a later attempt succeeds. Only WebException is retried.
        /// </summary>
        private TaskResult CopyFileToFtpFolder(byte[] sourceFileBytes, string destFile, NetworkCredential credential, int retryTimes)
        {
            TaskResult result = new TaskResult();
            Stream requestStream = null;
            do
            {
                try
                {
                    // Creating the parent directory is tried before every attempt, and any failure
                    // there is swallowed.
                    EnsureFtpDirectory(destFile, credential);
                    FtpWebRequest ftp = (FtpWebRequest)FtpWebRequest.Create(new Uri(destFile));
                    ftp.Method = WebRequestMethods.Ftp.UploadFile;
                    ftp.Credentials = new NetworkCredential(credential.UserName, credential.Password);
                    ftp.UsePassive = this.Setting.FtpUsePassive; // Defaults to true
                    ftp.KeepAlive = this.Setting.FtpKeepAlive; // Defaults to true
                    ftp.ContentLength = sourceFileBytes.Length;

                    requestStream = ftp.GetRequestStream();
                    requestStream.Write(sourceFileBytes, 0, sourceFileBytes.Length);
                    // The stream is detached from requestStream before it is closed, so the
                    // finally block does not close it again. Closing it completes the upload, and
                    // a WebException thrown there counts as a failed attempt.
                    Stream uploadStream = requestStream;
                    requestStream = null;
                    uploadStream.Close();

                    result.Info("FtpWrite write access, path:" + destFile + ", user=" + credential.UserName);
                    retryTimes = 0;
                }
                catch (WebException ex)
                {
                    FtpWebResponse response = (FtpWebResponse)ex.Response;
                    response?.Close();

                    result.Error($"FtpWrite ERROR, currentRetry={retryTimes} path:{destFile}, user={credential.UserName}", ex);
                    retryTimes--;
                    Thread.Sleep(200);
                }
                finally
                {
                    // Closing the request stream is what completes the FTP upload, so it is done
                    // inside try. This only releases the stream of a failed attempt before the next retry.
                    if (requestStream != null)
                    {
                        requestStream.Close();
                        requestStream = null;
                    }
                }
            } while (retryTimes > 0);

            return result;
        }

        /// <summary>
        /// Returns an empty result without connecting when there are no bytes. credential.Domain
        /// must hold the destination folder URI, and destFile is passed to UploadFile as the remote
        /// path exactly as given. One upload attempt is made. On failure an error carrying the
        /// current retry count is added, and the method returns after a 200 ms pause.
        /// </summary>
        public TaskResult CopyFileToSftpFolder(byte[] sourceFileBytes, string destFile, NetworkCredential credential, int retryTimes)
        {
            TaskResult result = new TaskResult();
            if (sourceFileBytes == null || sourceFileBytes.Length == 0)
            {
                return result;
            }

            SftpClient client = null;
            try
            {

                Uri uriTargetPath = new Uri(credential.Domain);
                string server = uriTargetPath.Host;
                int port = uriTargetPath.Port;

                using (client = new SftpClient(server, port, credential.UserName, credential.Password))
                {
                    client.Connect();
                    using (var ms = new MemoryStream(sourceFileBytes))
                    {
                        client.UploadFile(ms, destFile);
                    }
                    result.Info("SFTP upload successful, path:" + destFile + ", user=" + credential.UserName);
                    retryTimes = 0;
                    client.Disconnect();
                }
            }
            catch (SshException sshEx)
            {
                result.Error($"SFTP upload failed, currentRetry={retryTimes} path:{destFile}, user={credential.UserName}", sshEx);
                retryTimes--;
                Thread.Sleep(200);
            }
            catch (Exception ex)
            {
                result.Error($"Unexpected error during SFTP upload, path:{destFile}, user={credential.UserName}", ex);
                retryTimes--;
                Thread.Sleep(200);
            }

            return result;
        }
        private void EnsureFtpDirectory(string destFile, NetworkCredential credential)
        {
            FtpWebResponse response = null;
            Stream requestStream = null;
            try
            {
                string[] uriPaths = destFile.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries);
                                                                                                                   //确保上级目录存在

                FtpWebRequest ftp = (System.Net.FtpWebRequest)WebRequest.Create(uriPaths[0] + "//" + ((Path.GetDirectoryName(uriPaths[1])).Replace(@"\", "/")) + "/");  //in .Net, use \ instead of / inside the path
                ftp.Method = WebRequestMethods.Ftp.MakeDirectory;
                ftp.UseBinary = true;
                ftp.Credentials = new NetworkCredential(credential.UserName, credential.Password);
                response = (FtpWebResponse)ftp.GetResponse();

                requestStream = response.GetResponseStream();
                requestStream.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                //directoryAlreadyExist;
                return;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }

                if (requestStream != null)
                {
                    requestStream.Close();
                }
            }
        }
        /// <summary>
        /// Connects to the parent directory of destFile as the share name, creates that directory
        /// if it is absent, and writes the file. The connection is cancelled when the using block
        /// ends, after the write. Any exception, including a connection failure in the constructor,
        /// is returned as an error result.
        /// </summary>
        private ITaskResult CopyFileToShareFolder(byte[] sourceFileBytes, string destFile, NetworkCredential credential)
        {
            try
            {
                string directory = System.IO.Path.GetDirectoryName(destFile);
                using (ShareFolderConnection shareFolder = new ShareFolderConnection(directory, credential))
                {
                    shareFolder.EnsureDirectory(directory);
                    shareFolder.UploadFile(sourceFileBytes, destFile);
                    return new TaskResult().Info($"ShareFolder CopyFile success. from '{sourceFileBytes}' to '{destFile}'");
                }
            }
            catch (Exception ex)
            {
                return new TaskResult().Error($"ShareFolder CopyFile failed. from '{sourceFileBytes}' to '{destFile}'", ex);
            }
        }

        /// <summary>
        /// destFile is null or empty only when RelativeFilePath is blank and DestinationFolder is
        /// empty. The parent directory is created before the move, since the move needs it. Any
        /// exception, such as one from writing null bytes, becomes an error result.
        /// </summary>
        private ITaskResult CopyFileToLocalMachine(byte[] sourceFileBytes, string destFile)
        {
            TaskResult result = new TaskResult();
            if (string.IsNullOrEmpty(destFile))
            {
                return result.Error("destFile is null");
            }

            try
            {
                this.EnsureDirectory(Path.GetDirectoryName(destFile));
                this.MoveFile(sourceFileBytes, destFile);
                return result.Info($"CopyFile sucess. from '{sourceFileBytes}' to '{destFile}'");
            }
            catch (Exception ex)
            {

                return result.Error($"CopyFile failed.", ex);
            }
        }
        /// <summary>
        /// Directory.CreateDirectory also creates missing parent folders and does nothing for an
        /// existing directory, so the Exists check only skips the call.
        /// </summary>
        private void EnsureDirectory(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
        /// <summary>
        /// Trims whitespace and leading slashes or backslashes from RelativeFilePath before joining
        /// it to DestinationFolder. Without that trim, Path.Combine would treat a rooted relative
        /// path as absolute and drop the folder. Example: C:\out and \sub\a.csv give
        /// C:\out\sub\a.csv. A blank RelativeFilePath returns DestinationFolder itself.
        /// </summary>
        private string GetDestinationFilePath()
        {
            string destFile = string.Empty;
            if (!string.IsNullOrEmpty(RelativeFilePath?.Trim()))
            {
                string trimmedValue = RelativeFilePath?.Trim().TrimStart(new[] { '\\', '/' });
                destFile = System.IO.Path.Combine(DestinationFolder, trimmedValue);
            }
            else
            {
                destFile = DestinationFolder;
            }

            return destFile;
        }
    }
}
