/*
 * Declares sending a connect command asynchronously, yielding a bool result.
 */
using Telvevan.Core;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface ICommandService
    {
        Task<bool> Send(FsConnectCommand command);
    }
}
