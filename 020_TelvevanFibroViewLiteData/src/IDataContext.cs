/*
 * Extends a request-driven data source with a bulk update of many entities that reports its
 * outcome as a bool.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
namespace Telvevan.FibroViewLite.Data
{
    public interface IDataContext<T> : IDataSource<T>
    {
        Task<bool> Update(IEnumerable<T> entities);
    }
}
