/*
 * Extends the generic IDataService CRUD contract for DictionaryItem with dictionary-specific
 * lookups: the last item of a dictionary given its integer id, a single item string by dictionary
 * name and value, and item searches by key or by display value.
 */
using Telvevan.Core;
using Telvevan.Core.Data;

using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IDictionaryItemService : IDataService<DictionaryItem>
    {

        Task<DictionaryItemHelper> QueryLastItemByDictionaryID(int dictionaryID);

        Task<string> GetDicItem(string dicName, string disValue);

        Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKey);

        Task<IEnumerable<DictionaryItem>> GetKeyByDisplayValue(string displayValue);

    }

}
