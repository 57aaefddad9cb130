/*
 * Declares async storage for ReportCache entries. It inserts, updates and deletes entries, looks
 * them up by integer id or by exam uid, status and report type, counts them, and runs a query from
 * a SQL string.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IReportCacheService
    {
        Task<int> InsertAsync(ReportCache reportCache);
        Task<ReportCache> GetReportCacheByIdAsync(int id);
        Task<int> UpdateAsync(ReportCache reportCache);
        Task<ReportCache> GetReportCacheAsync(string examUid, string status, string reportType);
        Task<bool> DeleteAsync(ReportCache reportCache);
        Task<IEnumerable<ReportCache>> QueryAsync(string sql);
        Task<int> QueryCountAsync();
    }
}
