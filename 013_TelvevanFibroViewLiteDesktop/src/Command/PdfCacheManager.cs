/*
 * Keeps PDF streams as files in a shared cache folder, under CommonApplicationData, the entry
 * assembly's name, then "Cache". Each cache key is turned into a file-name-safe name with a .pdf
 * extension. After every save the cache is trimmed to 500 files by deleting the least recently
 * written ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.Command
{
    internal static class PdfCacheManager
    {
        private static readonly string CacheDirectory;
        private const int MaxCacheCount = 500;

        static PdfCacheManager()
        {
            // Runs once, before first use. The folder is created here, so the other methods can
            // assume it exists.
            CacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Assembly.GetEntryAssembly().GetName().Name,"Cache");
            Directory.CreateDirectory(CacheDirectory);
        }

        public static string GetCacheDirectory => CacheDirectory;

        public static async Task SaveAsync(string cacheKey, Stream pdfStream)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
            {
                throw new ArgumentNullException(nameof(cacheKey));
            }

            var filePath = GetFilePath(cacheKey);

            // A seekable stream is rewound, so a stream that was already read still saves in full.
            // A non-seekable stream is copied from its current position.
            if (pdfStream.CanSeek)
            {
                pdfStream.Position = 0;
            }

            // FileMode.Create overwrites an existing entry with the same key, and this gives it a
            // new last-write time.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await pdfStream.CopyToAsync(fileStream).ConfigureAwait(false);
                await fileStream.FlushAsync().ConfigureAwait(false);
            }

            CleanupIfNeeded();
        }

        public static Stream Load(string cacheKey)
        {
            var filePath = GetFilePath(cacheKey);
            if (!File.Exists(filePath))
            {
                return null;
            }

            // The caller owns the returned stream and must dispose it. FileShare.Read allows other
            // readers but blocks writing while it stays open.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public static void Remove(string cacheKey)
        {
            var filePath = GetFilePath(cacheKey);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        public static void ClearAll()
        {
            if (Directory.Exists(CacheDirectory))
            {
                // The folder is deleted and then created again, so later saves still have a place
                // to write.
                Directory.Delete(CacheDirectory, recursive: true);
                Directory.CreateDirectory(CacheDirectory);
            }
        }

        private static string GetFilePath(string cacheKey)
        {
            // Each invalid file-name character becomes an underscore, so "a:b" maps to "a_b.pdf".
            // Different keys can therefore map to the same file. A null key throws here.
            var safeName = string.Join("_", cacheKey.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(CacheDirectory, safeName + ".pdf");
        }

        private static void CleanupIfNeeded()
        {
            var directory = new DirectoryInfo(CacheDirectory);
            var files = directory.GetFiles("*.pdf")
                                 .OrderBy(f => f.LastWriteTimeUtc)
                                 .ToList();

            // For example, with 503 files the excess is 3, and the three with the oldest
            // LastWriteTimeUtc are deleted.
            if (files.Count > MaxCacheCount)
            {
                var excess = files.Count - MaxCacheCount;
                foreach (var fileToDelete in files.Take(excess))
                {
                    try
                    {
                        // Delete failures, such as a file held open by Load, are ignored. That
                        // file stays until a later cleanup.
                        fileToDelete.Delete();
                    }
                    catch { }
                }
            }
        }
    }
}
