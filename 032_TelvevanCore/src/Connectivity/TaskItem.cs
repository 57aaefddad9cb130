/*
 * Defines status levels and a record for one task entry: a status, a message and an optional
 * exception, formatted by ToString into one line.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telvevan.Core.Connectivity
{
    public enum TaskItemStatus
    {
        Info = 0,

        Warn = 1,

        Error = 2,

        Success = 3,

        Warning = Warn,

        Completed = Success
    }

    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class TaskItem
    {
        public TaskItem()
        {
        }

        public TaskItem(TaskItemStatus status, string message, Exception exception = null)
        {
            Status = status;
            Message = message;
            Exception = exception;
        }

        public TaskItemStatus Status { get; set; }

        public string Message { get; set; }

        public Exception Exception { get; set; }

        public override string ToString()
        {
            var builder = new StringBuilder();

            // The status prints by name. For Info with the message "done", the result is "[Info]
            // done."; since Warning and Completed are aliases, those values may print under either
            // name.
            builder.Append($"[{Status}] {Message}.");

            // The exception text is appended straight after the period, with no space or line
            // break.
            if (Exception != null)
                builder.Append($"Exception:{Exception.ToString()}");

            return builder.ToString();
        }
    }
}
