/*
 * Serves HTTP endpoints for role records: listing every role, paging with an optional Name filter,
 * adding, renaming and deleting. Reads go through Dapper.Contrib on connections taken from the
 * injected IDbContext. Each write action opens its own transaction, commits when the Dapper call
 * reports success and rolls back otherwise, then disposes the transaction and its connection in
 * finally. The role code "administrator" is left out of the paged list, and both "administrator"
 * and "service" are refused deletion. Results and failures are wrapped by the base class's Success
 * and Error helpers.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    public class RoleManagerController : ApiControllerBase
    {
        /// <summary>
        /// Database context set once by the constructor; its repositories supply connections and it
        /// starts the transactions used by Add, Edit and Remove.
        /// </summary>
        private IDbContext _dbContext;
        public RoleManagerController(IServiceContainer serviceContainer, IDbContext dbCxt) : base(serviceContainer)
        {
            _dbContext = dbCxt;
        }
        [HttpGet, HttpPost, Route("api/RoleManager/GetAll")]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetAll()
        {
            try
            {
                // GetAllAsync loads the whole Role table in one query, with no filtering or paging
                // applied.
                var rolelst = await _dbContext.RoleRepo.Connection.GetAllAsync<Role>();
                return Success("获取成功", rolelst.ToList());
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }

        }
        #region RoleManager
        [HttpPost, Route("api/RoleManager/GetPage")]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetPage(PageRequestViewModel pageRequest)
        {
            if (pageRequest == null)
            {
                return Error("请求数据错误");
            }
            try
            {
                int count = 0;
                int totalPage = 0;
                var roles = await _dbContext.RoleRepo.Connection.GetAllAsync<Role>();
                // AsQueryable wraps the rows already in memory, so the Where filters and ForPage
                // below run in process rather than in SQL.
                var roleinfoList = roles.AsQueryable();
                #region Say
                // Only the key "Name" is honoured, matched regardless of case; other keys are
                // ignored.
                if (pageRequest.Search.Count > 0)
                {
                    foreach (var item in pageRequest.Search)
                    {
                        if (string.Equals(item.Key, "Name", StringComparison.OrdinalIgnoreCase))
                        {
                            // Case-sensitive substring match. Each loop pass captures its own
                            // item, so two "Name" entries such as "adm" and "in" must both occur
                            // in a role's name to keep it.
                            roleinfoList = roleinfoList.Where(x => x.Name.IndexOf(item.Value) > -1);
                        }
                    }
                }
                #endregion
                // Applied after the search filter and before paging, so the administrator role
                // never shows up or counts toward the totals.
                roleinfoList = roleinfoList.Where(x => x.Code != "administrator");

                // ForPage returns one page of the filtered rows and reports through its out
                // parameters the total number of matches and of pages, which are copied back onto
                // the request.
                var page = roleinfoList.ForPage(pageRequest.PageSize, pageRequest.PageIndex, out count, out totalPage);
                var lst = new List<RoleViewModel>();
                foreach (var item in page)
                {
                    // Times are sent as strings such as "2020-03-05 14:07:09", in 24-hour form.
                    RoleViewModel role = new RoleViewModel
                    {
                        ID = item.ID,
                        Name = item.Name,
                        Code = item.Code,
                        CreateTime = item.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        UpdateTime = item.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    };
                    lst.Add(role);
                }
                // The request object is reused as the response, carrying totals and page rows back
                // together with the caller's own paging and search fields.
                pageRequest.TotalCount = count;
                pageRequest.TotalPage = totalPage;
                pageRequest.Data = lst;
                return Success("获取成功", pageRequest);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
        }
        [HttpPost, Route("api/RoleManager/Add")]
        public async System.Threading.Tasks.Task<IHttpActionResult> Add(RoleViewModel viewModel)
        {
            if (viewModel == null)
            {
                return Error("请求数据错误");
            }
            // Declared outside try so that finally can dispose them on every path, including the
            // early returns inside try.
            System.Data.IDbTransaction transaction = null;
            System.Data.IDbConnection connection = null;
            try
            {
                transaction = _dbContext.BeginTransaction();
                // The connection is taken from the transaction so every later read and write in
                // this action runs on the same connection.
                connection = transaction.Connection;
                var roleList = await connection.GetAllAsync<Role>(transaction);
                var roleAll = roleList.AsQueryable();
                // The duplicate check compares Code exactly and case-sensitively, so "Admin" is
                // accepted when "admin" exists.
                if (roleAll.Any(x => x.Code == viewModel.Code))
                {
                    return Error("此角色编码已存在");
                }
                Role role = new Role
                {
                    Code = viewModel.Code,
                    Name = viewModel.Name,
                    CreateTime = DateTime.Now,
                    UpdateTime = DateTime.Now
                };
                // InsertAsync's integer result must be positive for the insert to count as
                // successful and be committed.
                bool result = await transaction.Connection.InsertAsync(role, transaction) > 0;
                if (result)
                {
                    transaction.Commit();
                    return Success("添加成功");
                }
                // A non-positive result is rolled back explicitly before reporting failure.
                transaction.Rollback();
                return Error("添加失败");
            }
            catch (Exception ex)
            {
                // If BeginTransaction itself threw, transaction is still null at this point.
                transaction.Rollback();
                return Error(ex.Message, ex);
            }
            finally
            {
                // Transaction is disposed first and its connection second, once the action has
                // returned or failed.
                if (transaction != null) transaction.Dispose();
                if (connection != null) connection.Dispose();
            }
        }
        [HttpPost, Route("api/RoleManager/Edit")]
        public async System.Threading.Tasks.Task<IHttpActionResult> Edit(RoleViewModel viewModel)
        {
            if (viewModel == null)
            {
                return Error("请求数据错误");
            }
            System.Data.IDbTransaction transaction = null;
            System.Data.IDbConnection connection = null;
            try
            {

                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;
                var userList = await _dbContext.UserRepo.Connection.GetAllAsync<User>();
                var userAll = userList.AsQueryable();
                // The role is looked up by ID through the repository without passing the
                // transaction.
                var user = (await _dbContext.RoleRepo.FindAllAsync(x => x.ID == viewModel.ID)).FirstOrDefault();
                if (user == null)
                {
                    return Error("角色不存在");
                }
                // Only Name and UpdateTime change; Code and CreateTime keep their stored values.
                user.Name = viewModel.Name;
                user.UpdateTime = DateTime.Now;

                // UpdateAsync returns true when a row with the role's key was updated, which
                // decides between commit and rollback.
                bool result = await connection.UpdateAsync(user, transaction);
                if (result)
                {
                    transaction.Commit();
                    return Success("修改成功");
                }
                transaction.Rollback();
                return Error("修改失败");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return Error(ex.Message, ex);
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
                if (connection != null) connection.Dispose();
            }
        }
        [HttpGet, Route("api/RoleManager/Remove")]
        public async System.Threading.Tasks.Task<IHttpActionResult> Remove(string id)
        {
            int roleID = 0;
            // A missing or non-numeric id such as "12a" is rejected before any database work.
            if (string.IsNullOrEmpty(id) || !int.TryParse(id, out roleID))
            {
                return Error("请求数据错误");
            }
            System.Data.IDbTransaction transaction = null;
            System.Data.IDbConnection connection = null;
            try
            {

                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;
                var role = (await _dbContext.RoleRepo.FindAllAsync(x => x.ID == roleID)).FirstOrDefault();
                if (role == null)
                {
                    return Error("数据不存在");
                }
                // Both protected codes are compared exactly, so a role coded "Service" would not
                // match here.
                if (role.Code == "service")
                {
                    return Error("不允许删除默认Service角色.");
                }
                if (role.Code == "administrator")
                {
                    return Error("不允许删除默认Administrator角色.");
                }
                // DeleteAsync removes the row by key inside the transaction and returns true when
                // a row was deleted.
                bool result = await connection.DeleteAsync(role, transaction);
                if (result)
                {
                    transaction.Commit();
                    return Success("删除成功");
                }
                transaction.Rollback();
                return Error("删除失败");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return Error(ex.Message, ex);
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
                if (connection != null) connection.Dispose();
            }
        }
        #endregion
    }
}
