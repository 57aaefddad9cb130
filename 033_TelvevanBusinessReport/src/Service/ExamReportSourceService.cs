/*
 * Loads an exam report model by exam UID. GetSource just awaits GetReportModelAsync, which creates
 * a new ExamDataSource on each call and returns its result.
 */
using Telvevan.Core.Data;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Reporting.Desktop;

namespace Telvevan.Business.Report.Service
{
  public class ExamReportSourceService
  {
    public async Task<ExamReport> GetSource(string examUid)
    {
      return await GetReportModelAsync(examUid);
    }

    public async Task<ExamReport> GetReportModelAsync(string examUid)
    {
      ExamDataSource examDataSource = new ExamDataSource();
      return await examDataSource.GetReportModelAsync(examUid);
    }
  }
}
