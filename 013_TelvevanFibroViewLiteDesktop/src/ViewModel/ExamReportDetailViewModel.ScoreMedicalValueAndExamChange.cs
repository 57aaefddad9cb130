/*
 * Fills the report view's score values and reacts to exam-change notifications.
 * SetScoreMedicalValue clears the previous medical values and fetches the score record for the
 * chosen row. It uses a version counter to drop stale replies, then copies CAP, stiffness and five
 * named scores into string properties. OnExamChanged screens each notification by batch state,
 * activation, real-time mode, session and device filter, loads the exam's worklist, and then
 * dispatches on the change type. Both are async void and log exceptions rather than throw them.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using static Telvevan.Core.Data.ExamChange;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Bumped on every SetScoreMedicalValue call. For example, if call 1 is still awaiting when
        /// call 2 raises this to 2, call 1 resumes, sees 1 != 2 and returns without overwriting
        /// call 2's values.
        /// </summary>
        private int _scoreRequestVersion;

        private async void SetScoreMedicalValue(PatientScoreTempViewModel model)
        {
            try
            {
            int requestVersion = ++_scoreRequestVersion;
            // Runs before the await, so the old values are cleared even when the fetch fails or
            // returns an incomplete record.
            ResetMedica();
            medicTypeByScoreTypeReqs.ScoreTypes.Clear();
            ScoreCaculatorRecordModel result = await _scoreIllustrateService.GetScoreCaculatorRecord(model.RecordID);
            if (requestVersion != _scoreRequestVersion)
            {
                return;
            }
            // The fetched record only decides whether to update. The displayed values come from
            // SelectedExam and model.ScoreResult, not from result.
            if (result != null && result.ScoreTypeList != null && result.ScoreDetail != null)
            {
                CAPValue = SelectedExam?.CAP;
                LSMValue = SelectedExam?.Stiffness;
                // FirstOrDefault gives null when no entry has this key, so the property becomes
                // null rather than a number string. The double is formatted with the current
                // culture.
                KeyValue<ScoreIllustrateEnum, double> keyValue = model.ScoreResult.Where((KeyValue<ScoreIllustrateEnum, double> m) => m.Key == ScoreIllustrateEnum.FIB4).FirstOrDefault();
                FIB4Value = keyValue?.Value.ToString();
                KeyValue<ScoreIllustrateEnum, double> keyValue2 = model.ScoreResult.Where((KeyValue<ScoreIllustrateEnum, double> m) => m.Key == ScoreIllustrateEnum.FAST).FirstOrDefault();
                FASTValue = keyValue2?.Value.ToString();
                KeyValue<ScoreIllustrateEnum, double> keyValue3 = model.ScoreResult.Where((KeyValue<ScoreIllustrateEnum, double> m) => m.Key == ScoreIllustrateEnum.AMAP).FirstOrDefault();
                AMAPValue = keyValue3?.Value.ToString();
                KeyValue<ScoreIllustrateEnum, double> keyValue4 = model.ScoreResult.Where((KeyValue<ScoreIllustrateEnum, double> m) => m.Key == ScoreIllustrateEnum.AGILE3).FirstOrDefault();
                AGILE3Value = keyValue4?.Value.ToString();
                KeyValue<ScoreIllustrateEnum, double> keyValue5 = model.ScoreResult.Where((KeyValue<ScoreIllustrateEnum, double> m) => m.Key == ScoreIllustrateEnum.AGILE4).FirstOrDefault();
                AGILE4Value = keyValue5?.Value.ToString();
            }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private async void OnExamChanged(object sender, ExamEventArgs e)
        {
            try
            {
                _log.Info("ExamChangeType 类型为：" + e.ExamChange?.Type);
                // During batch processing every notification is ignored, and this check comes
                // before the activation check, so no error message appears.
                if (_isOpenBatchProcess)
                {
                    return;
                }
                if (_activationInfo?.IsActivated != true)
                {
                    ShowErrorMessage(new Exception(Telvevan.FSConnect.Localization.Resources.Error_NotActivated));
                    return;
                }
                if (!IsRealTime)
                {
                    return;
                }
                Exam exam = e.ExamChange.Exam;
                // NewExam, ExamAssigned and ExamAnalyzed always pass. Any other type is dropped
                // when it carries a session ID different from the user's. A change with no session
                // ID passes.
                if (e.ExamChange.Type != ExamChangeType.ExamAnalyzed && e.ExamChange.Type != ExamChangeType.NewExam && e.ExamChange.Type != ExamChangeType.ExamAssigned && e?.ExamChange?.SessionID != null && UserInfo.SessionID != e?.ExamChange?.SessionID)
                {
                    return;
                }
                _log.Info($"exam notification arrived [{exam?.ExamUID}][{exam?.DeviceSerialNumber}] filterdevices: [{FilterDevices}] devicetype:[{e.ExamChange.DeviceType}]");
                // Filtering applies only when both the filter and the serial number are non-empty.
                // A filter containing "全部" lets every device through. Contains here is a substring
                // test on the filter string.
                if (exam != null && !string.IsNullOrEmpty(FilterDevices) && !string.IsNullOrEmpty(exam?.DeviceSerialNumber) && !FilterDevices.Contains("全部") && !FilterDevices.Contains(exam?.DeviceSerialNumber))
                {
                    _log.Info($"exam notification [{exam.ExamUID}] filtered out by device filter [{FilterDevices}] devicetype:[{e.ExamChange.DeviceType}]");
                    return;
                }
                if (exam != null && !string.IsNullOrEmpty(exam?.WorklistUid))
                {
                    // Loaded before the switch so the handlers below see the exam's worklist.
                    exam.Worklist = await _worklistSvc.GetById(exam.WorklistUid);
                }
                switch (e.ExamChange.Type)
                {
                    case ExamChangeType.NewExam:
                        // The flag is set even when the change carries no exam.
                        isNewExam = true;
                        if (exam == null)
                        {
                            return;
                        }
                        await NewExamArrived(exam);
                        break;
                    case ExamChangeType.UpdateExam:
                        if (exam == null)
                        {
                            return;
                        }
                        await ExamUpdateArrived(exam);
                        break;
                    case ExamChangeType.ExamAssigned:
                        // Receives the whole change without an exam null check, and the score
                        // report is refreshed afterwards.
                        await ExamAssigned(e.ExamChange);
                        ExecuteScoreReport();
                        break;
                    case ExamChangeType.ReportPublished:
                        if (exam == null)
                        {
                            return;
                        }
                        ExamReportPublished(e.ExamChange);
                        break;
                    case ExamChangeType.ExamAnalyzed:
                        // An analyzed exam triggers the publish check only when auto-publish is
                        // on.
                        if (exam == null || !AutoPublishBool)
                        {
                            return;
                        }
                        CanPublshReport(exam);
                        break;
                }
                // Each early return in the switch also skips this block and the export-command
                // refresh below. Only new exams from the Bands device type or with an "F8" serial
                // prefix bring the main view forward.
                if (EnableQuickBOXWorklist && exam != null && e.ExamChange.Type == ExamChangeType.NewExam && (e.ExamChange.DeviceType == DeviceTypeEnum.Bands || exam.DeviceSerialNumber?.StartsWith("F8") == true))
                {
                    try
                    {
                        _log.Info($"set mainview active for box exam [{exam?.ExamUID}][{exam?.DeviceSerialNumber}] filterdevices: [{FilterDevices}] devicetype:[{e.ExamChange.DeviceType}]");
                        // Runs on a thread-pool thread, and any exception from it is swallowed so
                        // the export refresh still runs.
                        await Task.Run(delegate
                        {
                            SetMainViewActive();
                        });
                    }
                    catch
                    {
                    }
                }
                // Queued at idle priority so the export command re-evaluates after pending UI
                // work.
                ExecuteOnUIThread(delegate
                {
                    ExportExamCommand.RaiseCanExecuteChanged();
                }, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Shows the exception message through the message service on the UI thread,
                // because this handler may resume off it.
                ExecuteOnUIThread(delegate
                {
                    _messageService.ShowMessage(ex.Message, 2000, 80);
                }, DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
