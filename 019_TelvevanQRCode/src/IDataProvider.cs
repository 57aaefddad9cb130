/*
 * Contract for an asynchronous source of a T built from string parameters.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Threading.Tasks;

namespace Telvevan.QRCode
{
    public interface IDataProvider<T>
    {
        Task<T> GetData(ParameterCollection parameters);
    }
}
