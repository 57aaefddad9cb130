/*
 * Opens a .fibx zip, with a password if one is given, and passes every file entry through each
 * ZipEntryLoader handler in ExecuteOrder. All handlers share one LoadContext that collects the
 * exam and any errors. After the archive is closed, a context without an exam fails the load.
 * Otherwise the Import handlers run in order on the same context and the exam is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Loads a .fibx archive (version 1): every entry goes through the ZipEntryLoader handlers
    /// (exam data from ExamReport.xml, report images), then the Import handlers store the exam and
    /// assign its patient.
    /// </summary>
    public class FibxLoader : IExamLoader
    {
        private readonly IEnumerable<IZipExamHandler> _handlers;
        private readonly IConfiguration _config;
        private readonly IServerWorkspace _workspace;
        private readonly ILogger _log;

        public FibxLoader(IEnumerable<IZipExamHandler> handlers, IConfiguration config, IServerWorkspace workspace, ILogger log)
        {
            _handlers = handlers ?? throw new ArgumentNullException(nameof(handlers));
            _config = config;
            _workspace = workspace;
            _log = log;
        }

        public async Task<Exam> Load(string fibxFile, string password = null)
        {
            var context = new LoadContext
            {
                FileName = fibxFile,
                Config = _config,
                Workspace = _workspace
            };

            using (var zipFile = new ZipFile(fibxFile))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }
                context.ZipFile = zipFile;
                // The handlers are sorted once, so for each entry they run in ascending
                // ExecuteOrder; directory entries are skipped.
                var entryLoaders = _handlers.Where(h => h.Type == HandlerType.ZipEntryLoader).OrderBy(h => h.ExecuteOrder).ToList();
                foreach (ZipEntry entry in zipFile)
                {
                    if (!entry.IsFile)
                    {
                        continue;
                    }
                    context.CurrentZipEntry = entry;
                    foreach (var handler in entryLoaders)
                    {
                        await handler.Handle(context);
                    }
                }
                // The zip is disposed at the end of the using block, so these are cleared before
                // the Import handlers could reach a closed archive.
                context.CurrentZipEntry = null;
                context.ZipFile = null;
            }

            // Errors are logged before throwing so the reason no exam could be built is kept.
            if (context.Exam == null)
            {
                context.Errors.ForEach(e => _log.Error(e));
                throw new InvalidDataException($"Error Parsing Fibx file!Path:{fibxFile}");
            }

            foreach (var handler in _handlers.Where(h => h.Type == HandlerType.Import).OrderBy(h => h.ExecuteOrder))
            {
                await handler.Handle(context);
            }

            // Errors from either phase that did not stop the load are logged, and the exam is
            // still returned.
            foreach (var error in context.Errors)
            {
                _log.Error($"FibxLoader: {fibxFile}", error);
            }
            return context.Exam;
        }
    }
}
