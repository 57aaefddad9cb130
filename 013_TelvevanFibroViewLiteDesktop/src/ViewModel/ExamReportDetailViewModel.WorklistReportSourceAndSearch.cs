/*
 * Turns a selected exam into an arrived worklist entry, builds the Telerik report sources for the
 * exam report and the score report, searches exams by name or code, and exports reports in
 * batches. IsRealTime decides which mode is active: searching is enabled only when it is off, and
 * switching it clears or reloads the list. A search runs through OnSearchExam, then FussyQuery,
 * then PopulateResult, which joins the patients to the exams and replaces Exams on the UI thread.
 * ExportPDF chooses between Export and PrintReport based on chosenExportFormat. PrintReport writes
 * one file per exam on a background task, updating BarValue and BarMaximun and creating an audit
 * log entry for each report. The report sources and the exam list are assigned through
 * ExecuteOnUIThread, and IsBusy is cleared in finally blocks so the busy state ends on both
 * success and failure.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Telvevan.Core.Presentation;
using System.Collections.ObjectModel;
using System.Security;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using System.Collections;
using Telerik.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Windows;
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Telvevan.Core.Enums;
using Telerik.Reporting;
using Telvevan.FSConnect.DataManagement;
using DotLiquid;
using System.Resources;
using Newtonsoft.Json;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Windows.Input;
using System.Drawing.Design;
using System.Net.NetworkInformation;
using Telvevan.FSConnect.Localization;
using System.Net.Http;
using Telvevan.QRCode;
using System.Windows.Interop;
using System.Windows.Controls;
using Keyboard = System.Windows.Input.Keyboard;
using System.Security.Cryptography;
using Microsoft.Win32;
using Mouse = System.Windows.Input.Mouse;
using MessageBoxResult = System.Windows.MessageBoxResult;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Telvevan.Core.SystemInfo;
using System.Text.RegularExpressions;
using Telvevan.FibroViewLite.Desktop.View;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Changes the passed worklist in place and returns that same instance. Department,
        /// operator and referring doctor fields are updated only when their display name differs
        /// from the exam's. For each changed name it looks up a code, and when that lookup returns
        /// null or empty the previous code is kept, so a new name can end up paired with an old
        /// code.
        /// </summary>
        private async Task<Worklist> CopyTempWorkList(Worklist worklist, Exam exam)
        {
            worklist.InPatientNo = exam.InPatientCode;
            worklist.OutPatientNo = exam.OutPatientCode;
            worklist.BedNo = exam.BedCode;
            worklist.TargetDevice = exam.DeviceSerialNumber;
            worklist.ExamUid = null;
            worklist.Indication = exam.Indication;
            // A new GUID is generated on every call, so a Uid set earlier, such as the
            // exam.WorklistUid given to newWorklist in UpdateOrCreateWorklist, is replaced before
            // Create runs.
            worklist.Uid = Guid.NewGuid().ToString();

            // This is an ordinal string comparison, so null and "" count as different and still
            // trigger the update and lookup.
            if (worklist.ApplyDeptName != exam.ApplyDept)
            {
                worklist.ApplyDeptName = exam.ApplyDept;
                // For example, if exam.ApplyDept is "X" and the DeptDicId dictionary has an item
                // whose DisplayValue is exactly "X", that item's ExternalID becomes ApplyDeptCode.
                var applyDeptCode = await TryGetExternalIDFromDisplayValue(DeptDicId, exam.ApplyDept);
                if (!string.IsNullOrEmpty(applyDeptCode))
                {
                    worklist.ApplyDeptCode = applyDeptCode;
                }
            }
            if (worklist.OpDeptName != exam.ExamDept)
            {
                worklist.OpDeptName = exam.ExamDept;
                var opDeptCode = await TryGetExternalIDFromDisplayValue(DeptDicId, exam.ExamDept);
                if (!string.IsNullOrEmpty(opDeptCode))
                {
                    worklist.OpDeptCode = opDeptCode;
                }
            }
            worklist.Indication = exam.Indication;
            if (worklist.OperatorName != exam.Operator)
            {
                worklist.OperatorName = exam.Operator;
                var operatorCode = await TryGetExternalIDFromDisplayValue(UserDicId, exam.Operator);
                if (!string.IsNullOrEmpty(operatorCode))
                {
                    worklist.OperatorNo = operatorCode;
                }
            }
            if (worklist.ApplyDocName != exam.ReferringPhysician)
            {
                worklist.ApplyDocName = exam.ReferringPhysician;
                var applyDocCode = await TryGetExternalIDFromDisplayValue(UserDicId, exam.ReferringPhysician);
                if (!string.IsNullOrEmpty(applyDocCode))
                {
                    worklist.ApplyDocNo = applyDocCode;
                }
            }
            // Both Status and IsArrived are set, so the entry reads as arrived whichever of the
            // two fields is checked.
            worklist.Status = WorklistStatus.Arrived;
            worklist.IsArrived = true;
            return worklist;
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see its errors; any failure
        /// inside the try is reported only through ShowErrorNotification. An existing worklist
        /// found by exam.WorklistUid is reused as a template, with its times reset to now.
        /// Otherwise a new active worklist is built from the exam's patient.
        /// </summary>
        private async void UpdateOrCreateWorklist(Exam exam)
        {
            try
            {
                if (exam.WorklistUid != null)
                {
                    var worklist = await _worklistSvc.GetById(exam.WorklistUid);
                    if (worklist != null)
                    {
                        worklist.TimeBegin = DateTime.UtcNow;
                        worklist.TimeEnd = DateTime.UtcNow;
                        worklist.TimeArrival = DateTime.UtcNow;
                        await CopyTempWorkList(worklist, exam);
                        await _worklistSvc.Create(worklist);
                        // The notification joins LastName and FirstName with no separator inside
                        // brackets. If Patient is null, a NullReferenceException is thrown here
                        // and handled by the catch below.
                        ShowNotification(NotificationType.Info, "", "[" + worklist.Patient.LastName + worklist.Patient.FirstName + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_PatientArrived);
                        return;
                    }
                }

                var newWorklist = new Worklist()
                {
                    Uid = exam.WorklistUid,
                    Patient = exam.Patient,
                };
                // int.TryParse sets pid to 0 when parsing fails, so an empty or non-numeric
                // PatientId still passes the check and assigns 0. For example, "42" gives 42,
                // "abc" gives 0, and only a value that parses as negative, such as "-5", is
                // skipped.
                int pid = -1;
                int.TryParse(exam.PatientId, out pid);
                if (pid > -1)
                {
                    newWorklist.PatientId = pid;
                }
                newWorklist.Active = true;
                newWorklist.TimeBegin = DateTime.UtcNow;
                newWorklist.TimeEnd = DateTime.UtcNow;
                newWorklist.TimeArrival = DateTime.UtcNow;
                await CopyTempWorkList(newWorklist, exam);
                await _worklistSvc.Create(newWorklist);
                ShowNotification(NotificationType.Info, "", "[" + newWorklist.Patient.LastName + newWorklist.Patient.FirstName + "]" + Telvevan.FSConnect.Localization.Resources.Worklist_Message_PatientArrived);
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
        }

        /// <summary>
        /// Returns the ExternalID of the first item in dictionary dicId whose DisplayValue matches
        /// exactly. It returns null for empty input, when nothing matches, or when the query
        /// throws; a thrown error is logged and not rethrown, so callers treat every failure as
        /// having no code.
        /// </summary>
        private async Task<string> TryGetExternalIDFromDisplayValue(int dicId, string displayValue)
        {
            try
            {
                if (string.IsNullOrEmpty(displayValue))
                    return null;
                return (await _dictionaryItemService.Query(d => d.DictionaryID == dicId && d.DisplayValue == displayValue, false))?.FirstOrDefault()?.ExternalID;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Opens the bind-patient child window for SelectedExam and passes BindPatientResult as the
        /// callback that receives the window's result.
        /// </summary>
        private void OnAssignPatient()
        {
            OpenBindPatient(BindPatientResult);
        }

        /// <summary>
        /// This command and the assign-worklist command are both enabled only while an exam is
        /// selected.
        /// </summary>
        private bool OnCanAssignPatient()
        {
            return SelectedExam != null;
        }

        private bool OnCanAssignWorkList()
        {
            return SelectedExam != null;
        }

        /// <summary>
        /// Uses local DateTime.Now, and TimeSpan.Days truncates the fraction. With days = 7, an
        /// exam from 7.9 days ago gives Days = 7 and returns true, while one from 8.1 days ago
        /// gives 8 and returns false. A future date gives a negative value and returns true. A
        /// missing Date returns false.
        /// </summary>
        private static bool WithInDays(Exam e, int days)
        {
            if (!e.Date.HasValue)
                return false;

            return (DateTime.Now - e.Date.Value).Days <= days;
        }



        /// <summary>
        /// 异步设置评分报告模板
        /// </summary>
        /// <param name="model"> 评分患者</param>
        private void SetScoreReportSource(PatientScoreTempViewModel model, Action callback = null)
        {
            // The source is built on the calling thread and assigned on the UI thread. The
            // property is set to null before the new source, so bindings see it cleared first. The
            // callback runs only on this non-null path.
            if (model != null)
            {
                var scoreReportSource = GetScoreMedicalReportSource(model);
                ExecuteOnUIThread((sm) =>
                {
                    ScoreMedicalReportSource = null;
                    ScoreMedicalReportSource = sm;
                    callback?.Invoke();
                }, scoreReportSource);
            }
            else
            {
                // A null model only clears the score report, and the callback is not invoked.
                ExecuteOnUIThread((sm) =>
                {
                    ScoreMedicalReportSource = sm;
                }, (ReportSource)null);
            }
        }


        /// <summary>
        /// 异步设置报告模板
        /// </summary>
        private void SetReportSource(ExamViewModel examViewModel, Action callback = null)
        {
            // The finally block always queues IsBusy = false on the UI thread, including after the
            // early return for a null source and after an exception, which is only logged.
            ExamViewModel ev = examViewModel;
            try
            {
                if (ev != null)
                {
                    var reportSource = GetReportSource(ev);
                    if (reportSource == null)
                        return;
                    ExecuteOnUIThread((s) =>
                    {
                        ReportSource = null;
                        ReportSource = s;
                        callback?.Invoke();
                    }, reportSource);

                    // CurrentPage comes from the ReportTemplates entry whose File equals the
                    // source Uri, and a stored 0 is mapped to 1. For example, a CurrentPage of 0
                    // becomes 1 and a CurrentPage of 3 stays 3. If no template matches,
                    // CurrentPage is left unchanged.
                    var model = GetReportTemplateModel(reportSource.Uri);

                    if (model != null)
                    {
                        (CurrentPage) = model.CurrentPage == 0 ? 1 : model.CurrentPage;
                        base.RaisePropertyChanged(() => CurrentPage);
                    }
                }
                else
                {
                    ExecuteOnUIThread((s) =>
                    {
                        ReportSource = s;
                    }, (ReportSource)null);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
            finally
            {
                ExecuteOnUIThread(() =>
                {
                    IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Builds the score report from ScoreReportTemple with RecordID and worklistUid parameters.
        /// When no exam is selected, worklistUid is passed as null.
        /// </summary>
        private UriReportSource GetScoreMedicalReportSource(PatientScoreTempViewModel score)
        {
            _log.Info("开始生成医疗指标模板");
            UriReportSource reportSource = new UriReportSource()
            {
                Uri = ScoreReportTemple
            };
            reportSource.Parameters.Add(new Telerik.Reporting.Parameter("RecordID", score.RecordID));
            reportSource.Parameters.Add(new Telerik.Reporting.Parameter("worklistUid", SelectedExam?.WorklistUid));
            return reportSource;
        }


        /// <summary>
        /// Uses the same template as GetScoreMedicalReportSource, but passes only RecordID, with no
        /// worklistUid parameter.
        /// </summary>
        private UriReportSource GetFSScoreMedicalReportSource(PatientScoreTempViewModel score)
        {
            _log.Info("开始生成医疗指标模板");
            UriReportSource reportSource = new UriReportSource()
            {
                Uri = ScoreReportTemple
            };
            reportSource.Parameters.Add(new Telerik.Reporting.Parameter("RecordID", score.RecordID));
            return reportSource;
        }

        /// <summary>
        /// 跳转到下一页
        /// </summary>
        public RelayCommand<object> NextPageCommand { get; set; }

        /// <summary>
        /// 返回上一页
        /// </summary>
        public RelayCommand<object> PreviousPageCommand { get; set; }

        /// <summary>
        /// Returns the first template whose File equals the given string exactly. It returns null
        /// when the list is null or empty, when the name is empty, or when nothing matches.
        /// </summary>
        private ReportTemplateModel GetReportTemplateModel(string ReportTemplate)
        {
            if (ReportTemplates != null && ReportTemplates.Any() && !string.IsNullOrEmpty(ReportTemplate))
            {
                var selectedTemplate = ReportTemplates.Where(r => r.File == ReportTemplate)?.FirstOrDefault();
                if (selectedTemplate != null)
                {
                    return selectedTemplate;
                }
            }
            return null;
        }

        /// <summary>
        /// 获取报告模板
        /// </summary>
        private UriReportSource GetReportSource(ExamViewModel exam)
        {
            // Starts from GetReportTemplate(). For spleen exams it replaces the Uri with the
            // ReportTemplateSpleen setting, falling back to ReportTemplate, so the Uri is null if
            // neither is configured. It then adds ExamUid and the image parameters.
            _log.Info("开始寻找模板");
            UriReportSource reportSource = null;
                reportSource = new UriReportSource()
                {
                    Uri = GetReportTemplate()
                };

            _log.Info($"是否是脾脏：{exam.IsSpleenExam}");
            if (exam.IsSpleenExam)
            {
                reportSource.Uri =
                    _configuration.GetStringValue(new KeyPath("ReportTemplateSpleen")) ??
                    _configuration.GetStringValue(new KeyPath("ReportTemplate"));
            }

            reportSource.Parameters.Add(new Telerik.Reporting.Parameter("ExamUid", exam.GetExam()?.ExamUID));

            // USImage1 to USImage6 are always filled. For example, "a.png;;b.png" splits with
            // empty entries removed into USImage1 = a.png and USImage2 = b.png, and USImage3 to
            // USImage6 get blank.png. With more than six images, every one is added, so parameters
            // past USImage6 are also created.
            if (!string.IsNullOrEmpty(exam.USImages))
            {

                var imageArray = exam.USImages.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (imageArray != null)
                {
                    for (int i = 1; i <= imageArray.Length; i++)
                    {
                        reportSource.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", imageArray[i - 1]));
                    }
                    if (imageArray.Length < 6)
                    {
                        for (int i = imageArray.Length + 1; i <= 6; i++)
                        {
                            reportSource.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", "blank.png"));
                        }
                    }
                }
            }
            else
            {
                // With no image list, all six image slots are set to blank.png.
                for (int i = 1; i <= 6; i++)
                {
                    reportSource.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", "blank.png"));
                }
            }

            return reportSource;
        }

        /// <summary>
        /// Assigns a new collection instead of clearing the old one, so bindings receive a fresh
        /// Exams instance. It also drops the current report.
        /// </summary>
        private void ClearExamList()
        {
            Exams = new ObservableCollection<ExamViewModel>();
            ReportSource = null;
        }

        /// <summary>
        /// Resolves ChildWindowCommand from the container with an "options" named parameter that
        /// describes the BindPatientView window, then executes it with SelectedExam. Exceptions are
        /// rethrown unchanged, and IsBusy is cleared whether or not it fails.
        /// </summary>
        private void OpenBindPatient(Action<ChildWindowResult> action)
        {
            try
            {
                (_container.Resolve<ChildWindowCommand>(new NamedParameter("options",
                        new OpenWindowOptions
                        {
                            View = "BindPatientView",
                            Size = new System.Windows.Size(730d, 500d),
                            Title = Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Bind_Paitent,
                            Callback = action
                        })))
                    .Execute(SelectedExam);
            }
            catch (System.Exception)
            {

                throw;
            }
            finally
            {
                IsBusy = false;
            }

        }

        public RelayCommand SearchExamCommand { get; private set; }

        public string SearchName
        {
            get
            {
                return _searchName;
            }
            set
            {
                if (_searchName != value)
                {
                    _searchName = value;
                    RaisePropertyChanged(()=>SearchName);
                }
            }
        }

        /// <summary>
        /// Setting a non-empty code clears SearchName, so the two fields do not both hold text
        /// after a code is entered. Setting SearchName does not clear the code.
        /// </summary>
        public string SearchCode
        {
            get
            {
                return _code;
            }
            set
            {
                if (_code != value)
                {
                    _code = value;
                    RaisePropertyChanged(() => SearchCode);
                    if (!string.IsNullOrEmpty(_code))
                    {
                        SearchName = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// IsSearchEnabled and IsFilterEnabled are both derived from IsRealTime and raise no
        /// notification themselves; IsRealTimeChanged raises it for both.
        /// </summary>
        public bool IsSearchEnabled
        {
            get
            {
                return !IsRealTime;
            }
        }

        public bool IsFilterEnabled
        {
            get
            {
                return IsRealTime;
            }
        }

        /// <summary>
        /// Returns false when no exam is selected.
        /// </summary>
        public bool IsSpleenExam => _selectedExam?.IsSpleenExam ?? false;

        /// <summary>
        /// IsRealTimeChanged runs before the IsRealTime notification is raised, so dependent state
        /// is already updated when listeners react.
        /// </summary>
        public bool IsRealTime
        {
            get
            {
                return _isRT;
            }
            set
            {
                if (_isRT != value)
                {
                    _isRT = value;
                    IsRealTimeChanged(_isRT);
                    OnPropertyChanged(nameof(IsRealTime));
                }
            }
        }

        /// <summary>
        /// Re-evaluates the search, refresh and export commands. Turning real-time on clears the
        /// search text and assigns SelectedFilter through null and back again, so a setter that
        /// acts only on a changed value sees the same filter as changed. Turning it off empties the
        /// list.
        /// </summary>
        private void IsRealTimeChanged(bool isRT)
        {
            RaisePropertyChanged("IsSearchEnabled");
            RaisePropertyChanged("IsFilterEnabled");
            SearchExamCommand.RaiseCanExecuteChanged();
            RefreshCommand.RaiseCanExecuteChanged();
            if (isRT)
            {
                SearchName = null;
                SearchCode = null;
                var tempFilter = SelectedFilter;
                SelectedFilter = null;
                SelectedFilter = tempFilter;
            }
            else
            {
                ClearExamList();
            }
            ExportExamCommand.RaiseCanExecuteChanged();
        }


        /// <summary>
        /// The current list is cleared before the input check, so an empty search still removes the
        /// shown exams. Errors are shown through ShowErrorMessage. The finally block clears IsBusy
        /// and re-evaluates the export command on every path.
        /// </summary>
        private async void OnSearchExam()
        {
            try
            {
                IsBusy = true;
                ClearExamList();
                IEnumerable<Exam> result = null;
                if (string.IsNullOrEmpty(SearchName) && string.IsNullOrEmpty(SearchCode))
                {
                    ExecuteOnUIThread(() =>
                    {
                        _messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.Error_Empty_Input, 2000, 80);
                    });
                    return;
                }

                // The name and the code are both passed to FussyQuery as they are, and either one
                // may be empty.
                result = await _examService.FussyQuery(SearchName, SearchCode);
                await PopulateResult(result);
                
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
                ExecuteOnUIThread(() =>
                {
                    ExportExamCommand.RaiseCanExecuteChanged();
                });
            }
        }

        /// <summary>
        /// 设置病例列表
        /// </summary>
        private async Task PopulateResult(IEnumerable<Exam> result)
        {
            // A null or empty result only reports a count of 0 and leaves Exams as it was;
            // OnSearchExam has already emptied it.
            if (result != null && result.Any())
            {
                IEnumerable<Patient> patients = Enumerable.Empty<Patient>();
                // patientIDs is a deferred query over result, so result is enumerated again each
                // time it is used. Duplicate IDs are not removed before GetByIds is called.
                var patientIDs = result.Where(e => !string.IsNullOrEmpty(e.PatientId)).Select(e => e.PatientId);

                if (patientIDs.Any())
                {
                    patients = await _patientService.GetByIds(patientIDs);
                }
                
                // This is a left outer join that compares e.PatientId with p.ID.ToString(), so the
                // text must match exactly; for example, "042" does not match ID 42. An exam with
                // no matching patient gets a null patient, and the list is sorted newest first by
                // ExamTime.
                ExecuteOnUIThread((exams, patientCollection) =>
                {
                    var examInfo = from e in exams
                                   join p in patientCollection on e.PatientId equals p.ID.ToString() into ps
                                   from a in ps.DefaultIfEmpty()
                                   select new ExamViewModel(_container, e, a);
                    
                    Exams = new ObservableCollection<ExamViewModel>(examInfo.OrderByDescending(e => e.ExamTime));
                    _messageService.ShowMessage(string.Format(Telvevan.FSConnect.Localization.Resources.Label_ExamLoaded, Exams.Count), 2000, 80);
                    IsBusy = false;
                }, result, patients);
            }
            else
            {
                _messageService.ShowMessage(string.Format(Telvevan.FSConnect.Localization.Resources.Label_ExamLoaded, 0), 2000, 80);
            }
        }
        /// <summary>
        /// 解析姓名字符串
        /// </summary>
        private bool ParseName(string name, out string firstName, out string lastName)
        {
            // Returns false, with both names empty, only when the input is null or empty; in every
            // other case it returns true, even when the input holds nothing but delimiters. The
            // input is split on an ASCII comma, a full-width comma and a space.
            string language = _configuration.GetStringValue("Language") ?? "zh-CHS";
            firstName = string.Empty;
            lastName = string.Empty;
            if (string.IsNullOrEmpty(name))
                return false;

            var delimiter = ",， ".ToArray();
            var names = name.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            // When the language is zh-CHS and there is a single token longer than one character,
            // the first character becomes the last name. For example, "ABC" gives lastName "A" and
            // firstName "BC".
            if (names != null && names.Length == 1)
            {
                if (names[0]?.Length > 1 && language == "zh-CHS")
                {
                    lastName = names[0].Substring(0, 1);
                    firstName = names[0].Substring(1);
                    return true;
                }
            }

            var firstIndex = 0;
            var lastIndex = 1;

            // Both "LastNameFirstName" styles read index 1 as the first name, and both
            // "FirstNameLastName" styles read index 0, in the order PersonNameFormatter joins them.
            // An unset style is LastNameFirstName_WithDelimiter; others fall back to 0/1.
            switch (_configuration.GetEnumValue<PersonNameStyle>("PersonNameStyle"))
            {
                case PersonNameStyle.LastNameFirstName_WithDelimiter:
                    firstIndex = 1;
                    lastIndex = 0;
                    break;
                case PersonNameStyle.LastNameFirstName_WithoutDelimiter:
                    firstIndex = 1;
                    lastIndex = 0;
                    break;
                case PersonNameStyle.FirstNameLastName_WithDelimiter:
                    firstIndex = 0;
                    lastIndex = 1;
                    break;
                case PersonNameStyle.FirstNameLastName_WithoutDelimiter:
                    firstIndex = 0;
                    lastIndex = 1;
                    break;
                default:
                    break;
            }

            // The bounds checks leave a name empty when its index is missing. For example, a
            // single token "L" under a LastNameFirstName style gives lastName "L" and an empty
            // firstName.
            if (names != null && names.Length - 1 >= firstIndex)
            {
                firstName = names[firstIndex];
            }

            if (names != null && names.Length - 1 >= lastIndex)
            {
                lastName = names[lastIndex];
            }

            return true;
        }

        /// <summary>
        /// Mirrors IsSearchEnabled: searching is allowed only when not in real-time mode.
        /// </summary>
        private bool OnCanSearchExam()
        {
            return !IsRealTime;
        }

        public RelayCommand<object> ExportExamCommand { get; set; }
        public RelayCommand<object> ExportExamPDFCommand { get; set; }
        /// <summary>
        /// The setter raises a notification on every assignment without checking for a change. It
        /// is written from PrintReport's background task.
        /// </summary>
        public double BarValue
        {
            get
            {
                return barValue;
            }

            set
            {
                barValue = value;
                base.RaisePropertyChanged(() => BarValue);
            }
        }

        /// <summary>
        /// Holds the progress maximum, which PrintReport sets to the number of reports in the
        /// batch.
        /// </summary>
        public int BarMaximun
        {
            get
            {
                return barMaximun;
            }

            set
            {
                barMaximun = value;
                base.RaisePropertyChanged(() => BarMaximun);
            }
        }

        /// <summary>
        /// The parameter must be an IEnumerable of ExamViewModel; a null or non-enumerable
        /// parameter only shows a message. An empty selection falls back to the whole Exams list.
        /// An element of another type throws InvalidCastException, which the catch below shows and
        /// logs.
        /// </summary>
        private void ExportPDF(object examvm)
        {


            try
            {
                List<ExamViewModel> exams = null;
                if (examvm is IEnumerable)
                {
                    exams = ((IEnumerable)examvm).Cast<ExamViewModel>().ToList();
                    if (exams != null && exams.Count == 0)
                    {
                        if (Exams == null || Exams.Count == 0 || examvm == null)
                        {
                            ShowMessage("请选择需要导出的报告或报告列表");
                            return;
                        }
                        else
                        {
                            exams = new List<ExamViewModel>(Exams);
                        }
                    }
                }
                else
                {
                    ShowMessage("请选择需要导出的报告或报告列表");
                    return;
                }
                ExamViewModel[] data = exams?.ToArray();

                // The format is read once here, but PrintReport reads chosenExportFormat again for
                // each report, so a format change during a batch affects the reports that follow.
                var choseFormat = chosenExportFormat;
                switch (choseFormat)
                {

                    case ReportPublishFormat.PDF_TRANSFDF:
                        // Export runs as a fire-and-forget task, so its exceptions are not caught
                        // by the catch block of this method.
                        _ = Task.Run(async () =>
                        {
                            await Export(exams);
                        });

                        break;
                    case ReportPublishFormat.PDF:
                    case ReportPublishFormat.PDF_A4_1_1:
                        PrintReport(data);
                        break;
                    case ReportPublishFormat.Excel:
                        PrintReport(data);
                        break;
                    default:
                        PrintReport(data);
                        break;
                }

            }
            catch (Exception ex)
            {
                _messageService.ShowExceptionMessage(ex);
                _log.Error(ex);
            }
        }


        /// <summary>
        /// 打印、导出报告
        /// </summary>
        public void PrintReport(ExamViewModel[] data)
        {
            // Returns without a dialog when there is no data. After the user chooses a folder, a
            // background task renders each report, writes it with FileMode.Create and records an
            // audit entry. Two exams whose file names come out the same overwrite each other.
            _log.Info("开始打印报告 - PrintReport");

            if (data == null || data.Length == 0)
            {
                return;
            }
            //FolderBrowserDialog
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                _ = Task.Run(() =>
                {
                    BarMaximun = data.Length;
                    foreach (var item in data)
                    {
                        #region  报告命名规则优化
                        // BatchExamFileName is a DotLiquid template rendered against the exam view
                        // model, so its variables refer to that object's properties.
                        string fileName = DotLiquid.Template.Parse(this.BatchExamFileName).Render(DotLiquid.Hash.FromAnonymousObject(item));

                        // The regex character class matches '/' and ':', and each match is
                        // replaced with '-'; for example, "A/B:C" becomes "A-B-C".
                        string invalidChar = @"[\/:]";
                        // An empty rendered name ends the whole background task, so the remaining
                        // exams are not exported. The progress reset in the continuation still
                        // runs.
                        if (string.IsNullOrEmpty(fileName))
                        {
                            this.ShowMessage("请在 “设置-模板设置-批量导出文件名” 设置批量导出文件名");
                            return;
                        }
                        Regex reg = new Regex(invalidChar);
                        fileName = reg.Replace(fileName, "-");

                        // GetReport is given the spleen flag and the export format current at this
                        // moment, and it returns the file extension through reportExtension.
                        var reportBytes = GetReport(item, out string reportExtension, item.IsSpleenExam, this.chosenExportFormat, out string outDataFormart);

                        // Removes <, >, &, double quote, single quote, ? and spaces from the name
                        // plus extension; for example, "a b?.pdf" becomes "ab.pdf".
                        string invalidChars = @"[<>&""'? ]";
                        Regex r = new Regex(invalidChars);
                        string path = Path.Combine(folderDialog.SelectedPath, r.Replace(fileName + reportExtension, ""));
                        // The file is created before reportBytes is checked, so when GetReport
                        // yields null an empty file remains at that path.
                        using (FileStream fileStream = new FileStream(path, FileMode.Create))
                        {
                            if (reportBytes == null)
                            {
                                this.ShowMessage(item.Name + ":失败,reportBytes is null");
                                _ = Task.Run(async () =>
                                {
                                    await _userManager.CreateAuditLog(new AuditLog()
                                    {
                                        Place = "检查报告管理",
                                        Operate = "导出一份报告,报告ID:" + item.UID + ",报告名称:" + item.Name + ",报告格式:" + chosenExportFormat.ToString() + ",失败原因:reportBytes is null",
                                        Result = "失败"
                                    });
                                });
                                // A failed report skips the BarValue increment, so the bar stops
                                // short of BarMaximun by the number of failures.
                                continue;
                            }
                            _ = Task.Run(async () =>
                              {
                                  await _userManager.CreateAuditLog(new AuditLog()
                                  {
                                      Place = "检查报告管理",
                                      Operate = "导出一份报告,报告ID:" + item.UID + ",报告名称:" + item.Name + ",报告格式:" + chosenExportFormat.ToString(),
                                      Result = "成功"
                                  });
                              });
                            // The write is done while holding _lockObj.
                            lock (_lockObj)
                            {
                                fileStream.Write(reportBytes, 0, reportBytes.Length);
                            }
                        }

                        #endregion
                        BarValue = BarValue + (1);
                    }
                }).ContinueWith(t =>
                {
                    // The continuation runs whether the task finished or faulted, and resets the
                    // progress bar to 0 after three seconds.
                    Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        BarValue = 0;
                    });
                });
            }
            folderDialog.Dispose();
        }
    }
}
