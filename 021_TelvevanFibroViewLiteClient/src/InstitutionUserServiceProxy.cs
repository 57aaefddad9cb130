/*
 * Reads and binds institution-user links through routes whose names are held in fields filled by
 * InitQueryUrl. Each call builds Url/{action}/{ids}, calls the web client directly, and throws an
 * Exception carrying the server error text when the response has an error. The class keeps its own
 * references to the web client and service manager alongside those passed to the base. Its
 * requests go through that private http field.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class InstitutionUserServiceProxy : DataServiceProxy<InstitutionUser>, IInstitutionUserServiceProxy
    {
        private readonly IWebClient http;
        private readonly IServiceManager serviceManager;

        /// <summary>
        /// These stay null until InitQueryUrl runs, so every route below depends on it having been
        /// called. A null name would give a route such as Url//I1.
        /// </summary>
        private string action_bind;
        private string action_getbyuserid;
        private string action_getbyinstitutionid;
        private string action_getbyinstitutionidanduserid;

        public InstitutionUserServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// Both ids go into the path without encoding, so institutionId I1 and userId U1 give
        /// Url/institutionuser_bind/I1/U1. The POST has no body, and the int result comes from the
        /// server.
        /// </summary>
        public async Task<int> BindAsync(string institutionId, string userId)
        {
            try
            {
                string url = this.Url + "/" + action_bind + "/" + institutionId + "/" + userId;
                var response = await this.http.Post<int>(url, null);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same path shape as BindAsync, but sent as a GET to the combined lookup route, and it
        /// returns a list.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAndUserIdAsync(string institutionId, string userId)
        {
            try
            {
                string url = this.Url + "/" + action_getbyinstitutionidanduserid + "/" + institutionId + "/" + userId;
                var response = await this.http.Get<IEnumerable<InstitutionUser>>(url, null);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// GET with the institution id as the only path segment; error responses throw.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAsync(string institutionId)
        {
            try
            {
                string url = this.Url + "/" + action_getbyinstitutionid + "/" + institutionId;
                var response = await this.http.Get<IEnumerable<InstitutionUser>>(url, null);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Mirror of GetByInstitutionIdAsync, keyed by user id instead.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByUserIdAsync(string userId)
        {
            try
            {
                string url = this.Url + "/" + action_getbyuserid + "/" + userId;
                var response = await this.http.Get<IEnumerable<InstitutionUser>>(url, null);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses a literal route instead of an action field, so it does not depend on InitQueryUrl.
        /// The int id is formatted into the path, so 12 gives Url/getUserInstitutionInfo/12.
        /// </summary>
        public async Task<IEnumerable<InstitutionDevice>> GetUserInstitutionInfo(int userID)
        {
            try
            {
                var url = string.Format("{0}/getUserInstitutionInfo/{1}", this.Url, userID);
                var response = await this.http.Get<IEnumerable<InstitutionDevice>>(url, null);
                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }
                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }            
        }

        #region Implementation of DataServiceProxy<InstitutionUser>

        /// <summary>
        /// Sets the four route names read by the methods above. Renaming a value here changes the
        /// server route those methods hit.
        /// </summary>
        public override void InitQueryUrl()
        {
            this.action_bind = "institutionuser_bind";
            this.action_getbyuserid = "institutionuser_getbyuserId";
            this.action_getbyinstitutionid = "institutionuser_getbyinstitutionid";
            action_getbyinstitutionidanduserid = "institutionuser_getbyinstitutionidanduserId";
        }

        #endregion
    }
}
