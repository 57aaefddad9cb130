/*
 * Describes a result that is itself a sequence of task items; Warn, Info and Error each return an
 * ITaskResult, so the calls can be chained.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Connectivity
{
    public interface ITaskResult : IEnumerable<TaskItem>
    {
        ITaskResult Warn(string message);

        ITaskResult Info(string message);

        ITaskResult Error(string message, System.Exception ex);

        bool IsSuccess { get; }

        int Count { get; }

        object Data { get; set; }

        string GetFirstErrorMessage();
    }
}
