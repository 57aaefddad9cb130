using System;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    /// <summary>
    /// The inbound of a channel that the task wizard acts through (TaskWizardJobs publishes the
    /// reports of its tasks only on a channel of this type); it pulls nothing itself.
    /// </summary>
    public class ClientSideUIListener : IInBoundListener
    {
        private ILogger _log;
        private int? _channelId;

        public string Name => "ClientSideUI";
        public InBoundMethod Type => InBoundMethod.ClientSideUI;

        public void Dispose()
        {
        }

        public async Task Process(ChannelContext cxt, JobMessage message)
        {
        }

        public void Start(ChannelContext context)
        {
            _log = context.Container.Resolve<ILogger>();
            _channelId = context.ChannelId;
            _log.Info($"{Name}: channel#{_channelId} starts.");
        }

        public void Stop()
        {
            _log?.Info($"{Name}: channel#{_channelId} stopped.");
        }
    }
}
