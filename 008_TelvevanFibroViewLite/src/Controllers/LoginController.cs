/*
 * Serves the login HTTP endpoints: it checks an account's password against its stored hash, checks
 * the license, writes the user into the request session and returns a user summary. The Desktop
 * routes read the raw request body, deserialize it into a view model with type-name handling
 * turned off, and hand it to AdminSignIn1, SignIn or ResetPassword, which do the real work. SignIn
 * also refuses logins while a SQLite query finds pending migration rows, and may post a device
 * string when the license mode calls for it. GetLoginUser reads back the UserID that sign-in
 * stores in the session, and SignOut clears the session.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.Core.Helpers;
using Telvevan.Core.Licensing;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Middlewares.Session;
using Telvevan.FibroViewLite.Service;
using Telvevan.FibroViewLite.ViewModels;
using Newtonsoft.Json;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using MicroOrm.Dapper.Repositories.Extensions;
using System.Web.Security;
using Telvevan.Core.Acl;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// Error, Success, GetLicense, _log and _container are not declared here, so they come from
    /// LicensedApiController.
    /// </summary>
    public class LoginController : LicensedApiController
    {
        /// <summary>
        /// Used only by ResetPassword, to read activation info and its recovery code.
        /// </summary>
        private IServiceManager _serviceManager;

        /// <summary>
        /// Supplies UserRepo and RoleRepo for every lookup, and the transaction that ResetPassword
        /// updates through.
        /// </summary>
        private Business.Service.IDbContext _dbContext;

        /// <summary>
        /// Used only by SignIn, to refuse logins while the MySQL connection is reported as failed.
        /// </summary>
        ISystemConfigService _systemConfigService;

        private readonly Business.Interface.UserCase.Interface.IUserManagerService _userManagerService;

        /// <summary>
        /// The three injected dependencies are stored as given, while the user manager service is
        /// resolved from the container; GetCurrentDBType is its only user.
        /// </summary>
        public LoginController(IServiceContainer serviceContainer, Business.Service.IDbContext dbCxt, IServiceManager serviceManager, ISystemConfigService systemConfigService)
          : base(serviceContainer)
        {
            _dbContext = dbCxt;
            _serviceManager = serviceManager;
            _systemConfigService = systemConfigService;
            _userManagerService = serviceContainer.Resolve<Business.Interface.UserCase.Interface.IUserManagerService>();
        }

        [HttpPost]
        [Route("api/Login/AdminSignInDesktop")]
        public async Task<IHttpActionResult> AdminSignInDesktop()
        {
            // The body is read as a raw string rather than model-bound, so the serializer settings
            // below decide how it is parsed.
            var bodyString = await Request.Content.ReadAsStringAsync();

            // An empty body is rejected here, before deserialization is attempted.
            if (string.IsNullOrEmpty(bodyString)) return Error("参数错误");

            // With TypeNameHandling.None, a $type entry in the JSON does not choose the created
            // type, and date strings parse as DateTimeOffset.
            var settings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.DateTimeOffset,
                TypeNameHandling = TypeNameHandling.None
            };

            var viewModel = JsonConvert.DeserializeObject<LoginOnViewModel>(bodyString, settings);

            viewModel.SetRoleCheckOrNot(true);

            return await AdminSignIn1(viewModel);
        }

        /// <summary>
        /// Has no route attribute, so requests reach it through AdminSignInDesktop. Every
        /// credential failure returns the same generic message, so a caller cannot tell an unknown
        /// account from a wrong password.
        /// </summary>
        public async Task<IHttpActionResult> AdminSignIn1(LoginOnViewModel viewModel)
        {
            try
            {
                if (string.IsNullOrEmpty(viewModel.Account) || string.IsNullOrEmpty(viewModel.Password))
                {
                    return Error("用户名或密码错误");
                }
                // Only the first account returned is used, so duplicate account rows resolve to
                // whichever one the repository returns first.
                var principals = await _dbContext.UserRepo.FindAllAsync(x => x.Account == viewModel.Account);

                var exist = principals.FirstOrDefault();

                // A non-empty RoleCode must contain "administrator" or "service" as a substring.
                // "serviceadmin" passes because Contains is used. A null or empty RoleCode skips
                // this gate. A missing user gives null through ?. and is caught at the next check.
                if (!string.IsNullOrEmpty(exist?.RoleCode))
                {
                    if (!exist.RoleCode.Contains(RoleEnum.Administrator.ToString().ToLower()))
                    {
                        if (!exist.RoleCode.Contains(RoleEnum.Service.ToString().ToLower()))
                        {
                            return Error("用户名或密码错误");
                        }
                    }
                }

                if (exist == null)
                {
                    return Error("用户名或密码错误");
                }

                // Compares the submitted plaintext against the stored hash. The plaintext itself
                // is never stored.
                var isValid = PasswordHash.ValidatePassword(viewModel.Password, exist.Password);

                if (!isValid)
                {
                    return Error("用户名或密码错误");
                }

                // When IgnoreRoleCheck is false, the role must equal "administrator" or "service"
                // exactly, which is stricter than the substring gate above.
                if (!viewModel.IgnoreRoleCheck)
                {
                    if (exist.RoleCode != "administrator" && exist.RoleCode != "service")
                    {
                        return Error("Permission Denied.");
                    }
                }

                // Login needs a license object with a non-null License and Valid status. A missing
                // license and an invalid one both return the same message.
                var license = GetLicense();

                if (license != null)
                {
                    if (license.License == null || license.Status != LicenseStatus.Valid)
                    {
                        return Error("非法License");
                    }
                }
                else
                {
                    return Error("非法License");
                }

                // Session values are written only after every check has passed. Expires is eight
                // hours from local time.
                Request.SetSessionProperty("UserID", exist.ID);
                Request.SetSessionProperty("Account", exist.Account);
                Request.SetSessionProperty("Name", exist.Name);
                Request.SetSessionProperty("RoleCode", exist.RoleCode);
                Request.SetSessionProperty("Expires", DateTime.Now.AddHours(8));

                // The role name is looked up by code. A missing role leaves RoleName null instead
                // of failing the login.
                var principalRoles = await _dbContext.RoleRepo.FindAllAsync(x => x.Code == exist.RoleCode);

                var roleObj = principalRoles.FirstOrDefault();

                // SessionId is read after the session properties are set. The timestamps use a
                // 24-hour clock, so 2:05 PM prints as 14:05:00.
                var result = new
                {
                    ID = exist.ID,
                    Account = exist.Account,
                    Name = exist.Name,
                    RoleCode = exist.RoleCode,
                    ExtendID = exist.ExtendID,
                    SessionId = Request.GetSessionContext().SessionId,
                    RoleName = roleObj?.Name,
                    CreateTime = exist.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    UpdateTime = exist.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                };
                return Success("登录成功", result);
            }
            catch (Exception ex)
            {
                // The exception message is sent back to the caller along with the exception.
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        [Route("api/Login/SignIn")]
        public async Task<IHttpActionResult> SignIn(LoginOnViewModel viewModel)
        {
            try
            {
                // The null check is needed because model binding can give a null view model when
                // the body is absent.
                if (viewModel == null || string.IsNullOrEmpty(viewModel.Account) || string.IsNullOrEmpty(viewModel.Password))
                {
                    return Error("用户名或密码错误");
                }

                // When the returned pair's Key is true, login is refused before any user lookup.
                var configConnIsFail = await _systemConfigService.GetMySqlConnIsFail();
                if (configConnIsFail.Key)
                {
                    return Error("MySql数据库连接失败");
                }
                //檢查是否在數據遷移中
                //MySQL 升級SQLITE 時是否有遷移任務
                var configConnString = DBSqlLiteConfig.GetConnectConfigSqlLiteConfig();
                // The migration check is passed to FSCache.GetOrAdd under a fixed key with an
                // expiry eight seconds ahead. Logins within that window therefore share one result
                // instead of each opening SQLite.
                var isMigratedata = await FSCache.GetOrAdd("GetIsMigrateDataStatus", async () =>
                {
                    var isMigrate = false;
                    using (var conn = new System.Data.SQLite.SQLiteConnection(configConnString))
                    {
                        conn.Open();
                        // Pending migrations are only looked for when database_config has no rows.
                        // Once any config row exists, isMigrate stays false.
                        var migrateExistData = await conn.ExecuteScalarAsync<int?>("select count(*) from database_config;");

                        if (migrateExistData == null || migrateExistData <= 0)
                        {
                            // A row counts as pending when State is 0 or 1, or when State is 3
                            // with fewer than 3 attempts. For example, State=3 with Attempts=2
                            // counts, while Attempts=3 does not.
                            var migrateCount = await conn.ExecuteScalarAsync<int?>("select count(*) from migratedata_config where State=0 or State=1 or (State=3 and Attempts<3);");

                            if (migrateCount != null && migrateCount > 0)
                            {
                                isMigrate = true;
                            }
                        }
                    }

                    return isMigrate;
                }, default(TimeSpan?), new DateTime?(DateTime.Now.AddSeconds(8d)), false);

                if (isMigratedata)
                {
                    return Error("系统正在执行数据库迁移任务");
                }

                //检查数据库中是否存在用户
                var principals = await _dbContext.UserRepo.FindAllAsync(x => x.Account == viewModel.Account);

                var exist = principals.FirstOrDefault();

                // For logins that are not by account name this check is skipped. A null user
                // passes through here and is rejected just below.
                if (viewModel.IsAccountLogin)//是userName登录
                {
                    if (!string.IsNullOrEmpty(exist?.ESPassID))
                    {
                        return Error("用户名或密码错误");//需要用户名登入，但是ESPass账户 无法登入
                    }
                }

                // Negative IDs are treated the same as a missing user.
                if (exist == null || exist.ID < 0)
                {
                    return Error("用户名或密码错误");
                }
                var isValid = PasswordHash.ValidatePassword(viewModel.Password, exist.Password);

                if (!isValid)
                {
                    return Error("用户名或密码错误");
                }

                // A disabled account (IsValid false) gets the same generic message as a wrong
                // password.
                if (!exist.IsValid)
                {
                    return Error("用户名或密码错误");
                }

                bool passTcheck = false;

                // LicUidByLogin must equal the lowercase hex SHA1 of Account concatenated with TS.
                // For example, Account "a" and TS "1" hash the string "a1".
                // HashPasswordForStoringInConfigFile returns uppercase hex, and ToLower plus the
                // case-sensitive == mean the client must send lowercase.
                if (!string.IsNullOrEmpty(viewModel.LicUidByLogin))
                {
                    var kkk = FormsAuthentication.HashPasswordForStoringInConfigFile(viewModel.Account + viewModel.TS, "SHA1").ToLower();
                    if (viewModel.LicUidByLogin == kkk)
                    {
                        passTcheck = true;
                    }
                }


                // These session properties are written before the license check below, so they are
                // already set if that check returns an error.
                Request.SetSessionProperty("UserID", exist.ID);
                Request.SetSessionProperty("Account", exist.Account);
                Request.SetSessionProperty("Name", exist.Name);
                Request.SetSessionProperty("RoleCode", exist.RoleCode);
                Request.SetSessionProperty("Expires", DateTime.Now.AddHours(8));

                var principalRoles = await _dbContext.RoleRepo.FindAllAsync(x => x.Code == exist.RoleCode);

                var roleObj = principalRoles.FirstOrDefault();

                var license = GetLicense();

                // When the token matched, the license status is not checked at all. Instead, a
                // LogUserInfo is cached under the fixed key "logUserInfo" for two hours, and each
                // matching sign-in replaces the previous entry.
                if (passTcheck == false)
                {
                    if (license != null)
                    {
                        if (license.License == null || license.Status != LicenseStatus.Valid)
                        {
                            return Error("非法License");
                        }
                    }
                    else
                    {
                        return Error("非法License");
                    }
                }
                else
                {
                    ViewModels.LogUserInfo logUserInfo = new ViewModels.LogUserInfo()
                    {
                        SessionId = Request.GetSessionContext().SessionId,
                        UserId = exist.ID,
                        UserName = exist.Name,
                        RoleCode = exist.RoleCode,
                        RoleName = roleObj?.Name
                    };
                    FSCache.Set("logUserInfo", logUserInfo, default(TimeSpan?), new DateTime?(DateTime.Now.AddHours(2.0)), false);
                }


                // Beyond the fields AdminSignIn1 returns, this adds ESPassID, image fields and
                // InstitutionId.
                var result = new
                {
                    ID = exist.ID,
                    Account = exist.Account,
                    Name = exist.Name,
                    RoleCode = exist.RoleCode,
                    ExtendID = exist.ExtendID,
                    SessionId = Request.GetSessionContext().SessionId,
                    RoleName = roleObj?.Name,
                    CreateTime = exist.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    UpdateTime = exist.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    ESPassID = exist.ESPassID,
                    ImageString = exist.ImageString,
                    ImagePath = exist.ImagePath,
                    InstitutionId = exist.InstitutionId,
                };


                /// <summary>
                /// 一/二部拆分 处理
                /// </summary>
                if (license != null && license.License is Core.Licensing.License.FibroViewLiteLicense fibroLicense && !string.IsNullOrWhiteSpace(fibroLicense?.Version) &&
                    JsonConvert.DeserializeObject<Core.LicensePayload>(fibroLicense?.Version)?.LicenseMode == Core.LicenseModeEnum.Record_Network)
                {
                    //ppe信息 
                    var tempPPE = viewModel.Param?.ToString();
                    // Reached only when the license is a FibroViewLiteLicense whose Version string
                    // is JSON for a LicensePayload with LicenseMode Record_Network. If the client
                    // sent no Param, the device string is built locally as
                    // "UUID;ConnectServer;IP".
                    if (string.IsNullOrEmpty(tempPPE))
                    {
                        var diagnosticInfoProvider = new Core.SystemInfo.Providers.AppDiagnosticInfoProvider();
                        var hardwareInfo = diagnosticInfoProvider.GetHardwareInfo();
                        var networkInfo = diagnosticInfoProvider.GetNetworkInfo();
                        tempPPE = $"{hardwareInfo.UUID};ConnectServer;{networkInfo.IpAddress}";
                    }
                    // The device string is logged before the upload, so it appears in the log even
                    // if the post fails.
                    _log.Info($"LHM Upload ClientDeviceInfo:{tempPPE}");
                    // The post is awaited, so a failure here reaches the catch and the caller gets
                    // an error even though the session was already written.
                    await _container.Resolve<LHMHttpClientService>().PostDevicePPEAsync(tempPPE);
                }


                return Success("登录成功", result);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        [Route("api/Login/SignInDesktop")]
        public async Task<IHttpActionResult> SignInDesktop()
        {
            // Unlike AdminSignInDesktop, the read and parse happen inside try, so malformed JSON
            // comes back as an error response.
            try
            {
                var bodyString = await Request.Content.ReadAsStringAsync();

                if (string.IsNullOrEmpty(bodyString)) return Error("参数错误");

                var settings = new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.DateTimeOffset,
                    TypeNameHandling = TypeNameHandling.None
                };

                var viewModel = JsonConvert.DeserializeObject<LoginOnViewModel>(bodyString, settings);

                viewModel.SetRoleCheckOrNot(true);

                // SignIn checks the view model for null again, so a body of JSON null gives the
                // credential error rather than an exception.
                return await SignIn(viewModel);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpGet, HttpPost]
        [Route("api/Login/GetLoginUser")]
        public async Task<IHttpActionResult> GetLoginUser()
        {
            try
            {
                // Reads the UserID that sign-in stored. If it is missing, the method returns
                // success with null data rather than an error.
                var userID = Request.GetSessionProperty("UserID");

                if (userID != null)
                {
                    int id = Convert.ToInt32(userID);
                    var principals = await _dbContext.UserRepo.FindAllAsync(x => x.ID == id);

                    var exist = principals.FirstOrDefault();
                    if (exist != null)
                    {
                        var principalRoles = await _dbContext.RoleRepo.FindAllAsync(x => x.Code == exist.RoleCode);

                        var roleObj = principalRoles.FirstOrDefault();

                        var result = new LoginUserViewModel
                        {
                            ID = exist.ID,
                            Account = exist.Account,
                            Name = exist.Name,
                            RoleCode = exist.RoleCode,
                            RoleName = roleObj?.Name,
                            CreateTime = exist.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                            UpdateTime = exist.UpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                        };

                        return Success("获取成功", result);
                    }
                }

                // Also reached when the session's user row no longer exists.
                return Success("获取成功", null);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        [Route("api/Login/GetCurrentDBType")]
        public async Task<IHttpActionResult> GetCurrentDBType()
        {
            try
            {
                var dbType = await _userManagerService.GetCurrentDBType();
                return Success("获取成功", dbType);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        [Route("api/Login/ResetPassword")]
        public async Task<IHttpActionResult> ResetPassword(ResetPasswordViewModel viewModel)
        {
            // These are declared outside try so that catch and finally can roll back and dispose
            // them.
            IDbTransaction transation = null;
            IDbConnection connection = null;

            try
            {
                string recoveryCode = string.Empty;
                // Without activation info there is no recovery code, so only the old password is
                // accepted. If info exists but is not activated or has no license, the reset is
                // refused with its status text.
                var user = await _serviceManager.GetActivationInfoAsync();
                if (user != null)
                {
                    if (!user.IsActivated || user.License == null)
                    {
                        return Error("License " + user.StatusText);
                    }

                    recoveryCode = user.License.RecoveryCode;
                }

                // Every early return after this point still passes through finally, which disposes
                // the connection and the transaction.
                transation = _dbContext.BeginTransaction();
                connection = transation.Connection;

                var principals = await _dbContext.UserRepo.FindAllAsync(x => x.Account == viewModel.Account);

                var exist = principals.FirstOrDefault();

                if (exist == null)
                {
                    return Error("用户不存在");
                }

                bool isValid = PasswordHash.ValidatePassword(viewModel.OldPassword, exist.Password);
                // The recovery code is an alternative to the old password. It is an ordinal,
                // case-sensitive match, and an empty code never matches.
                bool isRecoveryCode = !string.IsNullOrEmpty(recoveryCode) && string.Equals(viewModel.OldPassword, recoveryCode);

                if (!isValid && !isRecoveryCode)
                {
                    return Error("用户名或密码错误");
                }

                // Only a new hash is stored. UpdateTime is set from local time before the row is
                // written through the transaction's connection.
                exist.Password = PasswordHash.CreateHash(viewModel.Password);
                exist.UpdateTime = DateTime.Now;
                // UpdateAsync reports success as a bool: true commits, false rolls back.
                var result = await connection.UpdateAsync(exist, transation);

                if (result)
                {
                    transation.Commit();
                    return Success("修改成功");
                }
                else
                {
                    transation.Rollback();
                }
                return Error("修改失败");
            }
            catch (Exception ex)
            {
                // The ?. covers exceptions thrown before BeginTransaction has assigned the
                // transaction.
                transation?.Rollback();

                return Error(ex.Message, ex);
            }
            finally
            {
                // The connection is disposed first, then the transaction.
                if (connection != null)
                {
                    connection.Dispose();
                }
                if (transation != null)
                {
                    transation.Dispose();
                }
            }
        }

        [HttpPost]
        [Route("api/Login/ResetPasswordDesktop")]
        public async Task<IHttpActionResult> ResetPasswordDesktop()
        {
            try
            {
                var bodyString = await Request.Content.ReadAsStringAsync();

                if (string.IsNullOrEmpty(bodyString)) return Error("参数错误");

                var settings = new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.DateTimeOffset,
                    TypeNameHandling = TypeNameHandling.None
                };

                var viewModel = JsonConvert.DeserializeObject<ResetPasswordViewModel>(bodyString, settings);

                // Unlike SignInDesktop, this passes the view model on without calling
                // SetRoleCheckOrNot.
                return await ResetPassword(viewModel);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        [Route("api/Login/SignOut")]
        public IHttpActionResult SignOut()
        {
            try
            {
                // Needs no body, and returns success unless ClearSession throws.
                Request.ClearSession();

                return Success("退出成功");
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }
    }
}
