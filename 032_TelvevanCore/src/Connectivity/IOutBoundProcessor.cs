/*
 * Defines an outbound processor: a name, its outbound method, two asynchronous ways to handle a
 * job message, and a setting object.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IOutBoundProcessor
    {
        string Name { get; }

        OutBoundMethod Type { get; }

        Task Process(ChannelContext context, JobMessage message);

        Task RunOnce(ChannelContext context, JobMessage message);

        object GetSetting();
    }

}
