/*
 * Turns files dropped into a configured folder into job messages for the channel, then moves each
 * file into the channel's backup folder. Start first reads every file already in the folder, then
 * starts a FileSystemWatcher whose Created events send new files through the same read, enqueue
 * and move steps on a background task. Excel content is read into objects and serialized to JSON;
 * any other content type is read as plain text. A static table of recent event times per path
 * suppresses repeated Created events. MoveToBackup depends on the backup folder that Start
 * resolves, so Start must run before any file is handled.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    /// <summary>
    /// ContentType decides how a file is read: Excel goes through the Excel helper and JSON
    /// serialization, and every other value is read as raw text.
    /// </summary>
    public class FileSystemListenerSetting
    {
        public string Path { get; set; }

        public string FileFilter { get; set; }

        public ContentTypes ContentType { get; set; }
    }
    public class FileSystemListener : IPollingListener
    {
        private ChannelContext _context;
        private ILogger _log;

        private FileSystemWatcher _fsw;
        /// <summary>
        /// Resolved in Start from the channel context; MoveToBackup reads its FullName, so a move
        /// attempted before Start has run fails and is only logged.
        /// </summary>
        private DirectoryInfo _backupFolder;

        public string Name => "InBound.FileSystemListener";

        public InBoundMethod Type => InBoundMethod.File;

        public FileSystemListenerSetting Setting { get; }

        public FileSystemListener(FileSystemListenerSetting setting)
        {
            Setting = setting;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Always returns an empty sequence; this listener produces messages only from Start's
        /// folder scan and the watcher's Created events.
        /// </summary>
        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            return Enumerable.Empty<JobMessage>();
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
        }

        /// <summary>
        /// Runs in order: validate the path, create the folder if missing, drain the files already
        /// present, then enable the watcher; any exception outside the per-file handling is
        /// reported to the channel and logged, and the watcher is then left off.
        /// </summary>
        public void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<ILogger>();

            string path = Setting.Path;
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    context.Error("path can not be empty.");
                    return;
                }
                //修改了一个bug:在检查文件时，文件源文件夹地址时出现“隐形字符(时场景U+202A)”
                //原因：amqp文本转换过来，导致我们调用源生代码时会出现这个乱字符串，格式化一下地址就可以正常读取
                path = path.Replace("\u202A", "");

                // The folder is created when missing so the scan finds an empty directory and the
                // FileSystemWatcher constructor, which needs an existing directory, does not
                // throw.
                var di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    di.Create();
                }

                // A null filter becomes "*" for this scan, so every top-level file is read;
                // subfolders are not searched.
                var files = di.GetFiles(Setting.FileFilter ?? "*", SearchOption.TopDirectoryOnly);
                _backupFolder = context.GetChannelBackupFolder();
                // One channel log covers the whole scan and its id is committed again after each
                // file.
                var clog = _context.NewChannelLog(null, Name);
                foreach (var file in files)
                {
                    try
                    {
                        if (Setting.ContentType == ContentTypes.Excel)
                        {

                            var msg = JobMessage.NewArrive(Newtonsoft.Json.JsonConvert.SerializeObject(
                                EPPlusExcelHelper.ReadFromExcel<object>(file.FullName)),
                                contentType: Setting.ContentType);

                            // The enqueue task is not awaited; the message already holds the
                            // content read from the file, so the file can be moved straight after.
                            _context.EnqueueMessage(msg).Forget(_log);
                        }
                        else
                        {
                            using (var stream = file.OpenRead())
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    var msg = JobMessage.NewArrive(reader.ReadToEnd(),
                                    contentType: Setting.ContentType);
                                    _context.EnqueueMessage(msg).Forget(_log);
                                }
                            }
                        }

                        // Moving the file out of the watched folder keeps a later Start scan from
                        // reading it a second time.
                        MoveToBackup(file, file.Name);
                    }
                    catch (Exception ex)
                    {
                        // A failing file is reported and the loop goes on with the next one; that
                        // file stays in the folder and will be read again on the next Start.
                        context.Error($"Error loading file {file.Name} from {path}", ex);
                        _log.Error(ex);
                    }

                    _context.CommitLog(clog.ClogId).Forget(_log);
                }

                // The watcher is built only on the first Start and reused; later calls only
                // re-enable it, so they keep the first call's path and filter.
                if (_fsw == null)
                {
                    _fsw = new FileSystemWatcher(path);
                    _fsw.Filter = Setting.FileFilter;
                    _fsw.Created += _fsw_Created;
                    _fsw.Error += _fsw_Error;
                }
                _fsw.EnableRaisingEvents = true;
                _log.Info($"FileSystemListener started at {DateTime.Now}");
                return;
            }
            catch (Exception ex)
            {
                context.Error($"Error loading files from {path}", ex);
                _log.Error(ex);
                return;
            }
        }

        private void _fsw_Error(object sender, ErrorEventArgs e)
        {
            _context.Error("File_System_Watcher_Error", e.GetException());
        }

        /// <summary>
        /// Static, so every instance shares it: it maps a file's full path to the time of the last
        /// Created event seen for it.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> _dic = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Events that are not duplicates run on a background task: wait until the file can be
        /// opened exclusively, read it the same way as the startup scan, enqueue it, then move it
        /// to backup; an exception inside the task is passed to Forget and the file stays in place.
        /// </summary>
        private void _fsw_Created(object sender, FileSystemEventArgs e)
        {
            if (!IsDuplicatedEvent(e))
            {
                Task.Factory.StartNew(async () =>
                {
                    await WaitFileRelease(e.FullPath, 60000);

                    _context.Info($"Load file from {e.FullPath}");
                    if (Setting.ContentType == ContentTypes.Excel)
                    {
                        var msg2 = JobMessage.NewArrive(Newtonsoft.Json.JsonConvert.SerializeObject(
                                EPPlusExcelHelper.ReadFromExcel<object>(e.FullPath)),
                                contentType: Setting.ContentType);
                        _context.EnqueueMessage(msg2).Forget(_log);
                    }
                    else
                    {
                        var msg = JobMessage.NewArrive(File.ReadAllText(e.FullPath), contentType: Setting.ContentType);
                        _context.EnqueueMessage(msg).Forget(_log);
                    }

                    MoveToBackup(new FileInfo(e.FullPath), e.Name);
                    return;
                }).Unwrap().Forget(_log);
            }
        }

        /// <summary>
        /// Every call records the current time, including calls that return true, so the window
        /// restarts on each event: events for one path at 0 s, 3 s and 7 s give false, true, true,
        /// because 7 − 3 = 4 s is still under 5 s.
        /// </summary>
        private static bool IsDuplicatedEvent(FileSystemEventArgs e)
        {
            var originDate = DateTime.MinValue;
            var current = DateTime.Now;

            if (_dic.TryGetValue(e.FullPath, out originDate))
            {
                // if the last event is less than 5 seconds old, treat this one as a duplicate
                if (current - originDate < TimeSpan.FromSeconds(5))
                {
                    _dic.AddOrUpdate(e.FullPath, current, (k, v) => current);
                    return true;
                }
            }

            _dic.AddOrUpdate(e.FullPath, current, (k, v) => current);
            return false;
        }

        /// <summary>
        /// Tries to open the file for read and write with no sharing; on IOException it waits 500
        /// ms and calls itself with the time left. With a 60000 ms timeout and a failure at about 0
        /// ms, the next call gets about 59500 ms. A missing file counts as released and returns
        /// true at once.
        /// </summary>
        private async Task<bool> WaitFileRelease(string path, double timeout = 2000)
        {
            var startTime = DateTime.Now;
            var fileOpened = true;
            try
            {
                if (File.Exists(path))
                {
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) ;
                }
            }
            catch (IOException)
            {
                fileOpened = false;
            }
            var currentTime = (DateTime.Now - startTime).TotalMilliseconds;

            if (!fileOpened && currentTime < timeout)
            {
                await Task.Delay(500);
                currentTime = (DateTime.Now - startTime).TotalMilliseconds;
                _log.Info($"FileSystemListener wait, file in use or not ready, wait {currentTime:f2}ms with timout left {timeout - currentTime:f2}ms. file = {path}");
                return await WaitFileRelease(path, timeout - currentTime);
            }
            return fileOpened;
        }

        private void MoveToBackup(FileInfo file, string newName)
        {
            try
            {
                var sourcePath = file.FullName;
                var bFolder = _backupFolder.FullName;

                // The target keeps the incoming name; when a file of that name is already in
                // backup, Replace keeps the older copy under the same name plus a dot and a
                // fourteen-digit timestamp, and if Replace throws, the older copy is deleted and
                // the file is moved over it.
                var destPath = new FileInfo(Path.Combine(bFolder, newName ?? file.Name));
                if (destPath.Exists)
                {
                    try
                    {
                        file.Replace(destPath.FullName, destPath.FullName + "." + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
                    }
                    catch (Exception ex)
                    {
                        destPath.Delete();
                        file.MoveTo(destPath.FullName);
                    }
                }
                else
                {
                    file.MoveTo(destPath.FullName);
                }
                _log.Info(newName + " moved to backup location [" + bFolder + "]");
            }
            catch (Exception ex)
            {
                // Move failures are only logged, so the caller goes on and the file stays in the
                // watched folder.
                _log.Error("Error moving " + newName + " to backup location", ex);
            }
        }

        public void Stop()
        {
            if (_fsw != null)
                _fsw.EnableRaisingEvents = false;
            _log.Info($"FileSystemListener stopped at {DateTime.Now}");
        }
    }
}
