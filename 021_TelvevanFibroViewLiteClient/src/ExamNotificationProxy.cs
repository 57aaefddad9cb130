/*
 * Receives exam and worklist change notifications pushed through a service manager and re-raises
 * them as .NET events. The container constructor resolves the service manager and logger, then
 * subscribes to two named notifications. Each payload is converted to text, deserialized from JSON
 * into a change object, logged, and handed to subscribers wrapped in an event-args object. Start
 * and Stop have empty bodies and the two notify methods throw, so the class only listens.
 */
using Telvevan.Core;
using Telvevan.Core.Messaging;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{  
    public class ExamNotificationProxy : INotificationService
    {
        private ILogger _log;
        private IServiceManager _serviceManager;
        public bool IsStarted { get; internal set; }

        public ExamNotificationProxy(string url)
        {

        }

        public ExamNotificationProxy(IServiceContainer container)
        {

            // Both fields are resolved before SubscribeNotifications runs because the subscription
            // callbacks use the service manager and the logger.
            _serviceManager = container.Resolve<IServiceManager>();
            _log = container.Resolve<ILogger>();
            // Subscribing happens during construction, so a notification that arrives before any
            // handler is attached is logged and then goes nowhere.
            SubscribeNotifications();
        }

        public event EventHandler<ExamEventArgs> OnExamChanged;
        public event EventHandler<WorklistEventArgs> OnWorklistChanged;

        private void SubscribeNotifications()
        {
            _log.Info("ExamNotificationProxy: start to Subscribe notifications: ExamChanged, WorklistChanged.");
            this._serviceManager.Subscribe("ExamChanged",
                data =>
                {
                    // A payload whose JSON text is null deserializes to null and is ignored by the
                    // check below.
                    var examChange = JsonConvert.DeserializeObject<ExamChange>(data.ToString());
                    if (examChange != null)
                    {
                        // The null-conditional chain lets a change without an Exam log an empty
                        // UID instead of throwing, and that change is still raised to handlers.
                        _log.Info(string.Format("New Exam Received [{0}]", examChange?.Exam?.ExamUID));
                        // Copying the delegate to a local means a handler removed between the null
                        // check and the call cannot cause a null invocation.
                        var handler = this.OnExamChanged;
                        if (handler != null)
                        {
                            handler(this, new ExamEventArgs(examChange));
                        }
                    }
                });

            this._serviceManager.Subscribe("WorklistChanged",
                data =>
                {
                    var worklistChange = JsonConvert.DeserializeObject<WorklistChange>(data.ToString());
                    if (worklistChange != null)
                    {
                        _log.Info(string.Format("Worklist event [{0}]", worklistChange.UID));
                        var handler = this.OnWorklistChanged;
                        if (handler != null)
                        {
                            handler(this, new WorklistEventArgs(worklistChange));
                        }
                    }
                });
        }

        public async Task Start()
        {
        }

        public async Task Stop()
        {
        }

        public void NotifyWorklistChanged(WorklistChange change)
        {
            throw new NotSupportedException();
        }

        public Task Notify(ExamChange examChange)
        {
            throw new NotSupportedException();
        }
    }

    public class WorklistEventArgs : EventArgs
    {
        public WorklistChange Change { get; private set; }

        public WorklistEventArgs(WorklistChange change)
        {
            this.Change = change;
        }
    }

    public class ExamEventArgs : EventArgs
    {
        public ExamChange ExamChange { get; private set; }

        public ExamEventArgs(ExamChange examChange)
        {
            ExamChange = examChange;
        }
    }

    /// <summary>
    /// Declares both receiving through events and sending through the Notify methods.
    /// </summary>
    public interface INotificationService
    {
        bool IsStarted {get;}
        Task Start();
        Task Stop();

        event EventHandler<ExamEventArgs> OnExamChanged;
        event EventHandler<WorklistEventArgs> OnWorklistChanged;
        Task Notify(ExamChange examChange);
        void NotifyWorklistChanged(WorklistChange change);
    }
}
