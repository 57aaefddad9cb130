/*
 * Dictionary-item proxy: it inherits create, delete, query and update through
 * DataServiceProxy<DictionaryItem> using the dictitem paths set in InitQueryUrl. It adds lookups
 * that convert indication codes to display names, fetch new indications, find the last item of a
 * dictionary, and map display values back to keys. The extra methods call the web client directly.
 * Some return null when the reply itself is null, and only GetDicItem and GetKeyByDisplayValue
 * turn an error reply into an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    public class DictionaryItemServiceProxy : DataServiceProxy<DictionaryItem>, IDictionaryItemService, IDataService<DictionaryItem>
    {
        string action_getNew;
        string action_codeToIndicationNameConvert;

        public DictionaryItemServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
            // The base constructor has already stored the same client in lc, so this assignment
            // leaves the value unchanged.
            lc = http;
        }

        /// <summary>
        /// This runs inside the base constructor, and action_getNew and
        /// action_codeToIndicationNameConvert have no initializers. The values set here therefore
        /// stay in place.
        /// </summary>
        public override void InitQueryUrl()
        {
            action_create = "api/dictitem/add";
            action_delete = "api/dictitem/delete";
            action_query = "api/dictitem/query";
            action_queryall = "api/dictitem/all";
            action_querybyid = "api/dictitem/get";
            action_update = "api/dictitem/update";
            action_getNew = "api/dictionary/getNewIndication";
            action_codeToIndicationNameConvert = "api/dictionary/codeToIndicationNameConvert";
        }

        public async Task<IEnumerable<DictionaryItem>> GetNewIndications()
        {
            // Value is read without a null check or HasError check on the reply.
            return (await lc.Get<IEnumerable<DictionaryItem>>(Url + "/" + action_getNew)).Value;
        }

        public async Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKey)
        {
            var resp = await lc.Get<IEnumerable<DictionaryItem>>(Url + "/" + action_codeToIndicationNameConvert + "/" + indicationKey);
            
            // A null reply yields null. Otherwise Value is returned without checking HasError.
            if(resp !=null)
            {
                return resp.Value;
            }

            return null;
        }

        public async Task<DictionaryItemHelper> QueryLastItemByDictionaryID(int dictionaryID)
        {

            // The integer ID is appended to the path in its default string form.
            return (await lc.Get<DictionaryItemHelper>(Url + "/api/dictitem/queryLastItemByDictionaryID/" + dictionaryID)).Value;
        }

        /// <summary>
        /// 根据字典名、编码，查词典项。
        /// </summary>
        /// <param name="dicName">字典名。</param>
        /// <param name="disValue">显示值。</param>
        /// <returns></returns>
        public async Task<string> GetDicItem(string dicName, string disValue)
        {
            try
            {
                var result = await lc.Get<string>(Url + "//getDicItem/" + dicName + "/" + disValue);
                // A null reply means no item and returns null. An error reply is thrown as an
                // Exception with the server's text.
                if (result == null)
                {
                    return null;
                }
                else
                {
                    if (result.HasError)
                    {
                        throw new Exception(result.Error);
                    }
                    return result.Value;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 通过代码返回显示文本_批量转换
        /// </summary>
        /// <param name="keyValuePairs">key 值集合</param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> CodeToIndicationNamesConvert(Dictionary<string, string> keyValuePairs)
        {
            // The whole code map is posted in one request. A null reply gives null, and otherwise
            // the service's Value is returned.
            var resp = await lc.Post<Dictionary<string, string>>(Url + "/api/dictionary/codeToIndicationNamesConvert", keyValuePairs);

            if (resp != null)
            {
                return resp.Value;
            }

            return null;
        }

        /// <summary>
        /// 用返回的字典项信息获取Key值及显示值
        /// </summary>
        /// <param name="displayValue"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DictionaryItem>> GetKeyByDisplayValue(string displayValue)
        {
            try
            {
                // The display value is posted as the body, not placed in the path. Null and error
                // replies are handled as in GetDicItem.
                var result = await lc.Post<IEnumerable<DictionaryItem>>(Url + "/GetKeyByDisplayValue", displayValue);
                if (result == null)
                {
                    return null;
                }
                else
                {
                    if (result.HasError)
                    {
                        throw new Exception(result.Error);
                    }
                    return result.Value;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
