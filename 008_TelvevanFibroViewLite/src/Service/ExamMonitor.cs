/*
 * Loads exam files from the staging folder and moves each loaded file into the backup folder.
 * Start first sweeps the files already in staging, loading them one at a time. It reports them
 * together through OnNext and gathers any failures into one OnError. It then turns on a
 * FileSystemWatcher whose Created events load each new file on a background task, after waiting
 * for the writer to let go of it. Stop only switches the watcher off, so a later Start reuses it;
 * the duplicate-event table is static and shared by every instance.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Watches the staging folder and loads the exam files that arrive there
    /// </summary>
    public class ExamMonitor : IExamMonitor
    {
        /// <summary>
        /// Static, so every instance shares it; only the startup sweep takes it, around
        /// MoveToBackup.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Maps a full path to the time of the last watcher event seen for it, read and written by
        /// IsDuplicatedEvent; entries are never removed.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> _dic = new ConcurrentDictionary<string, DateTime>();

        public event EventHandler Started;

        public event EventHandler Stopped;

        private IExamLoader _loader;
        private IConfiguration _config;
        private IServerWorkspace _workspace;
        private string[] _fibxExtensions;
        private string _fibxFilter;
        private ILogger _log;
        private FileSystemWatcher _fsw;
        /// <summary>
        /// The watcher uses this fixed pattern rather than the configured filter, so IsFibxFile
        /// narrows its events further.
        /// </summary>
        private const string FileWatcher_Filter = "*.fib*";

        public ExamMonitor(IExamLoader loader, IConfiguration config, IServerWorkspace workspace, ILogger log)
        {
            _log = log;
            _loader = loader;
            _config = config;
            _workspace = workspace;
            // Both settings are read once here; the filter drives the startup sweep, while the
            // extension list is checked by IsFibxFile on every watcher event.
            _fibxFilter = _config.GetStringValue("Server.ExamMonitor.FibxFilter");
            _fibxExtensions = _config.GetValue<string[]>("Server.ExamMonitor.FibxExtensions");
        }

        public event EventHandler<ExamFileSavedEventArgs> OnSaved;

        public event EventHandler<ExamMonitorEventArgs> OnNext;

        public event EventHandler<ExamDeletedEventArgs> OnDeleted;

        public event EventHandler<ExceptionEventArgs> OnError;

        public async Task Start()
        {
            var wsRoot = _workspace.StagingRoot.FullName;
            var rootDi = new DirectoryInfo(wsRoot);
            // Only the top level of staging is scanned; subfolders are ignored.
            var fileInfos = rootDi.GetFiles(_fibxFilter, SearchOption.TopDirectoryOnly);
            try
            {
                var exams = new List<Exam>();
                var errors = new List<Exception>();
                // A foreach over a parallel query still runs its body on the enumerating thread,
                // so the loads, moves and 300 ms pauses happen one file at a time.
                foreach (var fileInfo in fileInfos.AsParallel().WithDegreeOfParallelism(3))
                {
                    try
                    {
                        // A file whose load throws is never moved, so it stays in staging and is
                        // swept again on the next Start.
                        var exam = await _loader.Load(fileInfo.FullName, null);
                        exams.Add(exam);
                        lock (_lock)
                        {
                            MoveToBackup(fileInfo, fileInfo.Name);
                        }
                        await Task.Delay(300);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                        _log.Error(ex);
                    }
                }
                // A single OnNext of type Raw carries every exam from the sweep, raised only after
                // all files have been tried.
                if (exams.Count > 0)
                {
                    OnNext?.Invoke(this, new ExamMonitorEventArgs(ExamMonitorType.Raw, exams));
                }

                if (errors.Count > 0)
                {
                    OnError?.Invoke(this, new ExceptionEventArgs(errors));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }

            // The watcher is built and wired only on the first Start; later calls just re-enable
            // it.
            if (_fsw == null)
            {
                _fsw = new FileSystemWatcher(wsRoot);
                _fsw.Filter = FileWatcher_Filter;
                _fsw.Created += FibxCreated;
                _fsw.Error += FibxError;
            }

            _fsw.EnableRaisingEvents = true;
            Started?.Invoke(this, new EventArgs());
            IsMonitoring = true;
            _log.Info($"Exam monitor started at {DateTime.Now}");
        }

        /// <summary>
        /// The destination name is newName, or the source's own name when that is null. If a backup
        /// of that name and a .bak copy both exist, the incoming file is deleted; if only the
        /// backup exists, Replace puts the incoming file in its place and keeps the old one as
        /// .bak; otherwise the file is moved. OnSaved fires with the destination path in each
        /// successful branch, the delete included, and failures go to OnError and the log without
        /// being rethrown.
        /// </summary>
        private void MoveToBackup(FileInfo file, string newName)
        {
            try
            {
                var backupRoot = _workspace.BackupRoot.FullName;
                var destFile = new FileInfo(Path.Combine(backupRoot, newName ?? file.Name));
                if (destFile.Exists)
                {
                    if (File.Exists(destFile.FullName + ".bak"))
                    {
                        File.Delete(file.FullName);
                    }
                    else
                    {
                        file.Replace(destFile.FullName, destFile.FullName + ".bak");
                    }
                }
                else
                {
                    file.MoveTo(destFile.FullName);
                }

                _log.Info(string.Concat(newName, " moved to backup location [", backupRoot, "]"));

                OnSaved?.Invoke(this, new ExamFileSavedEventArgs(destFile.FullName));
            }
            catch (Exception err)
            {
                OnError?.Invoke(this, new ExceptionEventArgs(new[] { err }));
                _log.Error("Error moving " + newName + " to backup location", err);
            }
        }

        /// <summary>
        /// Returns true when the drive holding the workspace root is used past the configured
        /// percentage; for example, 500 GB total with 100 GB free gives 400 / 500 * 100 = 80, so a
        /// limit of 75 returns true.
        /// </summary>
        private bool CanBackuoDisk()
        {
            double HDDSpacePercentage = _config.GetValue<double>("ExamMonitor.HDDSpacePercentage");//当前磁盘上限比例
            // 当前驱盘符
            DriveInfo[] drives = DriveInfo.GetDrives();
            // The drive letter is the upper-cased text before the first colon of the root path,
            // matched against each drive's name with Contains.
            string strVolume = this._workspace.Root.FullName.ToString().Split(':')?[0].ToUpper();

            if (drives != null)
            {
                foreach (DriveInfo drive in drives)
                {

                    if (drive.IsReady && drive.Name.Contains(strVolume))
                    {
                        string spaceUsageInfo = string.Format("{0}G/{1}G",
                     (drive.TotalSize - drive.TotalFreeSpace) / 1024 / 1024 / 1024, drive.TotalSize / 1024 / 1024 / 1024);

                        _log.Info($"空间占用：{spaceUsageInfo}");
                        if (Convert.ToDouble(drive.TotalSize - drive.TotalFreeSpace) / Convert.ToDouble(drive.TotalSize) * 100 > HDDSpacePercentage)
                        {
                            _log.Info($"已达到规定比例{HDDSpacePercentage}%");
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 将依赖的json 处理
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="newName"></param>
        private void MoveAdditionFileToBackup(string sourcePath, string newName)
        {
            // Moves the .json that sits beside sourcePath with the same base name, renaming it
            // after newName's base name when one is given: staging\a.fibx with newName b.fibx
            // sends staging\a.json to backup\b.json. A missing json is skipped, an existing
            // destination is kept as .bak, and failures are only logged.
            var backupRoot = _workspace.BackupRoot.FullName;
            var name = !string.IsNullOrEmpty(newName) ? Path.GetFileNameWithoutExtension(newName)
                : Path.GetFileNameWithoutExtension(sourcePath);

            var sourceJsonPath = Path.Combine(Path.GetDirectoryName(sourcePath), Path.GetFileNameWithoutExtension(sourcePath) + ".json");
            var destJsonPath = Path.Combine(backupRoot, name + ".json");

            if (!File.Exists(sourceJsonPath))
            {
                return;
            }

            try
            {
                var file = new FileInfo(sourceJsonPath);
                var destFile = new FileInfo(destJsonPath);
                if (destFile.Exists)
                {
                    file.Replace(destFile.FullName, destFile.FullName + ".bak");
                }
                else
                {
                    file.MoveTo(destFile.FullName);
                }
            }
            catch (Exception err)
            {
                _log.Error("Error moving " + destJsonPath + " to backup location", err);
            }
        }

        private void FibxError(object sender, ErrorEventArgs e)
        {
            // Watcher failures are passed on as a single-item OnError and logged; the watcher is
            // left as it is.
            OnError?.Invoke(this, new ExceptionEventArgs(new[] { e.GetException() }));
            _log.Error(e.GetException());
        }

        private void FibxDeleted(object sender, FileSystemEventArgs e)
        {
            if (IsFibxFile(e))
            {
                // The handler is captured before the 500 ms delay, so subscribers added during the
                // wait are not called; the deletion is logged for every name, matching or not.
                var handler = OnDeleted;
                Task.Factory.StartNew(() =>
                {
                    // hack for network drive issue
                    Thread.Sleep(500);
                    handler.Invoke(this, new ExamDeletedEventArgs(ExamMonitorType.Delete, new[] { e.FullPath }));
                });
            }

            _log.Info("File deleted: " + e.Name);
        }

        public bool IsMonitoring { get; private set; }

        private void FibxChanged(object sender, FileSystemEventArgs e)
        {
            // Same flow as FibxCreated, but the exam is reported as Replace and the file stays in
            // staging instead of going to backup.
            if (IsFibxFile(e) && !IsDuplicatedEvent(e))
            {
                var handler = OnNext;
                Task.Factory.StartNew(async () => {
                    _log.Info("Start Wait Access to File " + e.FullPath);
                    await WaitFileRelease(e.FullPath, 60000);
                    _log.Info("Able to Access File " + e.FullPath);
                    _log.Info("Start Load Exam from " + e.FullPath);
                    var exams = new[] { await _loader.Load(e.FullPath, null) };
                    _log.Info("Finished Load Exam from " + e.FullPath);
                    handler?.Invoke(this, new ExamMonitorEventArgs(ExamMonitorType.Replace, exams));
                });
            }
        }

        //等待
        private async Task<bool> WaitFileRelease(string path, double timeout = 2000)
        {
            // Returns true once the file opens read-write with no sharing, or at once if it does
            // not exist, and false when it is still locked as the timeout runs out. Despite its
            // name, fileInUse is true when the open succeeded. Each retry waits 500 ms and
            // recurses with the time left, so a 60000 ms timeout allows about 120 attempts.
            DateTime startTime = DateTime.Now;
            bool fileInUse = true;
            try
            {
                if (File.Exists(path))
                {
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // 此时可以以读写方式打开且禁止其他程序打开该文件
                    }
                }

            }
            catch (IOException)
            {
                // 产生异常说明文件正在被占用，需要等待
                fileInUse = false;
            }

            var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
            if (!fileInUse && elapsed < timeout)
            {
                await Task.Delay(500);
                elapsed = (DateTime.Now - startTime).TotalMilliseconds;
                _log.Info($"FileMonitor wait, file in use or not ready, wait {elapsed:f2}ms with timout left {timeout - elapsed:f2}ms. file = {path}");
                return await WaitFileRelease(path, timeout - elapsed);
            }
            return fileInUse;
        }

        /// <summary>
        /// a new fibx file arrived at staging
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FibxCreated(object sender, FileSystemEventArgs e)
        {
            // A matching, non-duplicate Created event is handled off the watcher thread: wait up
            // to 60 seconds for the file, load it, raise OnNext as New, then move it to backup.
            // Loading goes ahead whatever WaitFileRelease returns.
            if (IsFibxFile(e) && !IsDuplicatedEvent(e))
            {
                _log.Info("Fibx File Arrived " + e.FullPath);
                var handler = OnNext;
                Task.Run(async () =>
                {
                    _log.Info("Waiting access to file " + e.FullPath);

                    await WaitFileRelease(e.FullPath, 60000);
                    _log.Info("Able to access to file " + e.FullPath);
                    _log.Info("Start Load Exam from " + e.FullPath);
                    var exams = new[] { await _loader.Load(e.FullPath, null) };
                    _log.Info("Finished Load Exam from " + e.FullPath);
                    handler?.Invoke(this, new ExamMonitorEventArgs(ExamMonitorType.New, exams));
                    // The move comes after subscribers have been told, and the backup keeps the
                    // event's file name.
                    MoveToBackup(new FileInfo(e.FullPath), e.Name);
                }).Forget(_log);
            }
        }

        /// <summary>
        /// 当文件add , change时候触发
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private static bool IsDuplicatedEvent(FileSystemEventArgs e)
        {
            // An event within 5 seconds of the previous one for the same path counts as a
            // duplicate, and the stored time is refreshed either way, so a steady stream stays
            // suppressed: events at 0 s, 3 s, 7 s and 13 s return false, true, true, false.
            DateTime oldTime = DateTime.MinValue;
            var newTime = DateTime.Now;
            if (_dic.TryGetValue(e.FullPath, out oldTime))
            {
                if (newTime - oldTime < TimeSpan.FromSeconds(5))//5秒以内为同一文件
                {
                    _dic.AddOrUpdate(e.FullPath, newTime, (k, v) => { return newTime; });
                    return true;
                }
            }
            _dic.AddOrUpdate(e.FullPath, newTime, (k, v) => { return newTime; });
            return false;
        }

        public async Task Stop()
        {
            // Acts only while monitoring, so repeat calls do nothing, and the watcher is kept for
            // the next Start.
            if (IsMonitoring)
            {
                if (_fsw != null)
                {
                    _fsw.EnableRaisingEvents = false;
                }
                Stopped?.Invoke(this, new EventArgs());
                _log.Info($"Exam monitor stopped at {DateTime.Now}");
                IsMonitoring = false;
            }
        }

        private bool IsFibxFile(FileSystemEventArgs e)
        {
            // Matches the end of the event's file name case-sensitively, so if the list holds
            // .fibx, a file named A.FIBX is ignored.
            return _fibxExtensions.Any(ext => e.Name.EndsWith(ext));
        }
    }
}
