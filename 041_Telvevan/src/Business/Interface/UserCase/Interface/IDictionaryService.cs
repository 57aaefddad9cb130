/*
 * Asynchronous contract for managing Dictionary records and their DictionaryItem entries. It
 * covers add, update and delete for both types, conversion of codes to display names, and
 * expression-based queries on either type.
 */
using Telvevan.Core;
using Telvevan.Core.Data;

using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IDictionaryService
    {
        Task<Dictionary> Add(Dictionary dic);

        Task<int> AddItem(DictionaryItem item);
        Task<int> AddItems(IEnumerable<DictionaryItem> items);

        /// <summary>
        /// updateItems defaults to true, so a caller that wants only the dictionary record itself
        /// changed must pass false explicitly.
        /// </summary>
        Task<bool> Update(Dictionary dic, bool updateItems = true);

        /// <summary>
        /// Array overload of UpdateItem; the single-item overload below returns the same bool
        /// result.
        /// </summary>
        Task<bool> UpdateItem(DictionaryItem[] items);

        Task<bool> UpdateItem(DictionaryItem item);

        Task<bool> Delete(int id);

        Task<bool> DeleteItem(int id);

        Task<IEnumerable<DictionaryItem>> CodeToIndicationNameConvert(string indicationKeys);

        /// <summary>
        /// The generic Dictionary&lt;string, string&gt; here is the collections class; the
        /// non-generic Dictionary used elsewhere in this interface is a separate model type.
        /// </summary>
        Task<Dictionary<string, string>> CodeToIndicationNamesConvert(Dictionary<string, string> keyValuePairs);

        Task<IEnumerable<Dictionary>> Query(Expression<System.Func<Dictionary, bool>> query);

        Task<IEnumerable<DictionaryItem>> QueryItem(Expression<System.Func<DictionaryItem, bool>> query);
    }

}
