/*
 * Hands a raw message to its type's listeners and reports whether delivery happened.
 */
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity
{
    public interface IHttpMessageProcessor
    {
        Task<bool> Process(string messageType, string rawMessage);        
    }
}
