/*
 * Polls an HTTP endpoint on a timer and turns each response into job messages for the channel.
 * Every tick binds the task, fetches and asserts, and only when both succeed either splits the
 * payload into items at a configured path or sends it whole, enqueuing each as a JSON message with
 * a parsed external id. ExecutePolling runs the same fetch once for a given message and returns
 * the messages instead of enqueuing them. In debug mode it returns only the first item. A lock and
 * a per-instance flag stop overlapping ticks from running together.
 */
using System;
using System.Linq;
using System.Timers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.Http;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class HttpPollingListener : IPollingListener
    {
        /// <summary>
        /// Interval floor in seconds: a setting of 2 gives a 5000 ms timer, and 30 gives 30000 ms.
        /// </summary>
        private const int MinInterval = 5;
        /// <summary>
        /// Static, so one lock is shared by all instances, while the flag it guards belongs to each
        /// instance.
        /// </summary>
        private static readonly object _locker = new object();
        private readonly HttpTask _httpTask;
        private readonly Timer _timer = new Timer();
        private const int MaxInterval = 86400;
        private ChannelContext _context;
        private ILogger _log;
        private int? _channelId;
        /// <summary>
        /// Set under the lock when a tick begins and cleared in that tick's finally block.
        /// </summary>
        private bool _isProcessing;

        public HttpPollingListener(HttpSetting setting)
        {
            if (setting == null)
                throw new ArgumentNullException(nameof(setting));

            Setting = setting;
            _httpTask = new HttpTask(setting);
        }

        public string Name => "InBound.HttpPollingListener";
        public InBoundMethod Type => InBoundMethod.HttpPool;

        public HttpSetting Setting { get; }

        /// <summary>
        /// Start subscribes the tick handler each time it is called, and the timer raises Elapsed
        /// on thread-pool threads, so ticks can arrive while an earlier one is still running.
        /// </summary>
        public void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<ILogger>();
            _channelId = _context?.ChannelId;
            _log.Info($"{Name}: channel#{_channelId} starts.");

            _timer.Elapsed += Timer_Elapsed;
            _timer.Interval = Math.Max(Setting.Interval, MinInterval)*1000;
            _timer.Enabled = true;
            _timer.Start();

            _log.Info(
                $"{Name}: channel#{_channelId} pooling timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={Setting.Interval}s");
        }

        /// <summary>
        /// The check and set of _isProcessing happen under the lock, so when two ticks overlap,
        /// only one runs the fetch and the other logs and returns.
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Info($"{Name}: channel#{_channelId} timer ticks at {e.SignalTime}");
            lock (_locker)
            {
                if (_isProcessing)
                {
                    _log.Info($"{Name}: channel#{_channelId} skipped timer tick at {e.SignalTime}, still in processing.");
                    return;
                }

                _isProcessing = true;
            }

            var clog = _context.NewChannelLog(null, Name);
            try
            {
                // No incoming message exists on the timer path, so the task is bound with null
                // data.
                _httpTask.BindData(null);
                clog.Info($"{Name}: bind context data to http settings.");
                var fetchResults = await _httpTask.ExecuteAsync();
                clog.Log(fetchResults);
                var assertResults = _httpTask.Assert(fetchResults.Data, Setting.AssertScript);
                clog.Log(assertResults);

                // When the fetch or the assertion fails, nothing is enqueued for this tick; both
                // results are still written to the channel log.
                if (fetchResults.IsSuccess && assertResults.IsSuccess)
                {
                    var data = fetchResults.Data;

                    var enumeratedResults = _httpTask.EnumerateResult(data, Setting.EnumerateResultByPath, out var enumeratedData);
                    clog.Log(enumeratedResults);
                    // Each enumerated item becomes its own message, enqueued one after another
                    // with each enqueue awaited.
                    if (enumeratedResults.IsSuccess && enumeratedData.Any())
                    {
                        foreach (var itemData in enumeratedData)
                        {
                            var externalId = _httpTask.ParseExternalId(itemData, Setting.IdExpression);
                            clog.Info($"parsed ExternalId:{externalId}.");

                            var msg = JobMessage.NewArrive(Newtonsoft.Json.JsonConvert.SerializeObject(itemData), externalId: externalId, tag:Name);
                            await _context.EnqueueMessage(msg);
                            clog.Info($"channel#{_channelId} message enqueued.");
                        }
                    }
                    else
                    {
                        // Reached when enumeration fails or yields no items; the whole payload is
                        // then sent as one message.
                        var externalId = _httpTask.ParseExternalId(data, Setting.IdExpression);
                        var msg = JobMessage.NewArrive(
                            Newtonsoft.Json.JsonConvert.SerializeObject(data), externalId: externalId, tag: Name);
                        await _context.EnqueueMessage(msg);
                        clog.Info($"channel#{_channelId} message enqueued.");

                    }
                }

                return;
            }
            catch (Exception ex)
            {
                _log.Error($"{Name}: channel#{_channelId} error.", ex);
                clog.Error($"{Name}: channel#{_channelId} error.", ex);
                return;
            }
            finally
            {
                // Runs after errors too, so one failed fetch does not block later ticks.
                _isProcessing = false;
                _context.CommitLog(clog.ClogId).Forget(_log);
            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();

            }
        }

        public async Task Process(ChannelContext cxt, JobMessage message)
        {
        }

        /// <summary>
        /// Uses the given message's data for binding and returns the built messages without
        /// enqueuing them; the assertion result is logged, and the messages are built from the
        /// fetched data. Any exception is logged to the channel and an empty sequence is returned.
        /// </summary>
        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var clog = context.NewChannelLog(message?.ID, Name);
            clog.Info("RunOnce: start to run HttpPolling once.");
            try
            {
                // Reads message.Data, so a null message raises an exception here, which the catch
                // turns into an empty result.
                _httpTask.BindData(message.Data);
                _httpTask.SetDebugMode(isDebug);
                clog.Info($"{Name}: bind context data to http settings.");
                var fetchResults = await _httpTask.ExecuteAsync();
                clog.Log(fetchResults);
                var assertResults = _httpTask.Assert(fetchResults.Data, Setting.AssertScript);
                clog.Log(assertResults);

                var data = fetchResults.Data;
                if (data != null)
                {
                    if (!string.IsNullOrEmpty(Setting.EnumerateResultByPath))
                    {
                        var enumeratedResults = _httpTask.EnumerateResult(data, Setting.EnumerateResultByPath, out var enumeratedData);
                        clog.Log(enumeratedResults);
                        var count = enumeratedData.Count();
                        // In debug mode only the first enumerated item is returned, even when
                        // several were found.
                        if (enumeratedResults.IsSuccess && count > 0 && isDebug)
                        {
                            var first = enumeratedData.FirstOrDefault();
                            clog.Info(
                                $"running in debug mode, take the first from {count} items.");
                            string rawMsg = Newtonsoft.Json.JsonConvert.SerializeObject(first);
                            var externalId = _httpTask.ParseExternalId(first, Setting.IdExpression);
                            clog.Info("parsed ExternalId: " + externalId);
                            return new[] { JobMessage.NewArrive(rawMsg, message.Data, Name, externalId) };
                        }

                        // With an enumeration path set and zero items, control falls through to
                        // the empty result.
                        if (count > 0)
                        {
                            var msgs = new List<JobMessage>();
                            foreach (var item in enumeratedData)
                            {
                                string rawMsg = Newtonsoft.Json.JsonConvert.SerializeObject(item);
                                var externalId = _httpTask.ParseExternalId(item, Setting.IdExpression);
                                clog.Info("parsed ExternalId: " + externalId);
                                msgs.Add(JobMessage.NewArrive(rawMsg, message.Data, Name, externalId));
                            }

                            return msgs;
                        }
                    }
                    else
                    {
                        string rawMsg = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                        var externalId = _httpTask.ParseExternalId(data, Setting.IdExpression);
                        clog.Info("parsed ExternalId: " + externalId);
                        return new[] { JobMessage.NewArrive(rawMsg, message.Data, Name, externalId) };
                    }
                }
            }
            catch (Exception ex)
            {
               clog.Error("RunOnce: error run HttpPolling once.", ex);
            }

            return Enumerable.Empty<JobMessage>();
        }

        public void Stop()
        {
            // Only stops the timer; a tick already running goes on to its end.
            _timer.Enabled = false;
            _timer.Stop();
        }
    }
}
