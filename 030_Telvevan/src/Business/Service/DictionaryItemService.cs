/*
 * Serves DictionaryItem rows, which belong to a dictionary by DictionaryID and carry Key, Value
 * and DisplayValue, mostly by delegating to an IDictionaryService resolved from the service
 * container. Listing all items, display-value lookups and a cached name-and-display lookup read
 * through the repository or Dapper directly. Create adds through the service and then reads back
 * the stored row, because the add returns only a number. QueryLastItemByDictionaryID scans a
 * dictionary's item values for the highest number and returns the next one, zero-padded to three
 * digits, together with the letter prefix and metadata of the item that held the maximum.
 */
using Telvevan.Business.Interface.UserCase;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Dapper;

namespace Telvevan.Business.Service
{
    public class DictionaryItemService : IDictionaryItemService, IDataService<DictionaryItem>
    {
        IDictionaryService _svc;
        IDbContext _dbContext;
        ILogger _log;

        public DictionaryItemService(IServiceContainer container)
        {
            _svc = container.Resolve<IDictionaryService>();
            _dbContext = container.Resolve<IDbContext>();
            _log = container.Resolve<ILogger>();
        }

        /// <summary>
        /// withDetails is ignored, and the expression goes straight to the dictionary service.
        /// </summary>
        public async Task<IEnumerable<DictionaryItem>> Query(Expression<Func<DictionaryItem, bool>> query, bool withDetails = false)
        {
            return await _svc.QueryItem(query);
        }

        /// <summary>
        /// Adds the item through the dictionary service (same duplicate-label rule) and returns the
        /// stored row, or null when it was not added.
        /// </summary>
        public async Task<DictionaryItem> Create(DictionaryItem model)
        {
            // A result of zero or less means nothing was added, so null is returned.
            if (await _svc.AddItem(model) <= 0)
            {
                return null;
            }
            // Copying the id into a local lets the expression compare against a plain value. The
            // stored row is found by dictionary, then by Key and Value in memory, taking the
            // highest ID when several rows match.
            var dictionaryID = model.DictionaryID;
            return (await _svc.QueryItem(d => d.DictionaryID == dictionaryID))
                .Where(d => d.Key == model.Key && d.Value == model.Value).OrderBy(d => d.ID).LastOrDefault();
        }

        public async Task<bool> Delete(string id)
        {
            return await _svc.DeleteItem(id.ToInt());
        }

        public async Task<bool> DeleteModel(ExtendMessageData<DictionaryItem> model)
        {
            return await _svc.DeleteItem(model.MessgaeData.ID);
        }

        public async Task<IEnumerable<DictionaryItem>> GetAll(bool withDetails = false)
        {
            // Unlike the other reads, this one goes to the repository directly, not through the
            // dictionary service.
            return await _dbContext.DictionaryItemRepo.FindAllAsync();
        }

        public async Task<DictionaryItem> GetById(string id)
        {
            var itemId = id.ToInt();
            return (await _svc.QueryItem(d => d.ID == itemId)).FirstOrDefault();
        }

        public async Task<IEnumerable<DictionaryItem>> GetByIds(IEnumerable<string> ids)
        {
            // The ids are converted and materialized first, so the expression holds a fixed list
            // for Contains.
            var itemIds = ids.Select(i => i.ToInt()).ToList();
            return await _svc.QueryItem(d => itemIds.Contains(d.ID));
        }

        public async Task<bool> Update(DictionaryItem model)
        {
            return await _svc.UpdateItem(model);
        }

        /// <summary>
        /// 根据代码类别查询代码表最后一项
        /// </summary>
        /// <param name="dictionaryID"></param>
        /// <returns></returns>
        public async Task<DictionaryItemHelper> QueryLastItemByDictionaryID(int dictionaryID)
        {
            DictionaryItemHelper dictionaryItemHelper = new DictionaryItemHelper();
            // Null is returned when the dictionary is not found or has no item list.
            var dictionaryHelper = (await _svc.Query(d => d.ID == dictionaryID)).SingleOrDefault();
            if (dictionaryHelper?.Items == null)
            {
                return null;
            }
            List<int> valueNumberArray = new List<int>();
            List<int> itemIndexArray = new List<int>();
            int itemIndex = 0;
            foreach (var item in dictionaryHelper.Items)
            {
                // Letters are stripped before parsing, so AB012 gives 12, while a value with no
                // digits fails and is skipped. itemIndex counts every item, parsed or not, so
                // itemIndexArray records each parsed value's real position.
                if (int.TryParse(Regex.Replace(item.Value ?? "", @"[a-z]", "", RegexOptions.IgnoreCase), out int isInt))
                {
                    valueNumberArray.Add(isInt);
                    itemIndexArray.Add(itemIndex);
                }
                itemIndex++;
            }
            // No value parsed: there is no last item.
            if (valueNumberArray.Count == 0)
            {
                return null;
            }
            // Ties go to the earliest item, because IndexOf returns the first position of the
            // maximum.
            var maxValue = valueNumberArray.Max();
            // This index counts only parsed items, so it is mapped back to its position in
            // Items.
            var maxValueIndex = valueNumberArray.IndexOf(maxValue);
           var maxValueIndexItem= dictionaryHelper.Items[itemIndexArray[maxValueIndex]];
            // Removing digits keeps the prefix, so AB012 gives the header AB. Letters between
            // digits, as in A1B2, still collapse to AB, with number 12.
            var newValueHeader = Regex.Replace(maxValueIndexItem.Value, @"[0-9]", "", RegexOptions.IgnoreCase);
            maxValue++;
            // The incremented value is padded to three digits: 7 gives 007, 13 gives 013, and 100
            // or more is used as is. For values AB007, AB012 and X the result is header AB and
            // number 013.
            if (maxValue.ToString().Length==1)
            {
                dictionaryItemHelper.Number = "00" + maxValue;
            }
            else if (maxValue.ToString().Length==2)
            {
                dictionaryItemHelper.Number = "0" + maxValue;
            }
            else if (maxValue.ToString().Length>=3)
            {
                dictionaryItemHelper.Number =  maxValue.ToString();
            }
           
            dictionaryItemHelper.ValueHeader = newValueHeader;
            dictionaryItemHelper.ExternalID = maxValueIndexItem.ExternalID;
            dictionaryItemHelper.DictionaryID = maxValueIndexItem.DictionaryID.ToString();
            dictionaryItemHelper.Ts = maxValueIndexItem.Ts;

            return dictionaryItemHelper;
        }

        
        public async Task<string> GetDicItem(string dicName,string disValue)
        {
            using (var conn = _dbContext.BeginTransaction())
            using (conn.Connection)
            {
                // The factory loads both whole tables on this call's connection. It is passed
                // under the key nameof(GetDicItem) with an absolute time one minute ahead, so the
                // dictionary name and display value are not part of the key.
                var result = await FSCache.GetOrAdd<Task<DicInfo>>(nameof(GetDicItem), async () => {
                    DicInfo dicModel = new DicInfo();
                    var dictionary = await conn.Connection.QueryAsync<Dictionary>("SELECT *FROM fsconnect_dictionary");
                    var dicItems = await conn.Connection.QueryAsync<DictionaryItem>("SELECT *FROM fsconnect_dictionary_item");
                    if (dictionary != null && dictionary.Count() > 0)
                    {
                        dicModel.Dictionaries = dictionary.ToList();
                    }
                   if(dicItems!=null && dicItems.Count() > 0)
                    {
                        dicModel.DictionaryItems = dicItems.ToList();
                    }
                    return dicModel;

                }, absoluteTime: DateTime.Now.AddMinutes(1));
                string str = string.Empty;
                if (result != null && result.Dictionaries.Any())
                {
                    // The first dictionary with the given Name is used, then its first item whose
                    // DisplayValue matches. That item is returned as JSON, and an empty string
                    // means no match.
                    var dicModel = result.Dictionaries.FirstOrDefault(p => p.Name == dicName);
                    if (dicModel != null)
                    {
                        var itemModel = result.DictionaryItems.FirstOrDefault(p => p.DictionaryID == dicModel.ID&& p.DisplayValue== disValue);
                        if (itemModel != null)
                        {
                            str = JsonHelper.SerializeObject(itemModel);
                        }
                    }
                }
                return str;
            }
        }

        public async Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKey)
        {
            return await _svc.CodeToIndicationNameConvert(indicationKey);
        }

        /// <summary>
        /// Returns whole items, not keys, whose DisplayValue equals the argument across all
        /// dictionaries. Null is returned for empty input, no match or an error, and errors are
        /// logged.
        /// </summary>
        public async Task<IEnumerable<DictionaryItem>> GetKeyByDisplayValue(string displayValue)
        {
            try
            {
                if (!string.IsNullOrEmpty(displayValue))
                {
                    using (var tran = _dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        var sql = "select * from fsconnect_dictionary_item where  DisplayValue = @displayValue";
                        IEnumerable<DictionaryItem> dictionaries;
                        dictionaries = await tran.Connection.QueryAsync<DictionaryItem>(sql, new { displayValue });
                        if (dictionaries != null && dictionaries.Any())
                        {
                            return dictionaries;
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                _log.Error(e);
                return null;
            }
        }
    }
}
