/*
 * Minimal read contract: given a core Request, asynchronously return the matching entities of type
 * T.
 */
using Telvevan.Core;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    public interface IDataSource<T>
    {
        Task<IEnumerable<T>> Get(Request request);
    }
}
