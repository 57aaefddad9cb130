/*
 * Receives FsConnect command messages over an HTTP listener and turns each one into a data
 * dictionary for the channel's job pipeline. Start registers OnMessageArrived with the listener
 * manager for the configured message type, and each raw payload is queued as a JobMessage. Later,
 * Process or Execute parses the queued payload as JSON into an FsConnectCommand. LoadData then
 * gathers score, exam, batch-process, worklist, report-image and linked-message data into an
 * ExpandoObject whose keys depend on the command type, and stores it as the message's Data. Stop
 * and Dispose both end the listener subscription.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class FsConnectCommandListener : IInBoundListener
    {
        /// <summary>
        /// Subscription handle returned by the listener manager in Start; it stays null until Start
        /// runs, so Stop or Dispose before Start do nothing.
        /// </summary>
        private IDisposable _listener;

        private IServiceContainer _container;

        private ILogger _log;

        private Business.Service.Interface.IExamService _examService;

        private IPatientScoreService _patientScoreService;

        private ChannelContext _context;

        private Model.FsConnectCommandListenerSetting _setting;
        private readonly IServerWorkspace _serverWorkSpace;
        private readonly IBatchProcessService _batchProcessService;

        /// <summary>
        /// The business services are resolved here, before Start, from the given container rather
        /// than from the channel context's container, which the Load methods use for the worklist
        /// and connectivity services.
        /// </summary>
        public FsConnectCommandListener(IServiceContainer container, Model.FsConnectCommandListenerSetting setting)
        {
            _container = container;
            _log = _container.Resolve<ILogger>();
            _serverWorkSpace = container.Resolve<IServerWorkspace>();
            _examService = _container.Resolve<Business.Service.Interface.IExamService>();
            _patientScoreService = _container.Resolve<IPatientScoreService>();
            _batchProcessService = _container.Resolve<IBatchProcessService>();
            _setting = setting;
        }

        public string Name => "FsConnectCommandListener";

        /// <summary>
        /// Identifies this listener as the FsConnect inbound method.
        /// </summary>
        public InBoundMethod Type => InBoundMethod.FsConnect;

        public void Dispose()
        {
            _listener?.Dispose();
        }

        /// <summary>
        /// Process and Execute both delegate to ProcessInternal; Execute's isDebug flag has no
        /// effect in this code.
        /// </summary>
        public async Task Process(ChannelContext cxt, JobMessage message)
        {
            await ProcessInternal(cxt, message);
        }


        /// <summary>
        /// An empty or non-JSON raw message leaves message.Data untouched; only a successfully
        /// parsed command reaches LoadData.
        /// </summary>
        private async Task ProcessInternal(ChannelContext cxt, JobMessage message)
        {
            if (TryParseCommand(message.RawMessage, out var command))
            {
                cxt.Info($"Command parsed: {command}");
                var data = await LoadData(cxt, command);
                message.Data = new MessageData(data);
            }
        }


        public void Start(ChannelContext context)
        {
            var manager = context.Container.Resolve<IHttpListenerManager>();
            // Errors reported by the listener abort the whole channel context, whereas failures
            // while queueing a single message are only logged in OnMessageArrived.
            this._listener = manager.Listen(_setting.MessageType, (raw) => { OnMessageArrived(context, raw); },
                ex => { context.Abort(@"CommandListener process error.", ex); });
            _context = context;
        }

        /// <summary>
        /// Runs as async void from the listener callback, so every exception is caught here and
        /// logged instead of escaping; the log is committed in finally whether queueing succeeded
        /// or not.
        /// </summary>
        private async void OnMessageArrived(ChannelContext context, object rawMessage)
        {
            var log = context.NewChannelLog(null, Name);

            try
            {
                var rawStrMsg = rawMessage as string;
                // A non-string raw payload becomes a null RawMessage, which TryParseCommand later
                // rejects.
                await context.EnqueueMessage(new JobMessage
                {
                    RawMessage = rawMessage as string,
                    ArrivedAt = DateTime.UtcNow
                });
                log.Info($@"RawMessage Received [Length: {rawStrMsg?.Length}]");
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                // The commit task is not awaited; Forget is handed the shared logger.
                context.CommitLog(log.ClogId).Forget(_log);
            }
        }

        /// <summary>
        /// Reads ImageReport.png from a folder under the workspace content root named after the
        /// exam source file without its extension, and returns it Base64-encoded; e.g. source
        /// "scans/abc.dcm" reads "&lt;root&gt;/abc/ImageReport.png". A missing file throws from
        /// File.ReadAllBytes.
        /// </summary>
        private string LoadImageReport(string examSource)
        {
            DirectoryInfo root = _serverWorkSpace.ContentRoot;
            byte[] imageArray = File.ReadAllBytes(string.Format("{0}/{1}/ImageReport.png", root, Path.GetFileNameWithoutExtension(examSource)));
            return Convert.ToBase64String(imageArray);
        }

        private async Task<IDictionary<string, object>> LoadData(ChannelContext context, Core.FsConnectCommand command)
        {
            // ExpandoObject implements IDictionary<string, object>, so each member set below
            // becomes a dictionary key with exactly that spelling, and the final cast is valid.
            dynamic data = new ExpandoObject();
            data.COMMANDTYPE = command.Type;
            data.PATIENTID = command.PatientUid;
            data.EXAMUID = command.ExamUid;
            data.COMMANDNAME = command.CommandName;
            data.WORKLISTID = command.WorklistId;
            data.ExtENDPROPERTY = command.ExtendAdditional;
            data.USER = command.UserInfo;
            data.PARAMETER = command.Parameter;
            // Score data is loaded for every command, keyed by RecordId, and is null when the
            // score service reports failure.
            var mainData = await LoadScoreData(command.RecordId);
            data.ScoreData = mainData;
            if (!string.IsNullOrEmpty(command.ExamUid))
            {
                var exam = await LoadExam(command.ExamUid);
                BatchProcessDataView bpData = null ;
                // The exam's own worklist UID takes precedence; command.WorklistId is used only
                // when the exam is missing or has no worklist UID.
                if (!string.IsNullOrEmpty(exam?.WorklistUid))
                     bpData = await LoadBatchProcessData(exam.WorklistUid);
                else
                    bpData = await LoadBatchProcessData(command.WorklistId);
                // Without a score record, the batch-process view is passed on as is; with one, a
                // flattened BatchProcessDataV1 is built.
                if (mainData == null)
                {
                    data.BatchProcessData = bpData;
                }
                else
                {
                    // Maps each MedicalType number to its result, and Dictionary.Add throws on a
                    // repeated MedicalType. Example: details (1, 35.0) and (2, 40.0) give AST 35.0
                    // and ALT 40.0, and leave PLT, TBIL and ALB null.
                    var detailDataDict = new Dictionary<int, double?>();
                    if (mainData.ScoreDetail?.Any() == true)
                    {
                        foreach (var item in mainData.ScoreDetail)
                        {
                            detailDataDict.Add((int)item.MedicalType, item.Result);
                        }
                    }

                    // Identity and status fields come from the batch-process row and score values
                    // from the score record; a worklist with no batch-process row leaves the
                    // identity and status fields empty.
                    data.BatchProcessData = new BatchProcessDataV1
                    {
                        RecordID = bpData?.RecordID,
                        ExamUid = bpData?.ExamUid,
                        Name = exam?.LastName + exam?.FirstName,
                        Code = exam?.Patient?.Code ?? exam?.Code,
                        WorklistUid = bpData?.WorklistUid,
                        PatientId = bpData?.PatientId,
                        Device = bpData?.Device,
                        ScoreReportStatus = bpData?.ScoreReportStatus ?? default,
                        CreateTime = bpData?.CreateTime,
                        InstitutionId = bpData?.InstitutionId,
                        LSM = mainData.LSM,
                        CAP = mainData.CAP,
                        AMAP = mainData.AMAP,
                        FAST = mainData.FAST,
                        FIB4 = mainData.FIB4,
                        AGILE3 = mainData.AGILE3,
                        AGILE4 = mainData.AGILE4,
                        AST = detailDataDict.TryGetValue(1, out var TemValue) ? TemValue : null,
                        ALT = detailDataDict.TryGetValue(2, out var TemValue_li_2) ? TemValue_li_2 : null,
                        PLT = detailDataDict.TryGetValue(3, out var TemValue_li_3) ? TemValue_li_3 : null,
                        TBIL = detailDataDict.TryGetValue(4, out var TemValue_li_4) ? TemValue_li_4 : null,
                        ALB = detailDataDict.TryGetValue(5, out var TemValue_li_5) ? TemValue_li_5 : null
                    };

                }

                // Runs whenever ExamUid is set, so an exception from reading the image file ends
                // LoadData.
                data.ReportImage = LoadImageReport(exam.Source);
                // Aligns the embedded worklist's ExamUid with the loaded exam before the exam is
                // exposed as EXAM.
                if (exam?.Worklist != null && exam.Worklist.ExamUid != exam.ExamUID)
                    exam.Worklist.ExamUid = exam.ExamUID;
                data.EXAM = exam;
                // For the three publish types, the newest worklist row (highest Ts) with the
                // exam's worklist UID becomes WORKLIST, with its ExamUid aligned the same way.
                if (exam != null && (command.Type == Core.CommandType.ReportPublish || command.Type == Core.CommandType.ImagePublish || command.Type == Core.CommandType.ScorePublish))
                {
                    var worklistService = context.Container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>();
                    var worklists = await worklistService.Query(w => w.Uid == exam.WorklistUid, true);
                    var wl = worklists?.OrderByDescending(p => p.Ts)
                                       .FirstOrDefault();
                    if (wl != null)
                    {
                        if (wl.ExamUid != exam.ExamUID)
                            wl.ExamUid = exam.ExamUID;
                        data.WORKLIST = wl;
                        await LoadMessageData(context, data, wl);
                    }
                    else
                    {
                        data.WORKLIST = null;
                    }
                }
            }
            // Runs after the exam block. For ScorePublish with both ExamUid and WorklistId set,
            // LoadWorklistData overwrites WORKLIST with the row fetched by WorklistId and may load
            // MESSAGEDATA a second time.
            switch (command.Type)
            {
                case Core.CommandType.ReportPublish:
                case Core.CommandType.FetchReportData:
                case Core.CommandType.ImagePublish:
                    await LoadReportData(context, command, data);
                    break;

                case Core.CommandType.WorklistPublish:
                case Core.CommandType.ScorePublish:
                case Core.CommandType.PreviewReport:
                case Core.CommandType.SyncPatientsWL:
                case Core.CommandType.ImageCopy:
                    if (!string.IsNullOrEmpty(command.WorklistId))
                    {
                        await LoadWorklistData(context, command, data);
                    }
                    break;
            }
            return (IDictionary<string, object>) data;
        }

        /// <summary>
        /// result.Key.Key is the success flag checked here; on failure null is returned.
        /// </summary>
        private async Task<ScoreCaculatorRecordModel> LoadScoreData(int recordId)
        {
            var result = await _patientScoreService.GetScoreCaculatorRecord(recordId);
            if (result.Key.Key)
            {
                return result.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns the earliest-created batch-process row for the worklist, or null when the
        /// service returns nothing, reports failure or has no list.
        /// </summary>
        private async Task<BatchProcessDataView> LoadBatchProcessData(string workListUID)
        {
            var result = await _batchProcessService.GetByWorklistID(workListUID);
            if (result != null && result.Key && result.Value.Value != null)
                return result.Value.Value.OrderBy(v => v.CreateTime).FirstOrDefault();
            return null;
        }

        private async Task<Exam> LoadExam(string examUid)
        {
            return await _examService.GetById(examUid);
        }

        /// <summary>
        /// Expects Parameter as a string "url:report", split on colons with empty parts dropped.
        /// Exactly two parts set REPORTURL and REPORT; e.g. "reports/a.pdf:R1" gives
        /// "reports/a.pdf" and "R1". An input such as "a:b:c" or a non-string Parameter sets
        /// neither.
        /// </summary>
        private async Task LoadReportData(ChannelContext context, Core.FsConnectCommand command, dynamic data)
        {
            var parameter = command.Parameter as string;
            if (!string.IsNullOrEmpty(parameter))
            {
                context.Info("Loading report data");
                string[] ret = parameter.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (ret.Length == 2)
                {
                    data.REPORTURL = ret[0];
                    data.REPORT = ret[1];
                }
            }
        }

        /// <summary>
        /// WORKLIST is set even when GetById returns null, so the key then exists with a null
        /// value.
        /// </summary>
        private async Task LoadWorklistData(ChannelContext context, Core.FsConnectCommand command, dynamic data)
        {
            if (!string.IsNullOrEmpty(command.WorklistId))
            {

                context.Info("Loading worklist data");
                var workListService = context.Container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>();
                var wl = await workListService.GetById(command.WorklistId);
                data.WORKLIST = wl;
                if (wl != null)
                    await LoadMessageData(context, data, wl);
            }
        }

        private static async Task LoadMessageData(ChannelContext context, dynamic data, Worklist wl)
        {
            var outBoundType = context.Channel.OutBound.Type;
            // The linked message is attached only when this channel's outbound side is the IBM MQ
            // publisher, whose HL7v3 handlers (029) build from MESSAGEDATA; for other outbound
            // types MESSAGEDATA is never set.
            if (OutBoundMethod.IbmMqPublisher.Equals(outBoundType))
            {
                int id;
                // MessageId must parse as a positive int: "42" loads message 42, while "", "abc"
                // or "0" only log a warning. StructMessage is deserialized as a JSON object into
                // the MESSAGEDATA dictionary, and a message that is not found leaves MESSAGEDATA
                // unset.
                if (!string.IsNullOrEmpty(wl.MessageId) && int.TryParse(wl.MessageId, out id) && id > 0)
                {
                    var connectClient = context.Container.Resolve<IConnectivityService>();
                    var message = await connectClient.GetMessageById(id);
                    if (message != null)
                    {
                        data.MESSAGEDATA = new MessageData(JsonConvert.DeserializeObject<IDictionary<string, object>>(message.StructMessage));
                    }
                }
                else
                {
                    context.Warning("Message id not parsed");
                }
            }
        }

        /// <summary>
        /// Null or empty input and any deserialization exception both yield false with a null
        /// command.
        /// </summary>
        private bool TryParseCommand(string raw, out Core.FsConnectCommand command)
        {
            try
            {
                if (string.IsNullOrEmpty(raw))
                {
                    command = null;
                    return false;
                }
                else
                {
                    command = JsonConvert.DeserializeObject<Core.FsConnectCommand>(raw);
                    return true;
                }
            }
            catch (Exception)
            {
                command = null;
                return false;
            }
        }

        /// <summary>
        /// Has the same effect as Dispose: it ends the listener subscription without clearing
        /// _listener.
        /// </summary>
        public void Stop()
        {
            _listener?.Dispose();
        }

        public async Task Execute(ChannelContext context, JobMessage message, bool isDebug = false)
        {
            await ProcessInternal(context, message);
        }
    }
}
