/*
 * Runs a shared SQL task each time its Quartz trigger fires and turns every row it returns into an
 * inbound message on the channel. Execute uses a flag, checked and set under a lock, to drop a
 * trigger that fires while an earlier run is still busy. It then opens a channel log and calls
 * PollingDataRows to run the task and collect the rows. It enqueues one JSON JobMessage per row
 * and commits the log. The context, logger, task and setting are public settable properties that
 * must hold values before Execute runs. A static helper deletes a channel's polling job and
 * trigger by their channel-based names.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.DB;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Quartz
{
    public class DbPollingJobs : IJob
    {

        /// <summary>
        /// Serves as the prefix of every log line and as the source name given to the channel log
        /// and to each enqueued message.
        /// </summary>
        public string Name
        {
            get
            {
                return "InBound.DbPollingListener";
            }
        }

        public ChannelContext _context { get; set; }

        public ILogger _log { get; set; }
        public RunSqlTask _task { get; set; }
        public DbConnectionSetting _setting { get; set; }

        /// <summary>
        /// Guards _isProcessing, so the check-and-set in Execute and the reset in the finally block
        /// cannot interleave.
        /// </summary>
        private object _lockObj = new object();

        // 定义一个标志，表示任务是否正在执行  
        private bool _isProcessing = false;

        /// <summary>
        /// A trigger that arrives while a run is in progress is logged and dropped, not queued. The
        /// next trigger after the reset polls normally.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            lock (_lockObj)
            {
                if (_isProcessing)
                {
                    _log.Info($"{Name}: Quartz job skipped at {DateTime.Now},quartz expression is '{_setting.QuartzExpression}', still in processing");

                    // 如果任务正在执行，直接返回  
                    return;
                }
                // The flag is set inside the same lock as the check, so two concurrent triggers
                // cannot both get past it.
                _isProcessing = true;
            }


            _log.Info($"{Name}: Quartz job ticks at {DateTime.Now}");
            // The polling work runs on a thread-pool task that Execute awaits. An exception is
            // logged and rethrown, so it surfaces through the awaited task.
            await Task.Run(async () =>
            {
                try
                {
                    var clog = _context.NewChannelLog(null, Name);

                    // An empty MessageData becomes the SQL parameters. After the call it also
                    // holds the "Error" value copied back from the task.
                    var inboundedJsonData = PollingDataRows(ref clog, new MessageData());

                    foreach (var data in inboundedJsonData)
                    {
                        // Each row is serialized on its own, so a poll that returns 3 rows
                        // enqueues 3 messages.
                        var jobMessage = JobMessage.NewArrive(JsonConvert.SerializeObject(data), null, this.Name, null, Core.Connectivity.ContentTypes.DbPolling);

                        // Only rows with an ExternalId column set it. The value is formatted
                        // through string interpolation, so a null value becomes an empty string.
                        if (data.ContainsKey("ExternalId"))
                        {
                            jobMessage.ExternalId = $"{data["ExternalId"]}";
                        }
                        await _context.EnqueueMessage(jobMessage);
                    }

                    // The log is committed only after every row is enqueued. If an enqueue throws,
                    // the commit is skipped and the exception reaches the catch below.
                    await _context.CommitLog(clog.ClogId);
                }
                catch (Exception ex)
                {
                    _log.Error("error occured during quartz job db pooling", ex);
                    throw;
                }
                finally
                {

                    // The reset sits in finally, so a failed run does not block later triggers.
                    lock (_lockObj)
                    {
                        _isProcessing = false;
                    }
                }
            });
        }

        /// <summary>
        /// Returns the rows from one run of the task, or an empty list when the task may not run,
        /// fails, returns no rows or throws. Exceptions are written to the channel log and not
        /// rethrown, so Execute then just enqueues nothing.
        /// </summary>
        private IList<IDictionary<string, object>> PollingDataRows(ref IClog clog, IDictionary<string, object> data)
        {
            var inboundedData = new List<IDictionary<string, object>>();
            try
            {
                // When CanExecute does not succeed, the task is not run and the empty list is
                // returned.
                var execution = _task.CanExecute();
                clog.Log(execution);
                if (execution.IsSuccess)
                {
                    clog.Info($"{Name}: TaskCanExecute, then start to Execute.");
                    ITaskResult result;
                    // The task is the listener's, shared with its timer and API calls, so its
                    // parameters are set and used under its lock.
                    lock (_task)
                    {
                        if (data != null)
                        {
                            // The task's parameters are replaced by the caller's dictionary, so
                            // this run's values are what Execute uses.
                            _task.SqlParameters = data;
                        }
                        result = _task.Execute();
                        clog.Log(result);

                        // The task's "Error" parameter is copied into the caller's dictionary,
                        // with the key added or overwritten. This happens still inside the lock,
                        // so the value belongs to this run.
                        if (data.ContainsKey("Error"))
                            data["Error"] = _task.SqlParameters["Error"];
                        else
                            data.Add("Error", _task.SqlParameters["Error"]);
                    }

                    if (result.IsSuccess)
                    {
                        // Only a non-empty read-only collection of dictionaries counts as rows.
                        // Any other data type, or zero rows, is logged and skipped.
                        if (result.Data is IReadOnlyCollection<IDictionary<string, object>> dataRows && dataRows.Count > 0)
                        {
                            inboundedData.AddRange(dataRows);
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
            return inboundedData;
        }


        /// <summary>
        /// Names come from the channel id, so channel 7 maps to job "dbPolingJobs_7" and trigger
        /// "dbPolingTrigger_7" in group "dbGroup". Only a job registered under exactly these names
        /// is removed.
        /// </summary>
        public static IScheduler DeleteRunningDBQuartzJob(int channelId, ILogger _log)
        {

            return QuartzBase.DeleteRunningQuartzJob(
                  $"dbPolingJobs_{channelId}",
                  $"dbPolingTrigger_{channelId}",
                  "dbGroup", _log);
        }
    }
}
