/*
 * Client for PPE exam records on the service endpoint, with route names held in fields that
 * InitQueryUrl fills. Add and the three lookups by uid or key call the web client directly and
 * return the response's Value as is. GetAll, Remove and Update go through the base GetInternal and
 * PostInternal helpers instead.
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
    public class PPEExamServiceProxy : DataServiceProxy<PPEExam>, IPPEExamService
    {
        /// <summary>
        /// These are null until InitQueryUrl assigns them, and every route below reads one of them.
        /// </summary>
        private string action_add;
        private string action_remove;
        private string action_update;
        private string action_getbyuid;
        private string action_getall;
        private string action_getbykey;
        private string action_getExamsbyExamUid;
        private readonly IWebClient http;
        private readonly IServiceManager serviceManager;
        /// <summary>
        /// Keeps its own references to the web client and service manager, and the direct calls
        /// below use this private http.
        /// </summary>
        public PPEExamServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        public override void InitQueryUrl()
        {
            this.action_add = "ppeexam_add";
            this.action_remove = "ppeexam_remove";
            this.action_update = "ppeexam_update";
            this.action_getbyuid = "ppeexam_getbyuid";
            this.action_getall = "ppeexam_getall";
            this.action_getbykey = "ppeexam_getbykey";
            this.action_getExamsbyExamUid = "ppeexam_getexamsbyexamuid";
        }

        /// <summary>
        /// Posts to Url/ppeexam_add with a single slash, while the base-helper calls use "//".
        /// Returns the server's boolean.
        /// </summary>
        public async Task<bool> AddAsync(PPEExam model)
        {
            string url = this.Url + "/" + action_add;
            var response = await this.http.Post<PPEExam, bool>(url, model);
            return response.Value;
        }

        /// <summary>
        /// GET through the base GetInternal, with Url//ppeexam_getall as the route.
        /// </summary>
        public async Task<IEnumerable<PPEExam>> GetAllAsync()
        {
            string url = this.Url + "//" + action_getall;
            return await GetInternal(url);
        }

        /// <summary>
        /// The uid is appended without encoding, so uid U1 gives Url/ppeexam_getbyuid/U1.
        /// </summary>
        public async Task<PPEExam> GetPPEExamByExamUidAsync(String uid)
        {
            string url = this.Url + "/" + action_getbyuid + "/" + uid;
            var response = await this.http.Get<PPEExam>(url);
            return response.Value;
        }

        /// <summary>
        /// Posts the whole model to ppeexam_remove and returns the int the server sends back.
        /// </summary>
        public async Task<int> RemoveAsync(PPEExam model)
        {
            string url = this.Url + "//" + action_remove;
            return await PostInternal<int, PPEExam>(url, model);
        }

        /// <summary>
        /// Same pattern as RemoveAsync, but posted to ppeexam_update.
        /// </summary>
        public async Task<int> UpdatePPEExamAsync(PPEExam model)
        {
            string url = this.Url + "//" + action_update;
            return await PostInternal<int, PPEExam>(url, model);
        }

        /// <summary>
        /// The argument becomes the last path segment of the ppeexam_getbykey route, and a list
        /// comes back.
        /// </summary>
        public async Task<IEnumerable<PPEExam>> GetPPEExamByPPEkeyAsync(string uid)
        {
            string url = this.Url + "/" + action_getbykey + "/" + uid;
            var response = await this.http.Get<IEnumerable<PPEExam>>(url);
            return response.Value;
        }

        /// <summary>
        /// Routed through action_getExamsbyExamUid with the argument in the path, returning
        /// DataManagementview rows.
        /// </summary>
        public async Task<IEnumerable<DataManagementview>> GetExamsByPPEKeyAsync(string examuid)
        {
            string url = this.Url + "/" + action_getExamsbyExamUid + "/" + examuid;
            var response = await this.http.Get<IEnumerable<DataManagementview>>(url);
            return response.Value;
        }
    }
}
