/*
 * In-memory channel log store. NewClog creates a Clog stamped with the current time and appends it
 * to that channel's list. GetAllLogs turns the channel's clogs that hold entries into ChannelLog
 * records with UTC times. Both Commit overloads do nothing. Every read and write of the dictionary
 * happens under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
  public class TestRunChannelLogger : ICloggerRepo
  {
    public async Task Commit(int messageId)
    {
    }

    public async Task Commit(string clogId)
    {
    }

    public async Task<IEnumerable<ChannelLog>> GetAllLogs(int channelId)
    {
      lock (_logs)
      {
        if (_logs.TryGetValue(channelId, out List<Connectivity.Clog> logList))
        {
          // Clogs with Count 0 are skipped. ToList runs inside the lock, so the returned list is
          // built before other threads can add to it.
          return logList.Where(c => c.Count > 0).Select(c => new ChannelLog
          {
            ChannelId = channelId,
            EndTime = c.EndTime?.DateTime.ToUniversalTime(),
            Message = c.ToString(),
            StartTime = c.StartTime?.DateTime.ToUniversalTime(),
            Tag = c.Tag
          }).ToList();
        }
      }
      // A channel with no clogs yet gets an empty sequence.
      return await Task.FromResult(Enumerable.Empty<ChannelLog>());
    }

    IDictionary<int, List<Connectivity.Clog>> _logs = new Dictionary<int, List<Connectivity.Clog>>();
    public Core.Connectivity.IClog NewClog(int channelId, string tag, bool enableDetailedLog = true)
    {
      // Start and end times begin equal, both set at creation.
      var clog = new Connectivity.Clog()
      {
        ChannelId = channelId,
        Tag = tag,
        StartTime = DateTimeOffset.Now,
        EndTime = DateTimeOffset.Now,
        EnableDetailedLog = enableDetailedLog
      };

      lock (_logs)
      {
        if (_logs.TryGetValue(channelId, out List<Connectivity.Clog> logList))
        {
          logList.Add(clog);
        }
        else
        {
          _logs.Add(channelId, new List<Connectivity.Clog>() { clog });
        }
      }

      return clog;
    }
  }
}
