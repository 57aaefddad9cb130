/*
 * Reads messages from an IBM MQ queue through an IMQService chosen by Setting.MQType, either on a
 * timer or on demand through Execute and ExecutePolling. Start resolves the logger before InitTask
 * so the service is built with it. InitTask creates the service only once, so the service keeps
 * the first logger it was given. Each timer tick polls a dictionary of key/value pairs and
 * enqueues one KeyValue message per pair. Execute handles one pair per call, or keeps a RawMessage
 * the caller already supplied.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.IBMMQ.Common;
using Telvevan.FibroViewLite.IBMMQ7_0_0_4;
using Telvevan.FibroViewLite.IBMMQ_DradeBex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class IBMMQ_NewListener : IPollingListener
    {
        ChannelContext _context;
        ILogger _log;
        private readonly Timer _timer = new Timer();
        const int MinInterval = 5;
        /// <summary>
        /// Stays null until InitTask runs, and stays null for an MQType with no case below.
        /// </summary>
        IMQService _task { get; set; }

        public string Name => "InBound.IBMMQ_NewListener";

        public InBoundMethod Type => InBoundMethod.IBMMQ_New;
        public IBMMQSetting Setting { get; }

        public IBMMQ_NewListener(IBMMQSetting setting) 
        {
            Setting = setting;
        }

        public void InitTask() 
        {
            // Only the first call builds the service; later calls keep the existing instance even
            // if the setting has changed.
            if (this._task == null) 
            {
                // With a null Setting or an MQType other than these two, _task stays null and
                // PollQueueMessages ends in its catch, returning an empty dictionary.
                switch (this.Setting?.MQType) 
                {
                    case MQType.MQ7_0_0_4:
                        this._task = new IBMMQ7(Setting, this._log);
                        break;
                    case MQType.DradeBex:
                        this._task = new BradeTixMQSDK(Setting, this._log);
                        break;
                    default:
                        break;
                }               
            }
        }
        public void Dispose()
        {
            if(_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
            }
        }

        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            // Wraps Execute's single message in a one-element array. An empty sequence is returned
            // when Execute gives null, which happens when no message was passed and nothing was
            // polled.
            var msg = await this.Execute(context, message, isDebug);
            if (msg != null) 
            {
                return new JobMessage[] { msg };
            }
            else 
            {
                return Enumerable.Empty<JobMessage>();
            }
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
            // Adds no processing step; Execute returns the message as it was built.
            return;
        }

        public  void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<Core.ILogger>();
            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");

            InitTask();

            _timer.Elapsed += Timer_Elapsed;
            // Same seconds-to-milliseconds rule as in the database listener: an Interval of 3
            // gives 5000 ms, and 30 gives 30000 ms.
            _timer.Interval = Math.Max(Setting.Interval, MinInterval) * 1000;
            _timer.Enabled = true;
            _timer.Start();

            _log.Info($"{Name}: timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={Setting.Interval}s");
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks carry no in-progress check, so each one starts its own background poll.
            _log.Info($"{Name}: timer ticks at {e.SignalTime}");
            // The background task is handed to TaskExtension.Forget together with the logger
            // instead of being awaited, so the timer thread returns at once.
            TaskExtension.Forget(Task.Run(async () =>
            {
                var clog = _context.NewChannelLog(null, Name);
                var vals = PollQueueMessages(ref clog);
                foreach (var val in vals)
                {
                    // Each pair gets its own MessageData holding just that pair, and the
                    // serialized pair is the raw message: key A with value 1 gives
                    // {"Key":"A","Value":1}.
                    var data = new MessageData();
                    data.Add(val);
                    var msg = JobMessage.NewArrive(JsonConvert.SerializeObject(val), data, Name, null, ContentTypes.KeyValue);
                    await _context.EnqueueMessage(msg);
                }

                // The log is committed once, after every pair from this poll has been enqueued.
                await _context.CommitLog(clog.ClogId);
            }), _log);
        }

        public async Task<JobMessage> Execute(ChannelContext context, JobMessage message, bool isDebug = false)
        {        
            // Resolves the logger before InitTask, so a service first built on this path also gets
            // one.
            _log = context.Container.Resolve<Core.ILogger>();
            InitTask();
            var clog = context.NewChannelLog(message?.ID, Name);
            // Only an empty or whitespace RawMessage triggers polling; a supplied RawMessage is
            // used as the queue message as it stands.
            if (string.IsNullOrWhiteSpace(message?.RawMessage)) 
            {
                clog.Info("no input RawMessage, start to polling queue messages from IBM MQ.");
                var vals = PollQueueMessages(ref clog);
                // FirstOrDefault on an empty dictionary yields a default pair whose Key is null,
                // which the check below detects. Any further pairs from the same poll are not used
                // here.
                KeyValuePair<string, object> val = vals.FirstOrDefault();//1 msg per callback
                if (val.Key != null)
                {
                    clog.Info($"got {vals.Count()} queue messages from polling, take the first one to run.");
                    if (message == null)
                    {
                        // With no input message a new one is created; its RawMessage and Data are
                        // then set again below.
                        message = JobMessage.NewArrive(JsonConvert.SerializeObject(val), new MessageData(), Name, null, ContentTypes.KeyValue);
                    }
                    message.RawMessage = JsonConvert.SerializeObject(val);
                    if (message.Data == null)
                    {
                        message.Data = new MessageData(val);
                    }
                    else
                    {
                        message.Data.Add(val);
                    }

                    message.Tag = Name;
                }
                else
                {
                    clog.Info("got NO queue messages from polling.");
                }
            }
            else 
            {
                clog.Info("start to take input RawMessage as queue message to run, skip polling.");
            }
            await Process(context, message);

            // This may be null when no message was passed and the queue returned nothing.
            return message;
        }

        /// <summary>
        /// Returns the polled pairs. An empty dictionary comes back when CanExecute fails, the run
        /// fails, Data is null or an exception is caught.
        /// </summary>
        private IDictionary<string, object> PollQueueMessages(ref IClog clog)
        {
            var dic = new Dictionary<string, object>();
            try
            {
                ITaskResult taskCanRun = _task.CanExecute();
                clog.Log(taskCanRun);
                if (taskCanRun.IsSuccess)
                {
                    clog.Info($"{Name}: TaskCanExecute, then start to Execute.");
                    var result = _task.Execute();
                    clog.Log(result);
                    if (result.IsSuccess)
                    {
                        if (result.Data == null)
                        {
                            dic = new Dictionary<string, object>();
                        }
                        else
                        {

                            dic = result.Data as Dictionary<string, object>;

                            if (dic == null || dic.Count() == 0)
                            {
                                clog.Info("Task executed with result data size is zero, skip to enqueue message.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clog.Error($"{Name} error occurs when polling queue messages.", ex);
            }

            return dic;
        }

        public void Stop()
        {
            // Stop only halts the timer; the Elapsed handler stays attached until Dispose.
            _timer.Enabled = false;
            _timer.Stop();
        }
    }
}
