/*
 * Stores and reads exam_sign records with Dapper inside a transaction taken from the injected
 * database context. Each method disposes the transaction and its connection on exit. An error
 * inside the block rolls back and is rethrown, then the outer catch logs it and returns a
 * sentinel: -1, null or false.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;

namespace Telvevan.Business.Service
{
    public class ExamSignService : IExamSignService
    {
        private readonly IDbContext dbContext;
        private readonly ILogger log;

        public ExamSignService(IDbContext dbContext, ILogger log)
        {
            this.dbContext = dbContext;
            this.log = log;
        }

        /// <summary>
        /// Commits only when InsertAsync returns a positive value; a zero result leaves the
        /// transaction uncommitted when it is disposed. Any failure returns -1, which callers can
        /// tell apart from zero.
        /// </summary>
        public async Task<int> Add(ExamSign examSign)
        {
            try
            {
                using (var tran = dbContext.BeginTransaction())
                using (tran.Connection)
                {
                    try
                    {
                        int result = await tran.Connection.InsertAsync(examSign, tran);
                        if (result > 0)
                        {
                            tran.Commit();
                        }
                        return result;
                    }
                    catch (Exception)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return -1;
            }

        }

        /// <summary>
        /// Returns the first row whose ExamUid matches, or null when no row matches or the query
        /// fails, so null alone does not tell the two apart. Nothing is written, so no commit is
        /// issued.
        /// </summary>
        public async Task<ExamSign> GetExamSignByExamUid(string examUid)
        {
            try
            {
                using (var tran = dbContext.BeginTransaction())
                using (tran.Connection)
                {
                    try
                    {
                        var sql = "select * from exam_sign where ExamUid = @examUid";
                        IEnumerable<ExamSign> result = await tran.Connection.QueryAsync<ExamSign>(sql, new { examUid });
                        if (result != null)
                        {
                            return result.FirstOrDefault();
                        }

                        return null;
                    }
                    catch (Exception)
                    {
                        tran.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }
        }

        public Task<ExamSign> GetExamSignById(int id)
        {
            // The exception is thrown directly by the call rather than returned as a faulted Task.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Commits only when UpdateAsync reports that the row was updated. It returns false both
        /// when no row matches and after a logged failure.
        /// </summary>
        public async Task<bool> UpdateExamSign(ExamSign examSign)
        {
            try
            {
                using (var tran = dbContext.BeginTransaction())
                using (tran.Connection)
                {
                    try
                    {
                        bool result =  await tran.Connection.UpdateAsync(examSign, tran);
                        if (result)
                        {
                            tran.Commit();
                        }
                        return result;
                    }
                    catch (Exception)
                    {
                        tran?.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }
    }
}
