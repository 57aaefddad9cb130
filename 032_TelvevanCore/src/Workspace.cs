/*
 * Base class for file operations under a workspace whose Root and ConfigRoot folders come from
 * subclasses. Every operation logs any exception through the logger and rethrows it, so callers
 * still see the failure. SaveToFile combines the others: a rooted path is created as given, a
 * relative one becomes a subfolder of Root, and the file is written only if it doesn't already
 * exist.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Telvevan.Core
{

    public abstract class Workspace : IWorkspace
    {
        private ILogger _log;
        public abstract DirectoryInfo Root { get; }
        public abstract DirectoryInfo ConfigRoot { get; }



        public Workspace(ILogger log)
        {
            _log = log;
        }

        public virtual void Copy(string src, string dest)
        {
            try
            {
                // Overwrite is on, so an existing destination file is replaced.
                File.Copy(src, dest, true);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        public virtual void Move(string src, string dest)
        {
            try
            {
                // Without an overwrite option, this fails when the destination already exists.
                File.Move(src, dest);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        public virtual DirectoryInfo EnsureDirectory(string path)
        {
            try
            {

                // Returns null instead of creating anything, so callers must handle a null result.
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }
                var dir = path;
                if (Directory.Exists(dir))
                {
                    return new DirectoryInfo(dir);
                }
                // CreateDirectory also creates any missing parent folders.
                return Directory.CreateDirectory(dir);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Moves by copying and then deleting, which also works across drives; CreateNew makes it
        /// fail if the destination exists, before the source is touched.
        /// </summary>
        public async Task MoveAsync(string src, string dest)
        {
            try
            {
                using (var sourceStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                         40960, FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var destinationStream = new FileStream(dest, FileMode.CreateNew, FileAccess.Write,
                                                              FileShare.None, 40960, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    await sourceStream.CopyToAsync(destinationStream);

                // Runs only after both streams are disposed and the copy has completed, so a
                // failed copy leaves the source in place.
                File.Delete(src);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }


        public DirectoryInfo GetFolder(string folderName)
        {
            try
            {



                // CreateSubdirectory resolves folderName under Root, creating it and any nested
                // parts if missing or returning the existing folder.
                return Root.CreateSubdirectory(folderName);
            }
            catch (System.Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        public async Task SaveToFile(string path, string fileName, string content)
        {


            try
            {
                DirectoryInfo directory = null;
                // A rooted path is used as given; a relative one is resolved under Root.
                if (Path.IsPathRooted(path))
                {
                    directory = this.EnsureDirectory(path);
                }
                else
                {
                    directory = this.GetFolder(path);
                }
                var filepath = Path.Combine(directory.FullName, fileName);
                // An existing file is left untouched and the content is discarded without error;
                // calling twice with different content keeps the first.
                if (!File.Exists(filepath))
                {
                    File.WriteAllText(filepath, content);
                }



            }
            catch (System.Exception ex)
            {
                // Logs a fixed message along with the exception before rethrowing.
                _log.Error("Error occured saving file to disk", ex);
                throw;
            }

        }

    }

}
