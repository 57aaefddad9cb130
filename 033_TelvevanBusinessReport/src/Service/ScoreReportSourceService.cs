/*
 * Loads a ScoreReport for a record ID through a new ScoreDataSource, with an awaitable method and
 * a blocking wrapper.
 */
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Reporting.Desktop;

namespace Telvevan.Business.Report.Service
{
  public class ScoreReportSourceService
  {

    public ScoreReport GetModel(string RecordID)
    {
      var task = GetScoreReportAsync(RecordID);
      if (task == null) return null;
      // Blocks until the load finishes and rethrows any exception unwrapped.
      return task.GetAwaiter().GetResult();
    }

    public async Task<ScoreReport> GetScoreReportAsync(string RecordID)
    {
      return await (new ScoreDataSource().GetScoreReportAsync(RecordID));
    }
  }
}
