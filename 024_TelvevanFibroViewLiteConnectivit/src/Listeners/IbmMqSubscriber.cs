/*
 * Polls an IBM MQ queue on a timer and enqueues each string read from it as a job message with the
 * MqApi content type. PollQueueMessages checks that the get task can run, runs it, and returns the
 * strings it yields, or an empty sequence on failure. Process parses a message's raw text with the
 * configured handler into the message data. Execute runs one message: it polls the queue for input
 * when the message has no raw text, then calls Process.
 */
using System;
using System.Collections.Generic;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using System.Threading.Tasks;
using System.Timers;
using Telvevan.FibroViewLite.Connectivity.Tasks.MQ;
using System.Linq;
using Telvevan.FsConnect.OpenAPI.Connectivity;
using IBM.WMQ;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class IbmMqSubscriber : IInBoundListener
    {
        private ChannelContext _context;

        private ILogger _log;

        private IbmMqGetTask _task;

        private IMessageHandler _messageHandler;
        private const int MinInterval = 5;
        private const int MaxInterval = 86400;

        public string Name => "InBound.IbmMqSubscribler";
        public InBoundMethod Type => InBoundMethod.IbmMqSubscriber;

        public IbmMqConnectionSetting Setting { get; }

        private readonly Timer _timer = new Timer();

        /// <summary>
        /// Throws when the setting or its MessageHandler is null, so Process can always call the
        /// handler.
        /// </summary>
        public IbmMqSubscriber(IbmMqConnectionSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _task = new IbmMqGetTask(Setting);
            _messageHandler = Setting.MessageHandler ?? throw new ArgumentNullException(nameof(Setting.MessageHandler));
        }

        public void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<ILogger>();


            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");
            _timer.Elapsed += Timer_Elapsed;
            // Same floor as the HTTP poller: an interval under 5 seconds becomes 5000 ms.
            _timer.Interval = Math.Max(Setting.Interval, MinInterval) * 1000;
            _timer.Enabled = true;
            _timer.Start();

            _log.Info(
                $"{Name}: timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={Setting.Interval}s");
        }

        /// <summary>
        /// Each tick starts a new task with no guard against overlap, so a slow poll can run
        /// alongside the next one. Messages are enqueued one by one with each enqueue awaited, and
        /// the log is committed at the end; an exception while enqueueing ends the task before the
        /// commit.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Info($"{Name}: timer ticks at {e.SignalTime}");

            Task.Run(async () =>
            {
                var clog = _context.NewChannelLog(null, Name);
                var messages = PollQueueMessages(ref clog);
                foreach (var item in messages)
                {
                    var msg = JobMessage.NewArrive(item, tag: Name, contentType: Core.Connectivity.ContentTypes.MqApi);
                    await _context.EnqueueMessage(msg);
                }
                await _context.CommitLog(clog.ClogId);
            }).Forget(_log);
        }

        /// <summary>
        /// Parsed fields are merged into existing data without overwriting it; an ExternalId key,
        /// when present, sets the message id, taken as text.
        /// </summary>
        public async Task Process(ChannelContext cxt, JobMessage message)
        {
            var rawMsg = message?.RawMessage;

            // Null, empty or whitespace raw text leaves the message unchanged.
            if (!string.IsNullOrWhiteSpace(rawMsg))
            {
                var parsed = _messageHandler.Parse(rawMsg);
                if (message.Data == null)
                {
                    message.Data = new MessageData(parsed);
                }
                else
                {
                    message.Data.Merge(parsed, false);
                }

                if (parsed.ContainsKey("ExternalId"))
                {
                    message.ExternalId = $"{parsed["ExternalId"]}";
                }
            }
        }

        /// <summary>
        /// A message with raw text is processed as it stands; otherwise the queue is polled and
        /// only the first string is used, and the rest of that poll is not enqueued here.
        /// </summary>
        public async Task Execute(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var clog = context.NewChannelLog(message?.ID, Name);


            // message is allowed to be null here; a new job message is then created for the polled item.
            if (string.IsNullOrWhiteSpace(message?.RawMessage))
            {
                //当未传入指定的识别码时
                clog.Info($"no input RawMessage, start to polling queue messages from IBM MQ.");
                var messages = PollQueueMessages(ref clog);

                var firstItem = messages.FirstOrDefault();

                if (firstItem != null)
                {
                    clog.Info($"got {messages.Count()} queue messages from polling, take the first one to run.");
                    // A null message is replaced by a new one built from the first string; an
                    // existing message gets its raw text and tag overwritten instead.
                    message = message ?? JobMessage.NewArrive(firstItem, tag: Name, contentType: Core.Connectivity.ContentTypes.MqApi);
                    message.RawMessage = firstItem;
                    message.Tag = Name;
                }
                else
                {
                    // With no polled message, Process then receives the original message, which
                    // may be null or have blank raw text, and leaves it unchanged.
                    clog.Info($"got NO queue messages from polling.");
                }

            }
            else
            {
                clog.Info(
                    $"start to take input RawMessage as queue message to run, skip polling.");
            }
            await Process(context, message);
        }

        /// <summary>
        /// Never throws: a failed check, a failed execute, data that is not a string sequence, or
        /// an exception all result in an empty sequence, and each case is logged to the channel
        /// log.
        /// </summary>
        private IEnumerable<string> PollQueueMessages(ref IClog clog)
        {
            var messages = Enumerable.Empty<string>();
            try
            {
                var canRun = _task.CanExecute();
                clog.Log(canRun);

                if (canRun.IsSuccess)
                {
                    clog.Info($"{Name}: TaskCanExecute, then start to Execute.");
                    var etr = _task.Execute();
                    clog.Log(etr);
                    if (etr.IsSuccess)
                    {
                        // The as cast gives null for any other data type, which is treated like an
                        // empty result.
                        var messageList = etr.Data as IEnumerable<string>;
                        messages = messageList ?? Enumerable.Empty<string>();
                        if (messageList == null || messageList.Count() == 0)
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

        public void Stop()
        {
            // Only stops the timer; tasks started by earlier ticks keep running until they end.
            _timer.Enabled = false;
            _timer.Stop();
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
            }
        }
    }
}
