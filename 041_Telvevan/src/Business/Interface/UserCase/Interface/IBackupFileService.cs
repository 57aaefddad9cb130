/*
 * Asynchronous contract for moving single files or whole directories into backup locations, with
 * separate calls that begin and end a backup.
 */
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IBackupFileService
    {
        Task MoveToBackup(System.IO.FileInfo file, string newName, string targetDirectory);
        Task MoveToBackupForDirectory(string sourceDirectory, string targetPath, int day);

        Task BeginBackUp();
        Task EndBackUp();

    }
}
