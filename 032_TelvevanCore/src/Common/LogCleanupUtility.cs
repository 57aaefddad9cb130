/*
 * Deletes old log items from the top level of one directory. It removes either files matched by a
 * pattern and judged by last write time, or dated subfolders judged by the date in their names.
 * Each item is handled in its own try, so one failure is logged and the others still run. It
 * returns how many items were removed, and the async form runs the same work on the thread pool.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Telvevan.Core.Common
{
    /// <summary>
    /// 通用日志清理工具类：用于删除指定目录下超过保留天数的文件或文件夹
    /// 支持同步 / 异步操作
    /// </summary>
    public static class LogCleanupUtility
    {
        /// <summary>
        /// 清理指定目录下的过期日志
        /// </summary>
        /// <param name="directoryPath">
        /// 要扫描的目录路径（日志根目录）
        /// </param>
        /// <param name="maxAgeDays">
        /// 日志最大保留天数，默认 30 天
        /// </param>
        /// <param name="searchPattern">
        /// 文件匹配模式，仅在 dateDirectoryFormat 为空时生效，例如 "*.log"
        /// </param>
        /// <param name="dateDirectoryFormat">
        /// 日期目录名格式（当日志按日期存储在独立文件夹中时使用）
        /// 例如：yyyy-MM-dd
        /// 为空则按文件进行清理
        /// </param>
        /// <param name="logger">
        /// 外部日志记录器，用于记录删除过程和异常信息
        /// </param>
        /// <returns>删除的条目数量</returns>
        public static int CleanOldLogs(string directoryPath, int maxAgeDays = 30, string searchPattern = "*.log",
                                               string dateDirectoryFormat = null, ILogger logger = null)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                logger?.Warning("Log cleanup aborted: directory path is empty.");
                return 0;
            }

            if (!Directory.Exists(directoryPath))
            {
                logger?.Warning($"Log cleanup aborted: directory '{directoryPath}' does not exist.");
                return 0;
            }

            // A negative age is treated as zero, which puts the cutoff at the current moment.
            if (maxAgeDays < 0) maxAgeDays = 0;

            // Example: maxAgeDays 30 sets the cutoff 30 days before now in UTC. A file last
            // written 31 days ago is older and is deleted; one written 29 days ago stays.
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-maxAgeDays);
            int deletedCount = 0;

            try
            {
                // 按日期文件夹删除
                if (!string.IsNullOrWhiteSpace(dateDirectoryFormat))
                {
                    foreach (var subDir in Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            string folderName = Path.GetFileName(subDir);
                            if (string.IsNullOrWhiteSpace(folderName)) continue;

                            // Folder names that do not match the format exactly are skipped
                            // without logging. The parsed date has unspecified kind, so
                            // ToUniversalTime treats it as local midnight of that day. With
                            // maxAgeDays 0, the folder named for the current day is already before
                            // the cutoff.
                            if (DateTime.TryParseExact(folderName, dateDirectoryFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var folderDate))
                            {
                                if (folderDate.ToUniversalTime() < cutoffUtc)
                                {
                                    // recursive: true removes the dated folder with all its
                                    // contents, and the whole folder counts as one item.
                                    Directory.Delete(subDir, recursive: true);
                                    deletedCount++;
                                    logger?.Info($"Deleted old log directory: {subDir}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.Warning($"Failed to delete log directory '{subDir}': {ex.Message}");
                        }
                    }
                }
                else
                {
                    // searchPattern is used only in this file branch and never descends into
                    // subfolders.
                    foreach (var file in Directory.EnumerateFiles(directoryPath, searchPattern, SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            var lastWriteUtc = File.GetLastWriteTimeUtc(file);
                            if (lastWriteUtc < cutoffUtc)
                            {
                                File.Delete(file);
                                deletedCount++;
                                logger?.Info($"Deleted old log file: {file}");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.Warning($"Failed to delete log file '{file}': {ex.Message}");
                        }
                    }
                }

                if (deletedCount == 0)
                {
                    logger?.Info($"No log files or directories older than {maxAgeDays} days were found in '{directoryPath}'.");
                }
                else
                {
                    logger?.Info($"Log cleanup completed. Deleted {deletedCount} item(s) from '{directoryPath}'.");
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers failures of the enumeration itself; the count returned
                // is whatever had been deleted before the failure.
                logger?.Warning($"Log cleanup failed for directory '{directoryPath}': {ex.Message}");
            }

            return deletedCount;
        }

        /// <summary>
        /// 异步版本（不阻塞调用线程）
        /// </summary>
        public static Task<int> CleanOldLogsAsync(string directoryPath, int maxAgeDays = 30, string searchPattern = "*.log",
                                                          string dateDirectoryFormat = null, ILogger logger = null)
        {
            // Task.Run moves the work onto a thread-pool thread; the task's result is the same
            // count the synchronous call returns.
            return Task.Run(() => CleanOldLogs(directoryPath, maxAgeDays, searchPattern, dateDirectoryFormat, logger));
        }
    }
}
