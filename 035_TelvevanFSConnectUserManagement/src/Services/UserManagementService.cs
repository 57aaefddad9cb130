/*
 * Runs user administration through a remote HTTP service. Each method builds a URL from the
 * endpoint that IServiceManager reports, sends the request through IWebClient, and turns the
 * Response into a view model, a flag or null. Apart from the two injected collaborators no state
 * is kept, and the endpoint is read again on every request. Most failures come back as null or
 * false; ResetPasswordAsync instead maps server error text to an AuthStatus through ParseResponse.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.UserManagement.Services
{
    /// <summary>
    /// 用户管理Service
    /// </summary>
    public class UserManagementService : IUserManagementService
    {
        /// <summary>
        /// WebClient
        /// </summary>
        private readonly IWebClient _http;

        /// <summary>
        /// Source of the base address. When it is null, Url is null, and the request paths start
        /// with "/api" alone.
        /// </summary>
        private readonly IServiceManager _serviceManager;

        public UserManagementService(IWebClient http, IServiceManager serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// Service url
        /// </summary>
        protected string Url { get => _serviceManager?.GetServiceEndpoint(); }

        /// <summary>
        /// 获取全部用户列表
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<UserViewModel>> GetAllUsersAsync()
        {
            // Posts with no body. HasError is not checked; a missing response or a null Value
            // returns null.
            var _response = await _http.Post<IEnumerable<User>>(Url + "/api/UserManager/GetAll", null);
            if (_response?.Value == null)
            {
                return null;
            }
            var ret = _response?.Value;
            // CreateTime and UpdateTime become strings through the default ToString, whose format
            // depends on the current culture.
            var users = new ObservableCollection<UserViewModel>();
            ret?.ToList().ForEach(t =>
            {
                users.Add(new UserViewModel
                {
                    Name = t.Name,
                    Account = t.Account,
                    ExtendID = t.ExtendID,
                    ID = t.ID,
                    Password = t.Password,
                    RoleCode = t.RoleCode,
                    CreateTime = t.CreateTime.ToString(),
                    UpdateTime = t.UpdateTime.ToString(),
                    ImageString = t.ImageString,
                    ImagePath = t.ImagePath,
                    InstitutionId = t.InstitutionId,
                    Institution = t.Institution,
                    IsValid = t.IsValid
                });
            });
            return users;
        }

        /// <summary>
        /// 更新用户
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<object> EditAsync(UserViewModel user)
        {
            // Returns a boxed bool: false when no response arrives, otherwise true unless the
            // response reports an error.
            var _response = await _http.Post<object>(Url + "/api/UserManager/Edit", user);
            if (_response == null)
            {
                return false;
            }
            return !_response.HasError;
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<object> DeleteAsync(string id)
        {
            // The id is appended as-is as the id query parameter, with no URL encoding. The result
            // is a boxed bool, as in EditAsync.
            var _response = await _http.Get<object>(Url + "/api/UserManager/Remove" + $"?id={id}");
            if (_response == null)
            {
                return false;
            }
            return !_response.HasError;
        }
        public async Task<AuthStatus> ResetPasswordAsync(UserViewModel user)
        {
            var response = await _http.Post<object>(Url + "/api/UserManager/ResetPassword", user);
            // This succeeds only when ParseResponse found no Error and a JSON body whose "success"
            // field is true. The extracted "data" value is not used.
            if (this.ParseResponse<JToken>(response, out AuthStatus error, out var data))
            {
                return await Task.FromResult(AuthStatus.ResetSuccess);
            }
            else
            {
                // A status still equal to Success means the failure carried no mapped error text,
                // for example a false "success" flag, an unknown message or no response. That case
                // becomes ResetFailed; an error of "用户不存在" instead yields UserNotExist.
                return await Task.FromResult(error == AuthStatus.Success ? AuthStatus.ResetFailed : error);
            }
        }
        /// <summary>
        /// 新增用户
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<object> CreateUserAsync(UserViewModel user)
        {
            // Callers must tell three result shapes apart: null when no response arrives, the
            // response's Error when the server reports one, and true on success.
            var _response = await _http.Post<object>(Url + "/api/UserManager/Add", user);
            if (_response == null)
            {
                return null;
            }
            if (_response.HasError)
            {
                return _response.Error;
            }
            return true;
        }

        /// <summary>
        /// 根据ID获取用户
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<UserViewModel> GetUserById(string id)
        {
            // Here the id becomes a path segment rather than a query parameter. No response or an
            // error gives null.
            var _response = await _http.Get<User>(Url + "/api/UserManager/GetUserByID" + $"/{id}");
            if (_response == null)
            {
                return null;
            }

            if (_response.HasError)
            {
                return null;
            }

            // CreateTime uses the "G" general date/long time pattern of the current culture.
            // Unlike GetAllUsersAsync, this copy leaves UpdateTime and IsValid unset.
            return new UserViewModel
            {
                Account = _response.Value.Account,
                CreateTime = _response.Value.CreateTime.ToString("G"),
                ExtendID = _response.Value.ExtendID,
                ID = _response.Value.ID,
                ImageString = _response.Value.ImageString,
                Name = _response.Value.Name,
                Password = _response.Value.Password,
                RoleCode = _response.Value.RoleCode,
                ImagePath = _response.Value.ImagePath,
                InstitutionId = _response.Value.InstitutionId,
                Institution = _response.Value.Institution
            };
        }
        /// <summary>
        /// 根据医院查找账户
        /// </summary>
        /// <param name="institution"></param>
        /// <returns></returns>
        public async Task<IEnumerable<string>> GetAllAccount(Institution institution)
        {
            // Sends the institution as the request body. A missing response and a reported error
            // both give null; otherwise the server's list is returned.
            var _response = await _http.Post<IEnumerable<string>>(Url + "/api/UserManager/GetAllAccount", institution);
            if (_response != null)
            {
                if (_response.HasError)
                {
                    return null;
                }
                return _response.Value;
            }
            else
            {
                return null;
            }
        }

        public async Task<string> Ping()
        {
            // Posts an empty request and returns the server's string, or null when no response
            // arrives or it reports an error.
            var _response = await _http.Post<string>(Url + "/api/UserManager/Ping", null);
            if (_response != null)
            {
                if (_response.HasError)
                {
                    return null;
                }
                return _response.Value;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Maps a Response to an AuthStatus and a payload. It returns true only when there is no
        /// Error and Value is a JToken whose "success" property is true, and then puts its "data"
        /// property into data. Every other case returns false.
        /// </summary>
        private bool ParseResponse<T>(Response<object> response, out AuthStatus errorStatus, out T data)
        {
            errorStatus = AuthStatus.Success;
            data = default(T);
            if (response != null)
            {
                if (response.Error != null)
                {
                    // Known error texts map to specific statuses, and both password messages map
                    // to PasswordIncorrect. An unrecognised text leaves errorStatus at Success but
                    // still returns false.
                    switch (response.Error)
                    {
                        case "密码错误":
                            errorStatus = AuthStatus.PasswordIncorrect;
                            break;
                        case "用户名或密码错误":
                            errorStatus = AuthStatus.PasswordIncorrect;
                            break;
                        case "用户不存在":
                            errorStatus = AuthStatus.UserNotExist;
                            break;
                        case "参数错误":
                            errorStatus = AuthStatus.ParameterError;
                            break;
                        case "非法License":
                            errorStatus = AuthStatus.LicenseInvalid;
                            break;
                    }
                    return false;
                }
                else
                {
                    if (response.Value != null)
                    {
                        var jToken = response.Value as JToken;
                        if (jToken.Value<bool>("success"))
                        {
                            data = jToken.Value<T>("data");
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
