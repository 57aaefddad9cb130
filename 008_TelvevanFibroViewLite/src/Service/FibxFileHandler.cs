/*
 * Rebuilds uploaded files from ordered base64 chunks. Chunks are held in a static cache keyed by
 * file name and shared by every instance. A file is complete once the number of distinct chunk
 * orders equals the Total carried by the incoming chunk. At that point the chunks are decoded in
 * ascending order into a .temp file under DataSolutionolder, and that file is moved into
 * StagingFolder. The cache entry is then dropped. CheckFileExists looks for the finished file in
 * StagingFolder, and Clean discards a partial upload.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public class FibxFileHandler : IFibxFileHandler
    {
        /// <summary>
        /// SortedList keys chunks by Order, so enumeration during writing yields them in ascending
        /// order regardless of arrival order.
        /// </summary>
        private static ConcurrentDictionary<string, SortedList<int, FibxChunck>> _fibxChunckCache = new ConcurrentDictionary<string, SortedList<int, FibxChunck>>();
        /// <summary>
        /// The configuration
        /// </summary>
        protected IConfiguration _config;
        /// <summary>
        /// The log
        /// </summary>
        protected ILogger _log;
        /// <summary>
        /// The container
        /// </summary>
        protected IServiceContainer _container;
        /// <summary>
        /// The work space
        /// </summary>
        protected IServerWorkspace _workSpace;
        /// <summary>
        /// The fibx dir
        /// </summary>
        public static string DataSolutionolder;
        /// <summary>
        /// The data directory
        /// </summary>
        public static string StagingFolder;
        /// <summary>
        /// Initializes a new instance of the <see cref="FibxFileHandler"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="stagingFolder">The staging folder.</param>
        /// <param name="dataDir">The data dir.</param>
        public FibxFileHandler(IServiceContainer container, string stagingFolder = null, string dataDir = null)
        {
            _container = container;
            _config = _container.Resolve<IConfiguration>();
            _log = _container.Resolve<ILogger>();
            _workSpace = container.Resolve<IServerWorkspace>();

            // These folder paths are static, so each construction overwrites them for all
            // instances. Each one falls back to the workspace root when its argument is null.
            DataSolutionolder = stagingFolder ?? _workSpace.DataSolutionRoot.FullName;
            StagingFolder = dataDir ?? _workSpace.StagingRoot.FullName;
            // The separator is appended only when neither slash style ends the path. For example,
            // "data" becomes "data" plus Path.DirectorySeparatorChar.
            if (!DataSolutionolder.EndsWith(@"\") && !DataSolutionolder.EndsWith("/"))
            {
                DataSolutionolder += Path.DirectorySeparatorChar;
            }
            if (!StagingFolder.EndsWith(@"\") && !StagingFolder.EndsWith("/"))
            {
                StagingFolder += Path.DirectorySeparatorChar;
            }
            // Both folders are created up front so the later temp write and move find their
            // directories.
            if (!Directory.Exists(DataSolutionolder))
            {
                Directory.CreateDirectory(DataSolutionolder);
            }
            if (!Directory.Exists(StagingFolder))
            {
                Directory.CreateDirectory(StagingFolder);
            }
        }

        /// <summary>
        /// Adds a chunck to collection. If last chunck received, then writes to file and continue.
        /// </summary>
        /// <param name="fc">The fc.</param>
        /// <returns></returns>
        public async Task<UploadResult> AddChunck(FibxChunck fc)
        {
            UploadResult res = null;
            try
            {
                // A null file name is keyed as the empty string, so all nameless chunks share one
                // entry.
                string key = fc.FileName ?? "";

                SortedList<int, FibxChunck> dic;
                if (!_fibxChunckCache.TryGetValue(key, out dic))
                {
                    dic = new SortedList<int, FibxChunck>();
                    {
                        // TryAdd fails when another call inserted the key first. Reading that
                        // stored list keeps every chunk of a file in one collection.
                        if (!_fibxChunckCache.TryAdd(key, dic))
                        {//如果添加失败了，再去看一次
                            dic = _fibxChunckCache[key];
                        }
                    }
                }
                // A repeated Order is ignored and the first copy is kept, so resends never raise
                // the count.
                if (!dic.ContainsKey(fc.Order))
                {
                    dic.Add(fc.Order, fc);
                }
                // With Total 3, receiving orders 0 and 2 gives count 2, so Success is returned.
                // Order 1 then makes the count 3, which triggers the write. If the count exceeds
                // Total, neither branch runs, null is returned and the entry stays cached.
                if (dic.Keys.Count < fc.Total)
                {
                    res = UploadResult.Success(fc);
                    return res;
                }
                else if (dic.Keys.Count == fc.Total) //最后一个
                {
                    var genericResult = await WriteFibxToFile(fc.FileName, dic);
                    if (string.IsNullOrEmpty(genericResult))
                    {
                        res = UploadResult.Complete(fc);
                    }
                    else
                    {
                        res = UploadResult.FromError(genericResult, fc);
                    }
                    // The entry is removed whether the write succeeded or failed, so a later
                    // upload of the same name starts empty.
                    _fibxChunckCache.TryRemove(key, out dic);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                // On an exception the cache entry is left untouched and the error message is
                // returned to the caller.
                res = UploadResult.FromError(e.Message, fc);
            }
            return res;
        }

        /// <summary>
        /// Writes the fibx to file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="list">The list.</param>
        /// <returns></returns>
        private async Task<string> WriteFibxToFile(string fileName, SortedList<int, FibxChunck> list)
        {
            try
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                string extension = Path.GetExtension(fileName);
                // Writing to a temp name in the other folder means the staging copy appears only
                // after every chunk is written.
                var tempfile = Path.Combine(DataSolutionolder, fileNameWithoutExtension + ".temp");
                // FileMode.Create truncates any leftover temp file, and FileShare.None blocks
                // other readers during the write.
                using (FileStream fs = new FileStream(tempfile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    foreach (var request in list)
                    {
                        var electrogram = request.Value;
                        // Invalid base64 throws FormatException here. The catch below turns it
                        // into the returned message.
                        byte[] buffer = Convert.FromBase64String(electrogram.FibxStream);
                        await fs.WriteAsync(buffer, 0, buffer.Length);
                        _log.Debug($"WriteFibxToFile {electrogram.FileName} Part{electrogram.Order}, Total Parts {electrogram.Total}");
                    }
                }
                var finalFile = Path.Combine(StagingFolder, fileNameWithoutExtension + extension);
                // File.Move throws if the staging file already exists, and that message becomes
                // the error result.
                File.Move(tempfile, finalFile);
                // An empty string is the success signal that AddChunck tests for.
                return string.Empty;
            }
            catch (Exception e)
            {
                _log.Error(e);
                return e.Message;
            }
        }

        /// <summary>
        /// Checks the file exists.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public bool CheckFileExists(string fileName)
        {
            try
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                string extension = Path.GetExtension(fileName);
                // Rebuilding the name from its base and extension drops any directory part,
                // matching the target path used by WriteFibxToFile.
                var file = Path.Combine(StagingFolder, fileNameWithoutExtension + extension);
                return File.Exists(file);
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }
        /// <summary>
        /// Cleans the specified file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Clean(string fileName)
        {
            try
            {
                // The key must match exactly, so chunks cached under "" for a null name are not
                // removed by passing null, which throws instead.
                _fibxChunckCache.TryRemove(fileName, out var list);
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }
    }
}
