/*
 * Narrows an inbound listener to a disposable polling one, redeclaring ExecutePolling with new so
 * that it hides the inherited member.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IPollingListener : IInBoundListener, IDisposable
    {
        new Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false);

    }

}
