/*
 * Extends the generic data service for dictionary items with lookups by dictionary id, display
 * value and code, plus code-to-indication-name conversion for a single key or a whole dictionary.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IDictionaryItemService : IDataService<DictionaryItem>
    {
        Task<DictionaryItemHelper> QueryLastItemByDictionaryID(int dictionaryID);
        Task<string> GetDicItem(string dicName,string disValue);
        Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKey);

        Task<Dictionary<string,string>> CodeToIndicationNamesConvert(Dictionary<string, string> keyValuePairs);

        Task<IEnumerable<DictionaryItem>> GetKeyByDisplayValue(string displayValue);
    }
}
