/*
 * Moves files from the workspace's monitoring folder into its staging folder. Start first moves
 * the files already in the monitoring folder, one at a time. It then starts a FileSystemWatcher
 * whose Created and Renamed events only add paths to a shared blocking queue. One background
 * consumer takes paths from that queue and moves each file, pausing 300 ms between moves, until
 * Stop cancels its token. Each move first waits until both the source and the staging path can be
 * opened exclusively, then replaces any existing staging copy.
 */
using Telvevan.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.WindowsService
{
    public class FileMonitorService
    {
        /// <summary>
        /// This pattern is broad on purpose: IsFibxFile, using the configured extension list,
        /// decides which watcher events are actually queued.
        /// </summary>
        private const string FileWatcher_Filter = "*.fib*";

        public bool IsMonitoring { get; private set; }
        private IServerWorkspace _workspace;
        private ILogger _log;
        private string _fibxFilter;
        private string[] _fibxExtensions;
        private FileSystemWatcher fsw;

        /// <summary>
        /// Watcher event threads add to this queue and the ProcessFile consumer drains it. It is
        /// created once per instance, so paths queued while no consumer runs wait until one starts.
        /// </summary>
        private BlockingCollection<string> _queue = new BlockingCollection<string>();
        private CancellationTokenSource _consumerToken;
        private static TaskQueue _taskQueue = new TaskQueue();

        private object _lock = new object();

        public FileMonitorService(IServerWorkspace workspace, IConfiguration config, ILogger log)
        {
            _workspace = workspace;
            _log = log;
            _fibxFilter = config.GetStringValue("Server.ExamMonitor.FibxFilter");
            _fibxExtensions = config.GetValue<string[]>("Server.ExamMonitor.FibxExtensions");
        }

        public void Start()
        {
            var monitoringDir = _workspace.MonitoringRoot;
            if (monitoringDir.Exists)
            {
                // Only the top-level folder is scanned with the configured filter; subfolders are
                // ignored.
                var monitoringFibFiles = monitoringDir.GetFiles(_fibxFilter, SearchOption.TopDirectoryOnly) ?? Enumerable.Empty<FileInfo>();
                _log.Info(string.Format("{0} fibxs loaded from monitoring: {1}", monitoringFibFiles?.Count(), monitoringDir.FullName));
                foreach (var fibx in monitoringFibFiles)
                {
                    // The blocking Wait makes Start return only after each pre-existing file has
                    // been moved, or its failure logged, strictly one file at a time.
                    lock (_lock)
                    {
                        MoveToStaging(fibx).Wait();
                    }
                }
            }

            // This runs even when the monitoring folder does not exist. In that case the
            // FileSystemWatcher.Path setter throws ArgumentException, which StartWatcher logs and
            // rethrows.
            StartWatcher(monitoringDir.FullName);
        }

        public void StartWatcher(string path)
        {
            try
            {
                _log.Info("FileMonitor , start FileSystemWatcher on " + path);
                fsw = new FileSystemWatcher();
                fsw.Path = path;
                fsw.Filter = FileWatcher_Filter;
                fsw.Created += OnFibxCreatedOrRenamed;
                fsw.Renamed += OnFibxCreatedOrRenamed;
                fsw.Error += OnWatcherError;
                fsw.EnableRaisingEvents = true;

                // Each successful start creates a fresh token source and its own consumer task,
                // and Stop cancels that token.
                _consumerToken = new CancellationTokenSource();
                var token = _consumerToken.Token;
                Task.Run(() => ProcessFile(token)).Forget(_log);
            }
            catch (Exception e)
            {
                this.IsMonitoring = false;
                _log.Error("FileMonitor error, failed to start FileSystemWatcher on " + path, e);
                throw;
            }

            // IsMonitoring becomes true only after both the watcher and the consumer have been
            // started without an exception.
            this.IsMonitoring = true;
        }

        //应发起一个worker/task来处理队列中的每一个Fibx文件。
        private async Task ProcessFile(CancellationToken token)
        {
            // Files are processed strictly in sequence. A failed move is logged inside
            // MoveToStaging and does not end the loop.
            while (true)
            {
                string fibx;
                // TryTake with -1 blocks until an item arrives or the token is cancelled; on Cancel
                // the loop ends without taking another item.
                try
                {
                    if (!_queue.TryTake(out fibx, -1, token))
                        break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // A FileInfo argument binds to the async overload rather than the object one, so
                // this await covers the whole move, including the file-release waits.
                await MoveToStaging(new FileInfo(fibx));
                await Task.Delay(300);
            }
        }

        private void OnFibxCreatedOrRenamed(object sender, FileSystemEventArgs e)
        {
            var createTicks = DateTime.Now;
            if (IsFibxFile(e))
            {
                _log.Info("FileMonitor, watched a new created/renamed fibx: " + e.FullPath);
                // Add returns at once because the collection has no bound, so the watcher's event
                // thread is never held up by a move.
                _queue.Add(e.FullPath); // FileMonitorService只负责生产
                var threadId = Thread.CurrentThread.ManagedThreadId;
                var elapsed = (DateTime.Now - createTicks).TotalMilliseconds;
                _log.Info(string.Format("FileMonitor, the new created/renamed fibx enqueued. thread[{0}], elapsed:{1}ms, {2}", threadId, elapsed, e.FullPath));
            }
            else
            {
                _log.Info("FileMonitor, watched a new created/named file not supported, skip: " + e.FullPath);
            }
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // The error is only logged; the watcher is not restarted here.
            _log.Error("FileMonitor error", e.GetException());
        }

        private async Task MoveToStaging(FileInfo fibx) //很重要的异步方法，有异常应该被log
        {
            try
            {
                _log.Info("fibx start to move from monitoring to staging: " + fibx.FullName);
                var destFile = fibx.FullName;
                // The staging file keeps the source file's name; Move replaces a staging file that
                // already has that name.
                var stagingFile = Path.Combine(_workspace.StagingRoot.FullName, fibx.Name);

                await Move(destFile, stagingFile);
            }
            catch (IOException e)
            {
                _log.Error("FileMonitor error, fibx file=" + fibx.FullName, e);
            }
            catch (Exception e)
            {
                _log.Error("FileMonitor error, fibx file=" + fibx.FullName, e);
            }
        }

        private void MoveToStaging(Object status)
        {
            var fibx = (FileInfo)status;
            try
            {
                _log.Info("fibx start to move from monitoring to staging: " + fibx.FullName);
                var destFile = fibx.FullName;
                var stagingFile = Path.Combine(_workspace.StagingRoot.FullName, fibx.Name);

                var task = Move(destFile, stagingFile);
                _taskQueue.Enqueue(destFile, task, (state) =>
                {
                    if (state == fibx.FullName)
                    {
                        _log.Info("FileMonitor move success, fibx file=" + fibx.FullName);
                    }
                });
            }
            catch (IOException e)
            {
                _log.Error("FileMonitor error, fibx file=" + fibx.FullName, e);
                _taskQueue.Dequeue(fibx.FullName);
            }
            catch (Exception e)
            {
                _log.Error("FileMonitor error, fibx file=" + fibx.FullName, e);
                _taskQueue.Dequeue(fibx.FullName);
            }
        }

        private async Task Move(string src, string dest)
        {
            // The staging path may wait up to 60 s and the source up to 600 s. A path that does
            // not exist counts as accessible, so a new staging name passes at once.
            var destAccess = await WaitFileRelease(dest, timeout: 60000);
            var srcAccess = await WaitFileRelease(src, timeout: 600000);

            // If either wait runs out of time, nothing is moved, the source stays in the
            // monitoring folder, and only the log line below records the outcome.
            if (srcAccess && destAccess)
            {
                if (File.Exists(dest))
                    File.Delete(dest);
                await _workspace.MoveAsync(src, dest);
            }

            _log.Info(string.Format("Move from {0}[srcAccess:{1}] to {2}[{3}] Thread ID:{4}", src, srcAccess, dest, destAccess, Thread.CurrentThread.ManagedThreadId));
        }

        private async Task<bool> WaitFileRelease(string path, double timeout = 2000)//ms
        {
            var startTime = DateTime.Now;
            var fileAccess = true;

            try
            {
                if (File.Exists(path))
                {
                    // The open succeeds only when no other handle on the file conflicts with
                    // FileShare.None, which means the writer has released it.
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
            }
            catch (IOException)
            {
                fileAccess = false;
            }

            var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
            // Example: with timeout 60000, a failed check after about 5 ms waits 500 ms and then
            // retries with about 59495 ms left. This repeats until the file opens or the budget is
            // used up; the last result is returned.
            if (!fileAccess && elapsed < timeout)
            {
                await Task.Delay(500);
                elapsed = (DateTime.Now - startTime).TotalMilliseconds;
                _log.Info(string.Format("FileMonitor wait, file in use or not ready, wait {0:f2}ms with timout left {1:f2}ms. file = {2}", timeout - elapsed, timeout, path));
                return await WaitFileRelease(path, timeout - elapsed);
            }

            return fileAccess;
        }

        public void Stop()
        {
            if (_consumerToken != null) //允许外部只用来Push文件入队列。
            {
                // Cancelling ends the consumer after its current move finishes. Paths still in
                // _queue are kept.
                _consumerToken.Cancel();
                _consumerToken = null;
            }
            fsw.EnableRaisingEvents = false;
        }

        private bool IsFibxFile(FileSystemEventArgs e)
        {
            // EndsWith with no comparison argument is case-sensitive and culture-sensitive, so the
            // configured extensions must match the file name's case exactly.
            return _fibxExtensions.Any(ext => e.Name.EndsWith(ext));
        }
    }
}
