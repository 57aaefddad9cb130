/*
 * Proxy for dictionaries. It only maps the inherited add, delete, query, all, get and update
 * operations to the dictionary API paths; every call goes through the generic base methods.
 */
using System.Collections.Generic;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class DictionaryServiceProxy : DataServiceProxy<Dictionary>, IDictionaryService, IDataService<Dictionary>
    {
        public DictionaryServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        public override void InitQueryUrl()
        {
            action_create = "api/dictionary/add";
            action_delete = "api/dictionary/delete";
            action_query = "api/dictionary/query";
            action_queryall = "api/dictionary/all";
            action_querybyid = "api/dictionary/get";
            action_update = "api/dictionary/update";
        }
    }
}
