/*
 * Reads batch-processing records from the BatchProcessDataView view with Dapper, on connections
 * opened by the injected IDbContext. The paged query builds its base select from the caller's
 * filter with a MicroOrm SqlGenerator and appends device and publish-status conditions. It then
 * takes a total row count and has GetPagedSql produce the page SQL, which runs with the combined
 * parameters. The other two lookups are single parameterized selects, one by worklist uid and one
 * by a list of exam uids, and they report failure through their return value instead of throwing.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Business.Service.UserCase.Interface;
using Dapper.Contrib.Extensions;
using Dapper;
using System;
using Telvevan.Core.Pagination;

namespace Telvevan.Business.Service
{
    public class BatchProcessExamService :  IBatchProcessService
    {
        readonly ILogger _log;
        readonly IDbContext _dbCxt;

        public BatchProcessExamService(ILogger log, IDbContext dbCxt)
        {
            _log = log;
            _dbCxt = dbCxt;
        }


        /// <summary>
        /// Only the page rows are returned, taken from the Data of the pagination object built
        /// around them. Failures are written to the console and rethrown unchanged.
        /// </summary>
        public async Task<IEnumerable<BatchProcessDataView>> GetBatchProcessExamByRangeAsync(BatchProcessFilter filter)
        {
            try
            {
                using (var tran = _dbCxt.BeginTransaction())
                using (tran.Connection)
                {
                    string queryCountSql = "select count(1) from BatchProcessDataView; ";
                    var sqlGenerator = new MicroOrm.Dapper.Repositories.SqlGenerator.SqlGenerator<BatchProcessDataView>();
                    // The generator turns filter.Filter into a select with its own parameter
                    // object, which is kept in param so later conditions can add to it.
                    var countSql = sqlGenerator.GetSelectAll(filter.Filter);
                    string querySql = countSql.GetSql();
                    object param = countSql.Param;
                    if (!string.IsNullOrEmpty(filter.Devices))
                    {
                        // Wrapping the generator's parameters keeps them and adds the device list.
                        // For Devices "'A', 'B'" each entry is trimmed of spaces and then of
                        // single quotes, giving A and B, and Dapper expands the array into one
                        // parameter per entry for the in clause.
                        var deviceParams = new DynamicParameters(param);
                        deviceParams.Add("FilterDevices", filter.Devices.Split(',').Select(d => d.Trim().Trim('\'')).ToArray());
                        param = deviceParams;
                        querySql += " and device in @FilterDevices";
                    }
                    if (filter.PublishStatus == 1)
                    {
                        // The leading space keeps the fragment apart from the device list before it.
                        querySql += " and BatchProcessDataView.ScoreReportStatus=1 ";
                    }
                    else if (filter.PublishStatus == 2)
                    {
                        // Status 2 keeps rows whose ScoreReportStatus is not 1, and under SQL
                        // comparison rules a null status matches neither branch. Any other
                        // PublishStatus adds no condition.
                        querySql += " and (BatchProcessDataView.ScoreReportStatus!=1 or BatchProcessDataView.ScoreReportStatus = 0)  ";
                    }
                    // The count covers the whole view without the appended conditions, and this
                    // total is what GetPagedSql receives.
                    var checkCount = Convert.ToInt32(_dbCxt.BatchProcessViewDataRepo.Connection.ExecuteScalar(queryCountSql));
                    var orderSql = " order by CreateTime desc ";
                    if (filter != null)
                    {
                        if (!filter.IsDesc)
                        {
                            orderSql = " order by CreateTime asc ";
                        }
                    }
                    string querySqlResult;
                    var paginationResponse = (querySql + orderSql).GetPagedSql<BatchProcessDataView>(checkCount, filter.PageSize, filter.PageIndex, out querySqlResult, param, false);
                    // The page SQL runs with param, so both the generator parameters and the
                    // device list reach it.
                    paginationResponse.Data = await tran.Connection.QueryAsync<BatchProcessDataView>(querySqlResult, param);
                    return paginationResponse.Data;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            
        }

        /// <summary>
        /// 根据WorklistId查询批量处理记录
        /// </summary>
        /// <param name="worklistUid"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>> GetByWorklistID(string worklistUid)
        {
            try
            {
                // In the result the outer Key is the success flag, the inner Key a message and the
                // inner Value the rows. An empty or null uid returns false with a message and no
                // rows, without reaching the database.
                if (!string.IsNullOrEmpty(worklistUid))
                {
                    using (var tran = _dbCxt.BeginTransaction())
                    using (tran.Connection)
                    {
                        var sql = "select * from BatchProcessDataView where worklistUid = @worklistUid";
                        var batchProcessList = await tran.Connection.QueryAsync<BatchProcessDataView>(sql, new { worklistUid });
                        return new KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>
                        {
                            Key = true,
                            Value = new KeyValue<string, IEnumerable<BatchProcessDataView>>
                            {
                                Key = "成功",
                                Value = batchProcessList
                            }
                        };
                    }

                }
                return new KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>
                {
                    Key = false,
                    Value = new KeyValue<string, IEnumerable<BatchProcessDataView>>
                    {
                        Key = "worklistUid为空，无法查询",
                        Value = null
                    }

                };
            }
            catch (Exception e)
            {
                // Errors are logged and returned as false with the full exception text as the
                // message, so callers check Key instead of catching.
                _log.Error($"GetByWorklistID error :{e}");
                return new KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>>()
                {
                    Key = false,
                    Value = new KeyValue<string, IEnumerable<BatchProcessDataView>>()
                    {
                        Key = $"{e}",
                        Value = null
                    }

                };
            }
        }

        /// <summary>
        /// 查询不存在于BatchProcessView表中的数据
        /// </summary>
        /// <param name="examUids"></param>
        /// <returns></returns>
        public async Task<IEnumerable<string>> GetInexistentExamUid(IEnumerable<string> examUids)
        {
            try
            {
                // The query returns the distinct uids from the input that do exist in the view,
                // whatever the method name says. Null input gives null.
                if (examUids != null)
                {
                    using (var tran = _dbCxt.BeginTransaction())
                    using (tran.Connection)
                    {
                        var sql = "select distinct examuid from BatchProcessDataView where examuid  in @examUids";
                        return await tran.Connection.QueryAsync<string>(sql, new { examUids });
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                _log.Error($"GetInexistentExamUid error :{e}");
                // Errors also give null after logging, the same as null input, so callers cannot
                // tell the two apart.
                return null;
            }
        }
    }
}
