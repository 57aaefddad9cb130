/*
 * Collects per-channel log records in memory and writes them to the connectivity service on
 * commit. NewClog creates and stores a record. Commit picks records by clog id or by message id
 * and turns the non-empty ones into ChannelLog entries. It then passes the same filter to
 * RemoveAllHelper on the list and saves each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;

namespace Telvevan.FibroViewLite.Connectivity
{
    class Clogger : IClogger
    {
        private IConnectivityService _connectivityService;
        private IList<IClog> _clogs = new List<IClog>();
        /// <summary>
        /// Static, so one lock serialises list access across all instances, even though each
        /// instance has its own list.
        /// </summary>
        private static readonly object _locker = new object();

        public Clogger(IConnectivityService connectivityService)
        {
            this._connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        }

        public IClog NewClog(int channelId, string tag = null , bool enableDetailLog = true)
        {
            lock(_locker)
            {
                Clog clog = new Clog()
                {
                    ChannelId = channelId,
                    StartTime = DateTime.UtcNow,
                    Tag = tag ,
                    EnableDetailedLog = enableDetailLog
                };

                _clogs.Add(clog);
                return clog;
            }
        }

        public async Task Commit(string clogId)
        {
            await this.CommitLogs((IClog clog) => clog.ClogId == clogId);
        }

        public async Task Commit(int messageId)
        {
            await this.CommitLogs((IClog clog) => clog.MessageId == messageId);
        }

        private async Task CommitLogs(Func<IClog, bool> filter)
        {
            IEnumerable<ChannelLog> logs = Enumerable.Empty<ChannelLog>();
            lock(_locker)
            {
                // ToList materialises the entries inside the lock, before RemoveAllHelper runs;
                // left lazy, the query would only run after that call. Records whose Count is zero
                // produce no entry, and a missing EndTime becomes the current UTC time.
                logs = _clogs.Where(filter).Where(clog => clog.Count > 0).Select(clog =>
                new ChannelLog
                {
                    ChannelId = clog.ChannelId,
                    StartTime = clog.StartTime?.DateTime,
                    EndTime = clog.EndTime?.DateTime ?? DateTime.UtcNow,
                    Tag = clog.Tag,
                    MessageId = clog.MessageId,
                    Message = clog.ToString()
                }).ToList();

                _clogs.RemoveAllHelper(filter);
            }

            // Saving happens after the lock is released, because C# forbids await inside a lock
            // block; entries are saved one at a time, in order.
            foreach (var clog in logs)
            {
                await _connectivityService.AddChannelLog(clog);
            }
        }
    }
}
