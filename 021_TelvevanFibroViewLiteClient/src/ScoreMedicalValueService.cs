/*
 * Client proxy for a patient's recorded medical-index values: it creates them, lists them by
 * illustration and patient, updates them and deletes them. Each address is Url, a slash, the
 * action name and any path arguments. The action names are set by InitQueryUrl, which must run
 * before a request is made. Create and update post a request object through the inherited
 * PostInternal, listing uses the inherited GetInternal, and delete issues a GET whose boolean
 * result is returned.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

namespace Telvevan.FibroViewLite.Client
{
    public class ScoreMedicalValueService : DataServiceProxy<ScoreMedicalIndexValue>, IScoreMedicalValueService
    {
        private readonly IWebClient http;
        private readonly IServiceManager serviceManager;

        private string action_createscoremedicalvalue;
        private string action_getmedicalvaluelist;
        private string action_deleteMedicalIndexValue;
        private string action_updateMedicalIndexValue;
        public ScoreMedicalValueService(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
        {
            this.http = http;
            this.serviceManager = serviceManager;
        }

        /// <summary>
        /// 创建ScoreMedicalIndexValue
        /// </summary>
        /// <param name="reqModel"></param>
        /// <returns></returns>
        public async Task<ScoreMedicalIndexValue> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel)
        {
            // The posted request model is sent as the body, and the created entity comes back
            // typed as ScoreMedicalIndexValue.
            return await PostInternal<ScoreMedicalIndexValue, ScoreMedicalIndexValueReq>(Url + "/" + action_createscoremedicalvalue, reqModel);
        }
        public async Task<bool> DeleteMedicalIndexValue(int id)
        {
            try
            {
                // Deletion is sent as a GET with the id in the path. The returned bool is the
                // server's answer, and any exception reaches the caller.
                var data = await lc.Get<bool>($"{Url}/{action_deleteMedicalIndexValue}/{id}");
                return data.Value;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public async Task<IEnumerable<ScoreMedicalIndexValue>> GetMedicalIndexValueList(int illustrateID, int patientID)
        {
            // The path takes the illustration id first, then the patient id, e.g. ids 3 and 7 give
            // Url/getMedicalIndexValueList/3/7. HtmlEncode leaves integers unchanged.
            return await base.GetInternal(Url + "/" + action_getmedicalvaluelist + "/" + HttpUtility.HtmlEncode(illustrateID) + "/" + HttpUtility.HtmlEncode(patientID));
        }
        public override void InitQueryUrl()
        {
            action_createscoremedicalvalue = "createScoreMedicalIndexValue";
            action_getmedicalvaluelist = "getMedicalIndexValueList";
            action_deleteMedicalIndexValue = "deleteMedicalIndexValue";
            action_updateMedicalIndexValue = "updateMedicalIndexValue";
        }
        public async Task<bool> UpdateMedicalIndexValue(ScoreMedicalIndexValueEditReq model)
        {
            // The edit model is the POST body, and the server's boolean reply is returned
            // directly.
            return await PostInternal<bool, ScoreMedicalIndexValueEditReq>(Url + "/" + action_updateMedicalIndexValue, model);
        }
    }
}
