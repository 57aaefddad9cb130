/*
 * Polls a DICOM worklist source on a timer and turns each returned JSON string into a job message
 * for the channel. Start takes the channel context, resolves the logger from it and arms the
 * timer. Each tick runs PollQueueMessages on a background task, derives a key for every non-empty
 * item, skips items the channel reports as duplicates, enqueues the rest and commits the tick's
 * channel log. ExecutePolling runs the same poll but only returns the wrapped messages. Start must
 * run before any tick, because the tick handler reads the context and logger that Start stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DICOM;


namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class DicomWorkListListener : IPollingListener
    {
        private ChannelContext _context;
        private ILogger _log;
        /// <summary>
        /// Lower bound for the timer period, in seconds; configured intervals below it are raised
        /// to it.
        /// </summary>
        private const int MinInterval = 5;
        private const int MaxInterval = 24 * 3600;
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// Runs the worklist query; it is created once in the constructor and reused by every poll.
        /// </summary>
        private DicomTask _task;

        public string Name => "InBound.DicomWorkListListener";
        public InBoundMethod Type => InBoundMethod.DicomWorkList;
        public DicomSetting Setting { get; }

        public DicomWorkListListener(DicomSetting setting, IConfiguration config, IServerWorkspace workSpace)
        {
            Setting = setting;
            _task = new DicomTask(setting, config, workSpace);
        }


        public void Start(ChannelContext context)
        {
            // A null context throws before any state is stored, so the timer is never armed
            // without a context.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<ILogger>();
            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");

            _timer.Elapsed += Timer_Elapsed;
            // Setting.Interval is in seconds and the timer uses milliseconds. An interval of 2
            // becomes Math.Max(2, 5) * 1000 = 5000 ms, while 60 gives 60000 ms.
            _timer.Interval = Math.Max(Setting.Interval, MinInterval) * 1000;
            _timer.Enabled = true;
            _timer.Start();            
            _log.Info($"{Name}: timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={Setting.Interval}s");
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {  
            _log.Info( Name + ": timer ticks at " + e.SignalTime);
            // The poll runs on its own task, so the timer thread returns at once. The timer does
            // not wait for it, so a slow poll can still be running when the next tick starts
            // another.
            Task.Run(async () =>
            {
                // One channel log per tick collects the poll's entries and is committed after all
                // items are handled.
                var clog = _context.NewChannelLog(null, Name);
                var messages = PollQueueMessages(ref clog);
                foreach (var str in messages)
                {
                    // The message is built before the empty check, but only non-empty strings
                    // reach parsing, the duplicate check and the queue.
                    var jobMessage = JobMessage.NewArrive(str, null, Name, null, Core.Connectivity.ContentTypes.Json);
                    if (!string.IsNullOrEmpty(str))
                    {
                        // A string that is not a JSON object makes JObject.Parse throw, which ends
                        // the task before the remaining items and the log commit.
                        JObject parsedJson = JObject.Parse(str);
                        // ExternalId takes precedence, then AccessionNumber, otherwise the key is
                        // null. For {"ExternalId":"E7","AccessionNumber":"A1"} the key is E7, and
                        // for {"AccessionNumber":"A1"} it is A1.
                        var ExternalId = parsedJson["ExternalId"]?.ToString();
                        var key = string.Empty ;
                        if (ExternalId == null)
                        {
                           key= parsedJson["AccessionNumber"] == null ? null : parsedJson["AccessionNumber"]?.ToString();
                        }
                        else
                        {
                            key = ExternalId;
                        }
                        jobMessage.ExternalId = key;

                        // ExternalId is assigned before this call, so the duplicate check sees the
                        // derived key.
                        if (!await _context.Channel.IsDuplicated(jobMessage))
                        {
                            _context.Info("Channel is enqueue,  ExternalId is[" + ExternalId + "]");
                            await _context.EnqueueMessage(jobMessage);
                        }
                    }
                }
                await _context.CommitLog(clog.ClogId);
            }).Forget(_log);


        }

        public async Task Process(ChannelContext cxt, JobMessage message)
        {


        }

        /// <summary>
        /// Calls CanExecute and then GetWorkLists, logging each result. It keeps the initial empty
        /// sequence when either step reports failure or anything throws; an exception is caught and
        /// logged here rather than passed to the caller.
        /// </summary>
        private IEnumerable<string> PollQueueMessages(ref IClog clog)
        {
            var messages = Enumerable.Empty<string>();

            try
            {
                var result = _task.CanExecute();

                clog.Log(result);

                if (result.IsSuccess)
                {
                    clog.Info($"{Name}: TaskCanExecute, then start to Execute.");
                    var taskResult = _task.GetWorkLists();

                    clog.Log(taskResult);

                    if (taskResult.IsSuccess)
                    {
                        // Data is read with as, so a value of any other type yields null here.
                        var items = taskResult.Data as IEnumerable<string>;

                        messages = items;

                        // An empty result is only logged; the caller's loop then has nothing to
                        // enqueue.
                        if (items == null || items.Count() == 0)
                        {
                            clog.Info($"Task executed with result data size is zero, skip to enqueue message.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clog.Error($"{Name} error occurs when polling queue messages.", ex);
            }
            return messages;
        }

        /// <summary>
        /// Stops further ticks; a poll task that has already started keeps running to its end.
        /// </summary>
        public void Stop()
        {
            _timer.Enabled = false;
            _timer.Stop();
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                // The handler is detached before the timer is disposed.
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Runs the same poll as a tick but only wraps the items in job messages and returns them.
        /// It derives no key, runs no duplicate check, enqueues nothing and does not commit the
        /// log. On an exception it logs the error, adds an Error entry to the passed message and
        /// returns an empty sequence.
        /// </summary>
        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var clog = context.NewChannelLog(message?.ID, Name);

            try
            {
                var messages = PollQueueMessages(ref clog);
                List<JobMessage> list = new List<JobMessage>();
                foreach (var str in messages)
                {
                    list.Add(JobMessage.NewArrive(str, null, Name, null, Core.Connectivity.ContentTypes.Json));
                }


                return list;

            }
            catch (Exception ex)
            {
                clog.Error($"{Name} error occurs when polling queue messages.", ex);
                message.IsExitKeyAdd("Error", $"[Error] : {Name} error occurs when polling queue messages.{ex}");
            }

            return Enumerable.Empty<JobMessage>();
        }
    }
}
