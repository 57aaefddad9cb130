/*
 * Saves the exam report being edited. It checks the dates first, may compute a FAST score, and
 * records a newly typed dictionary value. It then normalises the indication, birth date, weight
 * and height before writing the exam, the patient and any linked booking through their services,
 * with an audit entry for each write. A single saved flag gathers the outcome of those writes. It
 * decides whether the view is refreshed and the success message shown, or a retry message shown
 * instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using Autofac;
using Telerik.Windows.Controls;
using Telvevan.Core.Data;
using Telvevan.Core;
using Telvevan.FibroViewLite.Connectivity;
using System.Windows.Threading;
using Telvevan.QRCode;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using System.Windows;
using Telvevan.Core.SystemInfo;
using System.IO.Compression;
using Telerik.Reporting.Processing;
using Telvevan.Core.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Management;
using Telvevan.Core.Presentation;
using static System.Enum;
using Telvevan.Scores;
using System.Windows.Controls;
using Telerik.Reporting;
using Telerik.ReportViewer.Common;
using Telerik.ReportViewer.Wpf;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns true only when the exam update returns an ExamUID and every patient or booking
        /// update that ran also succeeds. Validation failures, scoring errors and exceptions return
        /// false. A null view model clears the report preview and returns false without saving.
        /// </summary>
        async Task<bool> OnSaveExecuteInternal(ExamViewModel? viewModel)
        {
            try
            {
                ExecuteOnUIThread(() => { IsBusy = false; }, DispatcherPriority.ApplicationIdle);
                _log.Info("保存数据 - OnSaveExecuteInternal");

                // Save exam info
                if (viewModel == null)
                {
                    // Clearing ReportSource empties the report preview before the method gives up.
                    ReportSource = null;
                    return false;
                }

                if (viewModel == null)
                {
                    return false;
                }

                // Rejects an AST exam time later than now before anything is written.
                if (viewModel.ASTDate > DateTime.Now)
                {
                    ShowNotification(NotificationType.Error, "AST检查时间不可以晚于当前时间。", null);
                    return false;
                }

                // Age holds either a full date or a number of years. Only the date form is
                // range-checked here; the number-of-years form is turned into a birth date later
                // in the method.
                if (DateTime.TryParse(Age, out DateTime parsedBirthDate))
                {
                    if (parsedBirthDate < new DateTime(1900, 1, 1))
                    {
                        ShowMessage("出生日期必须大于等于1900年1月1日");
                        return false;
                    }

                    if (parsedBirthDate > DateTime.Now)
                    {
                        ShowMessage("出生日期必须小于等于当前日期");
                        return false;
                    }
                }

                // A null DateOfBirth makes this lifted comparison false, so a missing birth date
                // passes validation.
                if (DateOfBirth < new DateTime(1900, 1, 1))
                {
                    ShowMessage("出生日期必须大于等于1900年1月1日");
                    return false;
                }

                if (dateOfBirth > DateTime.Now)
                {
                    ShowMessage("出生日期必须小于等于当前日期");
                    return false;
                }

                try
                {
                    try
                    {

                        // Scoring runs only for non-spleen exams and only when both configuration
                        // switches CanEnableScores and EnableScores are true.
                        if (!viewModel.IsSpleenExam && _configuration.GetValue<bool>("CanEnableScores") && _configuration.GetValue<bool>("EnableScores"))
                        {
                            Exam scoreExam = viewModel.GetExam();

                            // FAST needs AST, its date and the stiffness median; if any is missing
                            // the exam is saved without a new score.
                            if (scoreExam.Ast != null && scoreExam.AstDate != null && scoreExam.StiffnessMedian != null)
                            {
                                // The CAP input comes from EnhancedCapMean when the enhanced
                                // algorithm is flagged, otherwise from CAPMedian. A missing value
                                // becomes 0, and the check below then skips scoring instead of
                                // passing zero.
                                int divisor = (scoreExam.IsEnhancedAlgorithm == true) ? (scoreExam.EnhancedCapMean ?? 0) : (scoreExam.CAPMedian ?? 0);

                                if (divisor > 0)
                                {
                                    var scoreResult = ScoreCaculator.Fast(
                                        scoreExam.StiffnessMedian.Value,
                                        divisor,
                                        scoreExam.Ast.Value
                                    );

                                    // The score is stored to two decimals, and FastDate records
                                    // when it was computed.
                                    scoreExam.Fast = Math.Round(scoreResult.FAST, 2);
                                    scoreExam.FastDate = DateTime.Now;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A scoring exception ends the whole save before any service write.
                        _log.Error("Error calculating Scores", ex);
                        return false;
                    }

                    var exam = viewModel.GetExam();

                    // -1 marks that no tracked field changed, so no dictionary lookup is made.
                    int dictionaryID = -1;
                    DictionaryItemHelper? ditem = null;
                    DictionaryItem newDictionaryItem = new DictionaryItem();
                    // Each changed field below overwrites dictionaryID and DisplayValue, so when
                    // several changed only the last one is recorded, yet every flag is reset. For
                    // example, if both Operator and ExamDept changed, only the ExamDept text is
                    // stored, under the Dept dictionary.
                    if (!string.IsNullOrEmpty(viewModel.ReferringPhysician))
                    {
                        if (ReferringPhysicianChanged)
                        {
                            dictionaryID = (int)BuiltInDictionaryEntry.Physicians;
                            newDictionaryItem.DisplayValue = viewModel.ReferringPhysician;
                            ReferringPhysicianChanged = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(viewModel.Operator))
                    {
                        if (OperatorChanged)
                        {
                            dictionaryID = (int)BuiltInDictionaryEntry.Physicians;
                            newDictionaryItem.DisplayValue = viewModel.Operator;
                            OperatorChanged = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(viewModel.ExamDept))
                    {
                        if (ExamDeptChanged)
                        {
                            dictionaryID = (int)BuiltInDictionaryEntry.Dept;
                            newDictionaryItem.DisplayValue = viewModel.ExamDept;
                            ExamDeptChanged = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(viewModel.ApplyDept))
                    {
                        if (ApplyDeptChanged)
                        {
                            dictionaryID = (int)BuiltInDictionaryEntry.Dept;
                            newDictionaryItem.DisplayValue = viewModel.ApplyDept;
                            ApplyDeptChanged = false;
                        }
                    }

                    if (!string.IsNullOrEmpty(viewModel.Indication))
                    {
                        if (IndicationChanged)
                        {
                            dictionaryID = (int)BuiltInDictionaryEntry.Indication;
                            newDictionaryItem.DisplayValue = viewModel.Indication;
                            IndicationChanged = false;
                        }
                    }

                    if (dictionaryID != -1)
                    {
                        // A new item is created only when the query finds no last item. In that
                        // branch ditem is null, so ExternalID, Key, Ts and Value are all set to
                        // null.
                        ditem = await _dictionaryItemService.QueryLastItemByDictionaryID(dictionaryID);
                        if (ditem == null)
                        {
                            newDictionaryItem.ExternalID = ditem?.ExternalID;
                            newDictionaryItem.DictionaryID = dictionaryID;
                            newDictionaryItem.Key = ditem?.Key;
                            newDictionaryItem.Ts = ditem != null && ditem.Ts.HasValue ? (DateTime?)ditem.Ts.GetValueOrDefault().DateTime : null;
                            newDictionaryItem.Value = ditem?.Key;
                            newDictionaryItem.ValueType = ValueTypeEnum.Other;
                            await _dictionaryItemService.Create(newDictionaryItem);
                        }
                    }

                    if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                    {
                        // With both indication switches on, every selected key is stored
                        // comma-joined; keys A and B give "A,B".
                        exam.Indication = string.Join(",", SelectedIndications.Select(s => s.Key));
                        if (!string.IsNullOrEmpty(exam.Indication) && AllIndicationItems != null && AllIndicationItems.Any())
                        {
                            // An item is kept when its Value equals one of the joined keys.
                            // This is a match on whole keys, not a substring match.
                            dictionaryItemsTemp = new List<DictionaryItem>(AllIndicationItems.Where(l => exam.Indication.Split(',').Contains(l.Value)));
                        }
                        else
                        {
                            // Clears the kept items so entries from an earlier indication do not
                            // remain when the new one is empty.
                            dictionaryItemsTemp?.Clear();
                        }
                    }
                    else
                    {
                        // Otherwise only the first selected key is kept, or an empty string when
                        // nothing is selected.
                        exam.Indication = SelectedIndications?.FirstOrDefault() == null ? string.Empty : SelectedIndications?.FirstOrDefault().Key;
                    }
                    exam.IntercostaleSpace = SelectedIntercostaleSpace;


                    //Calculate DOBVALUE
                    if (!string.IsNullOrEmpty(Age))
                    {
                        DateTime birthDate;
                        bool isFullDate = DateTime.TryParse(Age.ToString(), out birthDate);
                        if (isFullDate)
                        {
                            DateOfBirth = birthDate;
                        }
                        else
                        {
                            // A numeric Age becomes January 1 of the current year minus Age; with
                            // Age 40 the birth year is the current year minus 40. Convert.ToInt32
                            // throws on non-numeric text, and the inner catch then shows that
                            // message.
                            string dt = (DateTime.Now.Year - Convert.ToInt32(_age)).ToString() + "-01-01";
                            // The birth date is replaced only when its year differs. A birth date
                            // already in the derived year keeps its month and day.
                            if (DateOfBirth?.Year != Convert.ToDateTime(dt).Year)
                            {
                                DateOfBirth = DateTime.ParseExact(dt, "yyyy-MM-dd", CultureInfo.CurrentCulture);
                                OnPropertyChanged("DateOfBirth");
                            }
                        }
                    }
                    int dobValue = 0;
                    if (DateOfBirth != null)
                    {
                        // DateOfBirthValue counts days from January 1, 2000. A birth thirty days
                        // after that day gives 30, and earlier births give negative numbers.
                        dobValue = (DateOfBirth.Value - new DateTime(2000, 1, 1)).Days;
                        exam.DateOfBirthValue = dobValue;
                    }
                    else
                    {
                        exam.DateOfBirthValue = null;
                    }
                    if (SelectedExam != null)
                    {
                        // SelectedExam is kept in step because the patient update below reads the
                        // birth date from it.
                        SelectedExam.DateOfBirth = DateOfBirth;
                    }
                    // Weights strictly between 0 and 1000 are multiplied by 1000, so 65 becomes
                    // 65000. Values of 1000 or more are left unchanged.
                    if (exam.Weight >0 && exam.Weight < 1000)
                    {
                        exam.Weight = exam.Weight * 1000;
                    }
                    // A zero weight or height is stored as null rather than as a measurement.
                    if (exam.Weight == 0)
                    {
                        exam.Weight = null;
                    }
                    if (exam.Height == 0)
                    {
                        exam.Height = null;
                    }
                    exam.OperatingUser = _userManager?.CurrentUser?.UserName;
                    // These are read before any write. The patient update uses them, and they are
                    // copied back onto the view model after the writes.
                    double? height = SelectedExam?.Height;
                    double? weight = SelectedExam?.Weight;


                    // Update exam
                    var result = await _examService.UpdateQuery(Tuple.Create(exam, UserInfo.SessionID));


                    // saved is the success flag for the exam update. The patient and booking steps
                    // clear it on failure, so the final message reflects every step that ran.
                    bool saved = result != null && !string.IsNullOrEmpty(result.ExamUID);



                    // 添加存储审计日志
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "检查报告管理",
                        Operate = $"保存报告信息,报告ID:{exam.ExamUID}," +
                            $"患者ID:{exam.PatientId}," +
                            $"患者姓名:{exam.Patient?.FullName}",
                        Result = saved ? "成功" : "失败",
                    });


                    // Update patient
                    if (viewModel.Patient != null && viewModel.IsPatientChanged)
                    {
                        // 修改患者信息时修改DMDATE
                        viewModel.Patient.DMDate = DateTime.Now.ToUniversalTime();
                        // The patient's birth date, height, weight and code are taken from
                        // SelectedExam, not from the patient's own fields.
                        viewModel.Patient.DateOfBirth = SelectedExam?.DateOfBirth?.ToUniversalTime();
                        viewModel.Patient.Height = height; // 患者身高不会同步,和报告身高保持一致
                        viewModel.Patient.Weight = weight;
                        viewModel.Patient.Code = SelectedExam?.Code;

                        // The stored timestamp is moved back 8 hours before it is compared with
                        // PatientTsDatetime. After a successful update, the returned timestamp is
                        // moved forward by the same 8 hours.
                        DateTime? storedPatientTs = viewModel.Patient.Ts.HasValue ? viewModel.Patient.Ts.GetValueOrDefault().AddHours(-8.0) : (DateTime?)null;
                        DateTime? patientTsDatetime = viewModel.PatientTsDatetime;
                        // True when exactly one of the two timestamps has a value, or both have
                        // values that differ. When both are null or both are equal, Ts is left
                        // alone.
                        if (patientTsDatetime.HasValue == storedPatientTs.HasValue ? (patientTsDatetime.HasValue ? patientTsDatetime.GetValueOrDefault() != storedPatientTs.GetValueOrDefault() : false) : true)
                        {
                            Patient patient = viewModel.Patient;
                            patientTsDatetime = viewModel.PatientTsDatetime;
                            DateTime? laterTs;
                            // Keeps the later of the two, with a null counting as DateTime's
                            // default. Example: a stored Ts of 10:00 compares as 02:00, so a
                            // PatientTsDatetime of 03:00 wins and becomes Ts. With 01:00 instead,
                            // the unshifted stored 10:00 is kept.
                            if (DateTime.Compare(patientTsDatetime.GetValueOrDefault(), storedPatientTs.GetValueOrDefault()) <= 0)
                            {
                                laterTs = viewModel.Patient.Ts;
                            }
                            else
                            {
                                laterTs = viewModel.PatientTsDatetime;
                            }
                            patient.Ts = laterTs;
                        }

                        var patientresult = await _patientService.UpdatePatientQuery(Tuple.Create(viewModel.Patient, UserInfo.SessionID));


                        // A patient write counts as successful only when a result comes back with
                        // a positive ID.
                        bool patientUpdated = patientresult != null && patientresult.ID > 0;
                        saved = saved && patientUpdated;
                        if (patientUpdated)
                        {
                            DateTime? ts = patientresult.Ts;
                            // The view model gets the timestamp shifted forward 8 hours, while
                            // updatePatientTS receives the unshifted value from the service.
                            DateTime dateTime = ts.GetValueOrDefault().AddHours(8.0);

                            viewModel.Patient.Ts = dateTime;
                            ts = patientresult.Ts;

                            updatePatientTS(ts.GetValueOrDefault(), patientresult.ID);
                            // The changed flag is cleared only on success, so a failed patient
                            // write is attempted again on the next save.
                            viewModel.IsPatientChanged = false;
                        }


                        // 添加存储审计日志
                        await _userManager.CreateAuditLog(new AuditLog()
                        {
                            Place = "检查报告管理",
                            Operate = $"更新保存患者信息,报告ID:{exam.ExamUID}," +
                                $"患者ID:{viewModel.Patient.ID}," +
                                $"患者姓名:{viewModel.Patient.FullName}",
                            Result = patientUpdated ? "成功" : "失败",
                        });
                    }

                    // Update worklist if exist
                    if (viewModel.IsWorklistLinked && !string.IsNullOrEmpty(exam.WorklistUid))
                    {
                        // The booking result is combined into saved, so a booking failure reports the
                        // whole save as failed even after the exam and patient succeeded.
                        bool worklistUpdated = await UpdateWorklist(exam);
                        saved = saved && worklistUpdated;


                        // 添加存储审计日志
                        await _userManager.CreateAuditLog(new AuditLog()
                        {
                            Place = "检查报告管理",
                            Operate = $"更新保存预约信息,报告ID:{exam.ExamUID}," +
                                $"预约ID:{exam.WorklistUid}," +
                                $"患者姓名:{exam.Patient?.FullName}",
                            Result = worklistUpdated ? "成功" : "失败",
                        });
                    }

                    // The height and weight read from SelectedExam before the writes are copied
                    // onto the view model, but only when they are non-null.
                    if (viewModel != null)
                    {
                        if (height != null)
                        {
                            viewModel.Height = height;
                        }

                        if (weight != null)
                        {
                            viewModel.Weight = weight;
                        }
                    }

                    if (saved)
                    {
                        // Timestamp.Value requires the update result to carry a timestamp. If it
                        // does not, the exception reaches the inner catch after the audit entries
                        // have already been written.
                        updateSelectExamTS(result.Timestamp.Value, "");
                        RaisePropertyChanged("SelectedExam");
                        RaisePropertyChanged("IsDirty");
                        // The preview is rebuilt from the saved view model, and both commands
                        // re-query CanExecute. Then the observable fields of both view models are
                        // reset.
                        SetReportSource(viewModel, null);
                        viewModel?.ResetObservableFields();
                        RaisePropertyChanged("DisplayIndication");
                        PublishCommand.RaiseCanExecuteChanged();
                        SaveCommand.RaiseCanExecuteChanged();
                        ResetObservableFields();

                        ShowMessage("保存数据成功");
                        if (viewModel != null)
                        {
                            if (viewModel.Patient != null)
                            {
                                if (viewModel.PatientId != null)
                                {
                                    // Patient details are refreshed only when the view model holds
                                    // both a patient and a PatientId.
                                    SetPatientInfo();
                                }
                            }
                        }
                    }
                    else
                    {
                        ShowMessage("保存数据失败,请重试!");
                    }


                    _log.Info("保存数据 - 完毕");


                    // Once all steps have run, this returns false when a service reported
                    // failure, as well as on validation failures or exceptions.
                    return saved;
                }
                catch (Exception sm)
                {
                    // This catch shows the exception message without logging it. The outer catch
                    // both shows and logs.
                    ShowMessage(sm.Message ?? "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                _log.Error(ex.Message);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early validation returns. It resets
                // IsBusy on the UI thread at idle priority.
                ExecuteOnUIThread(() => { IsBusy = false; }, DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
