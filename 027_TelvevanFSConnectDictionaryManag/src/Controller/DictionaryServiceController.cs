/*
 * Exposes dictionaries and their items through Web API actions. Each action logs the call and
 * delegates to a DictionaryService resolved once per controller, or to IDictionaryService or
 * IDictionaryItemService resolved from the container on each call. Results are wrapped with Json.
 * In every action except QueryLastItemByDictionaryID, exceptions are turned into the base class's
 * Error response. The two query actions build their filter from the raw request body through
 * GetExpression, and every add or update stamps Ts with server UTC time before saving.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FSConnect.DictionaryManagement.Controller
{
    public class DictionaryServiceController : ApiControllerBase
    {
        /// <summary>
        /// Resolved in the constructor and shared by most actions; the conversion and display-value
        /// actions resolve their interfaces from _container instead.
        /// </summary>
        private DictionaryService _svc;
        public DictionaryServiceController(IServiceContainer container) : base(container)
        {
            _svc = container.Resolve<DictionaryService>();
        }

        [HttpPost]
        public async Task<IHttpActionResult> Query()
        {
            try
            {
                // The whole body is read as plain text rather than model-bound, and GetExpression
                // turns it into the predicate passed to the service; the built expression is
                // logged at debug level.
                var sql = await Request.Content.ReadAsStringAsync();
                var exp = GetExpression<Dictionary>(sql);
                _log.Debug($"Dictionary Api Query [{exp}]");
                var res = await _svc.Query(exp);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> ItemQuery()
        {
            try
            {
                var sql = await Request.Content.ReadAsStringAsync();
                // The same body-to-expression path as Query, but typed over DictionaryItem and
                // sent to QueryItem.
                var exp = GetExpression<DictionaryItem>(sql);
                _log.Debug($"Dictionary Api Query [{exp}]");
                var res = await _svc.QueryItem(exp);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetById(int id)
        {
            try
            {
                _log.Info($"Dictionary Api GetById [{id}]");
                // Query returns the matching set rather than a single object, so the response is a
                // collection even for one ID, and it is empty when no dictionary has that ID.
                var res = await _svc.Query(d => d.ID == id);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Add([FromBody] Dictionary dictionary)
        {
            try
            {
                _log.Info($"Dictionary Api Add [{dictionary}]");
                // Any Ts sent by the client is overwritten with the server's UTC time before the
                // service sees it.
                dictionary.Ts = DateTime.UtcNow;
                var rep = await _svc.Add(dictionary);
                return Json(rep);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> Update([FromBody] Dictionary dictionary)
        {
            try
            {
                // Only ID and Name are logged, so this line reads the body; a missing or
                // unparseable body leaves dictionary null, and the resulting exception is returned
                // through Error.
                _log.Info($"Dictionary Api Update [{dictionary.ID},{dictionary.Name}]");
                dictionary.Ts = DateTime.UtcNow;
                var rep = await _svc.Update(dictionary);
                return Json(rep);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpDelete]
        public async Task<IHttpActionResult> Delete(int id)
        {
            _log.Info($"Dictionary Api Delete [{id}]");
            try
            {
                var rep = await _svc.Delete(id);
                return Json(rep);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpGet]
        public async Task<IHttpActionResult> GetAll()
        {
            try
            {
                _log.Info($"Dictionary Api GetAll");
                // ID >= 0 serves as the match-all predicate, so a row with a negative ID would not
                // be returned.
                var res = await _svc.Query(d => d.ID >= 0);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> AddItem([FromBody] DictionaryItem item)
        {
            try
            {
                _log.Info($"Dictionary Api Add DictItem [{item}]");
                item.Ts = DateTime.UtcNow;
                var res = await _svc.AddItem(item);
                // The response is the posted item with its new Ts; the value that AddItem returns
                // is not sent back.
                return Json(item);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpPost]
        public async Task<IHttpActionResult> UpdateItem([FromBody] DictionaryItem item)
        {
            try
            {
                _log.Info($"Dictionary Api Update DictItem [{item.DictionaryID},{item.ID},{item.Value}]");
                item.Ts = DateTime.UtcNow;
                var rep = await _svc.UpdateItem(item);
                return Json(rep);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteItem([FromUri] int id)
        {
            _log.Info($"Dictionary Api Delete DictItem [{id}]");
            try
            {
                // The ID comes from the query string because of FromUri.
                var rep = await _svc.DeleteItem(id);
                return Json(rep);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> ItemGetById(int id)
        {
            try
            {
                _log.Info($"Dictionary Api GetById DictItem [{id}]");
                var res = await _svc.QueryItem(d => d.ID == id);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> ItemGetAll()
        {
            try
            {
                _log.Info($"Dictionary Api GetAll DictItem");
                // Uses the same non-negative ID predicate as GetAll, here applied to items.
                var res = await _svc.QueryItem(d => d.ID >= 0);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> CodeToIndicationNameConvert(string indicationKey)
        {
            try
            {
                _log.Info($"Dictionary Api CodeToIndicationNameConvert [{indicationKey}]");
                // The conversion is done by whatever IDictionaryService implementation the
                // container supplies, not by _svc.
                var res = await _container.Resolve<IDictionaryService>().CodeToIndicationNameConvert(indicationKey);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> CodeToIndicationNamesConvert([FromBody] Dictionary<string, string> keyValuePairs)
        {
            try
            {
                _log.Info($"Dictionary Api CodeToIndicationNamesConvert");
                var res = await _container.Resolve<IDictionaryService>().CodeToIndicationNamesConvert(keyValuePairs);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> GetKeyByDisplayValue([FromBody] string displayValue)
        {
            try
            {
                _log.Info($"Dictionary Api GetKeyByDisplayValue [{displayValue}]");
                var res = await _container.Resolve<IDictionaryItemService>().GetKeyByDisplayValue(displayValue);
                return Json(res);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
        }

        [HttpGet]
        public async Task<IHttpActionResult> QueryLastItemByDictionaryID(int dictionaryID) 
        {
           
                // This log line runs before the try block and does not include the dictionary ID.
                _log.Info($"Quert last Item");
            try
            {
                DictionaryItemHelper dictionaryHelper = new DictionaryItemHelper();
                // SingleOrDefault throws if more than one dictionary matches the ID; a missing
                // dictionary gives null.
                var Dictionarys = (await _svc.Query(d => d.ID == dictionaryID)).SingleOrDefault();
                // A missing dictionary and a dictionary without an item list both produce an OK
                // response with a null body.
                if (Dictionarys?.Items == null)
                {
                    return Ok<DictionaryItemHelper>(null);
                }

                List<int> valueNumberArray = new List<int>();
                List<DictionaryItem> numberedItems = new List<DictionaryItem>();
                foreach (DictionaryItem items in Dictionarys.Items)
                {
                    // Letters a to z are removed in either case before parsing, so "AB012" becomes
                    // "012" and parses as 12. Values that still contain other characters, such as
                    // "AB_12", fail to parse and are skipped.
                    if (Int32.TryParse(Regex.Replace(items.Value ?? "", @"[a-z]", "", RegexOptions.IgnoreCase), out int number))
                    {
                        valueNumberArray.Add(number);
                        // The two lists are filled together, so an index into valueNumberArray
                        // finds the item that produced that number.
                        numberedItems.Add(items);
                    }
                }
                // When no item yields a number, the response is again an OK with null.
                if (valueNumberArray.Count == 0)
                {
                    return Ok<DictionaryItemHelper>(null);
                }
                var maxnumber = valueNumberArray.Max();
                // IndexOf returns the first position of the maximum, so when two values tie, the
                // earlier item in Items supplies the prefix and other fields.
                int maxvalueNumberIndex = valueNumberArray.IndexOf(maxnumber);

                var itemlastvalue = numberedItems[maxvalueNumberIndex];
                // The header is the Value with its digits removed, for example "AB012" becomes
                // "AB", and "A1B2" also becomes "AB".
                var valueHeader = Regex.Replace(itemlastvalue.Value, @"[0-9]", "", RegexOptions.IgnoreCase);

                maxnumber = maxnumber + 1;
                // The next number is left-padded with zeros to three characters. For example, 12
                // becomes 13 and then "013", 7 becomes 8 and then "008", and 999 becomes 1000,
                // which stays "1000".
                if (maxnumber.ToString().Length == 1)
                {
                    dictionaryHelper.Number = "00" + maxnumber;
                }
                else if (maxnumber.ToString().Length == 2)
                {
                    dictionaryHelper.Number = "0" + maxnumber;
                }
                else if (maxnumber.ToString().Length >= 3)
                {
                    dictionaryHelper.Number = maxnumber.ToString();
                }
                dictionaryHelper.ValueHeader = valueHeader;
                dictionaryHelper.ExternalID = itemlastvalue.ExternalID;
                // The number, DictionaryID and prefix are all returned as strings, while
                // ExternalID and Ts are copied from the item with the highest number.
                dictionaryHelper.DictionaryID = itemlastvalue.DictionaryID.ToString();
                dictionaryHelper.Ts = itemlastvalue.Ts;
                return Ok(dictionaryHelper);

            }
            catch (Exception)
            {
                // Unlike the other actions, errors here are rethrown unchanged instead of being
                // returned through Error.
                throw;
            }
        }
    }
}
