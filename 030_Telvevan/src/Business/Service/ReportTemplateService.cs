/*
 * Stores and reads report template rows in the report_template table through Dapper and
 * Dapper.Contrib. Every method opens its own transaction from the injected context, runs one
 * operation, commits, and disposes the connection with the transaction, so no state is kept
 * between calls. No exception leaves these methods. Each failure rolls back, logs the exception
 * and returns a sentinel instead: -1 for the add-or-update, false for the delete and the
 * collection update, and null for the reads. Callers must therefore check the returned value
 * rather than catch.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core.Data;
using Dapper.Contrib.Extensions;
using Telvevan.Core;

namespace Telvevan.Business.Service
{
    public class ReportTemplateService : IReportTemplateService
    {
        private readonly IDbContext dbContext;
        private readonly ILogger log;

        public ReportTemplateService(IDbContext dbContext, ILogger log)
        {
            this.dbContext = dbContext;
            this.log = log;
        }

        /// <summary>
        /// Chooses update or insert by looking the Id up first. An Id of zero or less, or an Id
        /// with no matching row, leads to an insert, and the result is the key returned by
        /// InsertAsync. For example, Id 7 with a stored row 7 is updated and returns 7, while Id 7
        /// with no stored row is inserted and returns the key the database assigns. -1 means either
        /// that the update touched nothing or that an exception rolled the transaction back.
        /// </summary>
        public async Task<int> AddOrUpdateSingle(ReportTemplateModelV1 reportTemplate)
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    ReportTemplateModelV1 existingObj = null;
                    if (reportTemplate.Id > 0)
                    {
                        existingObj = await tran.Connection.QueryFirstOrDefaultAsync<ReportTemplateModelV1>("SELECT * FROM report_template WHERE Id = @Id",
                        new { Id = reportTemplate.Id }).ConfigureAwait(false);
                    }
                    int result;
                    if (existingObj != null)
                    {
                        if (await tran.Connection.UpdateAsync(reportTemplate, tran).ConfigureAwait(false))
                        {
                            result = reportTemplate.Id;
                        }
                        else
                        {
                            result = -1;
                        }
                    }
                    else
                    {
                        result = await tran.Connection.InsertAsync(reportTemplate, tran).ConfigureAwait(false);
                    }

                    // One commit covers both branches; a transaction disposed without it would
                    // discard the write.
                    tran.Commit();
                    return result;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    return -1;
                }
            }
        }

        public async Task<bool> Delete(int id)
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    // Dapper.Contrib deletes by key, so a template carrying only the Id is enough.
                    // The result is false both when no row has that Id and when the delete throws.
                    bool isSucc = await tran.Connection.DeleteAsync(new ReportTemplateModelV1 { Id = id }, tran).ConfigureAwait(false);
                    tran.Commit();
                    return isSucc;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    return false;
                }
            }
        }

        public async Task<IEnumerable<ReportTemplateModelV1>> GetAll()
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    var list = await tran.Connection.GetAllAsync<ReportTemplateModelV1>().ConfigureAwait(false);
                    tran.Commit();
                    return list;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    // Null here means the query failed, while an empty table gives an empty
                    // sequence.
                    return null;
                }
            }
        }

        /// <summary>
        /// 获取一个报告模板
        /// </summary>
        /// <param name="filename">报告文件名</param>
        public async Task<ReportTemplateModelV1> GetByFileName(string filename)
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    // The first row whose FileName equals the argument is returned, or null when
                    // none matches or the query fails.
                    string sql = "SELECT * FROM report_template WHERE FileName = @FileName";

                    var reportTemplate = await tran.Connection.QueryFirstOrDefaultAsync<ReportTemplateModelV1>(sql,
                        new { FileName = filename }).ConfigureAwait(false);

                    tran.Commit();
                    return reportTemplate;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// 通过 Id获取一个报告模板
        /// </summary>
        public async Task<ReportTemplateModelV1> GetById(int id)
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    string sql = "SELECT * FROM report_template WHERE Id = @Id";

                    var reportTemplate = await tran.Connection.QueryFirstOrDefaultAsync<ReportTemplateModelV1>(sql,
                        new { Id = id }).ConfigureAwait(false);

                    tran.Commit();
                    return reportTemplate;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    // Null covers both a missing Id and a failed query, so callers cannot tell the
                    // two apart from the result.
                    return null;
                }
            }
        }

        public async Task<bool> UpdateCollection(IEnumerable<ReportTemplateModelV1> collection)
        {
            using (var tran = dbContext.BeginTransaction())
            using (tran.Connection)
            {
                try
                {
                    // The whole collection is updated inside one transaction, so an exception on
                    // any item rolls back the items written before it.
                    var isSucc = await tran.Connection.UpdateAsync(collection, tran).ConfigureAwait(false);
                    tran.Commit();
                    return isSucc;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    log.Error(ex);
                    return false;
                }
            }
        }
    }
}
