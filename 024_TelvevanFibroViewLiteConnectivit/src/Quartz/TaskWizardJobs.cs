/*
 * Quartz job that, on each tick, reads its channel, task settings and services from the merged job
 * data map and, for customised tasks, publishes reports for recent data. A start time is derived
 * from the task's date range and count. Exam tasks load exams after that time, drop those whose
 * UIDs GetInexistentExamUid returns, and queue the rest. Batch tasks load batch records, keep the
 * newest per exam, and queue those. The queue is drained one item at a time, building and
 * publishing an FS report or FS-Score report; a published FS-Score report also marks its score
 * record as reported.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.FibroViewLite.Client;
using Quartz;

namespace Telvevan.FibroViewLite.Connectivity.Quartz
{
    /// <summary>
    /// Quartz will not start this job again for the same job key while a run is still executing;
    /// _isProcessing adds a per-instance guard in Execute.
    /// </summary>
    [DisallowConcurrentExecution]
    public class TaskWizardJobs : IJob
    {
        /// <summary>
        /// Checked and set under _lockObj at the start of Execute, so an overlapping call on the
        /// same instance returns early.
        /// </summary>
        private bool _isProcessing = false;
        public Business.Service.Interface.IExamService _examService;
        public Business.Interface.UserCase.Interface.IWorklistService _worklisttService;
        public Business.Service.UserCase.Interface.IPatientService _patientService;
        public IPatientScoreService _patientScoreService;

        /// <summary>
        /// Rebuilt by Execute before each drain: cq for batch tasks, cqExam for exam tasks.
        /// ExecuteBatchData and ExecuteExamData consume them.
        /// </summary>
        ConcurrentQueue<BatchProcessDataView> cq;
        ConcurrentQueue<Telvevan.Core.Data.Exam> cqExam;

        public string Name => "TaskWizard";
        public IChannel channel { get; set; }
        public ILogger _log { get; set; }
        public TaskEditInfo taskEditInfo { get; set; }
        public string quartzExpression { get; set; }
        /// <summary>
        /// Its 100-second timer starts when the job object is created, not when draining begins.
        /// ExecuteBatchData stops taking items once it has fired, while ExecuteExamData ignores it.
        /// </summary>
        private CancellationTokenSource _consumerToken = new CancellationTokenSource(TimeSpan.FromSeconds(100));
        IChannelMessageProcessor _processor;
        IFSScoreReportService _fsScoreReportService;
        IConfiguration _clientConfiguration;
        IReportService _reportService;
        private IBatchProcessService _batchProcessService;


        private object _lockObj = new object();


        /// <summary>
        /// Awaits ProcessData once; any repetition comes from the Quartz schedule, not from a loop
        /// here.
        /// </summary>
        private async Task StartProcessingPeriodically(ActionDataType type)
        {
            await ProcessData(type);
        }
        /// <summary>
        /// Expects Execute to have filled the queue matching type first. BatchEvaluation, FibroGas
        /// and FibroMeter are accepted but do nothing, and any value outside the listed cases
        /// throws.
        /// </summary>
        public async Task ProcessData(ActionDataType type)
        {


            switch (type)
            {
                case ActionDataType.Exam:
                    await ExecuteExamData();
                    break;
                case ActionDataType.Batch:
                    await ExecuteBatchData();
                    break;
                case ActionDataType.BatchEvaluation:
                case ActionDataType.FibroGas:
                case ActionDataType.FibroMeter:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);

            }
        }
        private async Task ExecuteExamData()
        {

            // Items are handled strictly one after another, each preceded by a one-second pause,
            // until the queue is empty.
            while (cqExam.TryDequeue(out var examdata))
            {

                _log.Info($"定时任务执行，当前剩余任务：{cqExam.Count}");

                //设置循环跳出时间， 100秒
                var timeout = TimeSpan.FromSeconds(100);
                await Task.Delay(1000);


                // Runs the per-exam work as a separate task so it can be raced against the
                // 100-second timeout below.
                var oneTask = Task.Run(async () =>
                {

                    // Only channels whose inbound side is the client UI publish anything; for
                    // other channels each exam is dequeued and dropped after the delay.
                    if (channel.InBound.Type == InBoundMethod.ClientSideUI)
                    {
                        // Publish format and DPI are read again for every exam and passed to the
                        // report generator.
                        var format = _clientConfiguration.GetValue<Telvevan.Core.Enums.ReportPublishFormat>((KeyPath)"ReportPublishFormat");
                        var dpi = _clientConfiguration.GetIntValue((KeyPath)"DPI");

                        // 发布 FS-Scan
                        if (taskEditInfo.ActionDataType == ActionDataType.Exam)
                        {
                            var data = await _fsScoreReportService.GetFSReport(examdata.ExamUID, taskEditInfo.ReportTemplate, dpi, format);
                            // The returned pair carries the format in Key and the report bytes in
                            // Value. Without bytes the exam is skipped and nothing is published.
                            if (data.Value == null)
                            {
                                _log.Warning($"Call {nameof(TaskWizardJobs)}.{nameof(ExecuteExamData)} fail,because dataBytes is null,current exam {examdata.ExamUID}");
                                return;
                            }

                            // CreatedAt falls back to the current local time when the exam has no
                            // date.
                            Report report = new Report
                            {
                                PatientId = examdata.PatientId,
                                Format = data.Key,
                                ReportBinary = data.Value,
                                CreatedAt = examdata.Date ?? DateTime.Now,
                                Exam = examdata,
                                ExamId = examdata.ExamUID,
                                DsPatientUid = examdata?.Patient?.DsPatientUid
                            };
                            ExtendMessageData<Report> ex = new ExtendMessageData<Report>()
                            {
                                MessgaeData = report,
                                InstitutionId = examdata.InstitutionId,
                                ExtendAdditional = new ExtendProperty()
                                {
                                    InstitutionId = examdata.InstitutionId
                                }
                            };
                            // The boolean result is only logged; a failed publish is not retried
                            // in this run.
                            var result = await _reportService.PublishReport(ex);
                            if (result)
                            {
                                _log.Info($"定时任务 - 发布Exam报告成功 - Exam：{examdata.ExamUID}");
                            }
                            else
                            {
                                _log.Info($"定时任务 - 发布Exam报告失败 - Exam：{examdata.ExamUID}");

                            }
                        }
                    }

                });

                // If the timer wins, the exam is logged as timed out and the loop moves on while
                // oneTask keeps running. If oneTask wins, awaiting it rethrows any exception. That
                // exception leaves this loop and reaches the catch in Execute, so the exams still
                // in cqExam are not handled in this run.
                if (await Task.WhenAny(oneTask, Task.Delay(timeout)) == oneTask)
                {
                    await oneTask;
                }
                else
                {
                    _log.Info($"定时任务 - 当前任务超时（100秒）跳过 - Exam：{examdata.ExamUID}");
                }
            }
        }

        private async Task ExecuteBatchData()
        {
            try
            {
                // TryDequeue runs before the cancellation check, so once _consumerToken has fired,
                // one more record is taken off cq without being processed.
                while (cq.TryDequeue(out var batchProcessData) && !_consumerToken.IsCancellationRequested)
                {
                    await Task.Delay(1000);

                    // As in ExecuteExamData, only client-UI channels publish; other channels drain
                    // the queue without doing anything.
                    if (channel.InBound.Type == InBoundMethod.ClientSideUI)
                    {
                        var format = _clientConfiguration.GetValue<Telvevan.Core.Enums.ReportPublishFormat>((KeyPath)"ReportPublishFormat");
                        var dpi = _clientConfiguration.GetIntValue((KeyPath)"DPI");

                        // 发布 FS-Score
                        if (taskEditInfo.ActionDataType == ActionDataType.Batch)
                        {
                            // The FS-Score report is looked up by worklist UID and record ID, so
                            // records without a worklist UID are skipped with a warning.
                            if (string.IsNullOrEmpty(batchProcessData.WorklistUid))
                            {
                                _log.Warning($"Call {nameof(TaskWizardJobs)}.{nameof(ExecuteBatchData)} fail,because WorklistUid is null,current exam {batchProcessData.ExamUid}");
                                continue;
                            }
                            var data = await _fsScoreReportService.GetFSScoreReport(batchProcessData.WorklistUid, batchProcessData.RecordID, taskEditInfo.ReportTemplate, dpi, format);
                            if (data.Value == null)
                            {
                                _log.Warning($"Call {nameof(TaskWizardJobs)}.{nameof(ExecuteBatchData)} fail,because dataBytes is null,current exam {batchProcessData.ExamUid}");
                                continue;
                            }

                            // BatchProcessViewData keeps the source record alongside the report,
                            // and CreatedAt falls back to local now when CreateTime is null.
                            ReportCollection report = new ReportCollection
                            {
                                WorklistUid = batchProcessData.WorklistUid,
                                PatientId = batchProcessData.PatientId,
                                RecordId = batchProcessData.RecordID.ToInt(),
                                Format = data.Key,
                                ReportBinary = data.Value,
                                CreatedAt = batchProcessData.CreateTime ?? DateTime.Now,
                                ExamUid = batchProcessData.ExamUid,
                                BatchProcessViewData = batchProcessData
                            };
                            ExtendMessageData<ReportCollection> ex = new ExtendMessageData<ReportCollection>()
                            {
                                MessgaeData = report,
                                InstitutionId = batchProcessData.InstitutionId,
                                ExtendAdditional = new ExtendProperty()
                                {
                                    InstitutionId = batchProcessData.InstitutionId
                                }
                            };
                            var result = await _reportService.PublishFSScoreReport(ex);
                            if (result)
                            {
                                // After a successful publish, the score record is fetched by
                                // record ID. It is updated only when ret.Key.Key is true and
                                // ret.Value is present; the update copies Age, DM, Gender and ID
                                // into a model with ReportStatus.Reported. The success message is
                                // logged only when that update returns Key true, so other outcomes
                                // leave no log entry.
                                var ret = await _patientScoreService.GetScoreCaculatorDataByRecordID(batchProcessData.RecordID.ToInt());
                                if (ret != null)
                                {
                                    if (ret.Key.Key)
                                    {
                                        if (ret.Value != null)
                                        {
                                            var scoreModel = ret.Value;

                                            var matchStandard = new PatientScoreViewModel
                                            {
                                                ReportStatus = ReportStatus.Reported,
                                                Age = scoreModel.Age,
                                                DM = scoreModel.DM,
                                                Gender = scoreModel.Gender,
                                                RecordID = scoreModel.ID
                                            };

                                            var scoreResult = await _patientScoreService.UpdateScoreRecordIdData(matchStandard);
                                            if (scoreResult != null)
                                            {
                                                if (scoreResult.Key)
                                                {
                                                    _log.Info($"定时任务 - 发布FS-Score报告成功 - recordID：{batchProcessData.RecordID}");
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Publish failures are logged at Info level and the loop continues
                                // with the next record.
                                _log.Info($"定时任务 - 发布FS-Score报告失败 - recordID：{batchProcessData.RecordID}");

                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception ends the drain and is logged here instead of reaching Execute.
                // Records still in cq are not processed, and the next run builds a new queue.
                _log.Error($"ExecuteBatchData Error", ex);

            }

        }

        /// <summary>
        /// Fetches each dependency from the merged job data map by a key that matches its field
        /// name; _log is not among them.
        /// </summary>
        private void Init(global::Quartz.IJobExecutionContext context)
        {
            channel = context.MergedJobDataMap.GetValue<IChannel>((KeyPath)"channel");
            taskEditInfo = context.MergedJobDataMap.GetValue<TaskEditInfo>((KeyPath)"taskEditInfo");
            quartzExpression = context.MergedJobDataMap.GetValue<string>((KeyPath)"quartzExpression");
            _worklisttService = context.MergedJobDataMap.GetValue<Business.Interface.UserCase.Interface.IWorklistService>((KeyPath)"_worklisttService");
            _patientService = context.MergedJobDataMap.GetValue<Business.Service.UserCase.Interface.IPatientService>((KeyPath)"_patientService");
            _patientScoreService = context.MergedJobDataMap.GetValue<IPatientScoreService>((KeyPath)"_patientScoreService");
            _examService = context.MergedJobDataMap.GetValue<Business.Service.Interface.IExamService>((KeyPath)"_examService");
            _processor = context.MergedJobDataMap.GetValue<IChannelMessageProcessor>((KeyPath)"_processor");
            _fsScoreReportService = context.MergedJobDataMap.GetValue<IFSScoreReportService>((KeyPath)"_fsScoreReportService");
            _clientConfiguration = context.MergedJobDataMap.GetValue<IConfiguration>((KeyPath)"_clientConfiguration");
            _reportService = context.MergedJobDataMap.GetValue<IReportService>((KeyPath)"_reportService");
            _batchProcessService= context.MergedJobDataMap.GetValue<IBatchProcessService>((KeyPath)"_batchProcessService");


        }

        public async Task Execute(global::Quartz.IJobExecutionContext context)
        {
            // Init runs before the busy check, so the fields are reassigned from the data map even
            // on a call that is then skipped.
            Init(context);
            lock (_lockObj)
            {
                if (_isProcessing)
                {
                    _log.Info($"{Name}: Quartz job skipped at {DateTime.Now},quartz expression is '{quartzExpression}', still in processing");
                    return;
                }
                _isProcessing = true;
            }

            _log.Info($"{Name}: Quartz job ticks at {DateTime.Now}");

            try
            {

                // 自定义时间天数
                if (taskEditInfo.ActionType == ActionType.Customize)
                {
                    // Only customised tasks reach this point; other action types end the run after
                    // the tick log. From is counted back from the run time by DateNumber units,
                    // with null counting as 0. Day and Week start from midnight today, Month and
                    // Year from the current time. For example, Week with DateNumber 2 gives
                    // today's midnight minus 14 days.
                    TimeRange timeRange = new TimeRange();
                    switch (taskEditInfo.DateSelectorRange)
                    {
                        case DateSelectorRange.Day:
                            timeRange.From = DateTime.Today.AddDays(-(taskEditInfo.DateNumber ?? 0));
                            break;
                        case DateSelectorRange.Week:
                            timeRange.From = DateTime.Today.AddDays(-((taskEditInfo.DateNumber ?? 0) * 7));
                            break;
                        case DateSelectorRange.Month:
                            timeRange.From = DateTime.Now.AddMonths(-(taskEditInfo.DateNumber ?? 0));
                            break;
                        case DateSelectorRange.Year:
                            timeRange.From = DateTime.Now.AddYears(-(taskEditInfo.DateNumber ?? 0));
                            break;
                    }

                    // Only Exam and Batch do work, and the other three listed types end the run
                    // quietly. Any other value throws ArgumentOutOfRangeException, which the catch
                    // below logs.
                    switch (taskEditInfo.ActionDataType)
                    {
                        case ActionDataType.BatchEvaluation:
                            break;
                        case ActionDataType.FibroGas:
                            break;
                        case ActionDataType.FibroMeter:
                            break;
                        // Exam
                        case ActionDataType.Exam:
                            // 获取指定时间范围内的Exam数量
                            var exams = await GetExamData(timeRange, taskEditInfo);
                            // Exams whose UIDs appear in the GetInexistentExamUid result are
                            // dropped before queueing. The Where is deferred, so that list is
                            // consulted while the queue constructor enumerates exams.
                            if (exams != null)
                            {
                                // 所有筛选出来的Exam
                                var filterExams = exams.Select(e => e.ExamUID);
                                // 过滤已经存在的Exam
                                var filterExamUid = await _batchProcessService.GetInexistentExamUid(filterExams);
                                // 获取没有发布的ExamUid
                                exams = exams.Where(uid => !filterExamUid.Contains(uid.ExamUID));
                            }

                            cqExam = new ConcurrentQueue<Telvevan.Core.Data.Exam>(exams);
                            await StartProcessingPeriodically(taskEditInfo.ActionDataType);
                            break;
                        // Batch
                        case ActionDataType.Batch:
                            var batchProcessData = await GetBatchProcessData(timeRange, taskEditInfo);
                            // A null result from GetBatchProcessData becomes an empty queue, so
                            // the drain finds nothing.
                            cq = new ConcurrentQueue<BatchProcessDataView>(batchProcessData ?? Enumerable.Empty<BatchProcessDataView>());
                            await StartProcessingPeriodically(taskEditInfo.ActionDataType);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors from loading or draining are only logged, and Execute itself completes
                // normally for Quartz.
                _log.Error(ex);
            }

        }


        /// <summary>
        /// 获取批评估数据
        /// </summary>
        private async Task<IEnumerable<BatchProcessDataView>> GetBatchProcessData(TimeRange TimeRange, TaskEditInfo taskEditInfo)
        {
            // A filter such as "Name (A),Other (B)" reduces to "A, B"; a filter with no
            // parentheses is used as a plain comma list as it stands. No filter (no device chosen
            // in the editor) leaves the devices unfiltered.
            var p = taskEditInfo.DeviceFilter;
            if (p?.Contains('(') == true && p.Contains(')'))
            {
                // 正则表达式匹配括号中的内容
                var pattern = @"\((.*?)\)";
                // Each lazy match captures the shortest text between a ( and the next ). For
                // "Scanner (S1),Probe (S2)" the list becomes "S1, S2". The next step splits it on
                // commas, trims each part, doubles any single quote and wraps it in quotes, giving
                // "'S1', 'S2'".
                var matches = Regex.Matches(taskEditInfo.DeviceFilter, pattern);
                // 提取匹配的内容
                p = string.Join(", ", matches.Cast<Match>().Select(m => m.Groups[1].Value));
            }
            // 将值用逗号分隔并包裹在单引号中
            string deviceIds = string.IsNullOrEmpty(p) ? null : string.Join(", ", p.Split(',').Select(s => $"'{s.Trim().Replace("'", "''")}'"));

            // Requests records created at or after From, converted to UTC. Only page 1 is asked
            // for, with DataCount as the page size, and PublishStatus is passed as its integer
            // value.
            BatchProcessFilter batchProcessFilter = new BatchProcessFilter()
            {
                Filter = (bp) => bp.CreateTime >= TimeRange.From.GetValueOrDefault().ToUniversalTime(),
                PageSize = taskEditInfo.DataCount.ToInt(),
                PageIndex = 1,
                Devices = deviceIds,
                PublishStatus = (int)taskEditInfo.PublishStatus
            };

            var exam = await _batchProcessService.GetBatchProcessExamByRangeAsync(batchProcessFilter);

            if (exam != null && exam.Any())
            {
                // Keeps one record per exam, the newest by CreateTime: two records for one exam
                // created at 09:00 and 10:00 reduce to the 10:00 one.
                return exam
                   .GroupBy(d => d.ExamUid)
                   .Select(group => group.OrderByDescending(o => o.CreateTime).FirstOrDefault());
            }

            // A null or empty result returns null rather than an empty sequence, and Execute turns
            // that into an empty queue.
            return null;
        }

        /// <summary>
        /// Builds a quoted device list the same way as GetBatchProcessData, so "Scanner (S1),Probe
        /// (S2)" gives "'S1', 'S2'". It then queries exams dated at or after From in UTC,
        /// requesting only page 1 with DataCount as the page size.
        /// </summary>
        private async Task<IEnumerable<Telvevan.Core.Data.Exam>> GetExamData(TimeRange TimeRange, TaskEditInfo taskEditInfo)
        {
            // 正则表达式匹配括号中的内容
            var pattern = @"\((.*?)\)";
            // Unlike the batch path, only text inside parentheses is used here; a filter with no
            // parentheses yields the single entry "''". No filter leaves the devices unfiltered.
            var matches = Regex.Matches(taskEditInfo.DeviceFilter ?? string.Empty, pattern);
            // 提取匹配的内容
            var p = string.Join(", ", matches.Cast<Match>().Select(m => m.Groups[1].Value));
            // 将值用逗号分隔并包裹在单引号中
            string deviceIds = string.IsNullOrEmpty(taskEditInfo.DeviceFilter) ? null : string.Join(", ", p.Split(',').Select(s => $"'{s.Trim().Replace("'", "''")}'"));

            Expression<Func<Telvevan.Core.Data.Exam, bool>> proc = (exam) => exam.Date >= TimeRange.From.GetValueOrDefault().ToUniversalTime();
            var exams = new ExamFilter()
            {
                PublishStatus = (int)taskEditInfo.PublishStatus,
            };

            return await _examService.QueryExam(proc, taskEditInfo.DataCount.ToInt(), 1, deviceIds, true, exams);

        }

    }
}
