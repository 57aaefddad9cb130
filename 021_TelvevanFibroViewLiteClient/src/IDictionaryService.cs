using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// Dictionaries, on the shared data service contract (DictionaryServiceProxy).
    /// </summary>
    public interface IDictionaryService : IDataService<Dictionary>
    {
    }
}
