/*
 * Talks to the UserManager HTTP API for user accounts, resolving the base address from the service
 * manager on every request. The user list is cached in FSCache under the GetAll route string for a
 * random 10 to 19 minutes. Edit and delete evict that entry whenever any response arrives, while
 * create, temp-user and default-user binding evict it only on success, so the next listing
 * refetches. Listing throws on failure, but the other methods turn a missing response or a server
 * error into null, false or -1.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telvevan.Data;
using System.Collections.ObjectModel;
using System.Net.Http;

namespace Telvevan.FibroViewLite.Client
{
    public class UserManagementService : IUserManagementService
    {
        /// <summary>
        /// Also serves as the FSCache key for the user list; ClearCache removes this same key.
        /// </summary>
        private const string GetAll_Route = "api/UserManager/GetAll";
        private readonly IWebClient _http;
        private readonly IServiceManager _serviceManager;

        public UserManagementService(IWebClient http, IServiceManager serviceManager)
        {
            _http = http;
            _serviceManager = serviceManager;
        }

        /// <summary>
        /// Read on every access, so endpoint changes apply to the next request. Without a service
        /// manager, the null endpoint interpolates as empty and leaves a relative "/api/..." URL.
        /// </summary>
        protected string Url => _serviceManager?.GetServiceEndpoint();

        public async Task<IEnumerable<UserViewModel>> GetAllUsersAsync()
        {
            IEnumerable<User> users = null;
            if (FSCache.Contains(GetAll_Route))
            {
                users = FSCache.Get<IEnumerable<User>>(GetAll_Route);
            }

            // A missing cache entry and an empty cached list both lead to a fetch, so an empty
            // list is never served from the cache.
            if (users == null || !users.Any())
            {
                var httpResult = await _http.Post<IEnumerable<User>>($"{Url}/api/UserManager/GetAll", null);
                // Unlike the rest of this class, listing failures throw HttpRequestException: one
                // message for a null wrapper, which includes the URL, and another carrying the
                // server error.
                if (httpResult == null)
                {
                    throw new HttpRequestException("GetAllUsersAsync 请求返回异常 Null;URl: "+Url+"/api/UserManager/GetAll");
                }

                if(httpResult.HasError)
                {
                    throw new HttpRequestException("GetAllUsersAsync 请求返回异常:"+httpResult.Error);
                }


                // A successful reply without a value returns null rather than an empty collection,
                // and nothing is cached.
                if (httpResult?.Value == null)
                {
                    return null;
                }

                users = httpResult?.Value;
                // Random.Next excludes its upper bound, so the lifetime is a whole number of
                // minutes from 10 to 19; for example, a draw of 13 keeps the list for 13 minutes.
                var randomMinutes = TimeSpan.FromMinutes(new Random().Next(10, 20));
                //加缓存
                FSCache.GetOrAdd(GetAll_Route, () => httpResult.Value, randomMinutes);
            }
            // Each User becomes a view model. RoleCode is lowercased (null stays null), and both
            // timestamps use DateTime.ToString(), the culture's general format that GetUserById
            // requests explicitly with "G".
            var data = new ObservableCollection<UserViewModel>();
            users?.ToList().ForEach(t =>
            {
                data.Add(new UserViewModel
                {
                    Name = t.Name,
                    Account = t.Account,
                    ExtendID = t.ExtendID,
                    ID = t.ID,
                    Password = t.Password,
                    RoleCode = t.RoleCode?.ToLower(),
                    CreateTime = t.CreateTime.ToString(),
                    UpdateTime = t.UpdateTime.ToString(),
                    ImageString = t.ImageString,
                    ImagePath = t.ImagePath,
                    InstitutionId = t.InstitutionId,
                    Institution = t.Institution,
                    IsValid = t.IsValid,
                    ESPassID=t.ESPassID
                });
            });
            return data;
        }

        public async Task<object> EditAsync(UserViewModel user)
        {
            // Returns a boxed bool: false when no response came, otherwise true only if the server
            // reported no error.
            var httpResult = await _http.Post<object>($"{Url}/api/UserManager/Edit", user);
            if (httpResult == null) return false;
            // The cache is cleared for any response, error or not, before the outcome is computed.
            ClearCache();
            return !httpResult.HasError;
        }

        public async Task<object> DeleteAsync(string id)
        {
            // Removal is a GET with the id in the query string; the return value and cache
            // clearing follow EditAsync.
            var httpResult = await _http.Get<object>($"{Url}/api/UserManager/Remove?id=" + id);
            if (httpResult == null) return false;
            ClearCache();
            return !httpResult.HasError;
        }

        public async Task<AuthStatus> ResetPasswordAsync(UserViewModel user)
        {
            var result = await _http.Post<object>($"{Url}/api/UserManager/ResetPassword", user);
            // Success requires an error-free JSON body whose success field is true; the data
            // output is discarded.
            if (ParseResponse<JToken>(result, out AuthStatus status, out _))
            {
                return await Task.FromResult(AuthStatus.Success);
            }

            // A recognised server error returns its mapped status. Every other case, including an
            // unrecognised error text or a missing response, ends as OtherFailed.
            if (status != AuthStatus.None)
            {
                return await Task.FromResult(status);
            }
            return await Task.FromResult(AuthStatus.OtherFailed);
        }

        public async Task<object> CreateUserAsync(UserViewModel user)
        {
            // Returns null for no response, the server's error value on failure, or boxed true, so
            // callers must inspect the runtime type. The cache is cleared only on success.
            var httpResult = await _http.Post<object>($"{Url}/api/UserManager/Add", user);
            if (httpResult == null)
            {
                return null;
            }

            if (httpResult.HasError)
            {
                return httpResult.Error;
            }
            ClearCache();
            return true;
        }

        public async Task<UserViewModel> GetUserById(string id)
        {
            var httpResult = await _http.Get<User>($"{Url}/api/UserManager/GetUserByID/" + id);
            if (httpResult == null)
            {
                return null;
            }

            if (httpResult.HasError)
            {
                return null;
            }

            // Unlike the listing, RoleCode keeps its case here, and IsValid and ESPassID are left
            // unset.
            return new UserViewModel
            {
                Account = httpResult.Value.Account,
                CreateTime = httpResult.Value.CreateTime.ToString("G"),
                ExtendID = httpResult.Value.ExtendID,
                ID = httpResult.Value.ID,
                ImageString = httpResult.Value.ImageString,
                Name = httpResult.Value.Name,
                Password = httpResult.Value.Password,
                RoleCode = httpResult.Value.RoleCode,
                ImagePath = httpResult.Value.ImagePath,
                InstitutionId = httpResult.Value.InstitutionId,
                Institution =httpResult.Value.Institution
            };
        }

        public async Task<IEnumerable<string>> GetAllAccount(Institution institution)
        {
            // Posts the institution as the body and returns null both when no response came and
            // when the server reported an error.
            var httpResult = await _http.Post<IEnumerable<string>>($"{Url}/api/UserManager/GetAllAccount", institution);
            if (httpResult != null)
            {
                if (httpResult.HasError)
                {
                    return null;
                }

                return httpResult.Value;
            }

            return null;
        }

        public async Task<string> Ping()
        {
            // A POST with a null body. Returns the server's string, or null if nothing came back
            // or an error was reported.
            var httpResult = await _http.Post<string>($"{Url}/api/UserManager/Ping", null);
            if (httpResult != null)
            {
                if (httpResult.HasError)
                {
                    return null;
                }

                return httpResult.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the response has no error and its Value, read as a JToken, has
        /// success set to true. data then receives the token's data field converted to T.
        /// </summary>
        private bool ParseResponse<T>(Response<object> response, out AuthStatus errorStatus, out T data)
        {
            // Outputs are set first, so every false return leaves None and default(T).
            errorStatus = AuthStatus.None;
            data = default(T);
            if (response != null)
            {
                if (response.Error != null)
                {
                    // Only these five error texts are mapped, two of them to the same password
                    // status. Any other text leaves None but still returns false.
                    switch (response.Error)
                    {
                        case "密码错误":
                            errorStatus = AuthStatus.AccouontPasswordError;
                            break;

                        case "用户名或密码错误":
                            errorStatus = AuthStatus.AccouontPasswordError;
                            break;

                        case "用户不存在":
                            errorStatus = AuthStatus.AccouontNotExist;
                            break;

                        case "参数错误":
                            errorStatus = AuthStatus.ArgumentError;
                            break;

                        case "非法License":
                            errorStatus = AuthStatus.AccouontLicenceError;
                            break;
                    }

                    return false;
                }

                if (response.Value != null)
                {
                    var result = response.Value as JToken;
                    if (result.Value<bool>("success"))
                    {
                        data = result.Value<T>("data");
                        return true;
                    }
                }
            }

            return false;
        }

        public async Task<User> GetUserByAccount(string account)
        {
            // Returns the server's User itself, not a view model, and null when there is no
            // response or an error.
            var httpResult = await _http.Get<User>($"{Url}/api/UserManager/GetUserByAccount/" + account);
            if (httpResult == null)
            {
                return null;
            }

            if (httpResult.HasError)
            {
                return null;
            }

            return httpResult.Value;
        }

        public async Task<object> AddTempUser(UserViewModel user)
        {
            var httpResult = await _http.Post<object>($"{Url}/api/UserManager/AddTempUser", user);
            if (httpResult == null)
            {
                return null;
            }

            if (httpResult.HasError)
            {
                return httpResult.Error;
            }
            ClearCache();
            return true;
        }

        public async Task<User> GetDefaultUserByRoleCode(string roleCode)
        {
            var httpResult = await _http.Get<User>($"{Url}/api/UserManager/GetDefaultUserByRoleCode/" + roleCode);
            if (httpResult == null)
            {
                return null;
            }

            if (httpResult.HasError)
            {
                return null;
            }

            return httpResult.Value;
        }

        public async Task<bool> ExistUser(string account)
        {
            // false covers no response and a server error as well as a false reply from the
            // server.
            var httpResult = await _http.Get<bool>($"{Url}/api/UserManager/ExistUserByAccount/" + account);
            if (httpResult == null)
            {
                return false;
            }
            if (httpResult.HasError)
            {
                return false;
            }

            return httpResult.Value;
        }

        public async Task<int> UpdateBindDefaultUser(UserViewModel userViewModel)
        {
            // -1 stands for no response or a server error. Otherwise the cache is cleared and the
            // server's integer is returned.
            var httpResult = await _http.Post<int>($"{Url}/api/UserManager/UpdateBindDefaultUser", userViewModel);
            if (httpResult == null)
            {
                return -1;
            }

            if (httpResult.HasError)
            {
                return -1;
            }
            ClearCache();
            return httpResult.Value;
        }

        /// <summary>
        /// Evicts only the user-list entry, so the next GetAllUsersAsync call fetches from the
        /// server.
        /// </summary>
        private void ClearCache()
        {
            FSCache.Remove(GetAll_Route);
        }
    }
}
