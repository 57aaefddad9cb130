using System;
using System.Threading.Tasks;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Watches the staging folder, loads the exam files that arrive there and moves them to backup.
    /// </summary>
    public interface IExamMonitor
    {
        event EventHandler Started;

        event EventHandler Stopped;

        event EventHandler<ExamFileSavedEventArgs> OnSaved;

        event EventHandler<ExamMonitorEventArgs> OnNext;

        event EventHandler<ExamDeletedEventArgs> OnDeleted;

        event EventHandler<ExceptionEventArgs> OnError;

        bool IsMonitoring { get; }

        Task Start();

        Task Stop();
    }
}
