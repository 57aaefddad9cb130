/*
 * Keeps pending reports in the report_cache table through Dapper, and gives each method its own
 * transaction from the injected IDbContext. InsertAsync adds a row and writes the generated Id
 * back onto the object. UpdateAsync finds its row by exam, status and type, not by Id. DeleteAsync
 * removes by Id, so a caller deletes with an object that came from InsertAsync or from one of the
 * queries. No state is shared between calls beyond the context.
 */
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core.Data;

namespace Telvevan.Business.Service
{
    /// <summary>
    /// Reports waiting in report_cache until the remote platform can be reached again. One row is
    /// kept per exam, report status and report type.
    /// </summary>
    public class ReportCacheService : IReportCacheService
    {
        private readonly IDbContext dbContext;

        public ReportCacheService(IDbContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>
        /// Returns the new row's Id.
        /// </summary>
        public async Task<int> InsertAsync(ReportCache reportCache)
        {
            // The transaction and its connection are both disposed when the method returns, so no
            // connection outlives a single call.
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                var sql = @"INSERT INTO report_cache (ExamUid, ReportStatus, CreationTime, ContentStr, ReportType)
                            VALUES (@ExamUid, @ReportStatus, @CreationTime, @ContentStr, @ReportType);
                            SELECT LAST_INSERT_ID();";
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the scalar is the Id of this insert and not of another session's.
                var id = await conn.ExecuteScalarAsync<int>(sql, reportCache, tran);
                tran.Commit();
                // The Id is stored on the passed object so the caller can later hand that same
                // object to DeleteAsync.
                reportCache.Id = id;
                return id;
            }
        }

        public async Task<ReportCache> GetReportCacheByIdAsync(int id)
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                return await conn.QueryFirstOrDefaultAsync<ReportCache>("SELECT * FROM report_cache WHERE Id = @id", new { id }, tran);
            }
        }

        /// <summary>
        /// Updates the cached row of the same exam, report status and report type, which the caller
        /// looked up with GetReportCacheAsync. Returns the number of rows changed.
        /// </summary>
        public async Task<int> UpdateAsync(ReportCache reportCache)
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                // Every row matching the three columns is overwritten. When none match, the result
                // is 0 and no row is inserted.
                var sql = @"UPDATE report_cache SET ContentStr = @ContentStr, CreationTime = @CreationTime
                            WHERE ExamUid = @ExamUid AND ReportStatus = @ReportStatus AND ReportType = @ReportType";
                var rows = await conn.ExecuteAsync(sql, reportCache, tran);
                tran.Commit();
                return rows;
            }
        }

        public async Task<ReportCache> GetReportCacheAsync(string examUid, string status, string reportType)
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                var sql = "SELECT * FROM report_cache WHERE ExamUid = @examUid AND ReportStatus = @status AND ReportType = @reportType";
                // Gives null when no row matches, and the first row when several do.
                return (await conn.QueryAsync<ReportCache>(sql, new { examUid, status, reportType }, tran)).FirstOrDefault();
            }
        }

        public async Task<bool> DeleteAsync(ReportCache reportCache)
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                // Only Id is sent as a parameter. An object whose Id was never set matches no row
                // and yields false.
                var rows = await conn.ExecuteAsync("DELETE FROM report_cache WHERE Id = @Id", new { reportCache.Id }, tran);
                tran.Commit();
                return rows > 0;
            }
        }

        public async Task<IEnumerable<ReportCache>> QueryAsync(string sql)
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                // The SQL text runs exactly as given, with no parameters bound.
                return await conn.QueryAsync<ReportCache>(sql, null, tran);
            }
        }

        public async Task<int> QueryCountAsync()
        {
            using (var tran = dbContext.BeginTransaction())
            using (var conn = tran.Connection)
            {
                // Counts every row in the table, whatever its exam or status.
                return await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM report_cache", null, tran);
            }
        }
    }
}
