/*
 * Keeps the set of live channels in step with the channel records held by the connectivity
 * service. Start loads every record on a background task, builds a channel through the factory for
 * each record marked Running, starts it and tracks it by ID in a concurrent dictionary, then arms
 * an optional periodic retention check. That dictionary is the shared state: the query methods,
 * the timer callback and Stop read it, and the handlers that NotifyChanged dispatches to change it
 * when a record is added, deleted, or has its status, inbound or outbound settings updated. Stop
 * halts the tracked channels and the timer.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class ConnectivityManager : IConnectivityManager, IChannelManager
    {
        IConnectivityService _connectivityService;
        ChannelFactory _channelFactory;
        ILogger _log;
        IConfiguration _configuration;
        /// <summary>
        /// Created only by Start, and only when the configured retention interval is above zero;
        /// Stop disposes it and sets it back to null.
        /// </summary>
        System.Threading.Timer _timer;
        /// <summary>
        /// Maps each channel ID to its started channel object; an entry means the manager treats
        /// that channel as running, and the entry is removed once the channel is stopped.
        /// </summary>
        private ConcurrentDictionary<int, IChannel> _runningChannels = new ConcurrentDictionary<int, IChannel>();

        public event EventHandler Started;
        public bool IsStarted { get; private set; }
        public event EventHandler Stopped;

        public IEnumerable<IChannel> GetRunningChannels()
        {
            // Copies the current values into a new list wrapped read-only, so callers get a
            // snapshot that later adds or removes do not change.
            return _runningChannels?.Values?.ToList()?.AsReadOnly();
        }

        /// <summary>
        /// Returns null rather than throwing when no channel with that ID is tracked.
        /// </summary>
        public IChannel GetRunningChannel(int id)
        {
            if (_runningChannels.TryGetValue(id, out var ch))
            {
                return ch;
            }
            return null;
        }
        /// <summary>
        /// Returns null when no channel is tracked at all, but otherwise a possibly empty sequence
        /// of exact Name matches, so callers must handle both results.
        /// </summary>
        public IEnumerable<IChannel> GetRunningChannelByName(string channelName)
        {
            if (_runningChannels.Any())
            {
                return this._runningChannels.Values.Where(c => c.Name == channelName);
            }
            return null;
        }

        /// <summary>
        /// The connectivity service, logger and factory are required, and a null for any of them
        /// throws ArgumentNullException; the configuration is stored as given and is read only when
        /// Start arms the retention timer.
        /// </summary>
        public ConnectivityManager(IConnectivityService connectivityService, ILogger log, ChannelFactory channelFactory, IConfiguration configuration)
        {
            _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
            _channelFactory = channelFactory ?? throw new ArgumentNullException(nameof(channelFactory));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _configuration = configuration;
        }

        /// <summary>
        /// Set while a background load is in progress, so a repeated Start call only logs and
        /// returns; the finally block clears it whether loading succeeds or fails.
        /// </summary>
        bool _isStarting;
        public void Start()
        {
            this._log.Info($"ConnectivityManager: attempts to start, now isStaring={_isStarting}");
            if (!_isStarting)
            {
                _isStarting = true;
                // Loading runs on a thread-pool task, so Start returns at once; callers learn that
                // channels are up through IsStarted and the Started event.
                Task.Run(async () =>
                    {
                    try
                    {
                        this._log.Info($"ConnectivityManager: start to load channels from db.");
                        var channelInstances = await this.QueryAllChannels();
                        this._log.Info($"ConnectivityManager: loaded {channelInstances.Count()} from db.");

                        // Only records whose stored status is Running are started; the rest stay
                        // untracked until a status change arrives through NotifyChanged.
                        foreach (var channelIns in channelInstances.Where(c => c.Status == ChannelStatus.Running))
                        {
                            try
                            {
                                var channel = _channelFactory.CreateChannel(channelIns);
                                // Start runs first, and TryAdd is reached only when Start returns
                                // true, so a channel whose Start returns false is neither tracked
                                // nor given the Error status.
                                if (await channel.Start() && _runningChannels.TryAdd(channel.ID, channel))
                                {
                                    this._log.Info($"[{channel.ID}-{channel.Name}] Started.");
                                }
                                // The 2000 ms pause follows each attempt that does not throw, so
                                // with five Running records the loop takes at least 10 seconds
                                // before Started is raised; a throwing attempt skips the pause.
                                await Task.Delay(2000);
                            }
                            catch (Exception ex)
                            {
                                // A throw while creating or starting a channel writes its message
                                // and the Error status back to the record through the service, and
                                // the loop moves on to the next record; if that update itself
                                // throws, the outer catch ends the whole load.
                                channelIns.Error = ex.Message;
                                channelIns.Status = ChannelStatus.Error;
                                await _connectivityService.UpdateChannel(channelIns);
                                this._log.Error($"[{channelIns.ID}-{channelIns.Name}] Failed to start.");
                                this._log.Error(ex);
                            }
                        }
                        // A value of zero or less leaves the retention timer off.
                        var retentionCheckIntervalMinutes = _configuration.GetIntValue("ChannelMessage.RetentionCheckIntervalMinutes");
                        if (retentionCheckIntervalMinutes > 0)
                        {
                            // The first check runs after 5000 ms, then once per interval in
                            // milliseconds: a setting of 30 gives 60000 × 30 = 1,800,000 ms.
                            _timer = new System.Threading.Timer(TimerCalled, null, 5000, 60000 * retentionCheckIntervalMinutes);
                        }
                        this._log.Info($"ConnectivityManager: {this._runningChannels.Count} channels are now RUNNING.");
                        // IsStarted is set before Started is raised, so handlers already see it as
                        // true; neither step is reached when the load throws.
                        this.IsStarted = true;
                        this.Started?.Invoke(this, new EventArgs());
                        }
                        catch (Exception ex)
                    {
                        this._log.Error("ConnectivityManager: error to start channels.", ex);
                        throw;
                        }
                        finally
                    {
                        _isStarting = false;
                    }

                });
            }

        }

        /// <summary>
        /// Runs on each timer tick over an array copy of the tracked channels, so channels added or
        /// removed during a pass are not seen until the next tick. The catch matters because the
        /// method is async void, and a throw from one channel ends the pass for the channels after
        /// it.
        /// </summary>
        private async void TimerCalled(object state)
        {
            try
            {
                _log.Info("CheckMessageRetention Started.");
                var channels = _runningChannels?.Values?.ToArray();
                if (channels is null || channels.Length == 0)
                {
                    _log.Info("CheckMessageRetention End with no running channel.");
                    return;
                }
                foreach (var item in channels)
                {
                    _log.Info($"CheckMessageRetention ChannelId:{item.ID}.");
                    await item.CheckMessageRetention();
                }
                _log.Info("CheckMessageRetention End.");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        public async Task Stop()
        {
            try
            {
                // Each channel is removed from the dictionary once stopped, and a throw from one
                // channel leaves later ones running and the timer alive.
                foreach (var ch in _runningChannels?.Values)
                {
                    await ch.Stop(ch.ID);
                    _runningChannels.TryRemove(ch.ID, out _);
                }
                // Reached only after every channel has stopped without throwing; the timer is then
                // disposed and cleared, so a later Start can arm a new one.
                _timer?.Dispose();
                _timer = null;
                IsStarted = false;
                Stopped?.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown; in that case IsStarted keeps its value and
                // Stopped is not raised.
                _log.Error("Error stopping channels", ex);
            }
        }

        /// <summary>
        /// Routes a change in a channel record to the matching handler; an action not listed in the
        /// switch does nothing. Any handler exception is logged with the action and ID and then
        /// rethrown to the caller.
        /// </summary>
        public async Task NotifyChanged(ChannelChangeAction action, int channelId, object instance)
        {
            this._log.Info($"ConnectivityManager: NotifyChanged({action}), channel#{channelId}");
            try
            {
                switch (action)
                {
                    case ChannelChangeAction.ChannelAdded: await OnChannelAdded(channelId, instance); break;
                    case ChannelChangeAction.ChannelDeleted: await OnChannelDeleted(channelId); break;
                    case ChannelChangeAction.ChannelStatusUpdated: await OnChannelStatusUpdated(channelId, instance); break;
                    case ChannelChangeAction.ChannelInBoundUpdated: await OnChannelInBoundUpdated(channelId, instance); break;
                    case ChannelChangeAction.ChannelOutBoundUpdated: await OnChannelOutBoundUpdated(channelId, instance); break;
                }
            }
            catch (Exception ex)
            {
                this._log.Error($"ConnectivityManager: NotifyChanged({action}) ERROR, channel#{channelId}", ex);
                throw;
            }
        }


        /// <summary>
        /// Reconciles tracking with the new status: a Running record that is not tracked is
        /// created, started and tracked, and a tracked channel whose record has any other status is
        /// stopped and removed. The other two combinations do nothing, and a null or
        /// non-ChannelInstance argument throws.
        /// </summary>
        async Task OnChannelStatusUpdated(int channelId, object instance)
        {
            var channelInstance = instance as ChannelInstance;
            var isRunning = _runningChannels.TryGetValue(channelId, out var channel);
            if (channelInstance != null)
            {
                if (channelInstance.Status == ChannelStatus.Running)
                {
                    if (!isRunning)
                    {
                        try
                        {
                            channel = _channelFactory.CreateChannel(channelInstance);
                            // A false Start result and an ID already present in the dictionary
                            // both lead to the throw below, which the catch logs and rethrows to
                            // NotifyChanged.
                            if (await channel.Start() && _runningChannels.TryAdd(channelId, channel))
                            {
                                this._log.Info($"ConnectivityManager: channel#{channelId} is Started.");
                            }
                            else
                            {
                                throw new Exception("failed to start the channel " + channel.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            this._log.Error(ex);
                            throw;
                        }
                    }
                }
                else
                {
                    if (isRunning)
                    {
                        // The channel is stopped before it is removed, so the entry stays visible
                        // until the channel has actually stopped.
                        await channel.Stop(channelId);
                        _runningChannels.TryRemove(channelId, out channel);
                        this._log.Info($"ConnectivityManager: channel#{channelId} is Stopped.");
                    }
                }
            }
            else
            {
                throw new Exception($"the channel#{channelId} is not found.");
            }
        }

        /// <summary>
        /// Handles a newly created record: only a Running record gets a channel, and if its ID is
        /// already tracked TryAdd fails and nothing is started. The closing log line is written for
        /// every non-null record, whatever its status.
        /// </summary>
        async Task OnChannelAdded(int channelId, object instance)
        {
            var channelInstance = instance as ChannelInstance;
            if (channelInstance != null)
            {
                if (channelInstance.Status == ChannelStatus.Running)
                {
                    var channel = _channelFactory.CreateChannel(channelInstance);
                    // Here the channel is tracked before it starts, and is removed again if Start
                    // returns false or throws.
                    if (_runningChannels.TryAdd(channelId, channel))
                    {
                        bool started = false;
                        try
                        {
                            started = await channel.Start();
                        }
                        finally
                        {
                            if (!started)
                            {
                                _runningChannels.TryRemove(channelId, out _);
                            }
                        }
                        // A throw from Start propagates to NotifyChanged after the finally block,
                        // so this success log is written only when Start returned true.
                        if (started)
                        {
                            this._log.Info($"ConnectivityManager: a new channel#{channelId} is Added and Started.");
                        }
                    }
                }
                this._log.Info($"ConnectivityManager: a new channel#{channelId} is Added. status={channelInstance.Status}");
            }
            else
            {
                throw new Exception($"ConnectivityManager: the channel#{channelId} is not found.");
            }
        }

        /// <summary>
        /// Applies new outbound settings by stopping the tracked channel, swapping in a processor
        /// built from the record's OutBound data and starting the channel again; nothing happens
        /// unless the channel is tracked and the record is still Running.
        /// </summary>
        async Task OnChannelOutBoundUpdated(int channelId, object instance)
        {
            var channelInstance = instance as ChannelInstance;
            var isRunning = _runningChannels.TryGetValue(channelId, out var channel);
            if (channelInstance != null)
            {
                if (channelInstance.Status == ChannelStatus.Running)
                {
                    if (isRunning)
                    {
                        await channel.Stop(channelId);
                        channel.OutBound = _channelFactory.CreateOutBoundProcessor(channelInstance.OutBound);
                        await channel.Start();
                        this._log.Info($"ConnectivityManager: channel#{channelId} is Restarted with new OutBound setting.");
                    }
                }
            }
            else
            {
                throw new Exception($"the channel#{channelId} is not found.");
            }
        }

        /// <summary>
        /// Follows the same stop, swap and start sequence as the outbound handler, but replaces the
        /// InBound listener with one built from the record's InBound data.
        /// </summary>
        async Task OnChannelInBoundUpdated(int channelId, object instance)
        {
            var channelInstance = instance as ChannelInstance;
            var isRunning = _runningChannels.TryGetValue(channelId, out var channel);

            if (channelInstance != null)
            {
                if (channelInstance.Status == ChannelStatus.Running)
                {
                    if (isRunning)
                    {
                        await channel.Stop(channelId);
                        channel.InBound = _channelFactory.CreateInBoundListener(channelInstance.InBound);
                        await channel.Start();
                        this._log.Info($"ConnectivityManager: channel#{channelId} is Restarted with new InBound setting.");
                    }
                }
            }
            else
            {
                throw new Exception($"the channel#{channelId} is not found.");
            }
        }

        /// <summary>
        /// An ID that is not tracked is ignored, so deleting a record whose channel is not running
        /// does nothing here.
        /// </summary>
        async Task OnChannelDeleted(int channelId)
        {
            if (_runningChannels.TryGetValue(channelId, out var channel))
            {
                await channel.Stop(channelId);
                _runningChannels.TryRemove(channelId, out channel);
                this._log.Info($"ConnectivityManager: channel#{channelId} is Stopped and Deleted.");
            }
        }

        /// <summary>
        /// Wraps the service's GetAllChannels for Start's initial load.
        /// </summary>
        async Task<IEnumerable<ChannelInstance>> QueryAllChannels()
        {
            return await _connectivityService.GetAllChannels();
        }

        async Task<ChannelInstance> QueryChannel(int channelId)
        {
            return await _connectivityService.GetChannel(channelId);
        }
    }
}
