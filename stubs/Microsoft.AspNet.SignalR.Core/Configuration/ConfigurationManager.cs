// Stand-in for Microsoft.AspNet.SignalR.Core: the timeouts of connections (GlobalHost.Configuration).
using System;

namespace Microsoft.AspNet.SignalR.Configuration
{
    /// <summary>
    /// SignalR's interface also has MaxIncomingWebSocketMessageSize; this stub has no such member.
    /// </summary>
    public interface IConfigurationManager
    {
        TimeSpan TransportConnectTimeout { get; set; }
        TimeSpan ConnectionTimeout { get; set; }
        TimeSpan DisconnectTimeout { get; set; }
        TimeSpan? KeepAlive { get; set; }
        int DefaultMessageBufferSize { get; set; }
        TimeSpan LongPollDelay { get; set; }
    }

    public class DefaultConfigurationManager : IConfigurationManager
    {
        private static readonly TimeSpan MinimumDisconnectTimeout = TimeSpan.FromSeconds(6);
        private TimeSpan _disconnectTimeout = TimeSpan.FromSeconds(30);
        private TimeSpan? _keepAlive = TimeSpan.FromSeconds(10);

        public DefaultConfigurationManager()
        {
            TransportConnectTimeout = TimeSpan.FromSeconds(5);
            ConnectionTimeout = TimeSpan.FromSeconds(110);
            DefaultMessageBufferSize = 1000;
            LongPollDelay = TimeSpan.Zero;
        }

        public TimeSpan TransportConnectTimeout { get; set; }

        public TimeSpan ConnectionTimeout { get; set; }

        /// <summary>
        /// Setting it also sets KeepAlive to a third of it.
        /// </summary>
        public TimeSpan DisconnectTimeout
        {
            get => _disconnectTimeout;
            set
            {
                if (value < MinimumDisconnectTimeout)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "DisconnectTimeout must be at least 6 seconds.");
                }
                _disconnectTimeout = value;
                _keepAlive = TimeSpan.FromTicks(value.Ticks / 3);
            }
        }

        /// <summary>
        /// At most a third of DisconnectTimeout, at least 2 seconds; null turns keep-alive off.
        /// </summary>
        public TimeSpan? KeepAlive
        {
            get => _keepAlive;
            set
            {
                if (value.HasValue && value.Value < TimeSpan.FromSeconds(2))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "KeepAlive must be at least 2 seconds.");
                }
                if (value.HasValue && value.Value.Ticks > _disconnectTimeout.Ticks / 3)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "KeepAlive must be no more than a third of the DisconnectTimeout.");
                }
                _keepAlive = value;
            }
        }

        public int DefaultMessageBufferSize { get; set; }

        public TimeSpan LongPollDelay { get; set; }
    }
}
