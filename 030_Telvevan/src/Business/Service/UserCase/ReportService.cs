/*
 * Stores finished report files under the workspace report root, records them in the database and
 * then announces them to other parts of the system. PublishReport checks the exam, writes the
 * file, and in one transaction inserts the report and marks the linked worklist rows and exam as
 * completed. PublishFSScoreReport writes one or more files per format and inserts the collection.
 * Both run their post-action only after a commit. The post-actions send a JSON-serialized command
 * through the channel processor and raise exam and worklist change notifications.
 * TryPersistReportFile is the shared writer and refuses any name that resolves outside the report
 * root.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Business.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.Business.Service.UserCase
{
    public class ReportService : Interface.IReportService
    {
        private readonly IExamBIService examBIService;
        private IChannelMessageProcessor _processor;
        private readonly INotificationService _notifyService;
        private ILogger _log;
        private readonly IServerWorkspace _workspace;
        private readonly IDbContext _dbContext;
        private readonly IExamService _examService;

        /// <summary>
        /// Every collaborator comes from the container once, here; the methods below assume each
        /// field is set and never resolve anything themselves.
        /// </summary>
        public ReportService(IServiceContainer container)
        {
            _workspace = container.Resolve<IServerWorkspace>();
            _examService = container.Resolve<IExamService>();
            _notifyService = container.Resolve<INotificationService>();
            _processor = container.Resolve<IChannelMessageProcessor>();
            _dbContext = container.Resolve<IDbContext>();
            _log = container.Resolve<ILogger>();
            examBIService = container.Resolve<IExamBIService>();
        }

        /// <summary>
        /// Returns false when the exam check fails, the file cannot be written, the worklist update
        /// touches no rows, or any database step throws; true only after a commit.
        /// </summary>
        public async Task<bool> PublishReport(ExtendMessageData<Core.Data.Report> userMessageData)
        {
            Core.Data.Report report = userMessageData.MessgaeData;
            var userProperty = userMessageData.UserInfo;
            // Only the Key of the check result is used; a false Key stops the publish before any
            // file or row is created.
            var checkResult = await examBIService.CheckExam(report.Exam);
            if (!checkResult.Key)
                return false;
            var hashid = report.NewHashId();
            report.CreatedAt = DateTime.UtcNow;
            report.Status = ReportStatus.Completed;
            // With a root directory named "reports", a hash id "h1" and Format ".pdf", the file is
            // "h1.pdf" and Path becomes "/reports/h1.pdf".
            var fileName = hashid + report.Format;
            report.Path = "/" + _workspace.ReportRoot.Name + "/" + fileName;
            // The file is written before the transaction starts, so a later rollback does not
            // remove it from disk.
            if (!TryPersistReportFile(report.ReportBinary, fileName))
                return false;
            // The bytes are kept only as base64 for the publish command; the binary property is
            // cleared before the insert.
            var reportBase64 = Convert.ToBase64String(report.ReportBinary);
            report.ReportBinary = null;
            bool sqlSuccess = true;
            // One timestamp string is shared by the worklist Ts and the exam Timestamp, so both
            // rows get the same value.
            var timestampEx = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            using (var trans = _dbContext.BeginTransaction())
            using (trans.Connection)
            {
                try
                {
                    var conn = trans.Connection;
                    int repId = 0;
                    // The Dapper.Contrib insert returns the new key, which becomes the reportId in
                    // the viewer URL passed to the notifications.
                    repId = await conn.InsertAsync(report, trans);
                    string reportUrl = $"/reportviewer?reportId={repId}";
                    var ExamUid = report.ExamId;
                    //update related queries
                    string strSqlw = string.Empty;
                    var worklistUids = await conn.QueryAsync<string>("select uid from fsconnect_worklist " +
                        "WHERE ExamUid=@ExamUid", new { ExamUid }, trans);
                    #region >>update worklist
                    // With no matching worklist rows, sqlSuccess stays true and the commit depends
                    // on the exam update alone.
                    if (worklistUids != null && worklistUids.Count() > 0)
                    {
                        strSqlw = "update fsconnect_worklist set Status=@Status,Ts=@Ts WHERE ExamUid = @ExamUid";
                        // Every worklist row for the exam moves to ReportCompleted; if rows were
                        // found but none change, sqlSuccess turns false and the whole transaction
                        // is rolled back.
                        var w = await conn.ExecuteAsync(strSqlw, new { Status = (int)WorklistStatus.ReportCompleted, Ts = timestampEx, ExamUid }, trans);
                        sqlSuccess = w > 0;
                    }
                    #endregion
                    // The affected-row count of this update is not checked, so an exam UID with no
                    // row still commits.
                    var s = await conn.ExecuteAsync("UPDATE exam SET ReportStatus = @ReportStatus,Timestamp=@Timestamp WHERE ExamUID = @ExamUID", new
                    {
                        ReportStatus = ReportStatus.Completed,
                        Timestamp = timestampEx,
                        ExamUID = ExamUid
                    }, trans);

                    if (sqlSuccess)
                    {
                        trans.Commit();
                        // Post-actions run only after Commit, so the command and notifications
                        // follow stored data; the worklist UIDs read earlier drive the per-row
                        // notifications.
                        await ReportPostActions(ExamUid, ReportStatus.Completed, reportBase64, reportUrl, report.Format, userMessageData.ExtendAdditional, worklistUids);
                    }
                    else
                    {
                        trans.Rollback();
                        sqlSuccess = false;
                    }

                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    sqlSuccess = false;
                    _log.Error(ex);
                }
            }

            return sqlSuccess;
        }

        /// <summary>
        /// Unlike PublishReport, this method runs no exam check and does not update worklist or
        /// exam rows itself; the post-action updates the exam through the exam service.
        /// </summary>
        public async Task<bool> PublishFSScoreReport(ExtendMessageData<ReportCollection> userMessageData)
        {
            ReportCollection report = userMessageData.MessgaeData;
            var userProperty = userMessageData.UserInfo;
            bool sqlSuccess = true;
            var timestampEx = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // The base64 sent in the publish command always comes from ReportBinary, whatever the
            // format.
            var reportBase64 = Convert.ToBase64String(report.ReportBinary);
            var batchProcessedViewData = report.BatchProcessViewData;
            using (var trans = _dbContext.BeginTransaction())
            using (trans.Connection)
            {
                try
                {
                    #region
                    var conn = trans.Connection;
                    int repId = 0;
                    var hashid = report.NewHashId();
                    report.CreatedAt = DateTime.UtcNow;
                    report.Status = ReportStatus.Completed;
                    var fileName = hashid + report.Format;
                    report.Path = "/" + _workspace.ReportRoot.Name + "/" + fileName;
                    // Each format other than ".pdf" also gets a PDF copy named after the hash id.
                    // For example, ".png" writes "h1.pdf" and "h1.png", while ".pdf" writes only
                    // "h1.pdf" through the else branch.
                    if (report.Format != ".pdf")
                    {
                        var fileNamePdf = hashid + ".pdf";
                        // An early return here, or in the loops below, leaves the using blocks to
                        // dispose the transaction; nothing has been inserted yet.
                        if (!TryPersistReportFile(report.ReportPDFBinary, fileNamePdf))
                            return false;
                    }
                    if (report.Format == ".jpeg")
                    {
                        // JPEG pages are numbered from 1. With hash id "h1" and two pages, the
                        // files are "h1_1.jpeg" and "h1_2.jpeg", along with "h1.pdf" from above.
                        for (int i = 0; i < report.ReportJPEGBinary.Count; i++)
                        {
                            var _jpegFileName = string.Format("{0}_{1}.jpeg", hashid, i + 1);
                            if (!TryPersistReportFile(report.ReportJPEGBinary[i], _jpegFileName))
                                return false;
                        }
                    }
                    else
                    {
                        if (!TryPersistReportFile(report.ReportBinary, fileName))
                            return false;
                    }
                    repId = await conn.InsertAsync(report, trans); ;
                    string reportUrl = string.Format("/reportviewer?reportId={0}", repId);
                    string strSqlw = string.Empty;

                    // The commit comes right after the insert, and success is judged afterwards
                    // from the returned key; a key of 0 still commits and still runs the
                    // post-action.
                    trans.Commit();
                    if (repId > 0)
                        sqlSuccess = true;
                    else
                        sqlSuccess = false;
                    #endregion
                    // The post-action runs inside the try, so an exception it throws is logged and
                    // makes the method return false, even though the insert was already committed.
                    await FSScoreReportPostAction(report.ExamUid, report.WorklistUid, report.RecordId, ReportStatus.Completed, reportBase64, reportUrl, report.Format, userMessageData.ExtendAdditional);
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    sqlSuccess = false;
                    _log.Error(ex);
                    return false;
                }
            }
            return sqlSuccess;
        }

        /// <summary>
        /// Only Completed and Recalling do anything; any other status falls through the switch
        /// without side effects.
        /// </summary>
        private async Task ReportPostActions(string examid, ReportStatus reportStatus, string reportBase64, string reportUrl, string reportFormat, ExtendProperty extendAdditional, IEnumerable<string> worklistUids)
        {
            switch (reportStatus)
            {
                case ReportStatus.Completed:
                    {
                        // The leading dot is dropped, so ".pdf" gives the parameter "pdf:<base64>".
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.PublishExamReport, CommandName = nameof(CommandType.PublishExamReport), ExamUid = examid, Parameter = reportFormat.TrimStart('.') + ":" + reportBase64, IsQuartz = true };
                        // The command type name is the channel key, and the whole command goes as
                        // JSON; the processor call is awaited before any notification is raised.
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        // Forget(_log) lets the exam notification run without awaiting it, and
                        // passes the logger along with the task.
                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ReportCreated,
                            InstitutionId = extendAdditional?.InstitutionId,
                        }).Forget(_log);
                        if (worklistUids != null)
                        {
                            // One WorkListReportCompleted notification is sent per UID, using the
                            // list read inside the committed transaction.
                            foreach (var uid in worklistUids)
                                _notifyService.NotifyWorklistChanged(new WorklistChange { Type = WorklistChange.WorklistChangedType.WorkListReportCompleted, UID = uid, InstitutionId = extendAdditional?.InstitutionId });
                        }
                        break;
                    }
                case ReportStatus.Recalling:
                    {
                        // A recall sends an empty parameter and moves each worklist row back
                        // toward the analyze-completed state.
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.ReportRecalled, CommandName = nameof(CommandType.ReportRecalled), ExamUid = examid, Parameter = string.Empty, IsQuartz = true };
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        if (worklistUids != null)
                        {
                            foreach (var uid in worklistUids)
                                _notifyService.NotifyWorklistChanged(new WorklistChange { Type = WorklistChange.WorklistChangedType.WorkListReportCompletedToAnalyzeCompleted, UID = uid, InstitutionId = extendAdditional?.InstitutionId });
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Score reports carry a RecordId in the command; the Completed case does not set IsQuartz,
        /// unlike the other publish commands here.
        /// </summary>
        private async Task ScoreReportPostAction(string examid, int recordId, ReportStatus reportStatus, string reportBase64, string reportUrl, string reportFormat, ExtendProperty extendAdditional)
        {
            switch (reportStatus)
            {
                case ReportStatus.Completed:
                    {
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.PublishScoreReport, CommandName = nameof(CommandType.PublishScoreReport), ExamUid = examid, Parameter = reportFormat.TrimStart('.') + ":" + reportBase64, RecordId = recordId };
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ScoreReportCreated,
                        }).Forget(_log);
                        break;
                    }
                case ReportStatus.Recalling:
                    {
                        // Here the format is null-conditional, so a null format yields a parameter
                        // of ":" followed by the base64 text instead of throwing.
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.RecallScoreReport, CommandName = nameof(CommandType.RecallScoreReport), ExamUid = examid, Parameter = (reportFormat?.TrimStart('.')) + ":" + reportBase64, RecordId = recordId };
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ScoreReportRecall
                        }).Forget(_log);
                        break;
                    }
                // Pending is listed but does nothing, like any other unlisted status.
                case ReportStatus.Pending: break;
            }
        }

        /// <summary>
        /// In the Completed case the exam is updated and the notifications are raised before the
        /// command is processed, the reverse of the order in ReportPostActions.
        /// </summary>
        private async Task FSScoreReportPostAction(string examuid, string worklistUid, int recordId, ReportStatus reportStatus, string reportBase64, string reportUrl, string reportFormat, ExtendProperty extendAdditional)
        {
            switch (reportStatus)
            {
                case ReportStatus.Completed:
                    {
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.PublishFSScoreReport, CommandName = nameof(CommandType.PublishFSScoreReport), ExamUid = examuid, Parameter = reportFormat.TrimStart('.') + ":" + reportBase64, RecordId = recordId, WorklistId = worklistUid, IsQuartz = true };
                        // Only the first exam returned for the UID is used; a null result or an
                        // empty result leaves exam null and skips the status update.
                        var exam = (await _examService.QueryByExamUid(examuid))?.FirstOrDefault();
                        if (exam != null)
                        {
                            exam.ReportStatus = reportStatus;

                            // The null second item of the tuple is passed as is; its meaning lies
                            // with the exam service.
                            await _examService.UpdateQuery(new Tuple<Exam, string>(exam, null));
                        }
                        _notifyService.Notify(new ExamChange
                        {
                            ExamUID = examuid,
                            ReportUrl = reportUrl,
                            Type = ExamChange.ExamChangeType.ReportCreated,
                            Exam = exam,
                            WorklistUid = worklistUid,
                            InstitutionId = extendAdditional?.InstitutionId
                        }).Forget(_log);
                        // The institution comes from the loaded exam when there is one; otherwise
                        // it falls back to the extended properties, and it may be null if both are
                        // missing.
                        if (worklistUid != null)
                            _notifyService.NotifyWorklistChanged(new WorklistChange { Type = WorklistChange.WorklistChangedType.WorkListReportCompleted, UID = worklistUid, InstitutionId = exam?.InstitutionId ?? extendAdditional?.InstitutionId });
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        break;
                    }
                case ReportStatus.Recalling:
                    {
                        // The recall command identifies the report by worklist and record only;
                        // ExamUid is left unset.
                        var command = new FsConnectCommand(extendAdditional) { Type = CommandType.RecallScoreReport, CommandName = nameof(CommandType.RecallScoreReport), WorklistId = worklistUid, Parameter = (reportFormat?.TrimStart('.')) + ":" + reportBase64, RecordId = recordId };
                        await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                        break;
                    }
                case ReportStatus.Pending: break;
            }
        }

        private bool TryPersistReportFile(byte[] bytes, string filename)
        {
            try
            {
                // The root is made absolute and given exactly one trailing separator. This way, a
                // root of "/data/reports" becomes "/data/reports/", and the prefix test below
                // cannot accept a sibling folder such as "/data/reports2".
                var root = System.IO.Path.GetFullPath(_workspace.ReportRoot.FullName)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                    + System.IO.Path.DirectorySeparatorChar;
                var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, filename));
                // A name such as "../x.pdf" resolves to "/data/x.pdf", which lacks the root prefix
                // and is rejected without writing; the comparison ignores case.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error("[ReportApi]: report file outside report root: " + filename);
                    return false;
                }
                System.IO.File.WriteAllBytes(path, bytes);
                // The method waits 200 ms after the write, then reports success by checking that
                // the file exists.
                Thread.Sleep(200);
                return System.IO.File.Exists(path);
            }
            catch (Exception ex)
            {
                // Any exception from path resolution or the write is logged with the file name,
                // and the method returns false.
                _log.Error("[ReportApi]: error write report file: " + filename, ex);
            }

            return false;
        }
    }
}
