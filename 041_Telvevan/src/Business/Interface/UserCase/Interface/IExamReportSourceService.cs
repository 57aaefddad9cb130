/*
 * Asynchronously supplies the ExamReport model for one exam, identified by its uid.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;
namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IExamReportSourceService
    {
        Task<ExamReport> GetReportModelAsync(string examUid);
    }
}
