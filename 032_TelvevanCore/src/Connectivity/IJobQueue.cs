/*
 * Declares a channel-bound message queue that starts with a context and whose Enqueue returns an
 * integer.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IJobQueue
    {
        IChannel Channel { get;  set; }
        Task<int> Enqueue(JobMessage message);

        Task Start(ChannelContext context);

        Task Stop();

        
        int Count { get;  }

   
    }
}
