/*
 * Replaces a Quartz job and its trigger on the process's default scheduler. StartQuartzJob first
 * calls DeleteRunningQuartzJob, which checks the names, removes any job that is already registered
 * under the same job and trigger keys, and hands back the scheduler. StartQuartzJob then builds a
 * new job of type T and one trigger, and schedules both on that same scheduler. Both methods
 * report bad input and exceptions through the supplied logger. When the logger is null, they
 * return without doing anything.
 */
using System;
using Quartz;
using Quartz.Impl;

namespace Telvevan.Core.ApiService
{
    public class QuartzBase
    {
        /// <summary>
        /// Returns the default scheduler after the named job has been removed. Returns null when
        /// the logger is null, when any name is empty, or when an exception is caught. Callers
        /// treat null as "do not schedule".
        /// </summary>
        public static IScheduler DeleteRunningQuartzJob(string jobKeyName, string triggerKeyName, string group, ILogger _log)
        {
            try
            {
                // Nothing can be reported without a logger, and the catch block below also uses
                // it, so the method returns early.
                if (_log == null)
                {
                    return null;
                }
                if (string.IsNullOrEmpty(jobKeyName))
                {
                    _log.Error("jobKeyName is null");
                    return null;
                }
                if (string.IsNullOrEmpty(triggerKeyName))
                {
                    _log.Error("triggerKeyName is null");
                    return null;
                }

                if (string.IsNullOrEmpty(group))
                {
                    _log.Error("group is null");
                    return null;
                }

                // Blocks on the asynchronous factory call. The job key and trigger key are both
                // built in the same group.
                var scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;

                var jobKey = new JobKey(jobKeyName, group);
                var triggerKey = new TriggerKey(triggerKeyName, group);

                // Removal happens only when both the job and the trigger exist. If the job exists
                // under a different trigger name, it is left in place.
                if (scheduler.CheckExists(jobKey).Result)
                {
                    if (scheduler.CheckExists(triggerKey).Result)
                    {
                        // The order is: pause the trigger, unschedule it, then delete the job.
                        scheduler.PauseTrigger(triggerKey);
                        scheduler.UnscheduleJob(triggerKey);
                        scheduler.DeleteJob(jobKey);
                    }
                }
                return scheduler;
            }
            catch (Exception ex)
            {
                _log.Error($"Delete running quartz Job error,error info:{ex.Message} ", ex);
                return null;
            }
        }

        /// <summary>
        /// Starts job T on either a cron expression or a repeating simple interval. At least one of
        /// these must be set. Any previous job with the same keys is replaced.
        /// </summary>
        public static void StartQuartzJob<T>(string quartzExpression, string jobKeyName, string triggerKeyName, string group, JobDataMap jobDataMap,
            ILogger _log, int simpleScheduleMinutes = 0, int simpleScheduleSeconds = 0)
            where T : IJob
        {
            try
            {
                if (_log == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(quartzExpression) && simpleScheduleMinutes == 0 && simpleScheduleSeconds == 0)
                {
                    _log.Error("quartzExpression and simpleScheduleMinutes and simpleScheduleSeconds is null or 0");
                    return;
                }
                if (string.IsNullOrEmpty(jobKeyName))
                {
                    _log.Error("jobKeyName is null");
                    return;
                }
                if (string.IsNullOrEmpty(triggerKeyName))
                {
                    _log.Error("triggerKeyName is null");
                    return;
                }
                if (string.IsNullOrEmpty(group))
                {
                    _log.Error("group is null");
                    return;
                }
                // A null data map is only logged. Execution continues into scheduling.
                if (jobDataMap == null)
                {
                    _log.Error("jobDataMap is null");
                }
                // Reusing the returned scheduler keeps deletion and rescheduling on the same
                // instance.
                var scheduler = DeleteRunningQuartzJob(jobKeyName, triggerKeyName, group, _log);
                if (scheduler != null)
                {
                    IJobDetail jobDetail = JobBuilder.Create<T>()
                       .WithIdentity(jobKeyName, group)
                       .UsingJobData(jobDataMap)
                       .Build();

                    // The branches below run in order, and each one overwrites the trigger.
                    // Seconds therefore take precedence over minutes, and minutes over cron. For
                    // example, minutes=5 plus a cron expression gives a trigger every 5 minutes,
                    // and the cron is ignored.
                    ITrigger trigger = null;
                    if (!string.IsNullOrEmpty(quartzExpression))
                    {
                        trigger = TriggerBuilder.Create()
                            .WithIdentity(triggerKeyName, group)
                            .WithCronSchedule(quartzExpression)
                            .Build();
                    }

                    if (simpleScheduleMinutes > 0)
                    {
                        // The first firing is one full interval from now, not immediately. With
                        // minutes=5, it fires at now+5, now+10, and so on without end.
                        var dateTimeOffsetSimpleScheduleTrigger = DateTimeOffset.Now.AddMinutes(simpleScheduleMinutes);
                        trigger = TriggerBuilder.Create()
                          .WithIdentity(triggerKeyName, group).StartAt(dateTimeOffsetSimpleScheduleTrigger)
                          .WithSimpleSchedule((x) =>
                          {
                              x.WithIntervalInMinutes(simpleScheduleMinutes);
                              x.RepeatForever();
                          })
                          .Build();
                    }

                    if (simpleScheduleSeconds > 0)
                    {
                        // Same pattern in seconds. With seconds=30, it fires at now+30s, then
                        // every 30s after that.
                        var dateTimeOffsetSimpleScheduleTrigger = DateTimeOffset.Now.AddSeconds(simpleScheduleSeconds);
                        trigger = TriggerBuilder.Create()
                          .WithIdentity(triggerKeyName, group).StartAt(dateTimeOffsetSimpleScheduleTrigger)
                          .WithSimpleSchedule((x) =>
                          {
                              x.WithIntervalInSeconds(simpleScheduleSeconds);
                              x.RepeatForever();
                          })
                          .Build();
                    }

                    // Registers the job and its trigger, then starts the scheduler so the trigger
                    // can fire.
                    scheduler.ScheduleJob(jobDetail, trigger);
                    scheduler.Start();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"error start quartz job,error info:{ex.Message} ", ex);
            }
        }
    }
}
