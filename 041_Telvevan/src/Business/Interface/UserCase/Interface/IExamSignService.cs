/*
 * Asynchronous store for ExamSign records: add, which returns an int, update, and fetch by integer
 * id or by exam uid.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;
namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IExamSignService
    {
        Task<int> Add(ExamSign examSign);

        Task<ExamSign> GetExamSignById(int id);

        Task<bool> UpdateExamSign(ExamSign examSign);

        Task<ExamSign> GetExamSignByExamUid(string examUid);
        
       
    }
}
