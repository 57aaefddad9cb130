/*
 * Collects an ordered list of status items (info, warning or error) from a task run, together with
 * a free-form Data payload. Info, Warn, Error and Append add items and return this instance, so
 * calls can be chained, and MergedWith copies in another result's items. Success means no item has
 * Error status. Enumeration and Results expose items in insertion order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity
{
  [DebuggerDisplay("{ToString()}")]
  public class TaskResult : ITaskResult, IEnumerable<TaskItem>
  {
    private readonly List<TaskItem> _items = new List<TaskItem>();

    public object Data
    {
      get;
      set;
    }

    public IList<TaskItem> Results
    {
      // The read-only wrapper reflects the live list, so later additions show through, but callers
      // cannot add items through it.
      get { return _items.AsReadOnly(); }
    }

    public int Count
    {
      get { return _items.Count; }
    }

    public bool IsSuccess
    {
      // A result with no items counts as a success.
      get { return !ContainsError(); }
    }

    public bool ContainsError()
    {
      return _items.Any(x => x.Status == TaskItemStatus.Error);
    }

    public void Clear()
    {
      _items.Clear();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<TaskItem> GetEnumerator()
    {
      foreach (var item in _items)
        yield return item;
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
      return Append(TaskItemStatus.Warning, message);
    }

    public ITaskResult Error(string message, Exception exception = null)
    {
      // The exception text is appended to the message. For example, "Send failed" with an
      // exception message "timeout" becomes "Send failed ex: timeout", and with no exception it
      // becomes "Send failed ex: ".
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

    public ITaskResult MergedWith(TaskResult result)
    { 
      foreach (var r in result.Results)
      {
        _items.Add(r);
      }
      return this;
    }

    public override string ToString()
    {
      // Gives one line per item; DebuggerDisplay shows this text.
      return string.Join(Environment.NewLine, _items.Select(item => item.ToString()));
    }
  }
}
