using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Puts an exam file uploaded in base64 chunks back together and hands it to the staging folder.
    /// </summary>
    public interface IFibxFileHandler
    {
        Task<UploadResult> AddChunck(FibxChunck fc);

        bool CheckFileExists(string fileName);

        void Clean(string fileName);
    }
}
