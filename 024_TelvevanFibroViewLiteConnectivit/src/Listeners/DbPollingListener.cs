/*
 * Polls a database for rows through one shared RunSqlTask and turns each row into a JSON
 * JobMessage for the channel, either on a System.Timers timer or through a Quartz job. Start picks
 * the mode from Setting.PollingType and must run before any tick, because ticks use the context
 * and logger it stores. Timer ticks, the Quartz job's data map and the on-demand ExecutePolling
 * and Execute calls all reach the same task. On the timer and on-demand paths that happens through
 * PollingDataRows, which sets the SQL parameters, runs the query and copies back the task's Error
 * entry. A processing flag guarded by a lock keeps timer runs from overlapping.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Newtonsoft.Json;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Quartz;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class DbPollingListener : IPollingListener
    {
        ChannelContext _context;
        ILogger _log;
        private readonly Timer _timer = new Timer();
        const int MinInterval = 5;
        /// <summary>
        /// Created once in the constructor and also handed to the Quartz job, so every polling path
        /// runs the same task instance and its SqlParameters.
        /// </summary>
        RunSqlTask _task { get; set; }
        /// <summary>
        /// True from the moment a tick claims the run until its background task finishes. It is
        /// read and written only under _lockObj.
        /// </summary>
        private bool _isProcessing;
        public string Name => "InBound.DbPollingListener";

        public InBoundMethod Type => InBoundMethod.Database;
        public DbConnectionSetting Setting { get; }
        const int MaxInterval = 3600 * 24;
        private object _lockObj = new object();

        public DbPollingListener(DbConnectionSetting setting)
        {
            Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _task = new RunSqlTask(Setting);
        }

        public void Start(ChannelContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _log = _log ?? context.Container.Resolve<Core.ILogger>();
            _log.Info($"{Name}: starts, channelId={context?.ChannelId}");

            // A PollingType other than TimerInterval or Quartz starts nothing, and the listener
            // then answers only ExecutePolling and Execute calls.
            if (Setting.PollingType == PollingType.TimerInterval)
            {
                DbPollingJobs.DeleteRunningDBQuartzJob(context.ChannelId, _log);
                _timer.Elapsed += Timer_Elapsed;
                // Setting.Interval is in seconds and is raised to at least MinInterval: 2 gives
                // 5000 ms, and 60 gives 60000 ms.
                _timer.Interval = Math.Max(Setting.Interval, MinInterval) * 1000;
                _timer.Enabled = true;
                _timer.Start();

                _log.Info($"{Name}: pooling timer starts, TimerInterval={_timer.Interval}ms, SetttingIntervel={Setting.Interval}s");
            }
            else if (Setting.PollingType == PollingType.Quartz)
            {
                StartQuartzJob(context.ChannelId);
            }
        }

        private void StartQuartzJob(int channelId)
        {
            try
            {
                // The context, logger, shared task and settings travel to the Quartz job in its
                // data map under these keys.
                var dataMap = new JobDataMap();
                dataMap.Put("_context", _context);
                dataMap.Put("_log", _log);
                dataMap.Put("_task", _task);
                dataMap.Put("_setting", Setting);
                // Job and trigger names carry the channel id, so each channel gets its own job in
                // group dbGroup: channel 7 gives dbPolingJobs_7 and dbPolingTrigger_7.
                QuartzBase.StartQuartzJob<DbPollingJobs>(Setting.QuartzExpression, $"dbPolingJobs_{channelId}", $"dbPolingTrigger_{channelId}", "dbGroup", dataMap, _log);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so Start returns normally even when no job
                // was scheduled.
                _log.Error("error StartQuartzJob db pooling", e);
            }
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The check and the set happen together under the lock, so two ticks firing close
            // together cannot both see false. A tick that finds a run in progress is skipped, not
            // queued.
            lock (_lockObj)
            {
                if (_isProcessing)
                {
                    _log.Info($"{Name}: timer skipped at {e.SignalTime}, still in processing");
                    return;
                }
                // Set before Task.Run, so the flag is already true for the next tick even if the
                // background task has not started yet.
                _isProcessing = true;
            }
            _log.Info($"{Name}: timer ticks at {e.SignalTime}");
            // The query runs on the thread pool so the timer thread returns at once. The finally
            // block below is the only place that releases the flag.
            Task.Run(async () =>
            {
                try
                {
                    // A new channel log is opened for each tick and committed only after all rows
                    // have been enqueued.
                    var clog = _context.NewChannelLog(null, Name);
                    // Timer runs pass an empty MessageData, so the task's SqlParameters are
                    // replaced with an empty set. The Error entry is written into this object,
                    // which is not used again.
                    var newData = new Core.Connectivity.MessageData();
                    var rows = PollingDataRows(ref clog, newData);
                    foreach (var row in rows)
                    {
                        // Each row becomes its own message, with the row serialized as JSON. A row
                        // with an ExternalId column also sets the message's ExternalId: a value of
                        // 123 gives "123".
                        var msg = JobMessage.NewArrive(JsonConvert.SerializeObject(row), null, Name, null, Core.Connectivity.ContentTypes.JSON);
                        if (row.ContainsKey("ExternalId"))
                        {
                            msg.ExternalId = $"{row["ExternalId"]}";
                        }
                        await _context.EnqueueMessage(msg);
                    }

                    await _context.CommitLog(clog.ClogId);
                }
                catch (Exception ex)
                {
                    _log.Error("error occured during db pooling", ex);
                    // The exception is logged and rethrown inside the task, and the finally block
                    // still clears the flag so later ticks are not blocked.
                    throw;
                }
                finally
                {
                    lock (_lockObj)
                    {
                        _isProcessing = false;
                    }
                }
            });
        }

        /// <summary>
        /// Passes data, when given, to the task as SQL parameters and copies the task's "Error"
        /// entry back into it. Returns an empty list on failure or when no rows come back, and
        /// logs exceptions instead of rethrowing them.
        /// </summary>
        private IList<IDictionary<string, object>> PollingDataRows(ref IClog clog, IDictionary<string, object> data)
        {
            var dataRows = new List<IDictionary<string, object>>();
            try
            {
                // CanExecute gates the run. When it fails, its result is only logged and an empty
                // list comes back.
                ITaskResult taskCanRun = _task.CanExecute();
                clog.Log(taskCanRun);
                if (taskCanRun.IsSuccess)
                {
                    clog.Info($"{Name}: TaskCanExecute, then start to Execute.");
                    ITaskResult result;
                    // The task is shared with the timer, the Quartz job and the API calls, so its
                    // parameters are set and used under its lock.
                    lock (_task)
                    {
                        if (data != null)
                        {
                            // Null data leaves the task's previous SqlParameters in place, which
                            // another caller may have set.
                            _task.SqlParameters = data;
                        }

                        result = _task.Execute();
                        clog.Log(result);
                        if (data?.ContainsKey("Error") == true)
                        {
                            data["Error"] = _task.SqlParameters["Error"];
                        }
                        else if (data != null)
                        {
                            data.Add("Error", _task.SqlParameters["Error"]);
                        }
                    }
                    // The result is examined outside the lock. Only a read-only collection of row
                    // dictionaries with at least one row is kept; any other Data shape counts as
                    // no rows.
                    if (result.IsSuccess)
                    {
                        if (result.Data is IReadOnlyCollection<IDictionary<string, object>> dataRowsResult && dataRowsResult.Count > 0)
                        {
                            dataRows.AddRange(dataRowsResult);
                        }
                        else
                        {
                            clog.Info("executed result data size is zero, skip to enqueue message.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clog.Error($"{Name} error occurs when polling data rows.", ex);
            }
            return dataRows;
        }

        public void Stop()
        {
            // Stop affects only the timer, not a scheduled Quartz job.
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

        /// <summary>
        /// Completes without touching the message.
        /// </summary>
        public async Task Process(ChannelContext cxt, JobMessage message)
        {

        }

        [Obsolete]
        public async Task Execute(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var clog = context.NewChannelLog(message?.ID, Name);
            var dataRows = PollingDataRows(ref clog, message.Data);
            clog.Info($"got {dataRows.Count} data rows from polling.");
            if (isDebug || dataRows.Count == 1)
            {
                if (isDebug)
                {
                    clog.Info("runing in debug mode. only first row get processed.");
                }

                var dataRow = dataRows.FirstOrDefault();//1 row/msg per callback
                if (dataRow != null)
                {
                    if (dataRow.ContainsKey("ExternalId")) { message.ExternalId = $"{dataRow["ExternalId"]}"; }
                    message.RawMessage = JsonConvert.SerializeObject(dataRow);
                    if (message.Data == null)
                    {
                        message.Data = new Core.Connectivity.MessageData(dataRow);
                    }
                    else
                    {
                        message.Data.Merge(dataRow, false);
                    }

                    message.Tag = Name;
                }
                else
                {
                    clog.Info("got NO data rows from polling.");
                }
            }
            else
            {
                message.IsMultipleRow = true;
                message.RawMessage = JsonConvert.SerializeObject(dataRows);
                if (message.Data == null)
                {
                    message.Data = new Core.Connectivity.MessageData(dataRows);
                }
                else
                {
                    // Here the rows become the base data and the posted data is merged onto them,
                    // the reverse of the single-row branch, where the row is merged onto the
                    // posted data.
                    var restData = message.Data;//api posted data e.g.filter criterias
                    message.Data = new Core.Connectivity.MessageData(dataRows);
                    message.Data.Merge(restData, false);
                }
            }
        }

        /// <summary>
        /// Returns new messages and leaves the input's rows untouched, each new message carrying a
        /// Clone of the input Data. Three rows outside debug mode give three messages whose Data
        /// does not include row values. One row gives one message with the row merged into its
        /// Data. Zero rows outside debug mode fall to the loop branch, which returns an empty list
        /// while Error is set on message.Data.
        /// </summary>
        public async Task<IEnumerable<JobMessage>> ExecutePolling(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            var clog = context.NewChannelLog(message?.ID, Name);
            // A message without data polls with empty parameters and still gets the error entry
            // below.
            message.Data = message.Data ?? new Core.Connectivity.MessageData();
            var dataRows = PollingDataRows(ref clog, message.Data);
            clog.Info($"got {dataRows.Count} data rows from polling.");
            if (dataRows != null && dataRows.Count == 0)
            {
                // The input message keeps this Error text, replacing the Error entry that
                // PollingDataRows just copied in, so the caller can see why nothing came back.
                message.Data["Error"] = $"[Error]: got {dataRows.Count} data rows from polling.";
            }
            if (isDebug || dataRows.Count == 1)
            {
                if (isDebug)
                {
                    clog.Info("runing in debug mode. only first row get processed.");
                }

                var dataRow = dataRows?.FirstOrDefault();//1 row/msg per callback
                if (dataRow != null)
                {
                    // Each new message gets its own Clone of the input Data, so the merge below is
                    // applied to that copy rather than to message.Data.
                    var newMessage = JobMessage.NewArrive(JsonConvert.SerializeObject(dataRow), message.Data.Clone() as MessageData, null, null, Core.Connectivity.ContentTypes.JSON);
                    if (dataRow.ContainsKey("ExternalId"))
                    {
                        newMessage.ExternalId = $"{dataRow["ExternalId"]}";
                    }

                    if (newMessage.Data == null)
                    {
                        newMessage.Data = new Core.Connectivity.MessageData(dataRow);
                    }
                    else
                    {
                        newMessage.Data.Merge(dataRow, false);
                    }

                    newMessage.Tag = Name;
                    return new JobMessage[] { newMessage };
                }
                else
                {
                    clog.Info("got NO data rows from polling.");
                    // Reached only in debug mode with no rows, since a single row always yields a
                    // dataRow. This text replaces the one set above.
                    message.Data["Error"] = "[Error]: got NO data rows from polling.";
                }
            }
            else
            {
                var msgs = new List<JobMessage>();
                foreach (var row in dataRows)
                {
                    var newMessage = JobMessage.NewArrive(JsonConvert.SerializeObject(row), message.Data.Clone() as MessageData, null, null, Core.Connectivity.ContentTypes.JSON);
                    if (row.ContainsKey("ExternalId"))
                    {
                        newMessage.ExternalId = $"{row["ExternalId"]}";
                    }

                    newMessage.Tag = Name;//这里没有merge目前先不添加
                    msgs.Add(newMessage);
                }

                return msgs;
            }

            // Reached only after the debug-mode no-row branch above.
            return Enumerable.Empty<JobMessage>();
        }
    }
}
