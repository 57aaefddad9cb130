/*
 * Posts worklist objects as JSON to a Mirth worklist endpoint and reports success as a boolean.
 */
using Telvevan.Core;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;

namespace Telvevan.FibroViewLite.Client
{
    public class MirthServiceProxy : DataServiceProxy<object>,IMirthService
    {
        public MirthServiceProxy(IWebClient http, IServiceManager serviceManager)
            : base(http, serviceManager)
        {
        }

        public override void InitQueryUrl()
        {
            // Only the create action is set. AddWorklist appends it after Url and "//".
            action_create = @"/apis/mirth/V1/worklists";
        }

        /// <summary>
        /// The worklist is serialized here into UTF-8 JSON StringContent before the post. An error
        /// response or any exception yields false instead of throwing.
        /// </summary>
        public async Task<bool> AddWorklist(object worklist)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(worklist), Encoding.UTF8, "application/json");
                var response = await lc.Post<object>(Url+"//" + action_create, content);
                return !response.HasError;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
