/*
 * Serves HTTP endpoints that list, page, look up, create, edit, soft-delete and re-password user
 * accounts, and that bind users to institutions. Read-only endpoints hand off to the user and
 * institution services. Add, Edit, Remove and ResetPassword open a transaction on the injected
 * database context, change one user row and commit before any follow-up institution bind or
 * unbind. Add, Edit and ResetPassword first load all users to check account uniqueness in memory.
 * AddTempUser and UpdateBindDefaultUser write a user and then call BindDeviceUser, which binds to
 * an institution only when exactly one exists. Signature images arrive as base64 and are written
 * under resources/signatureImage in the workspace content root.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Data;
using Telvevan.FibroViewLite.Service;
using Telvevan.FibroViewLite.ViewModels;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// Controller whose endpoints mix service-layer calls with direct Dapper access through the
    /// context's repositories and transaction connections.
    /// </summary>
    public class UserManagerController : ApiControllerBase
    {
        /// <summary>
        /// The database context supplies transactions and the User and Role repositories; every
        /// endpoint that writes directly to the database starts here.
        /// </summary>
        private  IDbContext _dbContext;
        /// <summary>
        /// Gives the content root directory that Add and Edit use as the base for saved signature
        /// images.
        /// </summary>
        private readonly IServerWorkspace _serviceWorkspace;
        private readonly IUserService _userService;
        /// <summary>
        /// Used to create and delete user-to-institution bindings after a user row has been
        /// written.
        /// </summary>
        private readonly IInstitutionUserService _institutionUserService;
        private readonly IInstitutionBIService institutionBIService;
        /// <summary>
        /// Only the database context is injected directly; the other services are resolved from the
        /// container once per controller instance.
        /// </summary>
        public UserManagerController(IServiceContainer serviceContainer, IDbContext dbCxt) : base(serviceContainer)
        {
           this._dbContext = dbCxt;
            _serviceWorkspace = serviceContainer.Resolve<IServerWorkspace>();
            institutionBIService = serviceContainer.Resolve<IInstitutionBIService>();
            _userService = serviceContainer.Resolve<IUserService>();
           _institutionUserService = serviceContainer.Resolve<IInstitutionUserService>();
        }

        /// <summary>
        /// 获取所有账户
        /// </summary>
        [HttpPost, AllowAnonymous]
        public async Task<IHttpActionResult> GetAllAccount([FromBody] Institution institution)
        {
            // Only a non-null institution body is passed on to the user service query.
            if (institution != null)
            {
                var allAccount = await _userService.GetAllAccount(institution);
                return Ok(allAccount);
            }

            return null;
        }

        [HttpPost]
        [Route("api/UserManager/GetAll")]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                _log.Info("GetAllUserInfo api/UserManager/GetAll");
                IEnumerable<User> users = null;
                // The institution service decides which users are returned; the result is passed
                // to the client unchanged.
                users =await institutionBIService.GetUserQueryByInstitution();
                return Ok(users);
            }
            catch (Exception ex)
            {
                // The exception is logged, and the client receives only a fixed message.
                _log.Error(ex);
                return Error("获取信息错误,请重试!");
            }
        }

        /// <summary>
        /// 通过ID获取User信息
        /// </summary>
        /// <param name="id"></param>
        [HttpGet]
        public async Task<IHttpActionResult> GetUserByID(string id)
        {
            // The id is passed through as a raw string; a missing user ends the call with an error
            // that echoes the id.
            var user = await _userService.GetUserById(id);
            if (user == null)
            {
                return Error("未找到用户数据 id:" + id);
            }
            // The user may come back with a null Institution list, so one is created before
            // AddRange appends to it.
            if(user.Institution==null)
            {
                user.Institution = new List<Institution>();
            }
            // Institutions that match the user's InstitutionId are appended, and any entries
            // already in the list are kept.
            user.Institution.AddRange(await institutionBIService.QueryByInstitutionId(user.InstitutionId));
            return Ok(user);

        }


        [HttpPost]
        [Route("api/UserManager/GetPage")]
        public async Task<IHttpActionResult> GetPage(PageRequestViewModel pageRequest)
        {
            if (pageRequest == null)
            {
                return Error("请求数据错误");
            }
            try
            {
                int totalCount = 0;
                int totalPage = 0;
                // Every user row is loaded, and filtering and paging then run in memory, so the
                // cost grows with the size of the user table.
                var result = await _dbContext.UserRepo.Connection.GetAllAsync<User>();
                var query = result.AsQueryable();

                // Search holds key/value pairs. Only a key equal to "Name", compared without
                // regard to case, has any effect; other keys are ignored.
                if (pageRequest.Search.Count > 0)
                {
                    foreach (var item in pageRequest.Search)
                    {
                        if (string.Equals(item.Key, "Name", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring match on the user's name. For example, the value "Li"
                            // keeps a user named "Li Ming" and drops "Wang Fang".
                            query = query.Where(x => x.Name.IndexOf(item.Value) > -1);
                        }
                    }
                }
                // The "admin" account is filtered out before paging, so the totals and page
                // contents never include it.
                query = query.Where(x => x.Account != "admin");
                // ForPage returns the items for the requested page and fills totalCount and
                // totalPage through its out parameters.
                var items = query.ForPage(pageRequest.PageSize, pageRequest.PageIndex, out totalCount, out totalPage);

                // All roles are read once, so matching a role to each user on the page is an
                // in-memory lookup.
                var roleResult = await _dbContext.RoleRepo.Connection.GetAllAsync<Role>();
                var roles = roleResult.ToList();

                var returnList = new List<UserViewModel>();
                foreach (var item in items)
                {
                    // RoleCode and RoleName come from the matched role. If the user's RoleCode
                    // matches no role, both fields are null in the result.
                    var role = roles.FirstOrDefault(x => x.Code == item.RoleCode);
                    // A null ExtendID becomes an empty string, and both timestamps are formatted
                    // as "yyyy-MM-dd HH:mm:ss" strings.
                    var tempUser = new UserViewModel
                    {
                        ID = item.ID,
                        Account = item.Account,
                        Name = item.Name,
                        RoleCode = role?.Code,
                        RoleName = role?.Name,
                        ExtendID = item.ExtendID ?? string.Empty,
                        IsValid = item.IsValid,
                        CreateTime = item.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        UpdateTime = item.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    returnList.Add(tempUser);
                }

                // The request object is reused as the response, with its totals and page data
                // filled in.
                pageRequest.TotalCount = totalCount;
                pageRequest.TotalPage = totalPage;
                pageRequest.Data = returnList;

                return Success("获取成功", pageRequest);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
        }

   
        /// <summary>
        /// 更新绑定的账户为默认账户
        /// </summary>
        /// <param name="userViewModel"></param>
        [HttpPost]
        public async Task<IHttpActionResult> UpdateBindDefaultUser(UserViewModel userViewModel)
        {
            try
            {
                if (userViewModel == null)
                {
                    throw new ArgumentNullException("UpdateBindDefaultUser 参数为空");
                }

                // RepeatableRead keeps the selected user row stable until commit. The nested
                // usings dispose both the transaction and its connection.
                using (IDbTransaction tran = this._dbContext.BeginTransaction(IsolationLevel.RepeatableRead))
                using (tran.Connection)
                {
                    try
                    {
                        // The user is found by account with raw SQL on the transaction's
                        // connection; if several rows match, only the first is changed.
                        var users = await tran.Connection.QueryAsync<User>("select * from user where account = @account", new { account = userViewModel.Account });
                        if (users!=null && users.Any())
                        {
                            var user = users.First();
                            user.InstitutionId = userViewModel.InstitutionId;
                            // Dapper.Contrib's UpdateAsync returns true when the row was updated.
                            // Only then does binding run, and the commit follows it.
                            if (await tran.Connection.UpdateAsync(user))
                            {
                                // BindDeviceUser catches its own exceptions, so a failed bind does
                                // not prevent the commit.
                                await BindDeviceUser(user);
                                tran.Commit();
                                return Ok(user.ID);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        tran.Rollback();
                        // Any failure rolls back and is rethrown as a plain Exception that carries
                        // only the message, which the outer catch logs and returns.
                        throw new Exception(ex.Message);
                    }
                }
                // Reached when no user has the account or the update reports false; the
                // transaction is then disposed without a commit.
                return BadRequest();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex.Message,ex);
            }
        }


        [HttpPost]
        public async Task<IHttpActionResult> AddTempUser(UserViewModel userViewModel)
        {
            try
            {
                if (userViewModel == null)
                {
                    throw new ArgumentNullException("AddTempUser 参数为空");
                }

                // The password is hashed before storage and both timestamps are set to UTC. Unlike
                // Add, this endpoint runs no account, password or uniqueness checks.
                User user = new User()
                {
                    Account = userViewModel.Account,
                    ESPassID = userViewModel.ESPassID,
                    InstitutionId = userViewModel.InstitutionId,
                    IsValid = userViewModel.IsValid,
                    Password = PasswordHash.CreateHash(userViewModel.Password),
                    RoleCode = userViewModel.RoleCode,
                    CreateTime = DateTime.UtcNow,
                    UpdateTime = DateTime.UtcNow,
                    Name = userViewModel.Name,

                };

                // The insert runs through the User repository outside any explicit transaction,
                // and its result is returned to the client.
                var result = await _dbContext.UserRepo.InsertAsync(user);
                // Binding runs after the insert and looks the user up again by account, so it
                // needs the row to exist already.
                await BindDeviceUser(user);
                return Ok(result);

            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex.Message,ex);
            }

        }

        /// <summary>
        /// 绑定设备
        /// </summary>
        /// <param name="user"></param>
        private async Task BindDeviceUser(User user)
        {
            try
            {
                _log.Info("用户绑定设备");
              
                // The stored user is read back by account to get the ID that the binding uses.
                var userInfo = await _userService.GetUserByAccount(user.Account);
               
                var institutions = await institutionBIService.Query();
                // A binding is made only when exactly one institution exists. With zero or several
                // institutions, the method does nothing.
                if (institutions !=null && institutions.Any() && institutions.Count()==1)
                {
                    // A BindAsync result of zero or more counts as success; a negative result is
                    // simply not logged as success.
                    if (await _institutionUserService.BindAsync(institutions.FirstOrDefault().InstitutionId, userInfo.ID.ToString()) >= 0)
                    {
                        _log.Info("用户绑定设备成功");
                    }
                }
               
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers carry on as if binding were
                // optional.
                _log.Error(ex);
            }
        }

        [HttpPost]
        [Route("api/UserManager/Add")]
        public async Task<IHttpActionResult> Add(UserViewModel viewModel)
        {
            if (viewModel == null)
            {
                return Error("请求数据错误");
            }
            // The password must be non-empty and Password2 must equal it exactly.
            if (string.IsNullOrEmpty(viewModel.Password) || viewModel.Password != viewModel.Password2)
            {
                return Error("密码填写错误");
            }
            IDbTransaction transaction = null;
            IDbConnection connection = null;
            try
            {
                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;
                //唯一性验证
                var result = await connection.GetAllAsync<User>(transaction);
                // All users are read inside the transaction, and uniqueness is an exact,
                // case-sensitive comparison of Account values.
                IQueryable<User> tempData = result.AsQueryable();
                if (tempData.Any(x => x.Account == viewModel.Account))
                {
                    // Early returns inside the try leave the transaction uncommitted; the finally
                    // block disposes it.
                    return Error("此用户名已存在");
                }
                // Accounts must start with a letter followed by 1 to 15 word characters, so the
                // total length is 2 to 16. For example, "a1" passes and "1abc" fails.
                var regex = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z]\w{1,15}$");
                var passwordRegex = new System.Text.RegularExpressions.Regex(@"\w{4,16}$");
                if (!regex.IsMatch(viewModel.Account))
                {
                    return Error("账号只能包含字母、数字、下划线, 以字母开头, 长度2~16。");
                }
                if (!passwordRegex.IsMatch(viewModel.Password))
                {
                    return Error("密码只能包含字母、数字、下划线, 长度4~16。");
                }

                // The image is processed only when ImagePath is given. ImagePath supplies only the
                // extension, and ImageString must hold valid base64 or the catch returns the
                // error.
                if (viewModel.ImagePath != null)
                {
                    var workspace = _serviceWorkspace.ContentRoot.FullName;
                    if (string.IsNullOrEmpty(workspace))
                    {
                        return Error("目录为空");
                    }
                    string path = Path.Combine(workspace, "resources/signatureImage");
                    // The signature folder is created on first use, so a new deployment needs no
                    // setup.
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    byte[] imagebytes = Convert.FromBase64String(viewModel.ImageString);
                    var extension = Path.GetExtension(viewModel.ImagePath).ToLower();
                    // A ".png" extension saves as PNG and anything else saves as JPEG with a
                    // ".jpeg" extension. For example, "sig.PNG" lowercases to ".png", while
                    // "sig.jpg" becomes ".jpeg".
                    var imageType = extension.Equals(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg;
                    var imageEx = extension.Equals(".png") ? extension : ".jpeg";
                    using (var ms = new MemoryStream(imagebytes))
                    {
                        Bitmap img = new Bitmap(Image.FromStream(ms));
                        // The stored relative path replaces the client's ImagePath. For example,
                        // account "doc1" gives "resources/signatureImage/doc1_" plus local time to
                        // the second plus the extension.
                        viewModel.ImagePath = "resources/signatureImage/" + viewModel.Account + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + imageEx;
                        var savePath = workspace + "/resources/signatureImage/" + viewModel.Account + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + imageEx;
                        img.Save(savePath, imageType);
                        ms.Close();//记着释放内存  
                        img = null;
                    }
                }


                // Both the base64 ImageString and the saved relative ImagePath are stored on the
                // user row.
                var user = new User()
                {
                    Name = viewModel.Name,
                    Account = viewModel.Account,
                    RoleCode = viewModel.RoleCode,
                    ExtendID = viewModel.ExtendID,
                    Password = PasswordHash.CreateHash(viewModel.Password),
                    CreateTime = DateTime.UtcNow,
                    UpdateTime = DateTime.UtcNow,
                    ImageString = viewModel.ImageString,
                    ImagePath = viewModel.ImagePath,
                    InstitutionId = viewModel.InstitutionId,
                    IsValid = viewModel.IsValid,
                    ESPassID = viewModel.ESPassID
                };
                int insertResultID = 0;

                // Dapper.Contrib's InsertAsync returns the new row's identity, so a positive value
                // means the insert succeeded.
                insertResultID = await connection.InsertAsync(user, transaction);
                if (insertResultID > 0)
                {
                    // The commit happens before binding, so a failed bind does not undo the new
                    // user; the client gets a success message that notes the binding failure.
                    transaction.Commit();
                    if (await _institutionUserService.BindAsync(viewModel.InstitutionId, insertResultID.ToString()) < 0)
                    {
                        return Success("用户添加成功，机构绑定失败");
                    }
                    return Success("添加成功");
                }
                else
                {
                    transaction.Rollback();
                    return Error("添加失败");
                }
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return Error(ex.Message, ex);
            }
            finally
            {
                // Without using blocks, the transaction and its connection are disposed by hand on
                // every exit path, including the early returns.
                if (transaction != null) transaction.Dispose();
                if (connection != null) connection.Dispose();
            }
        }

        [HttpPost]
        [Route("api/UserManager/Edit")]
        public async Task<IHttpActionResult> Edit(UserViewModel viewModel)
        {
            if (viewModel == null)
            {
                return Error("请求数据错误");
            }
           
            IDbTransaction transaction = null;
            IDbConnection connection = null;
            try
            {
                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;

                //唯一性验证
                var result = await connection.GetAllAsync<User>(transaction);
                IQueryable<User> tempData = result.AsQueryable();
                // The uniqueness check ignores the row being edited, so keeping the same account
                // does not count as a clash.
                if (tempData.Any(x => x.Account == viewModel.Account && x.ID != viewModel.ID))
                {
                    return Error("此用户名已存在");
                }
                // The row to update is taken by ID from the same in-memory list.
                User userInfo = tempData.FirstOrDefault(x => x.ID == viewModel.ID);
                if (userInfo == null)
                {
                    return Error("用户名不存在");
                }

                if (viewModel.ImagePath != null)
                {
                    var workspace = _serviceWorkspace.ContentRoot.FullName;
                    if (string.IsNullOrEmpty(workspace))
                    {
                        return Error("目录为空");
                    }
                    string path = Path.Combine(workspace, "resources/signatureImage");
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // The extension and format are chosen from ImagePath before checking whether a
                    // new image was sent.
                    var extension = Path.GetExtension(viewModel.ImagePath).ToLower();
                    var imageType = extension.Equals(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg;
                    var imageEx = extension.Equals(".png") ? extension : ".jpeg";
                    // With an empty ImageString, no file is written and the ImagePath from the
                    // request is stored as given.
                    if (!string.IsNullOrEmpty(viewModel.ImageString))//如果不为NULL，更新签名照片
                    {
                        byte[] imagebytes = Convert.FromBase64String(viewModel.ImageString);
                        using (var ms = new MemoryStream(imagebytes))
                        {

                            Bitmap img = new Bitmap(System.Drawing.Image.FromStream(ms));
                            // Path.GetFileName keeps only the last segment of the account in the
                            // file name. For example, "a/b" contributes "b".
                            viewModel.ImagePath = $"resources/signatureImage/{Path.GetFileName(viewModel.Account)}_{DateTime.Now.ToString("yyyyMMddHHmmss")}{imageEx}";
                            var savePath = $"{workspace}/resources/signatureImage/{Path.GetFileName(viewModel.Account)}_{DateTime.Now.ToString("yyyyMMddHHmmss")}{imageEx}";
                            img.Save(savePath, imageType);
                            ms.Close();//记着释放内存  
                            img = null;
                        }
                    }

                    userInfo.ImagePath = viewModel.ImagePath;
                }
                // Account itself is never changed by Edit. ImageString is overwritten even when
                // the request leaves it empty.
                userInfo.Name = viewModel.Name;
                userInfo.RoleCode = viewModel.RoleCode;
                userInfo.ExtendID = viewModel.ExtendID;
                userInfo.UpdateTime = DateTime.UtcNow;
                userInfo.ImageString = viewModel.ImageString;
                userInfo.InstitutionId = viewModel.InstitutionId;
                userInfo.IsValid = viewModel.IsValid;
                // CreateTime is normalised to UTC. An Unspecified value keeps its clock value and
                // is marked Utc, a Local value is converted, and a Utc value is unchanged.
                userInfo.CreateTime = userInfo.CreateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(userInfo.CreateTime, DateTimeKind.Utc) : userInfo.CreateTime.ToUniversalTime();
                

                // The update runs on the transaction's connection, and it commits only when
                // Dapper.Contrib reports that the row changed.
                if (await connection.UpdateAsync(userInfo, transaction))
                {
                    transaction.Commit();
                    return Success("修改成功");
                }
                else
                {
                    transaction.Rollback();
                    return Error("修改失败");
                }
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

        [HttpGet]
        [Route("api/UserManager/Remove")]
        public async Task<IHttpActionResult> Remove(string id)
        {
            int userID = 0;
            // The id must parse as an int, so empty or non-numeric text such as "abc" is rejected
            // before any database work.
            if (string.IsNullOrEmpty(id) || !int.TryParse(id, out userID))
            {
                return Error("请求数据错误");
            }
            IDbTransaction transaction = null;
            IDbConnection connection = null;
            try
            {
                //验证
                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;
                // The user is fetched through the repository by a predicate on ID, rather than by
                // reading all rows as the other write endpoints do.
                IEnumerable<User> result = await _dbContext.UserRepo.FindAllAsync(x => x.ID == userID);
                User exist = result.FirstOrDefault();
                if (exist == null)
                {
                    return Error("数据不存在");
                }

                // The two built-in accounts are protected only when both role code and account
                // match. A "service" account with another role can be removed.
                if (exist.RoleCode == "service" && exist.Account == "service")
                {
                    return Error("不允许删除默认Service用户.");
                }
                if (exist.RoleCode == "administrator" && exist.Account == "admin")
                {
                    return Error("不允许删除默认Administrator用户.");
                }
                // Removal is a soft delete: the row stays and IsValid becomes false.
                exist.IsValid = false;

                if (await connection.UpdateAsync(exist, transaction))
                {
                    transaction.Commit();
                    // The institution binding is deleted after the commit, and only when the user
                    // had an InstitutionId.
                    if (!string.IsNullOrEmpty(exist.InstitutionId))
                    {
                        await _institutionUserService.DeleteAsync(exist.ID.ToString());
                    }
                    return Success("删除成功");
                }
                else
                {
                    transaction.Rollback();
                    return Error("删除失败");
                }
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

        [HttpPost]
        [Route("api/UserManager/ResetPassword")]
        public async Task<IHttpActionResult> ResetPassword(UserViewModel viewModel)
        {
            if (viewModel == null)
            {
                return Error("请求数据错误");
            }
            // A non-empty Password is required, and ComfirmPassword must equal Password2.
            if (string.IsNullOrEmpty(viewModel.Password) ||
                viewModel.ComfirmPassword != viewModel.Password2)
            {
                return Error("密码填写错误");
            }
            IDbTransaction transaction = null;
            IDbConnection connection = null;
            try
            {
                transaction = _dbContext.BeginTransaction();
                connection = transaction.Connection;
                //唯一性验证
                var result = await connection.GetAllAsync<User>(transaction);
                IQueryable<User> tempData = result.AsQueryable();
                if (tempData.Any(x => x.Account == viewModel.Account && x.ID != viewModel.ID))
                {
                    return Error("此用户名已存在");
                }
                // The target user is taken by ID from the in-memory list loaded within the
                // transaction.
                User userInfo = tempData.FirstOrDefault(x => x.ID == viewModel.ID);
                if (userInfo == null)
                {
                    return Error("用户名不存在");
                }

                // Password holds the current password and is checked against the stored hash; the
                // new hash is built from ComfirmPassword.
                if (!PasswordHash.ValidatePassword(viewModel.Password, userInfo.Password))
                {
                    return Error("密码填写错误");
                }

                userInfo.Password = PasswordHash.CreateHash(viewModel.ComfirmPassword);
                userInfo.UpdateTime = DateTime.Now;

                // The new hash is committed only when the update reports that a row changed;
                // otherwise the transaction rolls back.
                if (await connection.UpdateAsync(userInfo, transaction))
                {
                    transaction.Commit();
                    return Success("修改成功");
                }
                else
                {
                    transaction.Rollback();
                    return Error("修改失败");
                }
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
    
        [HttpPost]
        [Route("api/UserManager/Ping")]
        public async Task<IHttpActionResult> Ping()
        {
            try
            {
                // The short delay is followed by a fixed reply, so a successful call shows only
                // that the controller is reachable.
                await Task.Delay(10);
                return Ok<string>("connect user service");
            }
            catch (Exception)
            {
                throw;
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetCheckUser()
        {
            try
            {
                // The service's result is serialised straight to JSON with no filtering.
                IEnumerable<UserInfo> results = await _userService.GetCheckUser();
                return Json(results);
            }
            catch (Exception)
            {
                throw;
            }

        }
        [HttpGet]

        public async Task<IHttpActionResult> GetUserByAccount([FromUri] string account)
        {
            try
            {
                // An empty account returns an empty Ok response instead of an error.
                if (!string.IsNullOrEmpty(account))
                {
                    User user = await _userService.GetUserByAccount(account);
                    return Json(user);
                }
                else
                {
                    return Ok();
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message);

            }
          
        }
        /// <summary>
        /// 用户是否存在
        /// </summary>
        /// <param name="account"></param>
        [HttpGet]
        public async Task<IHttpActionResult> ExistUserByAccount(string account)
        {
            try
            {
                bool result = false;
                // An empty account returns false without querying the service.
                if (!string.IsNullOrEmpty(account))
                {
                    result = await _userService.ExistUser(account);
                  
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex.Message);

            }
        }
        /// <summary>
        /// 根据角色Code获取默认的账户
        /// </summary>
        /// <param name="roleCode"></param>
        [HttpGet]
        public async Task<IHttpActionResult> GetDefaultUserByRoleCode(string roleCode)
        {
            try
            {
                User result = null;
                // An empty roleCode returns Ok with a null user without calling the service.
                if (!string.IsNullOrEmpty(roleCode))
                {
                    result = await _userService.GetDefaultUserByRoleCode(roleCode);
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

     
    }

}
