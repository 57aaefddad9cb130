using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Reads an exam file (.fibx, .fibx2) and stores the exam it holds.
    /// </summary>
    public interface IExamLoader
    {
        Task<Exam> Load(string fibxFile, string password = null);
    }
}
