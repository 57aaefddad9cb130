using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Forwards exam monitor events and notifications to local events and to the message hub.
    /// </summary>
    public class NotificationService : INotificationService
    {
        #region private members
        ILogger _log;
        /// <summary>
        /// Holds at most 100 pending worklist changes for the hub.
        /// </summary>
        BlockingCollection<WorklistChange> _collection = new BlockingCollection<WorklistChange>(100);
        #endregion

        /// <summary>
        /// The message hub
        /// </summary>
        IMessageHubProxy _msgHub;
        /// <summary>
        /// The exam monitor
        /// </summary>
        IExamMonitor _examMonitor;
        /// <summary>
        /// Gets a value indicating whether this instance is started.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is started; otherwise, <c>false</c>.
        /// </value>
        public bool IsStarted { get; private set; }

        #region INotificationService Members

        /// <summary>
        /// Occurs when [OnExamination changed].
        /// </summary>
        public event EventHandler<ExamEventArgs> OnExamChanged;
        /// <summary>
        /// Occurs when [On worklist changed].
        /// </summary>
        public event EventHandler<WorklistEventArgs> OnWorklistChanged;

        /// <summary>
        /// Occurs when [OnS server event arrived].
        /// </summary>
        public event EventHandler<ServerEventArgs> OnServerEventArrived;

        /// <summary>
        /// Occurs when [On message arrived].
        /// </summary>
        public event EventHandler<MessageEventArgs> OnMessageArrived;

        /// <summary>
        /// Occurs when [On PPE arrived].
        /// </summary>
        public event EventHandler<PPEEventArgs> OnPPEArrived;

        /// <summary>
        /// Occurs when [OnPatientChanged].
        /// </summary>
        public event EventHandler<PatientEventArgs> OnPatientChanged;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationService"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        /// <param name="monitor">The monitor.</param>
        public NotificationService(ILogger log, IExamMonitor monitor, IMessageHubProxy proxy)
        {
            this._msgHub = proxy;
            _examMonitor = monitor;
            _log = log;
        }

        #region service admin 
        /// <summary>
        /// Start the notification service.
        /// </summary>
        /// <returns></returns>
        public async Task Start()
        {
            // Calling Start again restarts the monitor.
            if (_examMonitor.IsMonitoring)
            {
                await _examMonitor.Stop();
            }
            // Removing each handler before adding it keeps repeated Start calls from attaching the
            // handlers twice.
            _examMonitor.OnNext -= OnNextExam;
            _examMonitor.OnNext += OnNextExam;
            _examMonitor.OnError -= OnError;
            _examMonitor.OnError += OnError;

            await Task.Factory.StartNew(monitor =>
            {
                ((IExamMonitor)monitor).Start();
            }, _examMonitor);

            _log.Info("ExamNotificationService started");
            // Not awaited, so the hub loop runs in the background. Each Start call launches
            // another loop.
            Task.Factory.StartNew(ProcessHubMessage).Forget(_log);
            IsStarted = true;
        }

        private void OnError(object sender, ExceptionEventArgs e)
        {
            
            // Only the first error is logged. A null or empty list logs nothing.
            var ex = e.Errors?.FirstOrDefault();
            if (ex != null)
            {
                _log.Error(ex);
            }
        }

        private void OnNextExam(object sender, ExamMonitorEventArgs e)
        {
            try
            {
                // Only the first exam of the batch is reported, as NewArrival. Exceptions from
                // subscribers are logged, not propagated to the monitor.
                OnExamChanged?.Invoke(this, new ExamEventArgs(new ExamChange() { Type= ExamChange.ExamChangeType.NewArrival, Exam = e.FirstOrDefault }));
            }
            catch (Exception ex)
            {
                OnError(this, new ExceptionEventArgs(new Exception[] { ex }));
            }
        }

        /// <summary>
        /// Notifies the specified change.
        /// </summary>
        /// <param name="change">The change.</param>
        /// <returns></returns>
        public async Task Notify(ExamChange change)
        {
            try
            {
                // Local subscribers run before the hub send, so a throwing subscriber stops the
                // send.
                OnExamChanged?.Invoke(this, new ExamEventArgs(change));
                this._msgHub.SendExam(change);
            }
            catch (Exception ex)
            {
                OnError(this, new ExceptionEventArgs(new Exception[] { ex }));
            }
        }
        /// <summary>
        /// Notifies the worklist changed.
        /// </summary>
        /// <param name="change">The change.</param>
        public void NotifyWorklistChanged(WorklistChange change)
        {
            this._log.Info($"NotifyWorklistChanged {change}");
            OnWorklistChanged?.Invoke(this, new WorklistEventArgs(change));
            // Waits up to 5 seconds for space. If the queue stays full, the change is dropped for
            // the hub but local subscribers have already been notified.
            _collection.TryAdd(change, 5000);
        }

        /// <summary>
        /// Processes the hub message send to subscrible
        /// </summary>
        /// <returns></returns>
        private async Task ProcessHubMessage()
        {
            while (true)
            {
                // Queued changes are sent only while the hub is connected. Otherwise they stay
                // queued and are checked again every 500 ms.
                while (this._msgHub.IsConnected && _collection.TryTake(out var change))
                {
                    this._msgHub.WorklistChanged(change);
                }
                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Stop the notification service.
        /// </summary>
        /// <returns></returns>
        public async Task Stop()
        {
            await _examMonitor.Stop();
            _examMonitor.OnNext -= OnNextExam;
            _examMonitor.OnError -= OnError;
            _log.Info("ExamNotificationService has stopped");
            IsStarted = false;
        }


        #endregion

        public void NotifyServerEvent(ServerEventType type)
        {
            // Unlike worklist changes, server events and patient changes are not queued, so they
            // are dropped while the hub is disconnected.
            if (this._msgHub.IsConnected)
            {
                this._msgHub.ServerEvent(type);
            }
        }

        /// <summary>
        /// Notifies the patient changed.
        /// </summary>
        /// <param name="change">The change.</param>
        public void NotifyPatientChanged(PatientChange change)
        {
            if (this._msgHub.IsConnected)
            {
                this._msgHub.PatientChanged(change);
            }
        }
    }
}
