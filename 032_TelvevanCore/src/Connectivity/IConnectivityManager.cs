/*
 * Extends channel management with starting and stopping all channels, Started and Stopped events,
 * and the list of running channels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IConnectivityManager:IChannelManager
    {
        IEnumerable<IChannel> GetRunningChannels();

        void Start();

        event EventHandler Started;

        bool IsStarted { get; }

        Task Stop();

        event EventHandler Stopped;
    }
    
}
