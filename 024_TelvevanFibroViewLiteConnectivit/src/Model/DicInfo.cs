/*
 * Carries two parallel lists, dictionaries and dictionary items, each starting as an empty list
 * rather than null.
 */
using System.Collections.Generic;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class DicInfo
    {
        public List<Dictionary> Dictionaries { get; set; } = new List<Dictionary>();

        public List<DictionaryItem> DictionaryItems { get; set; } = new List<DictionaryItem>();


    }
}
