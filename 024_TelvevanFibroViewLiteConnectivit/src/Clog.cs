/*
 * Collects log lines for one run in a thread-safe queue, which ToString joins into one
 * newline-separated text. Error and Warn always queue a line, while Info lines and Completed task
 * items are kept only when EnableDetailedLog is set. Each call returns the same instance, so calls
 * can be chained.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
    class Clog : IClog
    {
        private ConcurrentQueue<string> _logs = new ConcurrentQueue<string>();
        public Clog()
        {
            this.ClogId = Guid.NewGuid().ToString("N");
        }

        public string ClogId { get; private set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public int ChannelId { get; set; }
        public int MessageId { get; set; }
        public string Tag { get; set; }
        public bool EnableDetailedLog { get; internal set; }

        public int Count => _logs.Count;

        public IClog Error(object log, Exception ex = null)
        {
            // The exception is formatted in full; when ex is null the line ends with "Error: " and
            // nothing after it.
            var message = $"[Error] {log}. Error: {ex}";
            _logs.Enqueue(message);
            return this;
        }


        public IClog Info(object log)
        {
            if (EnableDetailedLog == false)
                return this;
            
            var message = $"[Info] {log}";
            _logs.Enqueue(message);
            return this;
        }

        public IClog Warn(object log)
        {
            var message = $"[Warn] {log}";
            _logs.Enqueue(message);
            return this;
        }

        public IClog Log(ITaskResult taskResult)
        {
            if (taskResult != null && taskResult.Count > 0)
            {
                foreach(TaskItem task in taskResult)
                {
                    // Example: with detailed logging off, a result of three items where one is not
                    // Completed adds only that one item's text.
                    if (this.EnableDetailedLog || task.Status != TaskItemStatus.Completed)
                        _logs.Enqueue(task.ToString());
                }
            }

            return this;
        }
        
        public override string ToString()
        {
            // An empty queue gives an empty string.
            return String.Join(Environment.NewLine , _logs);
        }
    }
}
