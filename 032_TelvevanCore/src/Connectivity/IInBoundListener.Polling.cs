/*
 * Defines an inbound listener: a name, its inbound method, a polling call that returns job
 * messages, and a setting object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Interface;

namespace Telvevan.Core.Connectivity
{
    public interface IInBoundListener : IConfigPreparable
    {
        string Name { get; }

        InBoundMethod Type { get; }

        Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context,JobMessage message, bool isDebug = false);

        object GetSetting();
    }
}
