// Stand-in for Microsoft.Owin.FileSystems (Katana): PhysicalFileSystem, files and folders under one root folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem : IFileSystem
    {
        public PhysicalFileSystem(string root)
        {
            Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root));
            if (!Directory.Exists(Root))
            {
                throw new DirectoryNotFoundException(Root);
            }
        }

        public string Root { get; }

        public bool TryGetFileInfo(string subpath, out IFileInfo fileInfo)
        {
            fileInfo = null;
            var fullPath = GetFullPath(subpath);
            if (fullPath == null)
            {
                return false;
            }
            if (File.Exists(fullPath))
            {
                fileInfo = new PhysicalFileInfo(new FileInfo(fullPath));
                return true;
            }
            // A folder is returned here as an entry with IsDirectory true, while Katana's
            // PhysicalFileSystem answers true only for files.
            if (Directory.Exists(fullPath))
            {
                fileInfo = new PhysicalDirectoryInfo(new DirectoryInfo(fullPath));
                return true;
            }
            return false;
        }

        public bool TryGetDirectoryContents(string subpath, out IEnumerable<IFileInfo> contents)
        {
            contents = null;
            var fullPath = GetFullPath(subpath);
            if (fullPath == null || !Directory.Exists(fullPath))
            {
                return false;
            }
            var directory = new DirectoryInfo(fullPath);
            contents = directory.EnumerateDirectories().Select(d => (IFileInfo)new PhysicalDirectoryInfo(d))
                .Concat(directory.EnumerateFiles().Select(f => (IFileInfo)new PhysicalFileInfo(f)))
                .ToList();
            return true;
        }

        /// <summary>
        /// The full path of a subpath below Root; null for a path that leaves it.
        /// </summary>
        private string GetFullPath(string subpath)
        {
            try
            {
                var relative = (subpath ?? string.Empty).TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
                var fullPath = Path.GetFullPath(Path.Combine(Root, relative));
                var root = Root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? Root : Root + Path.DirectorySeparatorChar;
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || string.Equals(fullPath, Root, StringComparison.OrdinalIgnoreCase)
                    ? fullPath
                    : null;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                return null;
            }
        }

        private sealed class PhysicalFileInfo : IFileInfo
        {
            private readonly FileInfo _info;

            public PhysicalFileInfo(FileInfo info)
            {
                _info = info;
            }

            public long Length => _info.Length;
            public string PhysicalPath => _info.FullName;
            public string Name => _info.Name;
            public DateTime LastModified => _info.LastWriteTime;
            public bool IsDirectory => false;
            public Stream CreateReadStream() => new FileStream(PhysicalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        }

        private sealed class PhysicalDirectoryInfo : IFileInfo
        {
            private readonly DirectoryInfo _info;

            public PhysicalDirectoryInfo(DirectoryInfo info)
            {
                _info = info;
            }

            public long Length => -1;
            public string PhysicalPath => _info.FullName;
            public string Name => _info.Name;
            public DateTime LastModified => _info.LastWriteTime;
            public bool IsDirectory => true;
            public Stream CreateReadStream() => null;
        }
    }
}
