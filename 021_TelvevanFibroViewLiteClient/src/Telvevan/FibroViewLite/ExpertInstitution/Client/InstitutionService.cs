/*
 * Client for institution data that sends each request to the endpoint returned by the service
 * manager and keeps the full institution list in FSCache under one key. QueryAsync reads that
 * cache first and calls the server only when the entry is absent, null or empty. AddAsync,
 * DeleteAsync, UpdateInstitutionInfo and UpdateAsync remove the entry after a successful call, so
 * the next QueryAsync fetches fresh data. Most methods rewrap any exception as a plain Exception
 * that keeps only the original message.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.ExpertInstitution.Client
{
    public class InstitutionService : IInstitutionService
    {

        /// <summary>
        /// The single cache key shared by QueryAsync and ClearCache.
        /// </summary>
        private const string cacheKey = "queryinstitution_queryasync";
        private readonly IWebClient http;
        private readonly Telvevan.FibroViewLite.Client.IServiceManager serviceManager;
        public InstitutionService(IWebClient http, Telvevan.FibroViewLite.Client.IServiceManager serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }
        protected string Url
        {
            // Looks up the endpoint on every access. With no service manager it is null, and
            // concatenation then leaves only the route, such as /addinstitution.
            get { return serviceManager?.GetServiceEndpoint(); }
        }

        public async Task<string> AddAsync(IEnumerable<Institution> institution)
        {
            try
            {
                var result = await http.Post<string>(Url + "/addinstitution", institution);
                if (result.HasError)
                {
                    // On a server error, the error text is returned through the same string result
                    // in place of the value, and the cache is left alone.
                    return result.Error;
                }
                ClearCache();
                return result.Value;
            }
            catch (Exception e)
            {
                // Rewrapping keeps only the message and drops the original exception type and
                // stack.
                throw new Exception(e.Message);
            }
        }

        public async Task<bool> DeleteAsync(Institution institution)
        {
            try
            {

                // Only HasError decides the outcome; the returned string is ignored, and success
                // means true.
                var result = await http.Post<string>(Url + "/deleteinstitution", institution);
                if (result.HasError)
                {
                    return false;
                }
                ClearCache();
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<IEnumerable<Institution>> QueryAsync()
        {
            try
            {
                IEnumerable<Institution> content = null;
                if (FSCache.Contains(cacheKey))
                {
                    content = FSCache.Get<IEnumerable<Institution>>(cacheKey);
                }

                // An empty cached list counts as a miss: a cached list of zero institutions
                // triggers a new request on each call, while a list of 5 is returned without one.
                if (content == null || !content.Any())
                {
                    var result = await http.Post<IEnumerable<Institution>>(Url + "/queryinstitution", null);
                    if (result.HasError)
                    {
                        // A server error returns null and caches nothing.
                        return null;
                    }
                    // Random.Next(10, 20) excludes 20, so the entry's lifetime is a whole number
                    // of minutes from 10 to 19, drawn again on each fetch.
                    FSCache.GetOrAdd(cacheKey, () => result.Value, TimeSpan.FromMinutes(new Random().Next(10, 20)));
                    content = result.Value;

                }
                return content;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<IEnumerable<InstitutionUser>> QueryAsyncByUserID(string userID)
        {
            try
            {
                // Unlike QueryAsync, this lookup is never cached, and a null result also yields
                // null.
                var result = await http.Get<IEnumerable<InstitutionUser>>(Url + "//queryinstitutionbyuserid/" + userID);
                if (result == null || result.HasError)
                {
                    return null;
                }
                return result.Value;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter)
        {
            try
            {
                var result = await http.Post<PaginationResponse<InstitutionViewModel>>(Url + "/queryInstitutionPagination", filter);
                if (result.HasError)
                {
                    // A server error gives an empty page object rather than null; exceptions are
                    // rethrown unchanged here.
                    return new PaginationResponse<InstitutionViewModel>(); ;
                }
                return result.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<bool> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel)
        {
            try
            {
                var result = await http.Post<bool>(Url + "/updateInstitutionInfo", institutionEditModel);
                if (result.HasError)
                {
                    return false;
                }
                // The cache is cleared whenever HasError is false, even if the server's Value is
                // false.
                ClearCache();
                return result.Value;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<IEnumerable<LicDevice>> GetLicDevices()
        {
            try
            {
                // Not cached; a server error yields null.
                var result = await http.Get<IEnumerable<LicDevice>>(Url + "/getLicDevices");
                if (result.HasError)
                {
                    return null;
                }
                return result.Value;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        public async Task<Institution> QueryByInstitutionIdAsync(string institutionId, string token = null)
        {
            try
            {
                // The optional token is handed to http.Get alongside the route.
                var result = await http.Get<Institution>(Url + "//queryinstitutionbyid/" + institutionId, token);
                if (result == null || result.HasError)
                {
                    return null;
                }
                return result.Value;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<bool?> UpdateAsync(IEnumerable<Institution> institution)
        {
            try
            {

                var result = await http.Post<string>(Url + "/updateinstitution", institution);
                if (result.HasError)
                {
                    // The method is declared as bool? but only ever returns true or false.
                    return false;
                }
                ClearCache();
                return true;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id)
        {
            try
            {
                // The id travels in the body inside an anonymous object with a single Id member,
                // not in the path.
                var result = await http.Post<IEnumerable<InstitutionDevice>>(Url + "/getbyIinstitutionid", new { Id = id });
                // A successful result returns its Value; a server error throws result.Error, which
                // the catch rewraps with the same message.
                if (result != null && result.HasError.Equals(false))
                {
                    return result.Value;
                }
                else if (result.HasError)
                {
                    throw new Exception(result.Error);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        public async Task<IEnumerable<InstitutionDevice>> GetInstitutionsByDeviceNumber(string SerialNumber)
        {
            try
            {
                // Same outcome rules as GetByInstitutionId, but the serial number goes into the
                // path of a GET.
                var result = await http.Get<IEnumerable<InstitutionDevice>>(Url + "//getInstitutionsByDeviceNumber/" + SerialNumber);
                if (result != null && result.HasError.Equals(false))
                {
                    return result.Value;
                }
                else if (result.HasError)
                {
                    throw new Exception(result.Error);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        private void ClearCache()
        {
            // Removing the entry makes the next QueryAsync call the server.
            FSCache.Remove(cacheKey);
        }
    }
}
