/*
 * Collects info, warning and error items from a task run in insertion order and answers questions
 * about them. Success means no item has Error status, and the message or exception of the first
 * error can be read. The adding methods return the same instance so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telvevan.Core.Connectivity
{
    [System.Diagnostics.DebuggerDisplay("{ToString()}")]
    public class TaskResult : ITaskResult
    {
        private readonly List<TaskItem> _items = new List<TaskItem>();

        public object Data { get; set; }

        /// <summary>
        /// Wraps the live list on every call rather than copying it, so the view shows later
        /// additions but cannot be changed through it.
        /// </summary>
        public IList<TaskItem> Results => new ReadOnlyCollection<TaskItem>(_items);

        public int Count => _items.Count;

        /// <summary>
        /// True for an empty result, since only Error items count.
        /// </summary>
        public bool IsSuccess => !ContainsError();

        public bool ContainsError()
        {
            return _items.Any(x => x.Status == TaskItemStatus.Error);
        }

        public void Clear()
        {
            _items.Clear();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<TaskItem> GetEnumerator()
        {
            foreach (var item in _items)
            {
                yield return item;
            }
        }

        public Exception GetFirstException()
        {
            return _items.FirstOrDefault(i => i.Status == TaskItemStatus.Error)?.Exception;
        }

        public string GetFirstErrorMessage()
        {
            return _items.FirstOrDefault(i => i.Status == TaskItemStatus.Error)?.Message;
        }

        public ITaskResult Info(string message)
        {
            return Append(TaskItemStatus.Info, message);
        }

        public ITaskResult Warn(string message)
        {
            return Append(TaskItemStatus.Warn, message);
        }

        public ITaskResult Error(string message, Exception exception = null)
        {
            // Appends the exception text to the message: ("Save failed", exception "timeout")
            // stores "Save failed ex: timeout", and with no exception the message ends in " ex: ".
            return Append(TaskItemStatus.Error, message + " ex: " + exception?.Message, exception);
        }

        public ITaskResult Append(TaskItem taskItem)
        {
            _items.Add(taskItem);
            return this;
        }

        private ITaskResult Append(TaskItemStatus status, string message, Exception ex = null)
        {
            _items.Add(new TaskItem(status, message, ex));
            return this;
        }

        /// <summary>
        /// Adds the other result's items after this one's, in their order, keeping duplicates.
        /// </summary>
        public ITaskResult MergedWith(TaskResult result)
        {
            foreach (var item in result.Results)
            {
                _items.Add(item);
            }
            return this;
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, _items.Select(item => item.ToString()));
        }
    }
}
