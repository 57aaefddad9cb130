/*
 * Fetches a CollectionReport for a worklist UID and a record ID by delegating to a new
 * CollectionReportSource on each call. GetSource awaits the same method, and the two settable
 * report properties sit alongside it.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Reporting.Desktop;

namespace Telvevan.Business.Report.Service
{
  public class FsScoreReportSourceService
  {
    public ScoreReport ScoreReport { get; set; }

    public ExamReport ExamReport { get; set; }

    public async Task<CollectionReport> GetSource(string worklistUid, string recordID)
    {
      return await GetReportModelAsync(worklistUid, recordID);
    }

    public async Task<CollectionReport> GetReportModelAsync(string worklistUid, string recordID)
    {
      CollectionReportSource collectionReportSource = new CollectionReportSource();
      return await collectionReportSource.GetReportModelAsync(worklistUid, recordID);
    }
  }
}
