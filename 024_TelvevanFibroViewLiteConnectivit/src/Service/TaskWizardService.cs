/*
 * Manages user-defined scheduled tasks stored as TaskEditInfo rows and keeps their IsStart flag in
 * step with Quartz jobs in the default scheduler. Each task maps to a job and a trigger, both
 * named "TaskJobs_{ID}" in group "TaskGroup", and starting, stopping, updating and listing all
 * look jobs up by that naming. Once the connectivity manager has started, Init restarts every task
 * that is flagged started and not deleted. Starting builds a cron expression, schedules a
 * TaskWizardJobs job whose data map carries services and the task, then saves IsStart. Stopping
 * pauses the job and clears IsStart. Public methods catch exceptions and report the outcome as a
 * KeyValue pairing a flag with a message.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Interface;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Quartz;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Telvevan.FibroViewLite.Connectivity.Service
{
    public class TaskWizardService : ITaskWizardService
    {
        private readonly IServiceContainer _serviceContainer;
        private readonly ILogger _log;
        private readonly IDbContext _dbContext;
        private readonly IConnectivityManager _channelService;
        private readonly IExamService _examService;
        private readonly IWorklistService _worklisttService;
        private readonly IPatientService _patientService;
        private readonly IPatientScoreService _patientScoreService;
        private readonly IChannelMessageProcessor _processor;
        private readonly IFSScoreReportService _fsScoreReportService;
        /// <summary>
        /// Read once in the constructor from the desktop config file and handed to every scheduled
        /// job through its data map.
        /// </summary>
        private IConfiguration _clientConfiguration;
        private readonly IReportService _reportService;
        private readonly IBatchProcessService _batchProcessService;
        /// <summary>
        /// Only GetAllTaskWizar caches the scheduler here, fetching it on first use. Other methods
        /// ask StdSchedulerFactory for the default scheduler on each call.
        /// </summary>
        private IScheduler _scheduler;
        /// <summary>
        /// Resolves all dependencies once. The services resolved here are the same instances later
        /// put into each task job's data map.
        /// </summary>
        public TaskWizardService(IServiceContainer serviceContainer)
        {
            _serviceContainer = serviceContainer;
            _log = serviceContainer.Resolve<ILogger>();
            _dbContext = serviceContainer.Resolve<IDbContext>();
            _channelService = serviceContainer.Resolve<IConnectivityManager>();
            _examService = serviceContainer.Resolve<IExamService>();
            _worklisttService = serviceContainer.Resolve<IWorklistService>();
            _patientService = serviceContainer.Resolve<IPatientService>();
            _patientScoreService = serviceContainer.Resolve<IPatientScoreService>();
            _processor = serviceContainer.Resolve<IChannelMessageProcessor>();
            _fsScoreReportService = serviceContainer.Resolve<IFSScoreReportService>();
            _reportService = serviceContainer.Resolve<IReportService>();
            _clientConfiguration = LoadClientConfigs();
            _batchProcessService = serviceContainer.Resolve<IBatchProcessService>();
        }

        /// <summary>
        /// Starts the stored tasks right away if the channels are already up. Otherwise it defers
        /// them to the manager's Started event.
        /// </summary>
        public async Task Init()
        {
            if (_channelService.IsStarted)// channel has been started, start jobs    
            {
                await StartInternal();
            }
            else// channel has not started yet, wait until channel started, then start jobs
            {
                // Removing the handler before adding it keeps a single subscription when Init is
                // called more than once, so one Started event does not start the jobs twice.
                _channelService.Started -= ChannelService_Started;
                _channelService.Started += ChannelService_Started;
            }
        }

        /// <summary>
        /// An async void event handler cannot report errors to the raiser. StartInternal catches
        /// its own exceptions, so none escape here.
        /// </summary>
        private async void ChannelService_Started(object sender, EventArgs e)
        {
            await StartInternal();
        }

        /// <summary>
        /// Restarts the tasks one after another. StartTask reports a failed task in its result
        /// instead of throwing, so one bad task does not stop the rest. An exception from reading
        /// the ids aborts the whole pass and is only logged.
        /// </summary>
        private async Task StartInternal()
        {
            try
            {
                _log.Info("Starting jobs when channel is up and running");
                var jobIds = await GetRunningJobIDs();
                if (jobIds != null && jobIds.Any())
                {
                    foreach (var id in jobIds)
                    {
                        var r = await StartTask(id);
                        _log.Info($"Starting Job [{id}] - {r.Value}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when starting jobs", ex);
            }
        }

        /// <summary>
        /// Inserts the task in a transaction and returns the row as read back from the database. A
        /// null argument, a non-positive id or a failed read-back each produce a failure result
        /// with a null task.
        /// </summary>
        public async Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> AddTaskWizTask(TaskEditInfo taskEditInfo)
        {
            try
            {
                if (taskEditInfo != null)
                {
                    var id = 0;
                    // Both the transaction and its connection are disposed when the block ends,
                    // whether it commits or rolls back.
                    using (var transaction = _dbContext.BeginTransaction())
                    using (transaction.Connection)
                    {
                        try
                        {
                            // Dapper.Contrib's InsertAsync returns the new row's identity. A value
                            // of 0 or less is treated below as a failed insert.
                            id = await transaction.Connection.InsertAsync(taskEditInfo, transaction);
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            _log.Error(ex);
                            return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                            {
                                Key = false,
                                Value = new KeyValue<string, TaskEditInfo> { Key = $"创建定时任务失败 - Error：{ex}", Value = null }
                            };
                        }
                    }

                    if (id > 0)
                    {
                        // Re-reading the row gives the caller the stored values rather than the
                        // object that was passed in.
                        var taskEditInfoResult = await _dbContext.TaskEditInfoRepo.FindAsync(t => t.ID == id);
                        if (taskEditInfoResult != null)
                        {
                            return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                            {
                                Key = true,
                                Value = new KeyValue<string, TaskEditInfo> { Key = "创建定时任务成功", Value = taskEditInfoResult }
                            };
                        }
                        return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                        {
                            Key = false,
                            Value = new KeyValue<string, TaskEditInfo> { Key = "创建定时任务失败", Value = null }
                        };
                    }
                    return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                    {
                        Key = false,
                        Value = new KeyValue<string, TaskEditInfo> { Key = "创建定时任务失败", Value = null }
                    };
                }
                return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                {
                    Key = false,
                    Value = new KeyValue<string, TaskEditInfo> { Key = "创建定时任务失败 - 对象为空 ", Value = null }
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValue<bool, KeyValue<string, TaskEditInfo>>
                {
                    Key = false,
                    Value = new KeyValue<string, TaskEditInfo> { Key = $"创建定时任务失败 - Error：{ex}", Value = null }
                };
            }
        }

        /// <summary>
        /// Loads the task, works out its cron expression, schedules the job on the task's running
        /// channel, and then saves IsStart as true. It fails before scheduling when the task, its
        /// ChannelID or a running channel is missing.
        /// </summary>
        public async Task<KeyValue<bool, string>> StartTask(int taskInfoID)
        {
            try
            {
                var result = await GetTaskByID(taskInfoID);
                if (result != null)
                {
                    if (result.Key)
                    {
                        var taskEditInfo = result.Value.Value;
                        if (taskEditInfo != null)
                        {
                            var script = string.Empty;
                            // Time-triggered tasks get a cron expression built from the schedule
                            // type and start time. Any other trigger kind uses CustomScript as the
                            // expression unchanged.
                            if (taskEditInfo.TaskTriggerEnum == TaskTriggerEnum.StartByTime)
                            {

                                // 将UTC时间转换为本地时间作为触发条件  
                                taskEditInfo.StartTime = taskEditInfo.StartTime.ToUniversalTime();
                                // The cron fields are taken from the local form of StartTime. For
                                // example, 01:30 UTC on a machine at UTC+8 becomes 09:30 local,
                                // which gives a daily expression at 09:30:00. The UTC value
                                // assigned just above is also what UpdateAsync later writes back.
                                script = ProcessCronScript(taskEditInfo.ScheduleType, taskEditInfo.StartTime.ToLocalTime(), taskEditInfo.WeekDay, taskEditInfo.DayOfMonth);
                            }
                            else
                            {
                                script = taskEditInfo.CustomScript;
                            }

                            if (taskEditInfo.ChannelID.HasValue)
                            {
                                // GetChannel returns null both when the channel is not running and
                                // when the lookup throws. Both cases stop here before anything is
                                // scheduled.
                                var channel = GetChannel(taskEditInfo.ChannelID.Value);
                                if (channel == null)
                                {
                                    return new KeyValue<bool, string>
                                    {
                                        Key = false,
                                        Value = "启动失败，获取定时任务通道失败"
                                    };
                                }

                                // StartQuartzJob throws when the job was not scheduled, so the
                                // code below only marks the task started when scheduling succeeded.
                                StartQuartzJob(channel, taskEditInfo, script);

                                // IsStart is set on the same object that is then saved, so the
                                // update also writes its StartTime and every other field.
                                taskEditInfo.IsStart = true;

                                using (var tran = _dbContext.BeginTransaction())
                                using (tran.Connection)
                                {
                                    // Dapper.Contrib's UpdateAsync reports whether a row was
                                    // updated. On false the job is already scheduled, but the row
                                    // still shows the task as not started.
                                    var update = await tran.Connection.UpdateAsync(taskEditInfo, tran);
                                    tran.Commit();
                                    if (update)
                                    {
                                        return new KeyValue<bool, string>
                                        {
                                            Key = true,
                                            Value = $"启动ID为{taskInfoID}的定时任务成功"
                                        };
                                    }
                                    else
                                    {
                                        return new KeyValue<bool, string>
                                        {
                                            Key = false,
                                            Value = "启动成功，定时任务更新状态失败"
                                        };
                                    }
                                }
                            }
                            // Reached when the task has no ChannelID. Nothing has been scheduled
                            // or saved.
                            return new KeyValue<bool, string>
                            {
                                Key = false,
                                Value = "启动失败，获取定时任务通道ID失败"
                            };
                        }

                        return new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = "启动失败，获取定时任务失败"
                        };
                    }
                    else
                    {
                        return new KeyValue<bool, string>
                        {
                            Key = true,
                            Value = $"启动ID为{taskInfoID}的定时任务失败 - {result.Value.Key}",
                        };
                    }
                }
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "启动失败，获取定时任务失败",
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = $"启动失败，获取定时任务失败 - Error:{ex}",
                };
            }
        }

        /// <summary>
        /// Stops a task by pausing its Quartz job rather than deleting it, so the job key stays
        /// registered in the scheduler. The IsStart update is done inside PauseQuartzJob.
        /// </summary>
        public async Task<KeyValue<bool, string>> StopTask(int taskInfoID)
        {
            try
            {
                var result = await GetTaskByID(taskInfoID);
                if (result != null)
                {
                    if (result.Key)
                    {
                        if (result.Value.Value != null)
                        {
                            if (await PauseQuartzJob(taskInfoID))
                            {
                                return new KeyValue<bool, string>
                                {
                                    Key = true,
                                    Value = $"停止ID为{taskInfoID}的定时任务成功 "
                                };
                            }
                            else
                            {
                                return new KeyValue<bool, string>
                                {
                                    Key = true,
                                    Value = $"停止ID为{taskInfoID}的定时任务失败 "
                                };
                            }
                        }

                        return new KeyValue<bool, string>
                        {
                            Key = false,
                            Value = "停止失败，获取定时任务失败"
                        };
                    }
                    else
                    {
                        return new KeyValue<bool, string>
                        {
                            Key = true,
                            Value = $"停止ID为{taskInfoID}的定时任务失败 "
                        };
                    }
                }
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = "停止失败，获取定时任务失败",
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValue<bool, string>
                {
                    Key = false,
                    Value = $"停止失败，获取定时任务失败 - Error:{ex}",
                };
            }
        }

        public async Task FSScorePublishExecuteOnce(string examUid, string recordId, FsConnectCommand command)
        {
        }

        /// <summary>
        /// Looks a task up by id alone, with no IsDeleted filter, so a deleted task is still found.
        /// The message is in the result's inner Key and the row is in its inner Value.
        /// </summary>
        public async Task<KeyValue<bool, KeyValue<string, TaskEditInfo>>> GetTaskByID(int id)
        {
            try
            {
                var taskEditInfo = await _dbContext.TaskEditInfoRepo.FindAsync(t => t.ID == id);
                if (taskEditInfo != null)
                {
                    return new KeyValue<bool, KeyValue<string, TaskEditInfo>>()
                    {
                        Key = true,
                        Value = new KeyValue<string, TaskEditInfo>()
                        {
                            Key = $"获取ID为{id}的数据成功",
                            Value = taskEditInfo
                        }
                    };
                }
                return new KeyValue<bool, KeyValue<string, TaskEditInfo>>()
                {
                    Key = false,
                    Value = new KeyValue<string, TaskEditInfo>()
                    {
                        Key = $"获取ID为{id}的数据失败",
                        Value = null
                    }
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValue<bool, KeyValue<string, TaskEditInfo>>()
                {
                    Key = false,
                    Value = new KeyValue<string, TaskEditInfo>()
                    {
                        Key = $"获取ID为{id}的数据失败 - Error {ex}",
                        Value = null
                    }
                };
            }
        }

        /// <summary>
        /// Saving an edit pauses the task's job if it exists and clears IsStart, so an edited task
        /// is left stopped until it is started again. A task with no job keeps whatever IsStart it
        /// carries.
        /// </summary>
        public async Task<KeyValue<bool, string>> UpdateTaskWizar(TaskEditInfo task)
        {
            try
            {
                if (task != null)
                {
                    var scheduler = await StdSchedulerFactory.GetDefaultScheduler();
                    var jobKey = new JobKey($"TaskJobs_{task.ID}", "TaskGroup");
                    if (await scheduler.CheckExists(jobKey))
                    {
                        await scheduler.PauseJob(jobKey);
                        _log.Info($"定时任务ID：{task.ID}暂停");
                        task.IsStart = false;
                    }
                    // UTC时间 :直接提供的时间，并假定它是 UTC 时间，实际上可能不是  
                    // 本地时间 :先转换为本地时间，再转换到格林威治时间，然后将本地时间转换成UTC时间 ,得出来的时候正确的保存为UTC时间
                    task.StartTime = task.StartTime.ToUniversalTime(); // 准备保存到sqlite，确保保存时，转换为UTC时间
                    // The repository update matches the row by ID. A false result means nothing
                    // was saved, although a job paused above stays paused.
                    if (await _dbContext.TaskEditInfoRepo.UpdateAsync(t => t.ID == task.ID, task))
                    {
                        return new KeyValue<bool, string>
                        {
                            Key = true,
                            Value = $"定时任务ID：{task.ID}更新成功",
                        };
                    }
                    else
                    {
                        return new KeyValue<bool, string>()
                        {
                            Key = false,
                            Value = $"定时任务ID：{task.ID}更新失败"
                        };
                    }
                }
                return new KeyValue<bool, string>()
                {
                    Key = false,
                    Value = $"定时任务更新失败:task传入为空"
                };
            }
            catch (Exception ex)
            {
                // Exceptions here are not logged; the exception text goes back to the caller only
                // inside the message.
                return new KeyValue<bool, string>()
                {
                    Key = false,
                    Value = $"定时任务更新失败{ex}"
                };
            }
        }

        /// <summary>
        /// Lists the non-deleted tasks with StartTime shown in local time. It also corrects the
        /// stored IsStart to false wherever the Quartz job is missing or its trigger is paused. An
        /// empty list yields a false flag and a null value instead of an empty collection.
        /// </summary>
        public async Task<KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>> GetAllTaskWizar()
        {
            try
            {
                var result = await _dbContext.TaskEditInfoRepo.FindAllAsync(t => t.IsDeleted != true);
                var taskEditInfos = result.ToList();
                if (taskEditInfos.Any())
                {
                    try
                    {
                        // The scheduler is fetched once and kept in _scheduler for later calls.
                        if (_scheduler == null)
                        {
                            _scheduler = await StdSchedulerFactory.GetDefaultScheduler();
                        }

                        for (var i = 0; i < taskEditInfos.Count; i++)
                        {
                            var item = taskEditInfos[i];
                            var jobKey = new JobKey($"TaskJobs_{item.ID}", "TaskGroup");
                            var isExit = await _scheduler.CheckExists(jobKey);

                            // StartTime is converted to local before any update. UpdateTaskWizar
                            // converts it back to UTC on this same object before saving.
                            item.StartTime = item.StartTime.ToLocalTime();
                            if (isExit)
                            {
                                var triggerKey = new TriggerKey($"TaskJobs_{item.ID}", "TaskGroup");
                                var triggerKeyState = await _scheduler.GetTriggerState(triggerKey);
                                // The trigger shares the job's name. A paused trigger on a task
                                // the database still marks as started means the row is stale, so
                                // it is corrected.
                                if (triggerKeyState == TriggerState.Paused && item.IsStart == true) // quartz 已经暂停
                                {
                                    item.IsStart = false; // DB暂停
                                    await UpdateTaskWizar(item);
                                }
                            }
                            else // quartz 不存在这个工作，而DB还存了，需要改变数据库 
                            {
                                // No job exists under this key, so a task marked as started cannot
                                // be running and is saved as stopped.
                                if (item.IsStart == true)
                                {
                                    item.IsStart = false;
                                    await UpdateTaskWizar(item);
                                }
                                // UpdateTaskWizar may have just set StartTime back to UTC.
                                // ToLocalTime returns a value that is already local unchanged, so
                                // this only changes the time after such an update.
                                item.StartTime = item.StartTime.ToLocalTime();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex);
                        // A scheduler error still returns the list with a true flag. Items after
                        // the failing one have not been checked or converted to local time.
                        return new KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>
                        {
                            Key = true,
                            Value = new KeyValue<string, IEnumerable<TaskEditInfo>>
                            {
                                Key = $"发生异常：{ex.Message}",
                                Value = taskEditInfos
                            }
                        };
                    }

                    return new KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>
                    {
                        Key = true,
                        Value = new KeyValue<string, IEnumerable<TaskEditInfo>>
                        {
                            Key = $"查询所有定时任务成功，数量为：{taskEditInfos.Count}",
                            Value = taskEditInfos
                        }
                    };
                }
                else
                {
                    return new KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>
                    {
                        Key = false,
                        Value = new KeyValue<string, IEnumerable<TaskEditInfo>>
                        {
                            Key = $"查询所有定时任务失败",
                            Value = null
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                return new KeyValue<bool, KeyValue<string, IEnumerable<TaskEditInfo>>>
                {
                    Key = false,
                    Value = new KeyValue<string, IEnumerable<TaskEditInfo>>
                    {
                        Key = $"查询所有定时任务失败- {ex}",
                        Value = null
                    }
                };
            }
        }

        /// <summary>
        /// not deleted and job start
        /// </summary>
        /// <returns></returns>
        private async Task<IEnumerable<int>> GetRunningJobIDs()
        {
            // Supplies StartInternal with the ids of tasks that are not deleted and are flagged as
            // started.
            return (await _dbContext.TaskEditInfoRepo.FindAllAsync(t => t.IsDeleted != true && t.IsStart == true)).Select(d => d.ID);
        }

        /// <summary>
        /// Resolves only channels the connectivity manager reports as running. An exception is
        /// logged and turned into null.
        /// </summary>
        private IChannel GetChannel(int channelId)
        {
            try
            {
                return _channelService.GetRunningChannel(channelId);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Puts the shared services, the channel, the task and the cron expression into the job's
        /// data map under fixed string keys. It schedules the job and trigger as "TaskJobs_{ID}" in
        /// "TaskGroup", the names that StopTask, UpdateTaskWizar and GetAllTaskWizar look up. Any
        /// failure is logged and rethrown to StartTask.
        /// </summary>
        private void StartQuartzJob(IChannel channel, TaskEditInfo taskEditInfo, string quartzExpression)
        {
            try
            {
                var jobDataMap = new JobDataMap();
                jobDataMap.Put("_examService", _examService);
                jobDataMap.Put("_patientScoreService", _patientScoreService);
                jobDataMap.Put("_patientService", _patientService);
                jobDataMap.Put("_worklisttService", _worklisttService);
                jobDataMap.Put("_log", _log);
                jobDataMap.Put("channel", channel);
                jobDataMap.Put("taskEditInfo", taskEditInfo);
                jobDataMap.Put("quartzExpression", quartzExpression);
                jobDataMap.Put("_processor", _processor);
                jobDataMap.Put("_fsScoreReportService", _fsScoreReportService);
                jobDataMap.Put("_clientConfiguration", _clientConfiguration);
                jobDataMap.Put("_reportService", _reportService);
                jobDataMap.Put("_batchProcessService", _batchProcessService);
                QuartzBase.StartQuartzJob<TaskWizardJobs>(quartzExpression, $"TaskJobs_{taskEditInfo.ID}",
                    $"TaskJobs_{taskEditInfo.ID}",
                    $"TaskGroup",
                    jobDataMap,
                    _log);
                // QuartzBase logs and swallows its own failures, so the job is looked up here.
                if (!StdSchedulerFactory.GetDefaultScheduler().Result.CheckExists(new JobKey($"TaskJobs_{taskEditInfo.ID}", "TaskGroup")).Result)
                    throw new InvalidOperationException($"定时任务ID：{taskEditInfo.ID}调度失败");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the job exists and its trigger reads as Paused after the pause.
        /// The stored task must also be marked as started and the IsStart update must succeed. A
        /// missing job, an already-stopped task or a failed lookup returns false.
        /// </summary>
        private async Task<bool> PauseQuartzJob(int taskID)
        {
            try
            {
                var scheduler = await StdSchedulerFactory.GetDefaultScheduler();
                var jobKey = new JobKey($"TaskJobs_{taskID}", "TaskGroup");
                if (await scheduler.CheckExists(jobKey))
                {
                    await scheduler.PauseJob(jobKey);
                    // Get TaskEditInfo from DB
                    var result = await GetTaskByID(taskID);
                    if (result.Key)
                    {
                        var task = result.Value.Value;
                        var triggerKey = new TriggerKey($"TaskJobs_{taskID}", "TaskGroup");
                        var triggerKeyState = await scheduler.GetTriggerState(triggerKey);
                        if (triggerKeyState == TriggerState.Paused && task.IsStart == true) // quartz 已经暂停
                        {
                            task.IsStart = false;
                            var taskResult = await this.UpdateTaskWizar(task);
                            if (taskResult != null && taskResult.Key == true)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // The failed lookup's message is logged, and the job stays paused even
                        // though false is returned.
                        _log.Error(result.Value.Key);
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }
        }


        private static IConfiguration LoadClientConfigs()
        {
            // The desktop's config file: appSettings "Desktop.ConfigFile" (the server sets it), by default the Windows path.
            return new HybridConfiguration(System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"] ?? "C:\\telvevan\\fibroscanconnect\\desktop\\conf\\config.json", null);
        }

        /// <summary>
        /// Builds a cron expression from the hour, minute and second of time. The weekday is used
        /// only for Weekly and the day of the month only for Monthly. Any other ScheduleType yields
        /// an empty string.
        /// </summary>
        private string ProcessCronScript(ScheduleType scheduleType, DateTime time, DayOfWeek weekDay, int DayOfMonth)
        {
            string script = string.Empty;
            var h = time.Hour;
            var m = time.Minute;
            var s = time.Second;
            var week = weekDay;
            var date = DayOfMonth;

            switch (scheduleType)
            {
                case ScheduleType.Daily:
                    // For example, a time of 09:30:15 gives a daily expression for 09:30:15.
                    script = CronExpressionGenerator.GenerateDailyCronExpression(h, m, s);
                    break;
                case ScheduleType.Weekly:
                    script = CronExpressionGenerator.GenerateWeeklyCronExpression(h, m, week, s);
                    break;
                case ScheduleType.Monthly:
                    // The day of the month is passed as given; no range check is made here.
                    script = CronExpressionGenerator.GenerateMonthlyCronExpression(date, h, m, s);
                    break;
            }
            return script;
        }
    }
}
