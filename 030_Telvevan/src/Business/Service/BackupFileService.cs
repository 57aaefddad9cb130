/*
 * Moves files into backup storage and runs a daily sweep that moves old files to a configured
 * extra location. MoveToBackup relocates one file, together with a matching .json sidecar. It
 * sends them to the workspace backup root, or to the configured path when extra backup is switched
 * on and that path's host answers a ping. BeginBackUp runs one sweep at once, then arms a timer
 * that repeats the sweep every midnight, and EndBackUp disposes that timer. Each sweep moves files
 * older than a configured number of days from the workspace backup root to the configured path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;

using Telvevan.Core;
namespace Telvevan.Business.Service
{
    public class BackupFileService : IBackupFileService
    {
        private readonly IConfiguration _config;

        private readonly IServerWorkspace _workspace;
        private readonly ILogger _log;
        /// <summary>
        /// Holds the daily sweep timer; it is created by ScheduleNextExecution and disposed and
        /// cleared by EndBackUp.
        /// </summary>
        private Timer _timer;
        public BackupFileService(IConfiguration config, IServerWorkspace workspace, ILogger log)
        {
            _config = config;
            _workspace = workspace;
            _log = log; 
        }

        public async Task MoveToBackup(FileInfo file, string newName,string targetDirectory)
        {
            try
            {
                // The original full path is kept before the move because MoveTo repoints the
                // FileInfo at its new location, and the sidecar lookup needs the old folder and
                // name.
                string backupFilePath = file.FullName;
                var backupPath = _workspace.BackupRoot.FullName;
              var   isEnableBackup = _config.GetValue<bool>("ExamMonitor.IsEnableBackup");
              var   additionBackupPath = _config.GetValue<string>("ExamMonitor.BackupPath");
                // Both the switch and a non-empty path are needed, and if the host does not
                // answer, the file still goes to the workspace backup root.
                if (isEnableBackup && !string.IsNullOrEmpty(additionBackupPath))
                {
                    _log.Info($"开启额外备份");
              
                    if (CanBackuo(additionBackupPath))
                    {
                        _log.Info($"文件:{backupFilePath}， 即将备份到:{additionBackupPath}");
                        backupPath = additionBackupPath;
                    }
                }
              
                 // A null newName keeps the source name, e.g. report.csv with newName null lands
                 // at <backupPath>\report.csv.
                 var   fileInfo = new FileInfo(Path.Combine(backupPath, newName ?? file.Name));
                // When a file already sits at the destination, Replace puts the source in its
                // place and keeps the previous file as <name>.bak.
                if (fileInfo.Exists)
                    file.Replace(fileInfo.FullName, fileInfo.FullName + ".bak");
                else
                    file.MoveTo(fileInfo.FullName);

                _log.Info($"{newName} moved to backup location [{backupPath}]");

                // The final full path is passed so the sidecar lands in the same folder and takes
                // the same base name as the moved file.
                MoveAdditionFileToBackup(backupFilePath, fileInfo.FullName);
            }
            catch (Exception ex)
            {
                // Any failure, including a path that Uri cannot parse inside CanBackuo, is logged
                // here and not rethrown.
                _log.Error($"Error moving {newName} to backup location", ex);
            }

            await Task.Yield();
        }

        public async Task MoveToBackupForDirectory(string sourceDirectory, string targetPath,int day)
        {
          
            try
            {
                bool isEnableBackup = _config.GetValue<bool>("ExamMonitor.IsEnableBackup");
           
                if (isEnableBackup)
                {
                    _log.Info($"开启额外备份");
                   
                    // Files are collected only when the target's host answers a ping; otherwise
                    // this sweep moves nothing.
                    if (CanBackuo(targetPath))
                    {
                        // Only top-level files of the source folder count, and a file qualifies
                        // when it was last written at least day days ago. For example, day = 7 at
                        // noon on the 10th takes files written up to noon on the 3rd, while day =
                        // 0 takes every file.
                        List<FileInfo> files = Directory.GetFiles(sourceDirectory)
                                .Select(file => new FileInfo(file))
                                .Where(fileInfo => fileInfo.LastWriteTime <= DateTime.Now.AddDays(-day))
                                .ToList();

                        // The moves run on a pool thread and are awaited, so the completion log
                        // follows all of them. The count it reports is the number of files
                        // selected, including any skipped or failed.
                        await Task.Run(() => 
                        {
                            files.ForEach(file =>
                            {
                                MoveFileAsync(file, targetPath);
                            } );
                         });

                        _log.Info($"文件夹:{sourceDirectory},文件数量-{files.Count}， 备份到:{targetPath}完成");
                    }
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex);
            }
        }
        public async Task BeginBackUp()
        {
            try
            {

                await ScheduleNextExecution();
            }
            catch (Exception exception)
            {
                _log.Error(exception);
            }
        }

        public async Task EndBackUp()
        {
            try
            {

                _timer?.Dispose();
                _timer = null;
            }
            catch (Exception exception)
            {
                _log.Error(exception);
            }
        }
        private async Task ScheduleNextExecution()
        {
            // The first timer tick falls at the next midnight and then every 24 hours; started at
            // 22:30, for example, the delay is 1 h 30 min. One sweep also runs right away, before
            // the timer is created.
            DateTime now = DateTime.Now;
            DateTime nextMidnight = DateTime.Today.AddDays(1);
            TimeSpan timeToMidnight = nextMidnight - now;

            await ExecuteTask();

            _timer = new Timer(async _ =>
            {
                await ExecuteTask();
            }, null, timeToMidnight, TimeSpan.FromDays(1));

            _log.Info($"定时器已启动，下一次将在 {nextMidnight} 执行。");
        }

        private async Task ExecuteTask()
        {
            
            _log.Info($"任务执行时间: {DateTime.Now}");


            // Both settings are read on every run and passed straight to the sweep, with the
            // workspace backup root as the source folder.
            var backupPath = _config.GetValue<string>("ExamMonitor.BackupPath");
            var backupDay = _config.GetValue<int>("ExamMonitor.BackupDay");
       
            var workspacePath = _workspace.BackupRoot.FullName;
            await MoveToBackupForDirectory(workspacePath, backupPath, backupDay);

        }

        /// <summary>
        /// Takes the host part of the path parsed as a URI, e.g. the server name of a UNC path, and
        /// treats the path as reachable only when that host answers a ping.
        /// </summary>
        private bool CanBackuo(string networkPath)
        {
                   
            string host = new Uri(networkPath).Host;

            if (PingServer(host))
            {
                _log.Warning("目标路径访问成功。(target path accessed successfully。)");
                return true;
            }
            else
            {
                _log.Warning("目标路径无效或不可访问。(target path is invalid or inaccessible。)");
                return false;
            }
          
        }

        private  bool PingServer(string server)
        {
            try
            {
                Ping ping = new Ping();
                // Waits up to 1100 ms for a reply, and any exception counts as unreachable.
                return ping.Send(server, 1100).Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Moves one file into the target folder under its own name, or leaves it in place when a
        /// file of that name already exists there. Errors are logged and swallowed so the remaining
        /// files in the sweep still move.
        /// </summary>
        private void MoveFileAsync(FileInfo file, string targetDirectory)
        {

            try
            {
                string destPath = Path.Combine(targetDirectory, file.Name);
                if (File.Exists(destPath))
                {
                    return;
                }
                file.MoveTo(destPath);
                _log.Info($"已移动:{targetDirectory} - {file.Name}");
            }
            catch (Exception ex)
            {
        
                _log.Info($"移动文件 {file.Name} 时出错: {ex.Message}");
            }


        }

        #region private functions

        /// <summary>
        /// Moves the .json file that sits beside sourcePath under the same base name, if there is
        /// one, next to the moved file. For example, source D:\in\a.csv with newName E:\bak\b.csv
        /// moves D:\in\a.json to E:\bak\b.json. A non-rooted newName sends the sidecar to the
        /// workspace backup root.
        /// </summary>
        private void MoveAdditionFileToBackup(string sourcePath, string newName)
        {
            var backupPath = !string.IsNullOrEmpty(newName) && Path.IsPathRooted(newName) ? Path.GetDirectoryName(newName) : _workspace.BackupRoot.FullName;
            var newCsvFileName = !string.IsNullOrEmpty(newName)?  Path.GetFileNameWithoutExtension(newName) :  Path.GetFileNameWithoutExtension(sourcePath);
            var additionFilePath  = Path.Combine(Path.GetDirectoryName(sourcePath), Path.GetFileNameWithoutExtension(sourcePath)+ ".json");
            var saveAdditionFilePath = Path.Combine(backupPath, newCsvFileName + ".json");
            if(!File.Exists(additionFilePath))
            {
                return;
            }
            try
            {
                var backupFileInfo = new FileInfo(additionFilePath);
                var fileInfo = new FileInfo(saveAdditionFilePath);
                // The sidecar follows the same replace-or-move rule as the main file, keeping an
                // existing sidecar as .bak.
                if (fileInfo.Exists)
                    backupFileInfo.Replace(fileInfo.FullName, fileInfo.FullName + ".bak");
                else
                    backupFileInfo.MoveTo(fileInfo.FullName);


            }
            catch (Exception ex)
            {
                _log.Error($"Error moving {saveAdditionFilePath} to backup location", ex);
            }

        }

        #endregion
    }
}
