/*
 * Polls an OAuth-protected event service for check-in records and turns each record into a
 * JobMessage. A timer started by Start fires Timer_Elapsed, which uses a lock and a flag so only
 * one background poll runs at a time, and skips the tick while the channel queue is too full. The
 * background poll enqueues the messages itself, while ExecutePolling returns them to its caller
 * instead. Both paths go through PollingESCloudWorklists, which caches the discovery document and
 * access token in fields across calls.
 */
using IdentityModel.Client;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Telvevan.Core.Connectivity;
using Timer = System.Timers.Timer;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class ESCloudWorklistSettings
    {
        public ESCloudWorklistSettings()
        {
        }

        public string ESCloudAuthority { get; set; }

        /// <summary>
        /// Polling period in seconds; Start raises values below MinInterval to MinInterval before
        /// converting to milliseconds.
        /// </summary>
        public int Interval { get; set; }

        public int CallingInterval { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Url { get; set; }

        public string CallingUrl { get; set; }

        public string Device { get; set; }


        /// <summary>
        /// OAuth scope requested with the client-credentials token unless configuration overrides
        /// it.
        /// </summary>
        public string Scope { get; set; } = "event_api";
    }

    public class ESCloudWorklistListener : IPollingListener
    {
        private ESCloudWorklistSettings _settings;

        private ChannelContext _context;

        private Core.ILogger _log;

        private object _lockObj = new object();

        /// <summary>
        /// True while a background poll is running; read and written only under _lockObj so timer
        /// ticks cannot start overlapping polls.
        /// </summary>
        private bool _isProcessing;

        DiscoveryDocumentResponse _disco;

        TokenResponse _tokenResponse;

        /// <summary>
        /// UTC time after which the cached token is treated as stale; the default DateTime value
        /// counts as already expired.
        /// </summary>
        DateTime _tokenExpired;

        /// <summary>
        /// Queue length above which a timer tick is skipped, so polling pauses while earlier
        /// messages are still waiting.
        /// </summary>
        const int THRESHOLD = 100;

        const int MinInterval = 5;
        public ESCloudWorklistListener(ESCloudWorklistSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }


        public string Name => "ESCloudWorklistListener";

        public InBoundMethod Type => InBoundMethod.ESCloud;

        private readonly Timer _timer = new Timer();

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
            }
        }

        /// <summary>
        /// Runs one poll and returns the messages to the caller. It returns null both when nothing
        /// is found and when polling fails; on failure the error text is also stored on the
        /// incoming message.
        /// </summary>
        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var logCache = context.NewChannelLog(null, Name);
            try
            {
                var dicts = await this.PollingESCloudWorklists(_settings, logCache);
                if (dicts != null && dicts.Any())
                {
                    var msgs = new List<JobMessage>();
                    foreach (var dic in dicts)
                    {
                        var json = JsonConvert.SerializeObject(dic);
                        MessageData data = new MessageData(dic);
                        var m = JobMessage.NewArrive(json, data, Name);
                        // The record's "id" value, when present and non-null, becomes the
                        // message's ExternalId.
                        if (data.TryGetValue("id", out dynamic id) && id != null)
                        {
                            m.ExternalId = id.ToString();
                        }
                        msgs.Add(m);
                    }

                    return msgs;
                }
            }
            catch (Exception ex)
            {
                logCache.Error(ex);

                message.IsExitKeyAdd("Error", $"[Error]: {ex}");
                _log?.Error("error occured during ESCloud pooling", ex);
            }
            finally
            {
                // Committed in finally, so the channel log is saved whether the poll found
                // records, found none or threw.
                await context.CommitLog(logCache.ClogId);
            }
            return null;
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
        }

        /// <summary>
        /// Must run before the first tick, because Timer_Elapsed and DoPollingToEnqueue use the
        /// context and logger set here.
        /// </summary>
        public void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = context.Container.Resolve<Core.ILogger>();

            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");

            _timer.Elapsed += Timer_Elapsed;
            // Interval is in seconds with a floor of five: a setting of 2 gives 5000 ms, a setting
            // of 30 gives 30000 ms.
            _timer.Interval = Math.Max(_settings.Interval, MinInterval) * 1000;
            _timer.Enabled = true;
            _timer.Start();

            _log.Info($"{Name}: pooling timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={_settings.Interval}s");
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _log.Info($"{Name}: timer ticks at {e.SignalTime}");

            // The busy check, queue check and setting of the flag happen in one lock, so two ticks
            // cannot both see the flag as false.
            lock (this._lockObj)
            {
                if (this._isProcessing)
                {
                    _log.Info($"{Name}: timer skipped at {e.SignalTime}, still in processing");
                    return;
                }

                int count = _context.GetQueueCount();
                if (count > THRESHOLD)
                {
                    _log.Info($"{Name}: timer skipped at {e.SignalTime}, too many messages in queue {count}, THRESHOLD:{THRESHOLD}");
                    return;
                }

                this._isProcessing = true;
            }
            // Fire-and-forget, so the timer thread returns at once; DoPollingToEnqueue clears the
            // flag when it finishes.
            _ = Task.Run(DoPollingToEnqueue);
        }

        /// <summary>
        /// Background counterpart of ExecutePolling that pushes each record into the channel queue
        /// instead of returning it. Errors go only to the logger, and the finally block always
        /// releases the busy flag so later ticks can poll again.
        /// </summary>
        private async Task DoPollingToEnqueue()
        {
            try
            {
                var logCache = _context.NewChannelLog(tag: Name);
                var dicts = await this.PollingESCloudWorklists(_settings, logCache);

                foreach (var dic in dicts)
                {
                    var json = JsonConvert.SerializeObject(dic);
                    MessageData data = new MessageData(dic);
                    var m = JobMessage.NewArrive(json, data, Name);
                    if (data.TryGetValue("id", out dynamic id) && id != null)
                    {
                        m.ExternalId = id.ToString();
                    }
                    await _context.EnqueueMessage(m);
                }

                await _context.CommitLog(logCache.ClogId);
            }
            catch (Exception ex)
            {
                _log.Error("error occured during ESCloud pooling", ex);
            }
            finally
            {
                lock (this._lockObj)
                {
                    this._isProcessing = false;
                }
            }
        }

        public async Task<IEnumerable<IDictionary<string, object>>> PollingESCloudWorklists(ESCloudWorklistSettings settings, IClog logger = null)
        {
            try
            {
                // This client, with a 60-second timeout, is used only for discovery and token
                // requests.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    // Discovery runs on the first call and again after a failed attempt, because
                    // an error result stays in _disco and fails this check next time.
                    if (_disco == null || _disco.IsError)
                    {
                        _disco = await client.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
                        {
                            Address = settings.ESCloudAuthority,
                            Policy = new DiscoveryPolicy
                            {
                                Authority = _settings.ESCloudAuthority,
                                RequireHttps = true,
                                RequireKeySet = true
                            }
                        });

                        if (_disco?.IsError ?? false)
                        {
                            throw _disco.Exception;
                        }
                    }

                    // A new token is requested when none is cached, the last request failed, or
                    // the refresh time has passed.
                    if (_tokenResponse == null || _tokenResponse.IsError || TokenExpired())
                    {
                        var c = new ClientCredentialsTokenRequest();
                        c.Address = _disco.TokenEndpoint;
                        c.ClientId = settings.ClientId;
                        c.ClientSecret = settings.ClientSecret;
                        c.GrantType = "client_credentials";
                        c.Scope = settings.Scope;


                        _tokenResponse = await client.RequestClientCredentialsTokenAsync(c);

                        if (_tokenResponse?.IsError ?? false)
                        {
                            // Uses the library's exception when present, otherwise builds one from
                            // the OAuth error and description.
                            throw _tokenResponse.Exception ?? new InvalidOperationException($"{_tokenResponse.Error}: {_tokenResponse.ErrorDescription}");
                        }

                        // Refreshes ten minutes early: an ExpiresIn of 3600 gives a refresh after
                        // 3000 seconds, while a lifetime of 600 seconds or less makes every call
                        // fetch a new token.
                        _tokenExpired = DateTime.UtcNow.AddSeconds(_tokenResponse.ExpiresIn - 600);
                    }

                    using (var newClient = new HttpClient())
                    {
                        newClient.SetBearerToken(_tokenResponse.AccessToken);

                        //get started events
                        var eventUrl = settings.Url;

                        // Default paging and status filter are added only when the configured URL
                        // has no query string of its own.
                        if (eventUrl.IndexOf('?') == -1)
                        {
                            eventUrl += "?page=1&pageSize=100&status=Started";
                        }

                        // The URL now always contains '?', so the device code is joined with '&'.
                        if (!string.IsNullOrEmpty(settings.Device) && eventUrl.IndexOf("code=") == -1)
                        {
                            eventUrl += $"&code={settings.Device}";
                        }

                        var response = await newClient.GetAsync(eventUrl);
                        response.EnsureSuccessStatusCode();

                        var evData = JsonConvert.DeserializeObject<EventResponse>(await response.Content.ReadAsStringAsync());
                        if (evData.Data != null && evData.Data.Any())
                        {
                            var checkIns = new List<IDictionary<string, object>>();
                            foreach (var eve in evData.Data)
                            {
                                try
                                {
                                    // Filters again on status, because a configured URL with its
                                    // own query string may not ask only for started events.
                                    if (eve.Status == "Started")
                                    {
                                        // Keeps only the path before the query. The '?' is always
                                        // present because either the configured URL had one or the
                                        // default query was appended.
                                        var url = eventUrl.Substring(0, eventUrl.IndexOf('?'));
                                        url = url.TrimEnd('/') + $"/{eve.Id}/participations/checkin";

                                        if (!string.IsNullOrEmpty(settings.Device) && url.IndexOf("code=") == -1)
                                        {
                                            url = url + $"?code={settings.Device}";
                                        }
                                        response = await newClient.GetAsync(url);
                                        response.EnsureSuccessStatusCode();

                                        var json = await response.Content.ReadAsStringAsync();
                                        bool once = false;
                                        var objs = JsonConvert.DeserializeObject<IEnumerable<IDictionary<string, object>>>(json);
                                        // Records are tagged with the device and event only when a
                                        // device is configured.
                                        if (objs != null && !string.IsNullOrEmpty(settings.Device))
                                        {
                                            foreach (var obj in objs)
                                            {
                                                // Newtonsoft fills IDictionary<string, object> with
                                                // a Dictionary, so Add throws if the record already
                                                // has this key, and the catch below then drops that
                                                // event's check-ins.
                                                obj.Add("TargetDevice", settings.Device);
                                                if (!once)
                                                {
                                                    obj.Add("EventId", eve.Id);
                                                }
                                            }
                                        }
                                        checkIns.AddRange(objs);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one event is logged as a warning and skipped,
                                    // so the remaining events are still processed.
                                    logger?.Warn(ex);
                                }
                            }

                            return checkIns;
                        }

                    }
                }
                // Reached when the event list is empty or missing; callers receive an empty
                // sequence rather than null.
                return Enumerable.Empty<IDictionary<string, object>>();
            }
            catch (Exception e)
            {
                logger?.Error(e);
                // Rethrown after logging so ExecutePolling or DoPollingToEnqueue can handle the
                // failure their own way.
                throw;
            }
        }

        private bool TokenExpired()
        {
            return _tokenExpired <= DateTime.UtcNow;
        }

        /// <summary>
        /// Stops future ticks only; a poll already running in the background still completes and
        /// enqueues its messages.
        /// </summary>
        public void Stop()
        {
            _timer.Enabled = false;
            _timer.Stop();
        }
    }

    public class EventDto
    {
        public string Id { get; set; }

        public string Status { get; set; }

        public DateTimeOffset? CreatedAt { get; set; }

        public DateTimeOffset? StartAt { get; set; }

        public DateTimeOffset? EndAt { get; set; }
    }

    /// <summary>
    /// Shape of the event list response; only Data is read, and a missing Data makes the poll
    /// return no records.
    /// </summary>
    public class EventResponse
    {
        public IEnumerable<EventDto> Data { get; set; }
    }
}
