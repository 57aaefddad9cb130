/*
 * Generic contract: asynchronously produce one value of type T from a ParameterCollection.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase
{
    public interface IDataProvider<T>
    {
        Task<T> GetData(ParameterCollection parameters);
    }
}
