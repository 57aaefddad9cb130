/*
 * Picks a loader by file extension: an existing .fibx file goes to FibxLoader, an existing .fibx2
 * file goes to Fibx2Loader, and anything else yields null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    public class CompositeFibxLoader : IExamLoader
    {
        private const string FIBX = ".fibx";
        private const string FIBX2 = ".fibx2";
        private FibxLoader _fibxLoader;
        private Fibx2Loader _fibx2Loader;

        public CompositeFibxLoader(FibxLoader fibxLoader, Fibx2Loader fibx2Loader, IConfiguration config)
        {
            _fibxLoader = fibxLoader ?? throw new ArgumentNullException(nameof(fibxLoader));
            _fibx2Loader = fibx2Loader ?? throw new ArgumentNullException(nameof(fibx2Loader));
        }

        public async Task<Exam> Load(string fibxFile, string password = null)
        {
            if (File.Exists(fibxFile))
            {
                var extension = Path.GetExtension(fibxFile);
                // The comparison is exact and case-sensitive, so a file named scan.FIBX falls
                // through and returns null.
                if (FIBX == extension)
                {
                    return await _fibxLoader.Load(fibxFile, password);
                }
                else if (FIBX2 == extension)
                {
                    return await _fibx2Loader.Load(fibxFile, password);
                }
            }

            // Also reached for missing files, so callers must expect null rather than an
            // exception.
            return null;
        }
    }
}
