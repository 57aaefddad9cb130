using System.Threading.Tasks;

namespace Garvoza.FSConnect.LogManagementModule.Interface
{
    /// <summary>
    /// Log management calls the desktop makes on the server.
    /// </summary>
    public interface ILogManagementService
    {
        /// <summary>
        /// Asks the server to restart itself (after a licence import, so that the licence applies).
        /// </summary>
        Task RebootService();
    }
}
