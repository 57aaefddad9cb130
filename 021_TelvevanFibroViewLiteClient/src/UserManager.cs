/*
 * Keeps track of the signed-in user for the client: it signs users in and out, resets passwords,
 * locks the session, and calls audit-log and server-status endpoints. Both Login overloads and
 * AdminLogin post credentials and pass the response to LoginModel. LoginModel uses ParseResponse
 * to map a known error text to an AuthStatus or to extract the "data" token; on success it
 * rebuilds the user from that token and stores the shared UserInfo.SessionID. The current user is
 * static, so every instance shares it. The login calls take the server address as an argument; the
 * other requests read it from the "Server.EndPoint" setting.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Newtonsoft.Json.Linq;
using log4net;
using System;
using System.Collections.Generic;


using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public class UserManager : IUserManager
    {
        /// <summary>
        /// Because this is static, every UserManager shares one current user. It is replaced on a
        /// successful login or password reset; Lock and Logout only change its status and never
        /// clear it.
        /// </summary>
        static UserInfo _currentUser;
        IWebClient _webClient;
        IConfiguration _config;
        IServiceManager _serviceManager;
        /// <summary>
        /// Configuration key read by GetUsers.
        /// </summary>
        const string UserConfigKey = "Users";
        ILog _log;

        /// <summary>
        /// Raised after Lock, after a successful login and after a successful logout; a password
        /// reset does not raise it.
        /// </summary>
        public event EventHandler StatusChagned;
        void RaiseStatusChanged()
        {
            StatusChagned?.Invoke(this, EventArgs.Empty);
        }

        public UserInfo CurrentUser
        {
            get
            {
                return _currentUser;
            }
        }

        /// <summary>
        /// Both events fire after StatusChagned, and any exception from a handler is logged instead
        /// of propagating.
        /// </summary>
        public event Action<UserInfo> LoginSuccessedEvent;
        public event Action<UserInfo> LogoutSuccessedEvent;

        public UserManager(IWebClient webClient, IConfiguration config, IServiceManager serviceManager, ILog log)
        {
            _webClient = webClient;
            _config = config;
            _serviceManager = serviceManager;
            _log = log;
        }

        public void Lock()
        {
            // Locking happens only on the client, with no server call, and nothing happens when no
            // one is logged in.
            if (_currentUser != null)
            {
                _currentUser.Status = UserStatus.Locked;
                RaiseStatusChanged();
            }
        }

        /// <summary>
        /// 获取当前数据库类型
        /// </summary>
        public async Task<string> GetCurrentDBType()
        {
            // The result is this label followed by the server's "data" value. If the request
            // fails, the error is logged and the MySql enum name is appended instead, so the
            // caller always gets a string.
            var str = "数据库类型:";
            var server = _config.GetStringValue("Server.EndPoint");
            var resp = await _webClient.Get<IDictionary<string, object>>(
                $"{server}/api/Login/GetCurrentDBType");
            if (resp.HasError)
            {
                _log.Error(resp.Error);
                str += DbType.MySql.ToString();
                return str;
            }
            var result = resp.Value.GetStringValue("data");
            str += result;
            return str;
        }
        /// <summary>
        /// 获取是否在进行迁移
        /// </summary>
        public async Task<bool> IsMigrateData()
        {
            // This returns true only when the request succeeds and "data" holds true. A logged
            // error, or a missing or false value, gives false.
            var result = false;
            var server = _config.GetStringValue("Server.EndPoint");
            var resp = await _webClient.Get<IDictionary<string, object>>(
                $"{server}/IsMigrateData");
            if (resp.HasError)
            {
                _log.Error(resp.Error);
                return result;
            }
            var isMigrateData = resp.Value.GetBoolValue("data");
            if (isMigrateData != null && isMigrateData.Value)
            {
                return true;
            }
            return result;
        }
        /// <summary>
        /// 数据库判断init 希望数据库连接正常
        /// </summary>
        public async Task<bool> GetMySqlConnIsFail()
        {
            // This follows the same pattern as IsMigrateData: it returns true only for a
            // successful request whose "data" is true, so a failed request reads as false.
            var result = false;
            var server = _config.GetStringValue("Server.EndPoint");
            var resp = await _webClient.Get<IDictionary<string, object>>(
                $"{server}/GetMySqlConnIsFail");
            if (resp.HasError)
            {
                _log.Error(resp.Error);
                return result;
            }
            var isMysqlconnfail = resp.Value.GetBoolValue("data");
            if (isMysqlconnfail != null && isMysqlconnfail.Value)
            {
                return true;
            }
            return result;
        }

        public async Task<AuthStatus> AdminLogin(string serverUrl, string username, string password)
        {
            // The shared session id is emptied before signing in. LoginModel sets it again only on
            // success, so after a failed admin login it stays empty.
            UserInfo.SessionID = string.Empty;
            var response = await _webClient.Post<object>($"{serverUrl}/api/Login/AdminSignIn", new { username, password });
            return await LoginModel(serverUrl, username, password, response);
        }
        /// <summary>
        /// 创建AuditLog
        /// </summary>
        /// <param name="auditLog"></param>
        /// <returns></returns>
        public async Task CreateAuditLog(AuditLog auditLog)
        {
            // Failures are logged and swallowed, so auditing never breaks the caller, and the
            // post's response is not inspected.
            try
            {
                var server = _config.GetStringValue("Server.EndPoint");
                // When someone is logged in, their id, name and role overwrite whatever the caller
                // put on the log; otherwise the caller's values are sent as given.
                if (_currentUser != null)
                {
                    auditLog.UserId = _currentUser.ID.ToInt();
                    auditLog.UserName = _currentUser.UserName;
                    auditLog.RoleName = _currentUser.RoleName;
                }
                await _webClient.Post<object>($"{server}/createAuditLog", auditLog);
            }
            catch (Exception e)
            {
                _log.Error("CreateAuditLog error,error info:" + e.Message, e);
            }
        }
        /// <summary>
        /// 获取对应的名称
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<string>> GetAuditLogPlaceNames()
        {
            var server = _config.GetStringValue("Server.EndPoint");
            var response = await _webClient.Get<IEnumerable<string>>($"{server}/getAuditLogPlaceNames");
            // Like the other audit-log queries below, a server error is turned into a plain
            // Exception carrying the error text.
            if (!response.HasError)
            {
                return response.Value;
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// 根据id删除对应数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<bool> DeleteAuditLogById(int id)
        {
            var server = _config.GetStringValue("Server.EndPoint");
            var response = await _webClient.Get<bool>($"{server}/deleteAuditLogById/{id}");
            if (!response.HasError)
            {
                return response.Value;
            }
            throw new Exception(response.Error);
        }
        /// <summary>
        /// 根据天数清除日志
        /// </summary>
        /// <param name="day"></param>
        /// <returns></returns>
        public async Task<bool> DeleteChannelLog(int day)
        {
            var server = _config.GetStringValue("Server.EndPoint");
            // The day count is sent in the path, and the server decides which logs it selects.
            var response = await _webClient.Get<bool>($"{server}/deleteChannelLog/{day}");
            if (!response.HasError)
            {
                return response.Value;
            }
            throw new Exception(response.Error);
        }
        /// <summary>
        /// 获取所有的记录。没有分页。
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<AuditLog>> GetAuditLogAll()
        {
            var server = _config.GetStringValue("Server.EndPoint");
            var response = await _webClient.Get<IEnumerable<AuditLog>>($"{server}/getAuditLogAll");
            if (!response.HasError)
            {
                return response.Value;
            }
            throw new Exception(response.Error);
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<PaginationResponse<AuditLog>> QueryAuditLogPagination(int pageSize, int pageIndex, AuditLogFilter filter)
        {
            var server = _config.GetStringValue("Server.EndPoint");
            // Page size and page index go into the path in that order, e.g. 20 and 2 give
            // queryAuditLogPagination/20/2, and the filter is the POST body.
            var response = await _webClient.Post<PaginationResponse<AuditLog>>($"{server}/queryAuditLogPagination/{pageSize}/{pageIndex}", filter);
            if (!response.HasError)
            {
                return response.Value;
            }
            throw new Exception(response.Error);
        }

        private async Task<AuthStatus> LoginModel(string serverUrl, string username, string password, Response<object> response)
        {
            // This is the shared tail of every login call. On failure, a recognised error status
            // is returned as is; anything else, such as a null response, an unknown error text or
            // "success" false, becomes FailedByNetworkError.
            if (ParseResponse(response, out AuthStatus errorStatus, out JToken data))
            {
                // UserName is taken from the name the caller passed in, not from the server. Every
                // other field is read by name from the data token and is null when absent.
                _currentUser = new UserInfo
                {
                    ID = data.Value<string>("ID"),
                    UserName = username,
                    Status = UserStatus.Logged,
                    Name = data.Value<string>("Name"),
                    RoleCode = data.Value<string>("RoleCode"),
                    RoleName = data.Value<string>("RoleName"),
                    ExtendID = data.Value<string>("ExtendID"),
                    CreateTime = data.Value<string>("CreateTime"),
                    UpdateTime = data.Value<string>("UpdateTime"),
                    ESPassID = data.Value<string>("ESPassID"),
                    InstitutionId = data.Value<string>("InstitutionId"),
                    ImagePath = data.Value<string>("ImagePath"),
                    ImageString = data.Value<string>("ImageString")
                };
                UserInfo.SessionID = data.Value<string>("SessionID");
                RaiseStatusChanged();

                // Subscriber exceptions are logged and swallowed, so a failing handler cannot turn
                // a completed login into an error.
                try
                {
                    LoginSuccessedEvent?.Invoke(_currentUser);
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }

                return await Task.FromResult(AuthStatus.Successed);
            }
            // A status of Unknow means ParseResponse matched no known error text.
            if (errorStatus != AuthStatus.Unknow)
            {
                return await Task.FromResult(errorStatus);
            }

            return await Task.FromResult(AuthStatus.FailedByNetworkError);
        }

        public async Task<AuthStatus> Login(string serverUrl, string username, string password, bool isAccountLogin = false)
        {
            // isAccountLogin is sent alongside the credentials, and how it changes the sign-in is
            // decided by the server.
            var response = await _webClient.Post<object>($"{serverUrl}/api/Login/SignInDesktop", new { username, password, isAccountLogin });
            return await LoginModel(serverUrl, username, password, response);
        }

        public async Task<AuthStatus> ResetPassword(string username, string newPassword, string oldPasswordOrRecoveryCode)
        {
            // The session id is cleared before the request and never restored here, so a reset
            // leaves the client without a session whatever the outcome.
            UserInfo.SessionID = string.Empty;
            var server = _config.GetStringValue("Server.EndPoint");
            // The old password or recovery code is sent as recoveryCode, and the new password
            // fills both password fields.
            var response = await _webClient.Post<object>($"{server}/api/Login/ResetPasswordDesktop", new
            {
                username,
                recoveryCode = oldPasswordOrRecoveryCode,
                password = newPassword,
                comfirmPassword = newPassword
            });

            if (ParseResponse(response, out AuthStatus errorStatus, out JToken data))
            {
                // On success the current user is replaced with a bare NotLogged record that holds
                // only the user name, so the user must sign in again.
                _currentUser = new UserInfo
                {
                    UserName = username,
                    Status = UserStatus.NotLogged
                };
                return await Task.FromResult(AuthStatus.PasswordResetSuccessed);
            }
            if (errorStatus != AuthStatus.Unknow)
            {
                return await Task.FromResult(errorStatus);
            }
            return await Task.FromResult(AuthStatus.PasswordResetFailed);
        }

        public async Task<AuthStatus> Logout()
        {
            // The cache and session id are cleared before the server is contacted, so they stay
            // cleared even if sign-out fails.
            FSCache.Clear();
            UserInfo.SessionID = string.Empty;
            var server = _config.GetStringValue("Server.EndPoint");
            var response = await _webClient.Get<object>($"{server}/api/Login/SignOut");

            if (ParseResponse(response, out AuthStatus errorStatus, out JToken data))
            {
                // The user object is kept and only marked NotLogged, so LogoutSuccessedEvent
                // receives the user who just left; if no one was logged in, it receives null.
                if (CurrentUser != null)
                {
                    CurrentUser.Status = UserStatus.NotLogged;
                }
                RaiseStatusChanged();
                try
                {
                    LogoutSuccessedEvent?.Invoke(_currentUser);
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
                return await Task.FromResult(AuthStatus.LogoutSuccessed);
            }

            if (errorStatus != AuthStatus.Unknow)
            {
                return await Task.FromResult(errorStatus);
            }
            // Unrecognised failures, including a null response, are reported as LogoutFailed.
            return await Task.FromResult(AuthStatus.LogoutFailed);
        }
        IDictionary<string, object> GetUsers(IConfiguration config)
        {
            // This falls back to an empty dictionary when the configured value is null, so callers
            // can iterate without checking for null.
            return config.GetValue<IDictionary<string, object>>(UserConfigKey) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// This returns true only when the response has no Error and its Value is a JSON token
        /// whose "success" is true; data then holds the "data" member converted to T. errorStatus
        /// stays Unknow unless the error text matches one of the known server messages.
        /// </summary>
        bool ParseResponse<T>(Response<object> response, out AuthStatus errorStatus, out T data)
        {
            errorStatus = AuthStatus.Unknow;
            data = default(T);

            if (response != null)
            {
                if (response.Error != null)
                {
                    // Matching uses the exact server text. Two of the texts map to
                    // FailedByPasswordError, and any other text falls to the default branch and
                    // keeps Unknow.
                    switch (response.Error)
                    {
                        case "密码错误":
                            errorStatus = AuthStatus.FailedByPasswordError;
                            break;
                        case "用户名或密码错误":
                            errorStatus = AuthStatus.FailedByPasswordError;
                            break;
                        case "用户不存在":
                            errorStatus = AuthStatus.FailedByAccountNotExistent;
                            break;
                        case "参数错误":
                            errorStatus = AuthStatus.FailedBySignErr;
                            break;
                        case "非法License":
                            errorStatus = AuthStatus.FailedByLicenseError;
                            break;
                        case "系统正在执行数据库迁移任务":
                            errorStatus = AuthStatus.FailedByMigrateError;
                            break;
                        case "MySql数据库连接失败":
                            errorStatus = AuthStatus.FailedByMySqlConnecteError;
                            break;
                        default:
                            break;
                    }
                    // Any error, recognised or not, ends parsing here even if a Value was also
                    // sent.
                    return false;
                }
                if (response.Value != null)
                {
                    var result = response.Value as Newtonsoft.Json.Linq.JToken;
                    // A "success" of false, or a null Value, falls through to false with
                    // errorStatus still Unknow, which each caller reports as its own generic
                    // failure.
                    if (result.Value<bool>("success"))
                    {
                        data = result.Value<T>("data");
                        return true;
                    }
                }
            }
            return false;
        }

        // 获取系统中的所有账号
        public async Task<IEnumerable<UserInfo>> GetCheckUser()
        {
            try
            {
                var server = _config.GetStringValue("Server.EndPoint");
                var response = await _webClient.Get<IEnumerable<UserInfo>>($"{server}/api/UserManager/GetCheckUser");
                // A server error is turned into a plain Exception carrying the error text, and the
                // catch below rethrows it unchanged.
                if (!response.HasError) return response.Value;
                else throw new Exception(response.Error);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<AuthStatus> Login(string serverUrl, string username, string password, object param, bool IsAccountLogin = false)
        {
            ////IsAccountLogin 标记登录类型 是账户登录还是患者名/病人号登录
            var response = await _webClient.Post<object>($"{serverUrl}/api/Login/SignInDesktop", new { username, password, IsAccountLogin, param });
            // This works like the other Login overload, except that the extra param object is also
            // sent in the body and the flag's anonymous member is named IsAccountLogin.
            return await LoginModel(serverUrl, username, password, response);

        }
    }
}
