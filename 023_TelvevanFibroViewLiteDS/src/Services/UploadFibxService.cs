/*
 * Receives fibx files from clients as base64 parts and buffers them per file name in a static
 * cache. When all parts have arrived, it writes them in order to a temporary file and then moves
 * that file into the staging folder. Folder paths are resolved from the server workspace when an
 * instance is built and kept in static fields shared by all instances. A successful write raises
 * Uploaded with the client's file name, and GetOngoingRequests reports progress for files still
 * being buffered.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Repository;
using Serialize.Linq.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class UploadFibxService : BaseService
    {
        public static string DataSolutionolder;
        public static string StagingFolder;
        /// <summary>
        /// Keyed by file name, and each SortedList maps a part's Order to its request, so parts
        /// stay in ascending Order whatever order they arrive in. The cache is shared across
        /// instances and locked per list.
        /// </summary>
        private static ConcurrentDictionary<string, SortedList<int, FibxUploadRequest>> _uploadRequestCache = new ConcurrentDictionary<string, SortedList<int, FibxUploadRequest>>();
        public event EventHandler<FibxUploadedEventArgs> Uploaded;

        public UploadFibxService(IServiceContainer serviceContainer) : base(serviceContainer)
        {
            Init();
        }

        /// <summary>
        /// Each construction overwrites the static folder paths, makes sure they end with a
        /// separator and creates the folders if missing.
        /// </summary>
        private void Init()
        {
            var serverWorkspace = serviceContainer.Resolve<IServerWorkspace>();
            DataSolutionolder = serverWorkspace.DataSolutionRoot.FullName;
            StagingFolder = serverWorkspace.StagingRoot.FullName;

            if (!DataSolutionolder.EndsWith("\\") && !DataSolutionolder.EndsWith("/"))
            {
                DataSolutionolder += Path.DirectorySeparatorChar;
            }
            if (!StagingFolder.EndsWith("\\") && !StagingFolder.EndsWith("/"))
            {
                StagingFolder += Path.DirectorySeparatorChar;
            }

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
        /// deprecated since 3.4.4 (UploadFibxChunck replaces it): the whole fibx comes in one request
        /// and is written as a single part.
        /// </summary>
        public FibxUploadResponse UploadFibx(FibxUploadRequest req, Dtos.Device device)
        {
            var res = new FibxUploadResponse { IsUploadSuccess = "false", IsUploadCompleted = false };
            // The single request is wrapped as part 0, and the async write is blocked on
            // synchronously.
            if (WriteFibxToFile(req.FileName, new SortedList<int, FibxUploadRequest> { { 0, req } }).GetAwaiter().GetResult())
            {
                res.IsUploadSuccess = "true";
                res.IsUploadCompleted = true;
                Uploaded?.Invoke(this, new FibxUploadedEventArgs(req.FileName));
            }
            return res;
        }

        public async Task<FibxUploadResponse> UploadFibxChunck(FibxUploadRequest req)
        {
            FibxUploadResponse res = new FibxUploadResponse
            {
                IsUploadSuccess = "true",
                IsUploadCompleted = false,
            };
            try
            {
                // A null file name is buffered under the empty-string key.
                var key = req.FileName ?? "";
                if (!_uploadRequestCache.TryGetValue(key, out var lst))
                {
                    lst = new SortedList<int, FibxUploadRequest>();
                    // If another call added a list for the same name first, that list is used, so
                    // both calls lock the same one.
                    if (!_uploadRequestCache.TryAdd(key, lst))
                    {
                        lst = _uploadRequestCache[key];
                    }
                }

                int count = 0;
                SortedList<int, FibxUploadRequest> parts = null;
                lock (lst)
                {
                    // A part whose Order was already received is ignored and count stays 0, so
                    // that call reports not completed.
                    if (!lst.ContainsKey(req.Order))
                    {
                        lst.Add(req.Order, req);
                        count = lst.Keys.Count;
                        // Only the call whose part brings the distinct count up to Total takes a
                        // copy. For example, with Total 3 and orders 2, 0, 1 arriving in that
                        // sequence, the call for 1 reaches count 3. The copy lets the file be
                        // written outside the lock.
                        if (count == req.Total)
                        {
                            parts = new SortedList<int, FibxUploadRequest>(lst);
                        }
                    }
                }

                if (count < req.Total)
                {
                    res.IsUploadCompleted = false;
                }
                else if (parts != null)
                {
                    if (await WriteFibxToFile(req.FileName, parts))
                    {
                        res.IsUploadSuccess = "true";
                        res.IsUploadCompleted = true;
                        Uploaded?.Invoke(this, new FibxUploadedEventArgs(req.FileName));
                        

                    }
                    else
                    {
                        res.IsUploadSuccess = "false";
                        res.IsUploadCompleted = false;
                    }
                    // The buffer is dropped whether or not the write succeeded, so a failed file
                    // has to be sent again from its first part.
                    _uploadRequestCache.TryRemove(key, out lst);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                res.IsUploadSuccess = "false";
                res.IsUploadCompleted = false;
            }

            return res;
        }

        private async Task<bool> WriteFibxToFile(string filename, SortedList<int, FibxUploadRequest> requests)
        {
            try
            {
                var onlyfilename = Path.GetFileNameWithoutExtension(filename);
                var ext = Path.GetExtension(filename);
                // The temp file sits in the data-solution folder and is named by the file name
                // without its extension or directory part.
                var tempfile = Path.Combine(DataSolutionolder, onlyfilename + ".temp");

                var targetFile = Path.GetFullPath(Path.Combine(StagingFolder, filename));
                var stagingRoot = Path.GetFullPath(StagingFolder);
                if (!stagingRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    stagingRoot += Path.DirectorySeparatorChar;
                }
                // Rejects names that resolve outside the staging folder or to the folder itself.
                // For example, with staging at C:\stage\, the name ..\x.fibx resolves to C:\x.fibx
                // and is refused. The throw is caught below, so the method returns false.
                if (!targetFile.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase) || targetFile.Length == stagingRoot.Length)
                {
                    throw new UnauthorizedAccessException($"File name '{filename}' does not resolve to a location inside the staging folder.");
                }

                using (FileStream fs = new FileStream(tempfile, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                {
                    // Parts are decoded and appended in ascending Order key.
                    foreach (var req in requests)
                    {
                        var bs = Convert.FromBase64String(req.Value.FibxStream);
                        await fs.WriteAsync(bs, 0, bs.Length);
                        logger.Debug($"WriteFibxToFile {req.Value.FileName} Part{req.Value.Order}, Total Parts {req.Value.Total}");
                    }
                }

                // An existing staged file is deleted first, because File.Move does not overwrite
                // its destination.
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                File.Move(tempfile, targetFile);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return false;
            }

        }


        /// <summary>
        /// Lazily enumerates the live cache, and each file's Total comes from the lowest-Order part
        /// received so far.
        /// </summary>
        public IEnumerable<OngoingRequest> GetOngoingRequests()
        {
            foreach (var req in _uploadRequestCache)
            {
                yield return new OngoingRequest() { FileName = req.Key, Received = req.Value.Count, Total = req.Value.Values.First().Total };
            }
        }

        public class OngoingRequest
        {
            public string FileName { get; set; }
            public int Received { get; set; }
            public int Total { get; set; }
        }


    }
}
