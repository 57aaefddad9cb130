/*
 * Declares one async lookup of a ScoreReport by a string record id.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IScoreReportSourceService
    {
        Task<ScoreReport> GetScoreReportAsync(string RecordID);
    }
}
