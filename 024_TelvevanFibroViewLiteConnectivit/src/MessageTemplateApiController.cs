/*
 * Serves HTTP endpoints that create, read, update and delete rows of the message_template table
 * through the injected database context. Reads go through the template repository or direct Dapper
 * queries while a connection from GetFSChannelConnection is held in a using block. The paginated
 * query first counts the matching rows, then fetches one page using the same filter parameters.
 * DeleteById flags a row as deleted inside a transaction, Delete removes a row outright, and
 * ImportTemplate inserts a whole batch in one transaction. Caught exceptions are returned through
 * the base controller's Error.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class MessageTemplateApiController : ApiControllerBase
    {
        /// <summary>
        /// Every action shares this context, and connections and transactions for the channel
        /// database come from it.
        /// </summary>
        private IDbContext _dbContext;

        public MessageTemplateApiController(IServiceContainer serviceContainer,IDbContext dbCxt) : base(serviceContainer)
        {
            _dbContext = dbCxt;
        }
        [HttpPost]
        public async Task<IHttpActionResult> Query(HttpRequestMessage request)
        {
            try
            {
                // The base controller turns the request body into a predicate over
                // MessageTemplate, and this action adds no deleted-row filter of its own.
                var pred = GetExpression<MessageTemplate>(await request.Content.ReadAsStringAsync());
                using (_dbContext.GetFSChannelConnection())
                {
                    var list = await _dbContext.MessageTemplateRepo.FindAllAsync(pred);
                    _log.Debug($"MessageTemplateApi Query [{pred}][{list?.Count()} templates found]");
                    return Json(list);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> QueryMessageTemplatesWithPagination([FromUri]int pageSize, [FromUri]int pageIndex, [FromBody]MessageTemplateFilter filter)
        {
            try
            {
                _log.Debug($"MessageTemplateApi QueryMessageTemplatesWithPagination [{filter?.TemplateName},pageSize: {pageSize},pageIndex: {pageIndex},filter: {filter}]");
                string sql = "select * ";
                string selectCountSql = "select count(1) ";
                // Rows whose isdeleted is null are treated as not deleted, the same as 0.
                string whereSql = "from message_template  where (isdeleted is null or isdeleted = 0)";
                var parameters = new DynamicParameters();
                if(filter != null)
                {
                    List<string> conditions = new List<string>();
                    //Template Name
                    if (!string.IsNullOrEmpty(filter.TemplateName))
                    {
                        // The name filter is a substring match passed as a parameter. For
                        // TemplateName abc, the clause is TemplateName like @templateName with the
                        // value %abc%.
                        conditions.Add("TemplateName like @templateName");
                        parameters.Add("templateName", $"%{filter.TemplateName}%");
                    }
                    if (conditions.Count > 0)
                    {
                        whereSql += $" and {string.Join(" and ", conditions)}";
                    }
                }
                // The total is counted with the same where clause and parameters before paging, so
                // it reflects the same filter as the page.
                int count = Convert.ToInt32(_dbContext.MessageTemplateRepo.Connection.ExecuteScalar(selectCountSql + whereSql, parameters));

                // GetPagedSql receives the ordered select together with the count and the paging
                // arguments. It returns the paged statement in outSql, which runs next with the
                // same parameters.
                PaginationResponse<MessageTemplate> messageTemplatesWithPagination = PaginationOutExtensions.GetPagedSql<MessageTemplate>(sql + whereSql + " order by CreatedAt", count, pageSize, pageIndex, out string outSql);

                using (var conn = _dbContext.GetFSChannelConnection())
                {
                    messageTemplatesWithPagination.Data = await _dbContext.MessageTemplateRepo.Connection.QueryAsync<MessageTemplate>(outSql, parameters);
                    return Json(messageTemplatesWithPagination);
                }
                
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> DeleteById(string id)
        {
            try
            {
                _log.Debug($"MessageTemplateApi DeleteById [{id}]");
                // The second using disposes the transaction's connection after the transaction
                // itself.
                using (var trans = _dbContext.BeginFSChannelTransaction(IsolationLevel.ReadCommitted))
                using (trans.Connection)
                {
                    try
                    {
                        var sql = "";
                        // Soft delete: the row is flagged and its TemplateID is replaced by a
                        // fresh GUID, so later lookups by the old ID, GetById included, no longer
                        // find it.
                        sql += "update message_template set isdeleted=1,templateid=@newId where TemplateID=@id;";
                        await trans.Connection.ExecuteAsync(sql, new { newId = Guid.NewGuid().ToString(), id }, transaction: trans);
                        _log.Debug($"MessageTemplateApi DeleteById [{id}] success]");
                        trans.Commit();
                        return Json(true);
                    }catch(Exception)
                    {
                        // Rolls back, then rethrows so the outer catch reports the failure.
                        trans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        //根据ID查询
        [HttpGet]
        public async Task<IHttpActionResult> GetById(string id)
        {
            try
            {
                _log.Debug($"MessageTemplateApi GetById [{id}]");
                // A null or empty ID skips the database and returns the two-character string []
                // serialized as JSON.
                if (!string.IsNullOrEmpty(id))
                {
                    using (_dbContext.GetFSChannelConnection())
                    {
                        IEnumerable<MessageTemplate> messageTemplates = await _dbContext.MessageTemplateRepo.FindAllAsync(p => p.TemplateID == id);
                        _log.Debug($"MessageTemplateApi GetById [{id}][{messageTemplates?.Count()} messageTemplates found]");
                        return Json(messageTemplates);
                    }
                }
                else
                {
                    _log.Debug($"MessageTemplateApi GetById [{id}][id is empty or not in correct format]");
                    return Json("[]");
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetByIds([FromBody]IEnumerable<string> ids)
        {
            try
            {
                using (_dbContext.GetFSChannelConnection())
                {
                    // Dapper expands IN @ids into one parameter per element. Unlike GetAll, this
                    // query does not exclude deleted rows.
                    string sql = "select * from message_template where TemplateID IN @ids";
                    var messageTemplates = await _dbContext.MessageTemplateRepo.Connection.QueryAsync<MessageTemplate>(sql, new { ids });
                    _log.Debug($"MessageTemplateApi GetByIds [{ids}][{messageTemplates?.Count()} messageTemplates found]");
                    return Json(messageTemplates);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                using (var conn = _dbContext.GetFSChannelConnection())
                {
                    var list = await conn.QueryAsync<MessageTemplate>("select * from message_template where (isdeleted is null or isdeleted = 0)");
                    _log.Debug($"MessageTemplateApi GetAll [{list?.Count()} messageTemplates found]");
                    return Json(list);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody] MessageTemplate template)
        {
            try
            {
                // UpdatedAt is stamped on the server, overwriting whatever the client sent.
                // Dapper.Contrib's UpdateAsync matches the row by the entity's key and returns
                // whether a row changed.
                template.UpdatedAt = DateTime.UtcNow;
                using (var conn = _dbContext.GetFSChannelConnection())
                {
                    var affectedRows = await conn.UpdateAsync<MessageTemplate>(template);
                    _log.Debug($"MessageTemplateApi Updated [{affectedRows}]");
                    return Json(affectedRows);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Create([FromBody] MessageTemplate template)
        {
            try
            {
                // CreatedAt is set on the server. The response echoes the template object, and
                // InsertAsync's integer result is only logged.
                template.CreatedAt = DateTime.UtcNow;
               
                using (var conn = _dbContext.GetFSChannelConnection())
                {
                    int affectedRows = await _dbContext.MessageTemplateRepo.Connection.InsertAsync(template);
                    _log.Debug($"MessageTemplateApi Created [{affectedRows}]");
                    return Json(template);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpDelete]
        public async Task<IHttpActionResult> Delete(string id)
        {
            try
            {
                using (var conn = _dbContext.GetFSChannelConnection())
                {
                    // Removes the row permanently, matching on the id column, and returns the
                    // number of rows deleted.
                    var affectedRow = await _dbContext.MessageTemplateRepo.Connection.ExecuteAsync("delete from message_template where id=@id", new { id = id });
                    return Json(affectedRow);
                }
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> ImportTemplate([FromBody] IEnumerable<MessageTemplate> templates)
        {
            // All templates are inserted under one transaction. Commit runs only after every
            // insert succeeds, and any failure rolls back the whole batch.
            using (var trans = _dbContext.BeginFSChannelTransaction())
            using (var conn = trans.Connection)
            {
                try
                {
                    _log.Debug($"ConnectivityApi ImportTemplate [{templates}]");

                    foreach (var template in templates)
                    {
                        DateTime time = DateTime.UtcNow;
                        // Each imported row is forced to not-deleted and freshly stamped, ignoring
                        // the incoming IsDeleted, CreatedAt and UpdatedAt values.
                        template.IsDeleted = false;
                        template.CreatedAt = time;
                        template.UpdatedAt = null;
                        await conn.InsertAsync(template,trans);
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
    }
}
