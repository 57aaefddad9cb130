// Stand-in for Microsoft.Owin.FileSystems (Katana): the file system and file entry contracts the static file middleware reads.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileSystem
    {
        bool TryGetFileInfo(string subpath, out IFileInfo fileInfo);

        bool TryGetDirectoryContents(string subpath, out IEnumerable<IFileInfo> contents);
    }

    public interface IFileInfo
    {
        long Length { get; }
        string PhysicalPath { get; }
        string Name { get; }
        DateTime LastModified { get; }
        bool IsDirectory { get; }
        Stream CreateReadStream();
    }
}
