/*
 * Serves POST endpoints that read DataManagementview rows through the injected context's
 * repository connection, running hand-written SQL with Dapper's QueryAsync. Each action logs a
 * debug line, builds or receives its SQL, runs it on a connection the context creates for that
 * read, and returns the mapped result through Ok. Some actions return raw rows filtered by
 * indication, by ESUID or by a calendar window. Others aggregate counts, either into name-to-count
 * dictionaries or into single-row CAPModel and EModel summaries. Every action catches any
 * exception from querying or mapping and hands it to Error, so a failure becomes an error response
 * instead of propagating.
 */
using Dapper;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Logging;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement.Common;
using Telvevan.FSConnect.DataManagement.Module;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FSConnect.DataManagement.Controller
{
   public class DataStatisticsController:ApiControllerBase
    {
        /// <summary>
        /// Source of the repository whose Connection every action queries; each access to
        /// DataMagementInfoRepo yields a new connection.
        /// </summary>
        private IDataManagementDBContext _dbContext;
        private IDictionaryItemService _dictionaryItemService;
        public DataStatisticsController(IServiceContainer container,IDataManagementDBContext dbCxt) : base(container)
        {

            _dbContext = dbCxt;
            _container = container;
            _dictionaryItemService = _container.Resolve<IDictionaryItemService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryByDept([FromBody] DictionaryItem dictionaryItem)
        {
            try
            {
                _log.Debug("DataMenagementApi Data Query");
                // Matches rows whose indication equals the posted item's DisplayValue, sent as a
                // parameter. A null DisplayValue compares as NULL and matches no rows, and a
                // missing body makes dictionaryItem null, so the property read throws and the
                // request ends in Error.
                string Sql = "select *from DataManagementview where indication=@indication";
                
               var QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(Sql, new { indication = dictionaryItem.DisplayValue });
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> QueryLastMonth()
        {
            try
            {
                _log.Debug("DataMenagementApi QueryLastMonth");
                // The modifiers move now to the first midnight of the current month and step back
                // one month for the lower bound. On any day of a month, the window is therefore
                // the whole previous month: it starts at that month's first midnight and stops
                // just before the current month's first midnight.
                string Sql =
                     "select * from DataManagementview where Date>=datetime('now','start of month','-1 month','-0 day') AND Date <datetime('now','start of month','+0 month','-0 day');";
                var QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(Sql);
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> QueryThisMonth()
        {
            try
            {
                _log.Debug("DataMenagementApi QueryThisMonth");
                string Sql =
                     "select * from DataManagementview where Date between datetime('now','start of month','+1 second') and datetime('now','start of month','+1 month','-1 second');";
                var QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(Sql);
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> QueryThisYear()
        {
            try
            {
                _log.Debug("DataMenagementApi QueryThisYear");
                string Sql =
                     "select * from DataManagementview where Date between datetime('now','start of year','+1 second') and datetime('now','start of year','+1 year','-1 second');";
                var QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(Sql);
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetIndicationPercentage()
        {
            try
            {
                _log.Debug("DataMenagementApi GetIndicationPercentage");
                // Counts rows per indication value. For example, rows A, A, B and one NULL give
                // the groups A=2, B=1 and NULL=1.
                string Sql =
                     "select  indication  as strName,count(*) as count from DataManagementview group by indication;";
                IEnumerable<Percentage> QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<Percentage>(Sql);
                Dictionary<string, object> keyValues = new Dictionary<string, object>();
                foreach (var item in QueryResult)
                {
                    // Drops the group for a missing or empty indication, so the example above
                    // returns {A:2, B:1}. GROUP BY already makes the names distinct, so Add does
                    // not meet a duplicate key.
                    if (item.strName != "" && item.strName != null)
                    {
                        keyValues.Add(item.strName, item.count);
                    }
                }
                return Ok(keyValues);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetCAPStatisticsValue()
        {
            try
            {
                _log.Debug("DataMenagementApi GetCAPStatisticsValue");
                // Sorts every row into one of eight CAP bands in a single pass. The column aliases
                // must match CAPModel's property names, because Dapper maps result columns to
                // properties by name.
                string Sql = @"select sum(case when EnhancedCapMean <= '238' then '1' else 0 end) as  CAP238,
                                sum(case when (EnhancedCapMean <= '249' and EnhancedCapMean >'238')  then '1' else 0 end) as  CAP238_249,
                                sum(case when (EnhancedCapMean <= '259' and EnhancedCapMean >'249')  then '1' else 0 end) as  CAP249_259,
                                sum(case when (EnhancedCapMean <= '269' and EnhancedCapMean >'259')  then '1' else 0 end) as  CAP259_269,
                                sum(case when (EnhancedCapMean <= '279' and EnhancedCapMean >'269')  then '1' else 0 end) as  CAP269_279,
                                sum(case when (EnhancedCapMean <= '289' and EnhancedCapMean >'279')  then '1' else 0 end) as  CAP279_289,
                                sum(case when (EnhancedCapMean <= '292' and EnhancedCapMean >'289')  then '1' else 0 end) as  CAP289_292,
                                sum(case when (EnhancedCapMean >= '292')  then '1' else 0 end) as  CAP292
                                from DataManagementview;";
                // An aggregate with no GROUP BY returns exactly one row even when the view is
                // empty, so First always has a row to take. On an empty view every sum is NULL.
                CAPModel QueryResult = (await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<CAPModel>(Sql)).First();
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetEStatisticsValue()
        {
            try
            {
                _log.Debug("DataMenagementApi GetCAPStatisticsValue");
                // Works like the CAP query but uses eleven StiffnessMedianValue bands. Each alias
                // must match a property of EModel for Dapper to fill it.
                string Sql = @"select sum(case when StiffnessMedianValue <= '73' then '1' else 0 end) as  F0F1,
                                sum(case when (StiffnessMedianValue <= '97' and StiffnessMedianValue >'73')  then '1' else 0 end) as  F2,
                                sum(case when (StiffnessMedianValue <= '107' and StiffnessMedianValue >'97')  then '1' else 0 end) as  F2F3,
                                sum(case when (StiffnessMedianValue <= '117' and StiffnessMedianValue >'107')  then '1' else 0 end) as  F3F4,
                                sum(case when (StiffnessMedianValue <= '127' and StiffnessMedianValue >'117')  then '1' else 0 end) as  F4F5,
                                sum(case when (StiffnessMedianValue <= '137' and StiffnessMedianValue >'127')  then '1' else 0 end) as  F5F6,
                                sum(case when (StiffnessMedianValue <= '147' and StiffnessMedianValue >'137')  then '1' else 0 end) as  F6F7,
                                sum(case when (StiffnessMedianValue <= '157' and StiffnessMedianValue >'147')  then '1' else 0 end) as  F7F8,
                                sum(case when (StiffnessMedianValue <= '167' and StiffnessMedianValue >'157')  then '1' else 0 end) as  F8F9,
                                sum(case when (StiffnessMedianValue <= '175' and StiffnessMedianValue >'167')  then '1' else 0 end) as  F9F10,
                                sum(case when (StiffnessMedianValue > '175')  then '1' else 0 end) as  F10
                                from DataManagementview;";
                // As with CAPModel, the ungrouped aggregate returns one row, so First does not
                // fail on an empty view.
                EModel QueryResult = (await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<EModel>(Sql)).First();
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetDeptPercentage()
        {
            try
            {
                _log.Debug("DataMenagementApi GetDeptPercentage");
                // Uses the same grouping and filtering as GetIndicationPercentage, keyed by
                // applyDeptName. Rows without a department name are left out of the returned
                // dictionary.
                string Sql =
                     "select  applyDeptName  as strName,count(*) as count from DataManagementview group by applyDeptName;";
                IEnumerable<Percentage> QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<Percentage>(Sql);
                Dictionary<string, object> keyValues = new Dictionary<string, object>();
                foreach (var item in QueryResult)
                {
                    if (item.strName != "" && item.strName != null)
                    {
                        keyValues.Add(item.strName, item.count);
                    }
                }
                return Ok(keyValues);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> GetNewData(string ESUID)
        {
            try
            {
                _log.Debug("DataMenagementApi GetNewDataAsync");
                string Sql = "select  * from DataManagementview where ESUID=@ESUID";
            // When no row has the given ESUID, First throws InvalidOperationException, and the
            // catch turns this into an Error response instead of an empty Ok.
            DataManagementview QueryResult = (await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<DataManagementview>(Sql, new { ESUID = ESUID }))?.First();
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> QueryDataStatistics([FromBody] string sql)
        {
            try
            {
                _log.Debug("DataMenagementApi QueryDataStatistics");
                
              var QueryResult = await _dbContext.DataMagementInfoRepo.Connection.QueryAsync<object>(sql);
                return Ok(QueryResult);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }
}
