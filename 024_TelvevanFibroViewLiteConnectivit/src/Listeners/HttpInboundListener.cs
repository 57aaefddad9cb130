/*
 * Listener for the HTTP inbound method that only records its channel context and logs start and
 * stop. Its Process and Execute methods return completed tasks without doing anything, so no
 * messages come from this class.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class HttpInboundListener : IInBoundListener
    {
        private ChannelContext _context;
        private ILogger _log;

        private int? _channelId;

        private HttpListenerSetting _setting;

        public string Name => "HttpListener";
        public InBoundMethod Type => InBoundMethod.HttpListener;

        public HttpInboundListener(HttpListenerSetting setting)
        {
            _setting = setting;
        }

        public void Dispose()
        {
        }
        
        public async Task Process(ChannelContext cxt, JobMessage message)
        {
        }
        public async Task Execute(ChannelContext context, JobMessage message, bool isDebug = false)
        {
        }
        /// <summary>
        /// Stores the context and channel id for the log lines; the logger is resolved from the
        /// container before the context is checked for null.
        /// </summary>
        public void Start(ChannelContext context)
        {
            _log = context.Container.Resolve<ILogger>();
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _channelId = _context?.ChannelId;
            _log.Info($"{Name}: channel#{_channelId} starts.");
        }

        public void Stop()
        {
            // The null-conditional call lets Stop run even when Start never resolved a logger.
            _log?.Info($"{Name}: channel#{_channelId} stopped.");
        }
    }
}
