/*
 * Groups dictionaries with their items; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    public class DicInfo
    {
        public List<Dictionary> Dictionaries { get; set; } = new List<Dictionary>();

        public List<DictionaryItem> DictionaryItems { get; set; } = new List<DictionaryItem>();
    }
}
