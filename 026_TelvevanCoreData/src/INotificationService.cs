/*
 * Describes a notification service with a start/stop lifecycle. It raises one typed event per kind
 * of change and takes notifications for exams, worklists, server events and patients.
 */
using Telvevan.Core.Data.Model;
using System;
using System.Threading.Tasks;

namespace Telvevan.Core.Data
{
    public interface INotificationService
    {
        bool IsStarted { get; }

        Task Start();

        Task Stop();

        event EventHandler<ExamEventArgs> OnExamChanged;
        event EventHandler<WorklistEventArgs> OnWorklistChanged;

        event EventHandler<ServerEventArgs> OnServerEventArrived;

        event EventHandler<MessageEventArgs> OnMessageArrived;

        event EventHandler<PPEEventArgs> OnPPEArrived;

        event EventHandler<PatientEventArgs> OnPatientChanged;

        /// <summary>
        /// Only the exam notification returns a Task that callers can await; the other Notify
        /// methods return void.
        /// </summary>
        Task Notify(ExamChange examChange);

        void NotifyWorklistChanged(WorklistChange change);

        void NotifyServerEvent(ServerEventType type);

        void NotifyPatientChanged(PatientChange change);
    }
}
