using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Data.MySql;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Pagination;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using System.IO;
using DbType = Telvevan.Core.Data.DbType;

namespace Telvevan.FibroViewLite.Connectivity
{
    /// <summary>
    /// API controller for ConnectivityBE
    /// </summary>
    public class ConnectivityApiController : ApiControllerBase
    {
        /// <summary>
        /// Source of every connection used here. GetFSChannelConnection and
        /// BeginFSChannelTransaction serve the channel, inbound, outbound and dictionary tables.
        /// GetConnectionLog serves channel_log and audit_log. GetConnection and BeginTransaction
        /// serve channel_message.
        /// </summary>
        private readonly IDbContext _dbContext;
        /// <summary>
        /// Receives NotifyChanged calls from the channel-changing actions. Most actions make the
        /// call while their transaction is still open, so an exception from the manager sends
        /// control to the catch block, which rolls the change back.
        /// </summary>
        private readonly IConnectivityManager _connectivityManager;
        private readonly int _maxAttempts;
        private const int DefaultMaxAttempts = 3;
        /// <summary>
        /// Its ContentRoot holds the "message" subfolder. When SaveRawMessageToDisk is set,
        /// UpsertChannelMessage writes raw message text there and GetMessageById reads it back, one
        /// file per message ID.
        /// </summary>
        private IServerWorkspace _workspace;
        /// <summary>
        /// Has an initial count of 1, so only one UpsertChannelMessage body runs at a time. As an
        /// instance field it only serializes calls made on the same controller instance.
        /// </summary>
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectivityApiController"/> class.
        /// </summary>
        /// <param name="dbCxt">DB context.</param>
        /// <param name="log">Logger.</param>
        /// <param name="config">Configuration.</param>
        /// <param name="connectivityManager">Service connectivity manager.</param>
        /// <param name="workspace">Server workspace.</param>
        public ConnectivityApiController(IDbContext dbCxt, ILogger log, IConfiguration config, Core.Connectivity.IConnectivityManager connectivityManager, IServerWorkspace workspace)
            : base(log, config)
        {
            this._dbContext = dbCxt;
            this._connectivityManager = connectivityManager;
            // Reads the attempt limit from configuration. A value of zero or below, for example 0
            // or -2, is replaced by DefaultMaxAttempts, so the field ends up at least 1.
            this._maxAttempts = this._config.GetIntValue((KeyPath)"Connectivity.MaxAttempts");
            if (this._maxAttempts <= 0)
            {
                this._maxAttempts = DefaultMaxAttempts;
            }
            _workspace = workspace;
        }


        /// <summary>
        /// 获独指定小项
        /// </summary>
        /// <param name="dicName">所属字典名称</param>
        /// <param name="disValue">数据显示值</param>
        /// <returns>响应结果</returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetDicItem([FromUri] string dicName, [FromUri] string disValue)
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetDicItem [dicName:{dicName},disValue:{disValue}");
                using (var cn = _dbContext.GetFSChannelConnection())
                {
                    // The cache key is the fixed string "GetDicItem", so every request shares one
                    // snapshot of both dictionary tables, built by the factory below with an
                    // expiry one minute ahead. The dicName and disValue filtering happens in
                    // memory afterwards.
                    var dicItem = await FSCache.GetOrAdd("GetDicItem", new Func<Task<DicInfo>>(async () =>
                    {
                        DicInfo dicModel = new DicInfo();
                        // Loads the whole dictionary table and the whole item table, unfiltered.
                        // The lookup below needs both lists to match an item to its dictionary by
                        // ID.
                        var dictionaries = await cn.QueryAsync<Dictionary>("SELECT *FROM fsconnect_dictionary");
                        var dicItems = await cn.QueryAsync<DictionaryItem>("SELECT *FROM fsconnect_dictionary_item");
                        // An empty result leaves the property at whatever DicInfo sets by default
                        // instead of assigning an empty list.
                        if (dictionaries != null && dictionaries.Count() > 0)
                        {
                            dicModel.Dictionaries = dictionaries.ToList();
                        }
                        if (dicItems != null && dicItems.Count() > 0)
                        {
                            dicModel.DictionaryItems = dicItems.ToList();
                        }
                        return dicModel;
                    }), null, DateTime.Now.AddMinutes(1));
                    string result = string.Empty;

                    if (dicItem != null && dicItem.Dictionaries.Any())
                    {
                        // Two matches are needed: first the dictionary whose Name equals dicName,
                        // then an item of that dictionary whose DisplayValue equals disValue. The
                        // first match wins at each step.
                        var data = dicItem.Dictionaries.FirstOrDefault(p => p.Name == dicName);
                        if (data != null)
                        {
                            var itemModel = dicItem.DictionaryItems.FirstOrDefault(p => p.DictionaryID == data.ID && p.DisplayValue == disValue);
                            if (itemModel != null)
                            {
                                // The item is serialized to a JSON string and returned as a
                                // string. When nothing matches, the response is Ok with an empty
                                // string, not NotFound.
                                result = JsonHelper.SerializeObject(itemModel);
                            }
                        }
                    }
                    return Ok(result);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// 删除channellog
        /// </summary>
        /// <param name="day">天数</param>
        /// <returns>响应结果</returns>
        [HttpGet]
        public async Task<IHttpActionResult> DeleteChannelLog([FromUri] int day)
        {
            try
            {
                _log.Debug($"ConnectivityApi DeleteChannelLog [day:{day}]");
                // Rejects a zero or negative day count before anything is deleted, so the cutoff
                // below is always in the past.
                if (day <= 0)
                {
                    return Error("删除记录的天数必须大于0");
                }

                var now = DateTime.Now;
                now = now.AddDays(-day);
                // Computes the cutoff from local time. For example, day = 7 removes rows whose
                // time is earlier than now minus seven days, written as "yyyy-MM-dd HH:mm:ss" so
                // it can be compared as a text literal in SQL.
                string startTime = now.ToString("yyyy-MM-dd HH:mm:ss");

                using (var conn = this._dbContext.GetConnectionLog())
                {
                    // Clears channel_log rows by StartTime on the log connection.
                    var query = "DELETE FROM channel_log WHERE StartTime<'" + startTime + "'";
                    await conn.ExecuteAsync(query);
                    this._log.Debug($"ConnectivityApi Delete Channel_Log [day:{day}] success]");
                }
                using (var conn = this._dbContext.GetConnection())
                {
                    // Clears channel_message rows by UpdatedAt on a separate connection with no
                    // shared transaction. If this delete throws, the channel_log deletions above
                    // stay in place and the catch returns Error.
                    var querych = "DELETE FROM channel_message WHERE UpdatedAt<'" + startTime + "'";
                    await conn.ExecuteAsync(querych);
                    this._log.Debug($"ConnectivityApi Delete channel_message [day:{day}] success]");
                }
                return Ok(true);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// 创建审核日志
        /// </summary>
        /// <param name="auditLog">审核日志</param>
        /// <returns>响应结果</returns>
        [HttpPost]
        public async Task<IHttpActionResult> CreateAuditLog([FromBody]AuditLog auditLog)
        {
            try
            {
                this._log.Debug($"ConnectivityApi CreateAuditLog [{auditLog}]");
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    //以Web形式运行程序需要认证使用HttpContext.Current.GetOwinContext()，以Api的形式运行需要使用Request.Properties并给MS_OwinContext键赋值
                    //如果以上两种方式都为null时则可以使用HttpContext.Current.Request.UserHostAddress;但该值相对有局限性（eg:以WCF的形式运行无法获取）
                    if (this.Request.Properties.TryGetValue("MS_OwinContext", out object owinValue))
                    {
                        if (owinValue is IOwinContext owinContext)
                        {
                            auditLog.IP = owinContext.Request.RemoteIpAddress;
                            if (auditLog.IP == "::1")
                            {
                                auditLog.IP = "127.0.0.1";
                            }
                        }
                    }

                    // The server's UTC clock overwrites any CreateTime sent by the client.
                    // QueryAuditLogPagination converts its filter times to UTC to match this.
                    auditLog.CreateTime=DateTime.UtcNow;
                    await conn.InsertAsync(auditLog);
                }


                return Success("创建审核日志成功");
            }
            catch (Exception ex)
            {
                // Prefixes the exception message with a fixed failure text and passes the
                // exception on to the base Error helper.
                return Error("创建审核日志失败:"+ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取审核日志分页数据
        /// </summary>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageIndex">Page number.</param>
        /// <returns>响应结果.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> QueryAuditLogPagination([FromUri] int pageSize, [FromUri] int pageIndex, [FromBody] AuditLogFilter filter)
        {
            try
            {
                var sql = "select * ";
                string sqlCount = "select count(1) ";
                // "where 1=1" lets each optional condition below be appended with a leading "and"
                // whether or not an earlier one was added. With a null filter, the whole table is
                // counted and paged.
                var sbSearch = "from audit_log where 1=1 ";
                if (filter != null)
                {
                    if (filter.StartTime.HasValue)
                    {
                        // The filter time is converted to UTC, because CreateAuditLog stores
                        // CreateTime as UtcNow. The start is inclusive and the end is exclusive.
                        sbSearch += $"and CreateTime>='{filter.StartTime.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ";
                    }
                    if (filter.EndTime.HasValue)
                    {
                        sbSearch += $"and CreateTime<'{filter.EndTime.Value.ToUniversalTime():yyyy-MM-dd HH:mm:ss}' ";
                    }
                    if (filter.Place!=null &&filter.Place.Count()>0)
                    {
                        // Dapper expands the enumerable parameter "@places" into a list of
                        // parameters for IN, so each place name is sent as a value, not as SQL
                        // text.
                        sbSearch += "and Place IN @places ";
                    }
                }

                // One parameter object serves both queries. "places" is always present, even as
                // null, but it is only referenced when the IN clause was added above.
                var parameters = new { places = filter?.Place };
                using (var conn = _dbContext.GetConnectionLog())
                {
                    // Counts the matching rows first, with the same FROM and WHERE text, so the
                    // paging helper knows the total before the page query is built.
                    var total = Convert.ToInt32(conn.ExecuteScalar(sqlCount + sbSearch, parameters));
                    // GetPagedSql receives the ordered query, total, pageSize and pageIndex. It
                    // returns the pagination object and gives back, through pagedSql, the SQL that
                    // selects just the requested page. That SQL is then run with the same
                    // parameters.
                    var pagination = (sql + sbSearch + " order by CreateTime desc").GetPagedSql<AuditLog>(total, pageSize, pageIndex, out var pagedSql, null, true);
                    pagination.Data = await conn.QueryAsync<AuditLog>(pagedSql, parameters);

                    return Ok(pagination);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        /// 删除指定的审核日志
        /// </summary>
        /// <param name="id">审核日志的Id.</param>
        /// <returns>响应结果.</returns>
        [HttpGet]
        public async Task<IHttpActionResult> DeleteAuditLogById([FromUri] string id)
        {
            try
            {
                this._log.Debug($"ConnectivityApi DeleteAuditLogById [{id}]");
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    // Deletes by ID with a bound parameter. The response is Ok(true) even when no
                    // row had that ID.
                    var query = "DELETE FROM audit_log WHERE ID=@id";
                    await conn.ExecuteAsync(query, new { id });
                    this._log.Debug($"ConnectivityApi DeleteAuditLogById [{id}] success]");
                    return Ok(true);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }


        /// <summary>
        ///   获取审核日志的操作位置
        /// </summary>
        /// <returns> 操作位置. </returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetAuditLogPlaceNames()
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetAuditLogPlaceNames");
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    // Grouping by Place yields one row per distinct place name. Only the Place
                    // column is read into strings.
                    var query = "SELECT Place FROM audit_log GROUP BY Place ORDER BY CreateTime ASC;";

                    var data = await conn.QueryAsync<string>(query);
                    return Ok(data);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        ///   获取所有审核日志
        /// </summary>
        /// <returns> 响应结果. </returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetAuditLogAll()
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetAuditLogAll");
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    // Returns every audit log row, newest first, with no paging.
                    // QueryAuditLogPagination is the paged alternative.
                    var query = "SELECT *FROM audit_log ORDER BY CreateTime DESC;";
 
                    var data = await conn.QueryAsync<AuditLog>(query);
                    return Ok(data);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }



        /// <summary>
        /// Gets the existing channels.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetChannels()
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetChannels");
                // Each channel is joined to its inbound and outbound setting rows by their IDs.
                // Channels with Status 4 are left out here and in QueryChannelInstance.
                string querydata = "SELECT DISTINCT c.*, i.*, o.* FROM channel c " +
                    "LEFT JOIN inbound i ON c.inboundid = i.ID " +
                    "LEFT JOIN outbound o ON c.outboundid = o.ID " +
                    "WHERE c.Status <> 4 " +
                    "ORDER BY c.ID ASC";
                using (var conn = this._dbContext.GetFSChannelConnection())
                {
                    // Dapper multi-mapping splits each result row at its "ID" columns, which is
                    // Dapper's default split, into the three types. The lambda attaches the
                    // inbound and outbound objects to the channel.
                    var chs = await conn.QueryAsync<ChannelInstance, InBoundSetting, OutBoundSetting, 
                        ChannelInstance>(querydata, (c, i, o) =>
                    {
                        c.InBound = i;
                        c.OutBound = o;
                        return c;
                    });


                    return Ok(chs);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Gets the specified channel.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetChannel([FromUri] int id)
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetChannel [{id}]");
                using (var conn = this._dbContext.GetFSChannelConnection())
                {
                    var chan = await QueryChannelInstance(id, conn, null);
                    return Ok(chan);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Reads one channel with its inbound and outbound settings using the same join as
        /// GetChannels. It accepts an optional transaction so that callers inside a transaction see
        /// their own uncommitted changes on that connection. It returns null when no channel with
        /// that ID exists or its Status is 4.
        /// </summary>
        private async Task<ChannelInstance> QueryChannelInstance(int id, IDbConnection conn, IDbTransaction trans)
        {
            string querydata = "SELECT DISTINCT c.*, i.*, o.* FROM channel c " +
                    "LEFT JOIN inbound i ON c.inboundid = i.ID " +
                    "LEFT JOIN outbound o ON c.outboundid = o.ID " +
                    "WHERE c.Status <> 4 " +
                    $"AND c.ID = {id} ";

            var ch = await conn.QueryAsync<ChannelInstance, InBoundSetting, OutBoundSetting,
                        ChannelInstance>(querydata, (c, i, o) =>
                {
                    c.InBound = i;
                    c.OutBound = o;
                    return c;
                }, transaction: trans);

            return ch?.FirstOrDefault();
        }

        /// <summary>
        /// Deletes the Channel.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteChannel([FromUri] int id)
        {
            // The transaction and its connection come from the channel database. Disposal is left
            // to the using blocks; on each path the method also commits or rolls back explicitly.
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"ConnectivityApi DeleteChannel [{id}]");
                    // Loads the channel by primary key within the transaction. Its InBoundId and
                    // OutBoundId are needed to delete the matching setting rows.
                    var channel = await conn.GetAsync<ChannelInstance>(id, trans);
                    if (null != channel)
                    {
                        var success = await conn.DeleteAsync(channel, trans);
                        // The setting rows are deleted through stub objects that only carry the
                        // key. "&=" keeps success true only if all three deletes report success,
                        // so any one failure leads to the rollback below.
                        success &= await conn.DeleteAsync(
                            new InBoundSetting { ID = channel.InBoundId }, trans);
                        success &= await conn.DeleteAsync(
                            new OutBoundSetting { ID = channel.OutBoundId }, trans);

                        if (success)
                        {
                            // Notify channel change and stop the channel first, then commit the transaction.
                            await this._connectivityManager.NotifyChanged(ChannelChangeAction.Delete, id, null);
                            trans.Commit();
                            using (var connectivityConn = this._dbContext.GetConnection())
                            {
                                // Runs only after the commit, on the message connection, to remove
                                // the deleted channel's messages. These deletions are not part of
                                // the channel transaction.
                                await connectivityConn.ExecuteAsync($"DELETE FROM channel_message WHERE ChannelId={channel.ID}");
                            }
                        }
                        else
                        {
                            trans.Rollback();
                        }

                        return Ok(success);
                    }
                    else
                    {
                        // When no channel has the ID, nothing was written. The transaction is
                        // rolled back and the connection closed before returning 404.
                        trans.Rollback();
                        conn.Close();
                        return NotFound();
                    }
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    return Error(ex);
                }
            }
        }

        /// <summary>
        /// Updates the channel status.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="targetStatus">The target status.</param>
        /// <param name="comments">The comments.</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateChannelStatus([FromUri] int id, [FromUri] ChannelStatus targetStatus, [FromUri] string comments = null)
        {
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                // This read happens before the try block, so the catch below only handles failures
                // from the update onward. The loaded channel is also what the catch uses to record
                // an error status.
                var channel = await conn.GetAsync<ChannelInstance>(id, trans);
                try
                {
                    this._log.Debug($"ConnectivityApi UpdateChannelStatus [{id}][{targetStatus}]");
                    if (null != channel)
                    {

                        // Sets the new status, copies comments into Error, where a null clears it,
                        // and stamps the change time in UTC before the full-row update.
                        channel.Status = targetStatus;
                        channel.Error = comments;
                        channel.Timestamp = DateTime.UtcNow;
                        var success = await conn.UpdateAsync(channel, trans);
                        if (success)
                        {
                            // Re-reads the channel inside the transaction so the manager receives
                            // the instance with the new status and its joined settings before
                            // anything is committed.
                            var res = await QueryChannelInstance(id, conn, trans);
                            await this._connectivityManager.NotifyChanged(ChannelChangeAction.UpdateStatus, id, res);
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }

                        return Ok(success);
                    }
                    else
                    {
                        // The transaction has no writes at this point and is disposed by the using
                        // block.
                        return NotFound();
                    }
                }
                catch (Exception ex)
                {
                    // After rolling back, the channel is marked Error with the exception text.
                    // This goes through UpdateChannel, which opens its own transaction; its result
                    // is not checked.
                    trans.Rollback();
                    if (channel != null)
                    {
                        channel.Error = ex.Message;
                        channel.Status = ChannelStatus.Error;
                        channel.Timestamp = DateTime.UtcNow;
                        await this.UpdateChannel(channel);
                    }

                    return Error(ex);
                }
            }
        }

        /// <summary>
        /// Create a new channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> CreateChannel([FromBody]ChannelInstance channel)
        {
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"ConnectivityApi CreateChannel [{channel}]");

                    var timeNow = DateTime.UtcNow;
                    // InBound and OutBound must both be present in the body. A missing one throws
                    // here, and the catch rolls back and returns Error.
                    channel.InBound.Timestamp = timeNow;
                    channel.OutBound.Timestamp = timeNow;
                    channel.Timestamp = timeNow;

                    int inboundId = 0;
                    int outboundId = 0;
                    int channelId = 0;
                    // The inbound and outbound rows are inserted first because their generated IDs
                    // are needed as foreign keys on the channel row inserted next.
                    inboundId = await conn.InsertAsync(channel.InBound, trans);
                    outboundId = await conn.InsertAsync(channel.OutBound, trans);
                    channel.InBoundId = inboundId;
                    channel.OutBoundId = outboundId;
                    channelId = await conn.InsertAsync(channel, trans);

                    // A negative ID from any of the three inserts rolls back all of them. The
                    // method still returns the posted channel at the end.
                    if (inboundId < 0 || outboundId < 0 || channelId < 0)
                    {
                        trans.Rollback();
                    }
                    else
                    {
                        // Commit order depends on the configured database. On SQLite the
                        // transaction is committed before the re-read and notification. On MySQL
                        // it is committed after the notification. No other branch commits.
                        if (dbTypeConfig.Key == DbType.SQLite)
                        {
                            trans.Commit();
                        }

                        // Reads back the stored channel with its settings so the manager is
                        // notified with the database view, not the posted body.
                        var res = await QueryChannelInstance(channelId, conn, trans);

                        await this._connectivityManager.NotifyChanged(ChannelChangeAction.Create, channelId, res);
                        if (dbTypeConfig.Key== DbType.MySql)
                        {
                            trans.Commit();
                        }

                    }
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    return Error(ex);
                }
            }

            // Returns the posted object with its InBoundId and OutBoundId filled in. This is
            // reached after a commit and also after the rollback above.
            return Json(channel);
        }

        /// <summary>
        /// Update channel with the specified parameters.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateChannel([FromBody]ChannelInstance channel)
        {
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"ConnectivityApi UpdateChannel [{channel}]");
                    // Refreshes Timestamp before the update. Dapper.Contrib's UpdateAsync writes
                    // the whole row by key, so every mapped column takes the posted value.
                    channel.Timestamp = DateTime.UtcNow;
                    // UpdateAsync reports whether a row was updated. Only then is the transaction
                    // committed; otherwise it is rolled back and false is returned. No
                    // notification is sent from this action.
                    if (await conn.UpdateAsync(channel, trans))
                    {
                        trans.Commit();
                        return Json(true);
                    }

                    trans.Rollback();
                    return Json(false);
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    return Error(e);
                }
            }
        }

        /// <summary>
        /// 批量导入通道
        /// </summary>
        /// <param name="channels"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> ImportChannel([FromBody]IEnumerable<ChannelInstance> channels)
        {
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"ConnectivityApi ImportChannel [{channels}]");
                    // All channels are imported in one transaction, so a failure on any channel
                    // rolls back every earlier insert. An empty list commits nothing and still
                    // returns true.
                    foreach (var channel in channels)
                    {
                        var timeNow = DateTime.UtcNow;
                        channel.InBound.Timestamp = timeNow;
                        channel.OutBound.Timestamp = timeNow;
                        channel.Timestamp = timeNow;
                        // Imported channels are forced to Stop regardless of the status in the
                        // payload. The connectivity manager is not notified here.
                        channel.Status = ChannelStatus.Stop;

                        int inboundId = 0;
                        int outboundId = 0;
                        inboundId = await conn.InsertAsync(channel.InBound, trans);
                        outboundId = await conn.InsertAsync(channel.OutBound, trans);
                        channel.InBoundId = inboundId;
                        channel.OutBoundId = outboundId;
                        // Insert order matches CreateChannel: the settings first, then the channel
                        // row that refers to their new IDs.
                        await conn.InsertAsync(channel, trans);
                    }
                    trans.Commit();
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    return Error(e);
                }
            }
            return Json(true);
        }

        /// <summary>
        /// 克隆
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> CloneChannel([FromBody]ChannelInstance channel)
        {
            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"ConnectivityApi CloneChannel [{channel}]");

                    var timeNow = DateTime.UtcNow;
                    channel.InBound.Timestamp = timeNow;
                    channel.OutBound.Timestamp = timeNow;
                    channel.Timestamp = timeNow;
                    // The copy is stored as a new channel in Stop status with its own new inbound
                    // and outbound rows. No notification is sent.
                    channel.Status = ChannelStatus.Stop;
                    int inboundId = 0;
                    int outboundId = 0;
                    int channelId = 0;
                    inboundId = await conn.InsertAsync(channel.InBound, trans);
                    outboundId = await conn.InsertAsync(channel.OutBound, trans);
                    channel.InBoundId = inboundId;
                    channel.OutBoundId = outboundId;
                    channelId = await conn.InsertAsync(channel, trans);
                    // Return the channel again.
                    var chan = await this.QueryChannelInstance(channelId, conn, trans);
                    trans.Commit();
                    return Json(chan);
                }
                catch (Exception e)
                {
                    trans.Rollback();
                    return Error(e);
                }
            }
        }

        /// <summary>
        /// Create a new log for the specified channel.
        /// </summary>
        /// <param name="channelLog">The channel log.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> CreateChannelLog([FromBody]ChannelLog channelLog)
        {
            try
            {
                this._log.Info($"ConnectivityApi CreateChannelLog [{channelLog}]");
                // Allows up to three attempts. The counter only advances after a caught deadlock,
                // so success on any attempt returns at once.
                long channelLogId = 0;
                var maxRetry = 3;
                for (int i = 0; i < maxRetry;)
                {
                    // Each attempt opens a fresh log connection and transaction, so a deadlocked
                    // transaction is not reused.
                    using (var trans = this._dbContext.GetConnectionLog().BeginTransaction())
                    using (trans.Connection)
                    {
                        try
                        {
                            channelLogId = await trans.Connection.InsertAsync(channelLog, trans);
                            trans.Commit();
                            return Ok(channelLogId);
                        }
                        catch (MySql.Data.MySqlClient.MySqlException ex) when (ex.Number == 1213 /* Deadlock */)
                        {
                            // Ignore
                        }

                        // Counts the deadlocked attempt. For example, deadlocks on attempts 1 and
                        // 2 are each followed by a 100 ms wait; a third deadlock rolls back and
                        // returns the error. Exceptions other than this MySQL deadlock code go to
                        // the outer catch.
                        if (++i >= maxRetry)
                        {
                            trans.Rollback();
                            return Error("500,Transaction failed due to deadlock. Please try again later.");
                        }

                        // Wait for a while.
                        await Task.Delay(100);
                    }
                }

                return Ok(channelLogId);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        /// <summary>
        /// Read once, when the class is first used. CreateChannel uses its database type key to
        /// pick the commit order.
        /// </summary>
        private static KeyValue<DbType, DatabaseConfig> dbTypeConfig = DatabaseConfigExtensions.GetDatabaseInfo();

        /// <summary>
        /// UPSERT(Insert or Update) a Channel Message.
        /// </summary>
        /// <param name="channelMessage">The channel message.</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpsertChannelMessage([FromBody]ChannelMessage channelMessage)
        {
            _log.Debug($"ConnectivityApi UpsertChannelMessage [{channelMessage}]");

            // A null body throws instead of returning Error. This check happens before the
            // semaphore is taken, so no release is needed.
            if (channelMessage == null)
            {
                throw new ArgumentNullException(nameof(channelMessage));
            }

            int messageId = channelMessage.ID;
            // Read on every call. When true, a new message's RawMessage is moved out of the row
            // into a file named after the new message ID.
            var saveRawToDisk = _config.GetValue<bool>((KeyPath)"ChannelMessage.SaveRawMessageToDisk");

            // Waits for the single slot. The matching Release is in the outer finally, so it runs
            // on every path after this point.
            await _semaphore.WaitAsync();
            try
            {
                using (var trans = _dbContext.BeginTransaction())
                using (var conn = trans.Connection)
                {
                    try
                    {
                        // The posted ID decides the path. A row with that key is updated;
                        // otherwise the message is inserted as a new row. For example, ID 0 with
                        // no such row leads to an insert, and the generated ID is returned.
                        var existed = await conn.GetAsync<ChannelMessage>(messageId, trans);
                        if (existed != null)
                        {
                            // Only these fields are copied onto the stored row. Other columns,
                            // such as MachineName and RawMessage, keep their stored values.
                            existed.StructMessage = channelMessage.StructMessage;
                            existed.ExternalId = channelMessage.ExternalId;
                            existed.Status = channelMessage.Status;
                            existed.IsSuccess = channelMessage.IsSuccess;
                            existed.UpdatedAt = channelMessage.UpdatedAt;
                            existed.Attempts = channelMessage.Attempts;
                            existed.Error = channelMessage.Error;
                            existed.ProcessTime = channelMessage.ProcessTime;
                            existed.ArrivedAt = channelMessage.ArrivedAt;

                            try
                            {
                                // existed.StructMessage was just copied from the posted message,
                                // so both checks test the same text. A null or literal "null"
                                // payload is stored unchanged.
                                if (existed.StructMessage != null && channelMessage.StructMessage != "null")
                                {
                                    var objStructMessage = JObject.Parse(existed.StructMessage);
                                    // Masking applies only when Value.PARAMETER exists. PARAMETER,
                                    // REPORT, Value.ReportImage and the top-level Values are then
                                    // replaced with a fixed placeholder string.
                                    if (objStructMessage["Value"] != null && objStructMessage["Value"]["PARAMETER"] != null)
                                    {
                                        objStructMessage["Value"]["PARAMETER"] = "已隐藏";
                                        objStructMessage["Value"]["REPORT"] = "已隐藏";
                                        try
                                        {
                                            // Indexing through a missing ExtENDPROPERTY or
                                            // Institution level yields null and then throws. The
                                            // empty catch lets messages without that path keep the
                                            // rest of the masking.
                                            objStructMessage["Value"]["ExtENDPROPERTY"]["Institution"]["Logo"] = "已隐藏";
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        objStructMessage["Values"] = "已隐藏";
                                        objStructMessage["Value"]["ReportImage"] = "已隐藏";
                                    }
                                    // The masked JSON replaces the stored text. If parsing or
                                    // masking throws, the catch below logs it and the unmasked
                                    // text is written.
                                    existed.StructMessage = objStructMessage.ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error(ex);
                            }

                            // Runs inside the same transaction. The commit further down makes it
                            // permanent.
                            await conn.UpdateAsync(existed, trans);
                        }
                        else
                        {
                            string raw = null;
                            // The raw text is removed from the row before insert so it is only
                            // kept on disk. The local copy is written out once the new ID is
                            // known.
                            if (saveRawToDisk)
                            {
                                raw = channelMessage.RawMessage;
                                channelMessage.RawMessage = null;
                            }

                            try
                            {
                                // Same masking rules as the update branch, applied to the posted
                                // message before it is first stored.
                                if (channelMessage.StructMessage != null && channelMessage.StructMessage != "null")
                                {
                                    var objStructMessage = JObject.Parse(channelMessage.StructMessage);
                                    if (objStructMessage["Value"] != null)
                                    {
                                        if (objStructMessage["Value"] != null)
                                        {
                                            if (objStructMessage["Value"]["PARAMETER"] != null)
                                            {

                                                objStructMessage["Value"]["PARAMETER"] = "已隐藏";
                                                objStructMessage["Value"]["REPORT"] = "已隐藏";
                                                try
                                                {
                                                    objStructMessage["Value"]["ExtENDPROPERTY"]["Institution"]["Logo"] = "已隐藏";
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                objStructMessage["Values"] = "已隐藏";
                                                objStructMessage["Value"]["ReportImage"] = "已隐藏";
                                            }
                                        }
                                        channelMessage.StructMessage = objStructMessage.ToString();

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error(ex);
                            }

                            // Tags the message with this server's name.
                            // GetUnprocessedChannelMessages only returns rows whose MachineName is
                            // null or equals this name.
                            channelMessage.MachineName = Environment.MachineName;
                            // messageId now holds the generated ID, which names the raw file and
                            // is the value returned to the caller.
                            messageId = await conn.InsertAsync(channelMessage, trans);

                            if (saveRawToDisk && !string.IsNullOrEmpty(raw))
                            {
                                //write raw string to file
                                var folder = _workspace.ContentRoot.CreateSubdirectory("message");
                                // Builds the path as "<ContentRoot>\message\<id>.txt".
                                // GetMessageById builds the same path to read the text back. The
                                // file is written before the commit.
                                var path = $@"{folder.FullName}\{messageId}.txt";
                                File.WriteAllText(path, raw);
                            }
                        }

                        // Commits the update or insert. The logged status is the posted one, which
                        // the update branch also copied onto the stored row.
                        trans.Commit();
                        _log.Debug($"ConnectivityApi UPSERT channelMessage#{messageId}), Status={channelMessage.Status}.");
                        return Ok(messageId);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in either branch rolls back and returns Error. The outer
                        // catch only sees failures from outside this block.
                        trans.Rollback();
                        _log.Error($"ConnectivityApi UPSERT channelMessage#{messageId}), error.", ex);
                        return Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
            finally
            {
                // Releases the semaphore taken before the try, so later upserts can proceed even
                // after an exception.
                _semaphore.Release();
            }

        }

        /// <summary>
        /// Gets the unprocessed channel messages.
        /// </summary>
        /// <param name="channelId">The channel id.</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetUnprocessedChannelMessages([FromUri] int channelId)
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetUnprocessedChannelMessages [{channelId}]");
                // Selects the channel's messages with Status 3 or lower that are either unassigned
                // or were stored by this machine, matching the MachineName set in
                // UpsertChannelMessage.
                string query = "SELECT * FROM channel_message WHERE " +
                    $"ChannelId = {channelId} AND Status <= 3 " +
                    $"AND (MachineName IS NULL OR MachineName='{Environment.MachineName}')";
                using (var conn = this._dbContext.GetConnection())
                {
                    var data = await conn.QueryAsync<ChannelMessage>(query);
                    return Ok(data);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Updates the in bound settings.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="inbound">The inbound.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateInBound([FromUri]int channelId, [FromUri] int id, [FromBody] InBoundSetting inbound)
        {
            this._log.Debug($"ConnectivityApi UpdateInBound [{channelId}][{id}][{inbound}]");
            // The ID in the URI must equal the ID in the body before any database work starts. A
            // mismatch returns 400.
            if (id != inbound.ID)
            {
                return this.BadRequest("InBound id from uri is mismatched with the setting.");
            }

            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    // Only Content, Type and ExecutionDelay are taken from the body; Timestamp is
                    // refreshed. Other columns of the stored row stay as they are.
                    var existed = await conn.GetAsync<InBoundSetting>(id, trans);
                    if (null != existed)
                    {
                        existed.Content = inbound.Content;
                        existed.Type = inbound.Type;
                        existed.Timestamp = DateTime.UtcNow;
                        existed.ExecutionDelay = inbound.ExecutionDelay;
                        var success = await conn.UpdateAsync(existed, trans);
                        if (success)
                        {
                            // channelId from the URI chooses which channel is re-read and named in
                            // the notification. The notification is sent before the commit, as in
                            // the other channel updates.
                            var res = await QueryChannelInstance(channelId, conn, trans);

                            await this._connectivityManager.NotifyChanged(ChannelChangeAction.InBoundChanged, channelId, res);
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }

                        return Ok(success);
                    }
                    else
                    {
                        return NotFound();
                    }
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    return Error(ex);
                }
            }
        }

        /// <summary>
        /// Updates the out bound settings.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="outbound">The outbound.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateOutBound([FromUri] int channelId, [FromUri] int id, [FromBody] OutBoundSetting outbound)
        {
            this._log.Debug($"ConnectivityApi UpdateOutBound [{channelId}][{id}][{outbound}]");
            // Same flow as UpdateInBound, applied to the outbound setting row and sent to the
            // manager as OutBoundChanged.
            if (id != outbound.ID)
            {
                return this.BadRequest("OutBound id from uri is mismatched with the setting.");
            }

            using (var trans = this._dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    // A missing outbound row returns 404. The unused transaction is left to the
                    // using block.
                    var existed = await conn.GetAsync<OutBoundSetting>(id, trans);
                    if (null != existed)
                    {
                        existed.Content = outbound.Content;
                        existed.Type = outbound.Type;
                        existed.Timestamp = DateTime.UtcNow;
                        existed.ExecutionDelay = outbound.ExecutionDelay;
                        var success = await conn.UpdateAsync(existed, trans);
                        if (success)
                        {
                            var res = await QueryChannelInstance(channelId, conn, trans);
                            await this._connectivityManager.NotifyChanged(ChannelChangeAction.OutBoundChanged, channelId, res);
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }

                        return Ok(success);
                    }
                    else
                    {
                        return NotFound();
                    }
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    return Error(ex);
                }
            }
        }

        /// <summary>
        /// Gets the channel logs.
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetChannelLogs([FromUri] int channelId,[FromUri] int limit)
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetChannelLogs [{channelId}][{limit}]");
                // Newest logs first by ID. A limit of 0 produces "LIMIT 0" and returns no rows.
                string sql = $"SELECT * FROM channel_log WHERE ChannelId = {channelId} ORDER BY ID DESC LIMIT {limit}";
                // A negative limit drops the LIMIT clause (MySQL refuses LIMIT -1) and returns every
                // log of the channel. For example, limit = -1 returns them all.
                if (limit < 0)
                {
                     sql = $"SELECT * FROM channel_log WHERE ChannelId = {channelId} ORDER BY ID DESC";
                }
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    var data = await conn.QueryAsync<ChannelLog>(sql);
                    return Json(data);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Gets Outbound package statistic information.
        /// </summary>
        /// <param name="channelId">The channel id.</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetChannelStatistic([FromUri] int channelId)
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetChannelStatistic [{channelId}]");
                // A single aggregate row for the channel. Received counts every message, Queued
                // counts Status 2 or 3, Success sums IsSuccess, and Error counts Status 6.
                string query = @"SELECT  ChannelId, 
	                COUNT( * ) AS Received, 
	                SUM( CASE WHEN STATUS = 2 OR STATUS = 3 THEN 1 ELSE 0 END ) AS Queued, 
	                SUM( IsSuccess ) AS Success, 
	                SUM( CASE STATUS WHEN 6 THEN 1 ELSE 0 END ) AS Error 
                FROM channel_message " +
                $"WHERE channelId = {channelId};";
                using (var conn = this._dbContext.GetConnection())
                {
                    var data = await conn.QueryFirstOrDefaultAsync<ChannelStatistic>(query);
                    return Json(data);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Holds one row of the grouped query in GetChannelStatistics: a channel, a status and the
        /// number of messages with that status.
        /// </summary>
        internal class Statistic
        {
            internal int ChannelId { get; set; }
            internal JobStatus Status { get; set; }
            internal int Count { get; set; }
        }

        /// <summary>
        /// Gets Outbound package statistic information.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetChannelStatistics()
        {
            try
            {
                this._log.Debug($"ConnectivityApi GetChannelStatistics");
                // Groups the non-Status-5 messages by channel and status, so each channel yields
                // one row per status present.
                string query = "select channelid, status, count(*) Count from channel_message where status <> 5 group by channelid, status;";
                using (var conn = this._dbContext.GetConnection())
                {
                    var data = await conn.QueryAsync<Statistic>(query);
                    // Each (channel, status) row adds its count to Error, Success or Queued
                    // according to its JobStatus, where Queued covers Queued and Processing. The
                    // rows are then summed per channel. For example, rows Error=2, Success=10 and
                    // Queued=1 give Received=13. Status 5 rows were excluded in SQL, so they are
                    // not in Received either.
                    var stat = data.Select(i => new { i, Count = i.Count })
                        .Select(a => new
                        {
                            a.i,
                            Error = a.i.Status == JobStatus.Error ? a.i.Count : 0
                        })
                        .Select(a => new
                        {
                            a.i,
                            a.Error,
                            Success = a.i.Status == JobStatus.Success ? a.i.Count : 0
                        })
                        .Select(a => new
                        {
                            a.i,
                            a.Error,
                            a.Success,
                            Queued = a.i.Status == JobStatus.Queued || a.i.Status == JobStatus.Processing ? a.i.Count : 0
                        })
                        .GroupBy(i => i.i.ChannelId)
                        .Select(g => new ChannelStatistic
                        {
                            ChannelId = g.Key,
                            Error = g.Sum(i => i.Error),
                            Queued = g.Sum(i => i.Queued),
                            Success = g.Sum(i => i.Success),
                            Received = g.Sum(i => i.i.Count)
                        });
                    // Materialized into a list so the grouping runs before the result is
                    // serialized.
                    return Json(stat.ToList());
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetMessageById([FromUri] int id)
        {
            try
            {
                _log.Debug($"GetMessageById [{id}]");
                string sql = $"SELECT * FROM channel_message WHERE id=@id";
                using (var conn = this._dbContext.GetConnection())
                {
                    // The ID is bound as a parameter and the first matching row is read.
                    var message = await conn.QueryFirstAsync<ChannelMessage>(sql, new { id });
                    if (message == null)
                    {
                        return Error("messageId is  invalid.No messageData have been found ");
                    }
                    // When raw text is kept on disk, it is loaded from
                    // "<ContentRoot>\message\<id>.txt" into RawMessage. A missing file leaves the
                    // stored value.
                    if (_config.GetValue<bool>((KeyPath)"ChannelMessage.SaveRawMessageToDisk"))
                    {
                        //retrive raw string from file
                        var folder = _workspace.ContentRoot.CreateSubdirectory("message");
                        var path = $@"{folder.FullName}\{id}.txt";
                        if (File.Exists(path))
                        {
                            message.RawMessage = File.ReadAllText(path);
                        }

                    }

                    return Json(message);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Query the message to check huddle with queued messages.
        /// </summary>
        /// <param name="pageSize">Page size.</param>
        /// <param name="pageIndex">Page number.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> QueryMessage([FromUri] int pageSize, [FromUri] int pageIndex, [FromBody] ChannelMessageFilter filter)
        {
            try
            {

                this._log.Info($"QueryMessage filter {filter}");
                var sql = "select  * ";
                string sqlCount = "select count(1) ";
                // The WHERE keyword is added here; the conditions below supply its body. The "1 =
                // 1" placeholders keep the list non-empty when neither channels nor statuses are
                // chosen.
                var sbSearch = "from channel_message where ";

                if (filter != null)
                {
                    var conditions = new List<string>();
                    var updated = filter.UpdatedAt;
                    var arrived = filter.ArrivedAt;
                    //channel select
                    if (filter.ChannelIdArray != null && filter.ChannelIdArray.Length > 0)
                    {
                        // Several channel IDs are ORed and wrapped in parentheses so they combine
                        // correctly with the AND conditions. For example, [1,2] becomes "(
                        // ChannelId = 1 or  ChannelId = 2)".
                        var ids = string.Join(" or ", filter.ChannelIdArray.Select(x=>$" ChannelId = {x}"));
                        conditions.Add($"({ids})");
                    }
                    else if (filter.ChannelId > 0)
                    {
                        conditions.Add($"ChannelId = {filter.ChannelId}");
                    }
                    else
                    {
                        // No channel filter: a neutral term stands in for the channel condition.
                        conditions.Add("1 = 1");
                    }
                    //updated time select
                    if (updated != null)
                    {
                        // Times are converted to UTC for comparison. Each range has an inclusive
                        // From and an exclusive To.
                        if (updated.From.HasValue)
                            conditions.Add($"UpdatedAt >= '{updated.From.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")}'");
                        if (updated.To.HasValue)
                            conditions.Add($" UpdatedAt < '{updated.To.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")}'");
                    }

                    //arriver time select
                    if (arrived != null)
                    {
                        if (arrived.From.HasValue)
                            conditions.Add($" ArrivedAt >= '{arrived.From.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")}'");
                        if (arrived.To.HasValue)
                            conditions.Add($" ArrivedAt < '{arrived.To.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")}'");
                    }
                    //filter select
                    if (filter.JobStatusArray != null && filter.JobStatusArray.Length > 0)
                    {
                        // Statuses are ORed in the same way as channel IDs, for example [2,3]
                        // becomes "( Status = 2 or  Status = 3)".
                        var statusarray = string.Join(" or ", filter.JobStatusArray.Select(x => $" Status = {x}"));
                        conditions.Add($"({statusarray})");
                    }
                    else
                    {
                        conditions.Add($"1 = 1");
                    }
                    if (conditions.Count > 0)
                    {
                        // All parts are joined with " and " after "where ".
                        sbSearch += string.Join(" and ", conditions);
                    }
                }

                using (var conn = _dbContext.GetConnection())
                {
                    // Counts first with the same FROM and WHERE text, then fetches only the
                    // requested page through GetPagedSql, newest ID first.
                    var total = Convert.ToInt32(conn.ExecuteScalar(sqlCount + sbSearch));
                    var pagination = (sql + sbSearch + " order by  ID desc").GetPagedSql<ChannelMessage>(total, pageSize, pageIndex, out var pagedSql, null, true);
                    pagination.Data = await conn.QueryAsync<ChannelMessage>(pagedSql);

                    return Json(pagination);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Gets the external ids.
        /// </summary>
        /// <param name="channelid">The channelid.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpGet]
        public async Task<IHttpActionResult> GetExternalIds([FromUri] int channelid)
        {
            try
            {
                this._log.Debug($"GetMessageById GetExternalIds [{channelid}]");
                var sql = "select externalid from channel_message where channelid=@channelid and status !=5 and updatedat > '";
                // The cutoff is the UTC date one month ago, written as "yyyy-MM-dd". Only messages
                // updated after it with a Status other than 5 contribute IDs.
                var sql2 = sql + DateTime.UtcNow.AddMonths(-1).ToString("yyyy-MM-dd")+"'";
                using (var conn = this._dbContext.GetConnection())
                {
                    var res = await conn.QueryAsync<string>(sql2, new { channelid });
                    // Null and empty external IDs are dropped and duplicates removed before the
                    // array is returned.
                    return Json(res.Where(r => !string.IsNullOrEmpty(r)).Distinct().ToArray());
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Resends the specified message.
        /// </summary>
        /// <param name="channelid">The channelid parameter.</param>
        /// <param name="message">The message parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> Resend([FromUri] int channelid, [FromBody]ChannelMessage message)
        {
            // A resend is a new insert of the posted message in the message store (channel_message
            // is in the connectivity DB). The existing row is left untouched.
            using (var trans = this._dbContext.BeginTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    this._log.Debug($"GetMessageById Resend [{channelid}][{message}]");
                    // The insert returns the new ID. Only a positive ID commits. Otherwise false
                    // is returned and the uncommitted transaction is disposed by the using block.
                    if (await conn.InsertAsync(message, trans) > 0)
                    {
                        trans.Commit();
                        this._log.Info($"ConnectivityApi Resend channelMessage#{channelid}), success.");
                        return Json(true);
                    }

                    return Json(false);
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    this._log.Error($"ConnectivityApi Resend channelMessage#{channelid}), error.", ex);
                    return Error(ex);
                }
            }
        }


        /// <summary>
        /// Updates the script.
        /// </summary>
        /// <param name="channelid">The channelid parameter.</param>
        /// <param name="instance">The message parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateScript([FromUri] int channelid, [FromBody]ChannelInstance instance)
        {
            try
            {
                this._log.Debug($"UpdateScript Channel id:[{channelid}]");
                if (instance == null)
                {
                    return this.BadRequest();
                }

                // All seven script and template fields are written together in one statement. A
                // field left null in the body overwrites the stored value with null.
                var script = instance.Script;
                var postOutBoundScript = instance.PostOutBoundScript;
                var preInBoundScript = instance.PreInBoundScript;
                var responseTemplate = instance.ResponseTemplate;
                var errorResponseTemplate = instance.ErrorResponseTemplate;
                var respID = instance.ResponseTemplateID;
                var errorResponseRespID = instance.ErrorResponseTemplateID;
                using (var conn = this._dbContext.GetFSChannelConnection())
                {

                    // True when at least one channel row with this ID was affected. If no channel
                    // has this ID, the result is false.
                    if ((await conn.ExecuteAsync("update channel set Script=@script,PostOutBoundScript=@postscript,PreInBoundScript=@prescript,ResponseTemplate=@reponse,ErrorResponseTemplate=@errorreponse,ResponseTemplateID=@reponseID,ErrorResponseTemplateID=@errorreponseID where ID=@id", new { script, id = channelid, prescript = preInBoundScript, reponse = responseTemplate, postscript = postOutBoundScript, errorreponse = errorResponseTemplate, reponseID = respID, errorreponseID = errorResponseRespID })) > 0)
                    {
                        this._log.Info($"ConnectivityApi UpdateScript success.");
                        return Json(true);
                    }

                    return Json(false);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Isduplicateds.
        /// </summary>
        /// <param name="channelId">The channelid parameter.</param>
        /// <param name="externalid">The externalid parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> IsDuplicated([FromUri] int channelId, [FromUri] string externalid)
        {
            try
            {
                // An empty or missing external ID returns 400 before the database is queried.
                if (string.IsNullOrEmpty(externalid))
                {
                    return this.BadRequest();
                }

                using (var conn = this._dbContext.GetConnection())
                {
                    // The query counts matching rows. The check runs before the new message is
                    // stored, so one stored message with this external ID makes it a duplicate.
                    if ((await conn.QueryFirstOrDefaultAsync<int>(@"select count(externalid) from channel_message where channelId=@channelId and externalid=@externalid limit 1", new { channelId, externalid })) > 0)
                    {
                        this._log.Info($"ConnectivityApi UpdateScript success.");
                        return Json(true);
                    }

                    return Json(false);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Updates the Support Patient Search.
        /// </summary>
        /// <param name="channelId">The channelid parameter.</param>
        /// <param name="supportPatientSearch">The supportPatientSearch parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateSupportPatientSearch([FromUri] int channelId, [FromUri] bool supportPatientSearch)
        {
            try
            {
                using (var conn = this._dbContext.GetFSChannelConnection())
                {
                    // Changes only the SupportPatientSearch column of the channel and returns
                    // whether a row was affected.
                    if ((await conn.ExecuteAsync("update channel set SupportPatientSearch=@supportPatientSearch where id=@channelId", new { channelId, supportPatientSearch })) > 0)
                    {
                        this._log.Info($"ConnectivityApi UpdateScript success.");
                        return Json(true);
                    }

                    return Json(false);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Updates the Enable Detailed Log.
        /// </summary>
        /// <param name="channelId">The channelid parameter.</param>
        /// <param name="enableDetailedLog">The enableDetailedLog parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateEnableDetailedLog([FromUri] int channelId, [FromUri] bool enableDetailedLog)
        {
            try
            {
                using (var conn = this._dbContext.GetFSChannelConnection())
                {
                    // Changes only the EnableDetailLog column of the channel and returns whether a
                    // row was affected.
                    if ((await conn.ExecuteAsync("update channel set EnableDetailLog=@enableDetailedLog where id=@channelId", new { channelId, enableDetailedLog })) > 0)
                    {
                        this._log.Info($"ConnectivityApi UpdateEnableDetailedLog success.");
                        return Json(true);
                    }

                    return Json(false);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// clean channel logs
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> CleanLog([FromUri] int channelId)
        {
            try
            {
                using (var conn = this._dbContext.GetConnectionLog())
                {
                    // Removes every log of the channel. It returns false when the channel had no
                    // log rows, even though nothing failed.
                    if ((await conn.ExecuteAsync("delete from channel_log where channelId=@channelId;", new { channelId })) > 0)
                    {
                        this._log.Info($"ConnectivityApi CleanLog success.");
                        return Json(true);
                    }

                    return Json(false);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        /// <summary>
        /// Deletes the messages and logs of the channel that are older than the configured retention in days.
        /// </summary>
        /// <param name="channelId">The channelId parameter.</param>
        /// <returns>A task for Http action result.</returns>
        [HttpPost]
        public async Task<IHttpActionResult> CheckMessageRetiention([FromUri] int channelId)
        {
            try
            {
                var days = _config.GetIntValue((KeyPath)"ChannelMessage.RetentionInDays");
                // Zero or negative retention disables cleanup: a warning is logged and false is
                // returned.
                if (days > 0)
                {
                    // The cutoff is computed from the UTC clock, unlike DeleteChannelLog, which
                    // uses local time.
                    var from = DateTime.UtcNow.AddDays(-days);
                    using (var conn = this._dbContext.GetConnection())
                    {
                        // Messages are deleted on the message connection and logs on the log
                        // connection, with the same cutoff. For example, a retention of 30 removes
                        // rows last touched more than 30 days ago.
                        int ct = await conn.ExecuteAsync("delete from channel_message where channelId=@channelId and updatedat < @from;",
                            new { channelId, from });
                        using (var logConn = this._dbContext.GetConnectionLog())
                        {
                            ct += await logConn.ExecuteAsync("delete from channel_log where channelId=@channelId and StartTime < @from;",
                                new { channelId, from });
                        }
                        // ct is the combined count of message and log rows removed.
                        this._log.Info($"Delete channel message success. rows affacted: {ct}, channelid: {channelId}, retention is days: {days}");
                    }

                    return Json(true);
                }
                else
                {
                    this._log.Warning($"retention in days is zero, no clean action peformed! channelid: {channelId}");
                }

                return Json(false);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
    }
}
