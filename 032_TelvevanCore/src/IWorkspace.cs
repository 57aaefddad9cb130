/*
 * Declares a root folder and a config folder with file operations on them: copy, synchronous and
 * async move, writing text to a named file, ensuring a directory exists and getting a named
 * folder.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface IWorkspace
    {
        System.IO.DirectoryInfo Root
        {
            get;
        }

        System.IO.DirectoryInfo  ConfigRoot { get; }


        void Copy(string src, string dest);

        void Move(string src, string dest);

        Task MoveAsync(string src, string dest);

        Task SaveToFile(string path, string fileName, string content);

        DirectoryInfo EnsureDirectory(string path);

        DirectoryInfo GetFolder(string folderName);
    }

}
