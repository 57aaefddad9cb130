/*
 * Declares a log record tied to a channel, message and tag with start and end times. Its logging
 * methods return the record, so calls can be chained.
 */
using System;

namespace Telvevan.Core.Connectivity
{
    public interface IClog
    {
        string ClogId { get; }
        DateTimeOffset? StartTime { get; set; }

        DateTimeOffset? EndTime   { get; set; }

        int ChannelId { get; set; }

        int MessageId { get; set; }

        string Tag { get; set; }

        int Count { get;  }

        IClog Info(object log);

        IClog Warn(object log);
        IClog Error(object log, Exception ex = null);


        IClog Log(ITaskResult taskResult);


    }
}
