/*
 * Declares a string-keyed cache of T with async and synchronous get and set.
 */
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface ICache<T>
    {
        Task<T> Get(string id);

        T GetSync(string id);

        Task Set(string id, T exam);

        void SetSync(string id, T exam);
    }
}
