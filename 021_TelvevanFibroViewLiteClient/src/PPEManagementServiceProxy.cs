/*
 * Client for PPE key records, covering add, remove, update, lookup, device queries,
 * synchronisation and an alert text. Route names live in fields filled by InitQueryUrl, except for
 * GetAlertString, whose route is built inline from its arguments. Add, lookup by uid and the alert
 * call use the web client directly and return the response value as is. The rest go through the
 * base GetInternal and PostInternal helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.FibroViewLite.Client
{
    public class PPEManagementServiceProxy : DataServiceProxy<RealtimePPEKeyPayload>, IPPEManagementService
    {
        private readonly IWebClient http;
        private readonly IServiceManager serviceManager;

        /// <summary>
        /// These are set only in InitQueryUrl, so they stay null until it runs.
        /// </summary>
        private string action_add;
        private string action_remove;
        private string action_update;
        private string action_getbyuid;
        private string action_getall;
        private string action_synchronous;
        private string action_querbydevices;


        public PPEManagementServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// Posts the model to Url/ppe_add with a single slash and returns the server's boolean.
        /// </summary>
        public async Task<bool> AddPPEAsync(RealtimePPEKeyPayload model)
        {
            string url = this.Url + "/" + action_add;
            var response = await this.http.Post<RealtimePPEKeyPayload, bool>(url, model);
            return response.Value;
        }

        /// <summary>
        /// The three arguments become path segments, so device D1 with 5 and 3 gives
        /// Url/GetAlertString/D1/5/3. A null response yields null through the null-conditional
        /// access instead of throwing.
        /// </summary>
        public async Task<string> GetAlertString(string device, int remainingCount, int remainingNumberOdDay)
        {
            var url = $"{Url}/GetAlertString/{device}/{remainingCount}/{remainingNumberOdDay}";

            var response = await this.http.Post<string>(url, null);

            return response?.Value;
        }

        /// <summary>
        /// GET through the base GetInternal at Url//ppe_getall.
        /// </summary>
        public async Task<IEnumerable<RealtimePPEKeyPayload>> GetAllPPEAsync()
        {
            string url = this.Url + "//" + action_getall;
            return await GetInternal(url);
        }

        /// <summary>
        /// The uid is appended without encoding, and the single record is the response's Value.
        /// </summary>
        public async Task<RealtimePPEKeyPayload> GetPPEByUidAsync(string uid)
        {
            string url = this.Url + "/" + action_getbyuid + "/" + uid;
            var response = await this.http.Get<RealtimePPEKeyPayload>(url);
            return response.Value;
        }

        #region Implementation of DataServiceProxy<RealtimePPEKeyPayload>

        /// <summary>
        /// Seven route names are set here; action_synchronous maps to syncppe, the only one without
        /// the ppe_ prefix.
        /// </summary>
        public override void InitQueryUrl()
        {
            this.action_add = "ppe_add";
            this.action_remove = "ppe_remove";
            this.action_update = "ppe_update";
            this.action_getbyuid = "ppe_getbyuid";
            this.action_getall = "ppe_getall";
            this.action_synchronous = "syncppe";
            this.action_querbydevices = "ppe_querybydevices";            
        }

        #endregion

        /// <summary>
        /// Posts the device list itself as the body, so even an empty list still sends a request.
        /// </summary>
        public async Task<IEnumerable<RealtimePPEKeyPayload>> QueryByDevicesAsync(IEnumerable<string> devies)
        {
            string url = this.Url + "//" + action_querbydevices;
            return await PostInternal<IEnumerable<RealtimePPEKeyPayload>, IEnumerable<string>>(url, devies);
        }

        /// <summary>
        /// Posts the model to ppe_remove and returns the int from the server.
        /// </summary>
        public async Task<int> RemovePPEAsync(RealtimePPEKeyPayload model)
        {
            string url = this.Url + "//" + action_remove;
            return await PostInternal<int, RealtimePPEKeyPayload>(url, model);
        }

        /// <summary>
        /// Posts the synchronisation model to syncppe and returns the list of strings the server
        /// sends back.
        /// </summary>
        public async Task<List<string>> SynchronousPPEAsync(SynchronizePpeModel synchronizePpeModel)
        {
            string url = this.Url + "//" + action_synchronous;
            return await PostInternal<List<string>, SynchronizePpeModel>(url, synchronizePpeModel);
        }

        /// <summary>
        /// Same pattern as RemovePPEAsync, but posted to ppe_update.
        /// </summary>
        public async Task<int> UpdatePPEAsync(RealtimePPEKeyPayload model)
        {
            string url = this.Url + "//" + action_update;
            return await PostInternal<int, RealtimePPEKeyPayload>(url, model);
        }
    }
}
