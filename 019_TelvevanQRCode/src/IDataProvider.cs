using Telvevan.Core;
using System.Threading.Tasks;

namespace Telvevan.QRCode
{
    public interface IDataProvider<T>
    {
        Task<T> GetData(ParameterCollection parameters);
    }
}
