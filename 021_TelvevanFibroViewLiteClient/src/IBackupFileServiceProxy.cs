/*
 * Declares asynchronous backup operations, none of which return a result.
 */
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IBackupFileServiceProxy
    {
        Task MoveToBackupForDirectory();
        Task BeginBackUp();
        Task EndBackUp();
    }
}
