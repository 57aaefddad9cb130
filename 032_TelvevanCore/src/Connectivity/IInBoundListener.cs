/*
 * Declares a disposable inbound source that starts with a channel context, processes job messages
 * in that context and stops.
 */
using System;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IInBoundListener:IDisposable
    {
        string Name { get; }

        InBoundMethod Type { get; }

        void Start(ChannelContext context);

        Task Process(ChannelContext context, JobMessage message);

        void Stop();
    }
}
