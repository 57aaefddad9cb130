/*
 * Supplies a CollectionReport for a worklist uid and record id, and also exposes settable
 * ScoreReport and ExamReport properties.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;
namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IFSScoreReportSourceService
    {
        ScoreReport ScoreReport { get; set; }
        ExamReport ExamReport { get; set; }
        Task<CollectionReport> GetReportModelAsync(string worklistUid, string recordID);

    }
}
