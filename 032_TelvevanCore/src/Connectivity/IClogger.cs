/*
 * Declares creating clogs for a channel and committing them by message ID or by clog ID.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IClogger
    {
        IClog NewClog(int channelId,string tag, bool enableDetailLog);

        Task Commit(int messageId);

        Task Commit(string clogId);
    }
}
