/*
 * Declares lookups of running channels by ID or by name, where a name may match several, and
 * change notifications.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IChannelManager
    {
        Task NotifyChanged(ChannelChangeAction action, int channelId, object channel);
        IChannel GetRunningChannel(int id);

        IEnumerable<IChannel> GetRunningChannelByName(string channelName);
    }

   
}
