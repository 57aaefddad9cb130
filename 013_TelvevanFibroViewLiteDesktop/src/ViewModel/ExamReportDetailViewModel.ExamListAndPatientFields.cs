/*
 * Loads the exam list for the chosen filter and devices, keeps the handled, selected and
 * multi-selected exam in step, and exposes the selected exam's patient fields, scores and
 * ultrasound image folders for binding. Choosing a filter clears the list and refills Exams from a
 * background task. Assigning Exams picks HandledExam, whose setter assigns SelectedExam, and the
 * SelectedExam setter starts the per-exam work: default comments, indications, report template,
 * patient scores, consent hints, history chart data and image folders. Most of that work runs
 * through Task.Run and returns results with ExecuteOnUIThread at ApplicationIdle priority, so the
 * setters return before it ends. The patient field properties mostly write straight through to
 * SelectedExam and raise change notifications by name.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Telerik.Reporting;
using Telerik.ReportViewer.Common;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    // ReSharper disable once InconsistentNaming
    public partial class ExamReportDetailViewModel : ViewModelBase
    {
        // Load exams
        private async Task LoadExams()
        {
            // Nothing loads, and IsBusy is not touched, while SelectedFilter is null.
            if (SelectedFilter == null) return;

            try
            {
                IsBusy = true;

                // initialization ...
                IEnumerable<Exam> exams = null;

                RaisePropertyChanged(nameof(SelectedDevices));

                await Task.Delay(300);

                // define exams queryable collection
                IEnumerable<string> devices = SelectedDevices?.Select(d => d).DefaultIfEmpty();

                // Selected device names are joined with commas and the trailing comma is dropped:
                // A and B give A,B, and a single A gives A; that text is what QueryByDevices
                // receives.
                StringBuilder queryDevice = new StringBuilder();
                foreach (string device in devices)
                {
                    queryDevice.Append(device);
                    queryDevice.Append(",");
                }

                if (queryDevice.Length > 1)
                {
                    queryDevice.Remove(queryDevice.Length - 1, 1);
                }

                var actualDevices = queryDevice.ToString();

                if (!string.IsNullOrEmpty(actualDevices))
                {
                    exams = await _examService.QueryByDevices(SelectedFilter.Predicate, true, actualDevices);
                }

                // exams view models
                if (exams != null && exams.Any())
                {
                    // Select is deferred, so the ExamViewModel objects are built when the
                    // collection below is filled inside Task.Run, off the UI thread.
                    var examsViewModels = exams.Select(e => new ExamViewModel(_container, e, e.Patient, false));

                    // in background update observable collection
                    IEnumerable<ExamViewModel> investigations = null;
                    await Task.Run(() =>
                    {
                        // With devices selected, only exams whose DeviceSerialNumber is one of
                        // them are kept; with none, every returned exam is kept.
                        if (SelectedDevices != null && SelectedDevices.Count > 0)
                        {
                            var device = SelectedDevices.Select(d => d);
                            investigations = new ObservableCollection<ExamViewModel>(examsViewModels.Where(e => device.Contains(e.GetExam().DeviceSerialNumber)));
                        }
                        else
                        {
                            investigations =
                                new ObservableCollection<ExamViewModel>(examsViewModels);
                        }
                    });

                    // update
                    ExecuteOnUIThread(() =>
                    {
                        // Exams is replaced as a whole on the UI thread, newest ExamTime first and
                        // exams without a time last, and its setter then picks HandledExam from
                        // the new list.
                        Exams = new ObservableCollection<ExamViewModel>(
                            investigations.OrderByDescending(e => e.ExamTime));

                        _messageService.ShowMessage(string.Format(Telvevan.FSConnect.Localization.Resources.Label_ExamLoaded, Exams.Count),
                            duration: 2000,
                            height: 80);
                    }, DispatcherPriority.ApplicationIdle);

                    IsBusy = false;

                }
                else
                {
                    // A null or empty result clears the existing collection in place, so the Exams
                    // setter does not run and HandledExam is left as it was.
                    ExecuteOnUIThread(() => Exams.Clear(), DispatcherPriority.ApplicationIdle);
                }

                // The export command's can-execute state is refreshed in both branches, after the
                // list update is queued.
                ExecuteOnUIThread(() => ExportExamCommand.RaiseCanExecuteChanged(),
                    DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user; finally clears IsBusy whatever the outcome.
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public OrderByExamsEnum SelectedOrderExamEnum
        {
            get { return selectedOrderExamEnum; }
            set
            {
                // OnRefresh runs before SetProperty stores the new value, so anything OnRefresh
                // reads from this property is still the previous ordering.
                OnRefresh();
                SetProperty(ref selectedOrderExamEnum, value);
            }
        }

        /// <summary>
        /// 是否可以生成特征值报告单
        /// </summary>
        public bool CanRecallScoreReport
        {
            get
            {
                // Computed on every read from the selected patient score: no score gives false,
                // otherwise true only for a Published report.
                var patientScore = SelectedPatientScorce;
                if (patientScore == null) return false;
                return patientScore.ReportStatus == ReportStatus.Published;
            }
            set
            {
                SetProperty(ref canRecallScoreReport, value);
            }
        }

        public IEnumerable<EnumMemberViewModel> EnumMemberViewModels
        {
            // Built from OrderByExamsEnum on first read and cached in orderBy; later reads return
            // the same sequence.
            get { return orderBy ?? (orderBy = EnumDataSource.FromType<OrderByExamsEnum>()); }
        }

        public string SatatusMessage
        {
            get { return _satatusMessage; }
            set
            {
                _satatusMessage = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<ExamFilter> Filters
        {
            get { return _filters; }
            set
            {
                _filters = value;
                OnPropertyChanged();
            }
        }


        public ExamFilter SelectedFilter
        {
            get { return _selectedFilter; }
            set
            {
                _selectedFilter = value;

                // ClearExamList runs at once; the new exams arrive later from the background task,
                // and nothing refills the list when the service is not connected.
                ClearExamList();
                if (_serviceManager.IsConnected)
                {
                    // The load is not awaited, so the notifications and command refreshes at the
                    // end of this setter run before any exam arrives.
                    Task.Run(async () =>
                    {
                        // LoadExamWithPage is called with 30 and 0, and the
                        // ServerOtherSetting.EnableExamLazyLoad setting is read before switching
                        // to the UI thread; a null result leaves the cleared list as it is.
                        var evm = await LoadExamWithPage(30, 0);
                        var enableLazyLoad = await _configurationService.Get<bool>("ServerOtherSetting.EnableExamLazyLoad");
                        if (evm != null)
                        ExecuteOnUIThread(() =>
                        {
                            Exams = new ObservableCollection<ExamViewModel>(evm);
                            // Only when at least 30 exams came back and lazy loading is enabled
                            // does the message get its second line; otherwise it shows just the
                            // count.
                            if (Exams.Count >= 30)
                            {
                                if (enableLazyLoad)
                                {
                                    ShowMessage($"加载{Exams.Count}个报告\r\n可向下滚动鼠标滑轮继续加载剩余报告");
                                }
                                else
                                {
                                    ShowMessage($"加载{Exams.Count}个报告");
                                }
                            }
                            else
                            {
                                ShowMessage($"加载{Exams.Count}个报告");
                            }
                        }, DispatcherPriority.ApplicationIdle);
                    });
                }

                OnPropertyChanged(nameof(SelectedFilter));
                SaveCommand.RaiseCanExecuteChanged();
                ExportExamCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand SaveCommand { get; }

        // Report
        public ReportSource ReportSource
        {
            get { return _reportSource; }
            set
            {
                _reportSource = value;
                OnPropertyChanged(nameof(ReportSource));
            }
        }
        
        public ReportSource ScoreMedicalReportSource
        {
            get
            {
                return scoreMedicalReportSource;
            }
            set
            {
                SetProperty(ref scoreMedicalReportSource, value);
            }
        }

        public bool CanEdit
        {
            get
            {
                return SelectedExam != null;
            }
        }

        public ObservableCollection<ExamViewModel> Exams
        {
            get { return _exams; }
            set
            {
                // After the list is stored, HandledExam is re-pointed into it: the first exam when
                // none was handled, otherwise the item with the same UID.
                SetProperty(ref _exams, value);

                ExportExamCommand.RaiseCanExecuteChanged();

                if (HandledExam == null)
                {
                    HandledExam = _exams.FirstOrDefault();
                }
                else
                {
                    // A null from either lookup is ignored by the HandledExam setter, so an empty
                    // list, or one without the handled UID, leaves the previous HandledExam in
                    // place.
                    HandledExam = _exams.Find(x => x.UID == HandledExam.UID);
                }
            }
        }

        public ObservableCollection<ExamViewModel> SelectedMultiExams
        {
            get { return selectedMultiExams; }
            set
            {
                selectedMultiExams = value;

                RaisePropertyChanged(nameof(SelectedMultiExams));
            }
        }

        public ExamViewModel HandledExam
        {
            get { return _handledExam; }
            set
            {
                // Null and the exam already handled are ignored, so the selection chain below runs
                // only for a different, non-null exam.
                if (_handledExam == value || value == null) return;
                _handledExam = value;
                ExamTemple = value;
                // Assigning SelectedExam here starts all of that setter's loading work; the exam
                // is then added to the multi-selection only if Contains does not already find it.
                SelectedExam = value;

                if (SelectedMultiExams.Contains(value) == false)
                {
                    selectedMultiExams.Add(value);
                }


            }
        }


        public DateTime? ASTDate
        {
            // Only the date part is exposed. The setter compares against that date-only value and
            // writes only when an exam is selected, but always raises the notification so the
            // binding re-reads a refused edit.
            get { return SelectedExam?.ASTDate?.Date; }
            set
            {
                if (ASTDate != value && SelectedExam != null)
                {
                    SelectedExam.ASTDate = value ;
                }
                RaisePropertyChanged(nameof(ASTDate));
            }
        }

        /// <summary>
        /// 年龄
        /// </summary>
        public string Age
        {
            get => _age;
            set
            {
                try
                {
                    // The text is stored before validation, so an out-of-range date stays in _age;
                    // the check only decides whether Age and IsDirty are notified.
                    _age = value;

                    bool hasInvalid = false;
                    // Text that does not parse as a date, including null, skips both checks and is
                    // notified as valid. A parsed date must lie between 1900-01-01 and now:
                    // 1899-12-31 shows the first message and raises nothing.
                    if (DateTime.TryParse(value, out var dateOfBirth))
                    {
                        if (dateOfBirth < new DateTime(1900, 1, 1))
                        {
                            hasInvalid = true;
                            ShowMessage("出生日期必须大于等于1900年1月1日");
                        }

                        if (dateOfBirth > DateTime.Now)
                        {
                            hasInvalid = true;
                            ShowMessage("出生日期必须小于等于当前日期");
                        }
                    }

                    if (!hasInvalid)
                    {
                        OnPropertyChanged();
                        RaisePropertyChanged(nameof(IsDirty));
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex);
                }
            }
        }

        public DateTime? DateOfBirth
        {
            get
            {
                return dateOfBirth;
            }

            set
            {
                // As with Age, the value is stored before checking; null is stored silently with
                // no notification and leaves Age as it was.
                dateOfBirth = value;

                bool hasInvalid = false;
                if (dateOfBirth.HasValue)
                {
                    if (dateOfBirth < new DateTime(1900, 1, 1))
                    {
                        hasInvalid = true;
                        ShowMessage("出生日期必须大于等于1900年1月1日");
                    }

                    if (dateOfBirth > DateTime.Now)
                    {
                        hasInvalid = true;
                        ShowMessage("出生日期必须小于等于当前日期");
                    }

                    if (!hasInvalid)
                    {
                        OnPropertyChanged();
                        RaisePropertyChanged(nameof(IsDirty));

                        // Age is rewritten from the date, which runs Age's own checks and
                        // notifications again before Age is raised once more. In the format, /
                        // stands for the current culture's date separator, so 1980-05-07 gives
                        // 1980/05/07 only where that separator is a slash.
                        Age = dateOfBirth.Value.ToString("yyyy/MM/dd");
                        OnPropertyChanged("Age");
                    }
                }
            }
        }

        private void SetScoreMedic()
        {
            // All of the work runs on a background task that nothing awaits, so the method returns
            // at once and errors are only logged.
            Task.Run(async () =>
            {
                try
                {
                    IsBusy = true;
                    // No exam or an empty PatientId stops here. PatientId is converted to an int
                    // below, and text that is not a number throws and is logged by the catch.
                    if (SelectedExam == null || string.IsNullOrEmpty(SelectedExam?.PatientId))
                    {
                        IsBusy = false;
                        return;
                    }

                    await ShowValidationScoreMessageTip();
                    var scoreCalculation =
                        await _scoreMedicalService.GetPatientScore(Convert.ToInt32(SelectedExam?.PatientId),
                            SelectedExam?.UID);

                    // A null result stops without filling PatientScores; when called from the
                    // SelectedExam setter, that collection is already a new empty one.
                    if (scoreCalculation == null)
                    {
                        IsBusy = false;
                        return;
                    }

                    // With no saved scores, the patient's score parameters are loaded to fill
                    // ASTValue and the other value fields; with any scores this block is skipped.
                    // Either way the code below still builds PatientScores, which may be empty.
                    if (!scoreCalculation.Any())
                    {
                        var scoreParameter = await _scoreMedicalService.GetScoreParameter(int.Parse(SelectedExam.PatientId));
                        if (scoreParameter != null && scoreParameter.Any())
                        {
                            RaisePropertyChanged(nameof(ScoreIllustrates));
                            ExecuteOnUIThread(() =>
                            {
                                // The first two illustrates are checked only when there are more
                                // than two; with exactly two, none is checked.
                                if (ScoreIllustrates != null && ScoreIllustrates.Count > 2)
                                {
                                    ScoreIllustrates[0].IsChecked = true;
                                    ScoreIllustrates[1].IsChecked = true;
                                    RaisePropertyChanged(nameof(ScoreIllustrates));
                                    OnSelectedScoreIllustrate(ScoreIllustrates[0]);
                                    OnSelectedScoreIllustrate(ScoreIllustrates[1]);
                                }

                                // Each parameter sets the field for its MedicalIllustrateID; IDs
                                // other than 1, 3, 4 and 5 are ignored, and a later parameter with
                                // the same ID overwrites an earlier one.
                                foreach (var value in scoreParameter)
                                {
                                    if (value.MedicalIllustrateID == 1)//AST
                                    {
                                        ASTValue = value.Result.ToString();
                                    }

                                    if (value.MedicalIllustrateID == 3)//PLT
                                    {
                                        PLTValue = value.Result.ToString();
                                    }
                                    if (value.MedicalIllustrateID == 4)//TBIL
                                    {
                                        TBILValue = value.Result.ToString();
                                    }

                                    if (value.MedicalIllustrateID == 5)//ALB
                                    {
                                        ALBValue = value.Result.ToString();
                                    }
                                }
                            }, DispatcherPriority.ApplicationIdle);
                        }
                    }

                    var temp = scoreCalculation.Select(s => new PatientScoreTempViewModel(s));
                    ExecuteOnUIThread(async () =>
                    {
                        // Scores are listed newest DateTime first, and the first of them goes to
                        // ShowLatestScore.
                        PatientScores =
                            new ObservableCollection<PatientScoreTempViewModel>(temp.OrderByDescending(t => t.DateTime));
                        IsBusy = false;
                        if (PatientScores.FirstOrDefault() != null)
                        {
                            ShowLatestScore(PatientScores.FirstOrDefault());
                        }



                        // An existing score selection is kept. Otherwise a remembered
                        // lastSelectedPatientScorce is restored; when there is none, as the
                        // SelectedExam setter leaves it, the newest score is selected and its
                        // published report shown and refreshed.
                        if (SelectedPatientScorce == null)
                        {
                            if (lastSelectedPatientScorce == null)
                            {
                                SelectedPatientScorce = PatientScores.FirstOrDefault();
                                await RaiseShowPublishedReportScore();
                                Refresh();
                                //绑定选中的特征值
                                OnPropertyChanged(nameof(SetScoreMedic));
                            }
                            else
                            {
                                SelectedPatientScorce = lastSelectedPatientScorce;
                            }
                        }

                    }, DispatcherPriority.ApplicationIdle);
                    // Runs on the background thread after ExecuteOnUIThread is called, marking the
                    // isCheckedExams entry whose ExamUID matches the selected exam; no match
                    // changes nothing.
                    var findExam = isCheckedExams.Where(c => c.ExamUID == SelectedExam.UID).FirstOrDefault();
                    if (findExam != null)
                    {
                        var index = isCheckedExams.IndexOf(findExam);
                        isCheckedExams[index].IsChecked = true;
                    }
                }
                catch (Exception e)
                {
                    // Failures clear IsBusy and are logged without any message to the user.
                    IsBusy = false;
                    _log.Error(e);
                }
            });
        }

        public bool ShowFASTScore
        {
            // Both configuration flags on _copy must be true, and the getter reads them on every
            // access.
            get { return _copy.GetValue<bool>(KeyPaths.CanEnableScores) && _copy.GetValue<bool>(KeyPaths.EnableScores); }
            set { SetProperty(ref showFASTScore, value); }
        }

        public ExamViewModel SelectedExam
        {
            get => _selectedExam;
            set
            {
                // Re-assigning the same exam does nothing; RefreshIndication passes through null
                // when it wants a full reload for that reason.
                if (_selectedExam == value) return;
                try
                {
                    //初始化
                    ResetMedica();
                    // ResetMedica runs and PatientScores is replaced with an empty collection
                    // before the new exam is stored; lastSelectedPatientScorce is dropped so
                    // SetScoreMedic picks the newest score for the new exam.
                    PatientScores = new ObservableCollection<PatientScoreTempViewModel>();
                    _selectedExam = value;
                    lastSelectedPatientScorce = null;
                    if (_selectedExam != null)
                    {
                        // Removing the handler before adding it keeps a single subscription when
                        // the same exam is selected again later.
                        _selectedExam.PropertyChanged -= SelectedExam_PropertyChanged;
                        _selectedExam.PropertyChanged += SelectedExam_PropertyChanged;

                        // Age gets the birth date as text. With no birth date both Age and
                        // DateOfBirth are cleared, and DateOfBirth's setter raises nothing for
                        // null.
                        if (_selectedExam.DateOfBirth != null)
                        {
                            Age = _selectedExam.DateOfBirth.Value.ToString("yyyy/MM/dd");
                            OnPropertyChanged("Age");
                        }
                        else
                        {
                            Age = null;
                            DateOfBirth = null;
                        }
                    }
                   
                    // A null selection returns here, but the finally block still raises
                    // ScorePublishStatusChanged.
                    if (_selectedExam == null) return;

                    if (_selectedExam.IntercostaleSpace != null)
                    {
                        SelectedIntercostaleSpace = _selectedExam.IntercostaleSpace;
                    }
                    else
                    {
                        SelectedIntercostaleSpace = null;
                    }

                    // Default ultrasound and elastic comments are fetched in the background and
                    // fill only comments that are blank, so text already entered is kept; the
                    // second fetch also passes IsSpleenExam.
                    if (IsSingleElasticImage)
                    {
                        Task.Run(async () =>
                        {
                            var uc = await GetDefaultUltraSoundComment(SelectedExam.Patient.Doctor);
                            var es = await GetDefaultUltraSoundComment(SelectedExam.Patient.Doctor, _selectedExam.IsSpleenExam);
                            if (string.IsNullOrWhiteSpace(SelectedExam.UltrasoundComment))
                            {
                                SelectedExam.UltrasoundComment = uc;
                            }

                            if (string.IsNullOrWhiteSpace(SelectedExam.ElasticComment))
                            {
                                SelectedExam.ElasticComment = es;
                            }
                        });
                    }

                    // These three loads are started and not awaited, and their returned values are
                    // not used here.
                    Task.Run(async () =>
                    {
                        var examIndication = await GetExamIndication();
                        var defaultAnalysisComment = await LoadDefaultAnalysisComment();
                        var defaultAnalysisComments = await GetDefaultExamComments();
                    });

                    //如果医师意见为空并且检查新加 并且设置自动创建医师意见并且 没有开启自动发布
                    if (string.IsNullOrEmpty(_selectedExam.Comments) && isNewExam && EnableAutoCreatComment && !AutoPublishBool)
                    {
                        _log.Info("自动生成医师意见：" + _selectedExam.PatientLasName);
                        // isNewExam is cleared after the comment is generated, so later selections
                        // generate no further comment until the flag is set again.
                        AutoCreateComment(SelectedExam);
                        isNewExam = false;
                    }


                    LoadMultIndication(SelectedExam);
                    // A spleen exam gets the Spleenreport template, any other exam the Report
                    // template.
                    LoadReportTemplate(_selectedExam.IsSpleenExam ? Usage.Spleenreport : Usage.Report, GetLicense());

                    // SetScoreMedic and the self-annotation request run in the background, so the
                    // notifications below are raised before their results arrive.
                    SetScoreMedic();
                    Task.Run(() => GetSelfAnnotationRequest(value));
                    ResetObservableFields();
                    SetReportStatusRelated();

                    #region Notify property change

                    OnPropertyChanged(nameof(Exams));
                    OnPropertyChanged(nameof(HandledExam));
                    OnPropertyChanged(nameof(SelectedExam));

                    RaisePropertyChanged("CheckDoctor");
                    RaisePropertyChanged("DisplayIndication");
                    RaisePropertyChanged("SelectedExamOperator");
                    RaisePropertyChanged("SelectedExamExamDept");
                    RaisePropertyChanged("SelectedExamApplyDept");
                    RaisePropertyChanged(nameof(SelectedExamIndication));
                    RaisePropertyChanged("SelectedExamReferringPhysician");
                    RaisePropertyChanged(nameof(PersonDictItems));
                    RaisePropertyChanged(nameof(OperatorItems));

                    RaisePropertyChanged(nameof(CanRecall));
                    RaisePropertyChanged(nameof(CanPublish));
                    RaisePropertyChanged(nameof(ASTDate));
                    Task.Run(async () =>
                    {
                        // The age is taken at ExamTime, or now when the exam has no time, and
                        // shown through DisplayAge; with no birth date the task does nothing and
                        // DisplayAge keeps its old text.
                        if (_selectedExam.DateOfBirth.HasValue)
                        {
                            var ages = AgeHelper.CalculateYoungestAge(_selectedExam.DateOfBirth.Value,
                                _selectedExam.ExamTime ?? DateTime.Now);
                            DisplayAge = AgeHelper.ToAgeString(ages);

                            // flags collects the consents the age calls for: each AgeHelper check
                            // that returns true passes flags through MaskFlags with its flag.
                            var flags = ExamFlags.None;
                            flags = AgeHelper.IsGuardianConsentRequired(ages, flags) ? MaskFlags(flags, ExamFlags.UnknownParentGuardianConsent) : flags;
                            flags = AgeHelper.IsFollowUpConsentRequired(ages, flags) ? MaskFlags(flags, ExamFlags.UnknownConsentForFollowUp) : flags;

                            var currentFlags = _selectedExam.Flags ?? ExamFlags.None;
                            // When the exam's stored flags equal exactly one of the two
                            // unknown-consent flags and the matching consent setting is on, a
                            // message box is shown and the rest of the task is skipped.
                            if (currentFlags == ExamFlags.UnknownParentGuardianConsent)
                            {
                                if (_copy.GetValue<bool>(KeyPaths.RequireConsentOfParentsOrGuardians))
                                {
                                    MessageBox.Show(Telvevan.FSConnect.Localization.Resources.PatientGuardianSignatureHint);
                                    return;
                                }
                            }
                            else if (currentFlags == ExamFlags.UnknownConsentForFollowUp)
                            {
                                if (_copy.GetValue<bool>(KeyPaths.RequireConsentForPatientsAged65andOver))
                                {
                                    MessageBox.Show(Telvevan.FSConnect.Localization.Resources.PatientConsentForFollowUpHint);
                                    return;
                                }
                            }

                            // Both unknown-consent bits are removed from currentFlags, and any
                            // other flags are kept.
                            currentFlags = currentFlags & ~ExamFlags.UnknownParentGuardianConsent & ~ExamFlags.UnknownConsentForFollowUp;

                            if (flags != ExamFlags.None)
                            {
                                // A consent hint counts only when the configuration requires it
                                // and the age-based flags include it.
                                var isGuardianConsentRequired = _copy.GetValue<bool>(KeyPaths.RequireConsentOfParentsOrGuardians) && flags.HasFlag(ExamFlags.UnknownParentGuardianConsent);
                                var isFollowUpConsentRequired = _copy.GetValue<bool>(KeyPaths.RequireConsentForPatientsAged65andOver) && flags.HasFlag(ExamFlags.UnknownConsentForFollowUp);
                                var equals = (isGuardianConsentRequired && currentFlags.HasFlag(ExamFlags.UnknownParentGuardianConsent))
                                             || (isFollowUpConsentRequired && currentFlags.HasFlag(ExamFlags.UnknownConsentForFollowUp));
                                // hintMessage begins with an empty line and gets one line for each
                                // consent that counts.
                                var hintMessage = new StringBuilder(string.Empty).AppendLine(""); 
                                if (isGuardianConsentRequired)
                                {
                                    hintMessage.AppendLine(Telvevan.FSConnect.Localization.Resources.PatientParentGuardianHint);
                                }

                                if (isFollowUpConsentRequired)
                                {
                                    hintMessage.AppendLine(Telvevan.FSConnect.Localization.Resources.PatientConsentForFollowUpHint);
                                }

                                if (equals)
                                {
                                    _messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.PatientProcessedHint);
                                    _userManager.SystemChangedMessage($"已经对报告单{PatientName}（单号：{ExamId}）的退出操作");
                                }
                                else
                                {
                                    _messageService.ShowMessage(hintMessage.ToString());
                                }
                            }
                        }
                    });

                    // Command states and CanEdit are refreshed only for a non-null selection,
                    // because null returned earlier.
                    SaveCommand.RaiseCanExecuteChanged();
                    AssignPatientCommand.RaiseCanExecuteChanged();
                    AssignWorklistCommand.RaiseCanExecuteChanged();
                    DeleteCommand.RaiseCanExecuteChanged();
                    RaisePropertyChanged(nameof(CanEdit));

                    #endregion

                    // History chart data and ultrasound image folders load on background tasks
                    // that are not awaited, so the setter returns before they finish.
                    Task.Factory.StartNew(() =>
                    {
                        SetHistoricalExamsChartData();
                    });
                    Task.Factory.StartNew(async () =>
                    {
                        await LoadUSImagesDirs();
                    });

                    // Value warnings for the loaded exam are shown in the background only when
                    // EValueWarnEnable is on.
                    if (EValueWarnEnable)
                    {
                        Task.Run(async () =>
                        {
                            await ShowValidationMessageTipOnLoaded(SelectedExam);
                        });
                    }
                }
                catch (Exception e)
                {
                    // An exception in any step is logged and skips the steps after it; an
                    // exception after the exam is stored leaves that exam selected.
                    _log.Error(e);
                }
                finally
                {
                    // Raised on the UI thread for every new value, including null, and after an
                    // exception; re-assigning the same exam skips it, because that return comes
                    // before the try.
                    ExecuteOnUIThread(() =>
                    {
                        //添加ScorePublishStatusChanged方法，在选择改变时刷新绑定
                        OnPropertyChanged(nameof(ScorePublishStatusChanged));
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
        }

        private async void SetReportTemple()
        {
            // The SelectedExam setter picks Spleenreport for spleen exams, but this method always
            // loads the Report template and then refreshes indications.
            LoadReportTemplate(Usage.Report, GetLicense());
            await RefreshIndication();
        }

        private async Task RefreshIndication()
        {
            // Handled Exam和Selected Exam是同一个，这里只需要设置ExamTemple，最后设置Handle就行了，此处其实是优化设置几次属性通知UI刷新
            ExamTemple = HandledExam;
            // Indications are loaded before the selection is rebuilt on the UI thread.
            await LoadIndications();
            ExecuteOnUIThread(() =>
            {
               
                HandledExam = ExamTemple;
                // Setting SelectedExam to null and back forces the setter's full reload, since
                // assigning the same exam again would return at once; the null pass also clears
                // Age and DateOfBirth first. The HandledExam assignment changes nothing while it
                // is the same instance.
                SelectedExam = null;
                SelectedExam = ExamTemple;

                RaisePropertyChanged(nameof(HandledExam));
                RaisePropertyChanged(nameof(SelectedExam));
                dictionaryItemsTemp.Clear();
            }, DispatcherPriority.ApplicationIdle);
        }

        private void SupplementData()
        {
            //普通用户不支持自动发布时补充患者数据
            if ((UserStatus.Normal).Equals(_userManager.CurrentUser.Status))
            {
                return;
            }
            // The supplement view opens only when supplementing is enabled and the exam lacks a
            // referring physician or a check doctor; only null counts as missing, so an empty
            // string counts as present. With no selected exam both are null, so the view opens
            // too.
            if (IsEnableSupplementDate)
            {
                if (SelectedExam?.ReferringPhysician == null || SelectedExam?.CheckDoctor == null)
                {
                    // Auto publish and auto print are switched off, and the configuration is
                    // saved, only if either was on, and always before the view opens.
                    if (AutoPublishBool || EnableAutoPrint)
                    {
                        AutoPublishBool = false;
                        EnableAutoPrint = false;
                        _configuration.ApplyChanges(_copy);
                        _configuration.Save();
                    }

                    OpenSupplementDateView();
                }
            }
        }

        #region 审核医师

        /// <summary>
        /// 审核医师数据源
        /// </summary>
        public ObservableCollection<string> CheckDoctors
        {
            get
            {
                return checkDoctors;
            }
            set
            {
                SetProperty(ref checkDoctors, value);
            }
        }

        /// <summary>
        /// 审核医师
        /// </summary>
        public string CheckDoctor
        {
            get
            {
                // Never returns null: no exam or no check doctor gives an empty string.
                return SelectedExam?.CheckDoctor ?? string.Empty;
            }
            set
            {
                // Nothing changes, and CheckDoctorNo is kept, when no exam is selected or the name
                // is the same.
                if (SelectedExam != null && SelectedExam.CheckDoctor != value)
                {
                    SelectedExam.CheckDoctor = value;
                    //启用默认医师后将CheckDoctorNo置空
                    SelectedExam.CheckDoctorNo = null;
                    RaisePropertyChanged(nameof(CheckDoctor));
                    RaisePropertyChanged(nameof(IsDirty));
                }
            


            }
        }

        #endregion

        #region 基本数据源

        /// <summary>
        /// 标识
        /// </summary>
        public string PatientName
        {
            get
            {
                return patientName;
            }
            set
            {
                SetProperty(ref patientName, value);
            }
        }

        /// <summary>
        /// 性别
        /// </summary>
        public Gender? Gender
        {
            get
            {
                return gender;
            }
            set
            {
                SetProperty(ref gender, value);
            }
        }

        public string DisplayAge
        {
            get
            {
                return displayAge;
            }
            set
            {
                SetProperty(ref displayAge, value);
            }
        }

        /// <summary>
        /// 身高
        /// </summary>
        public double? Height
        {
            get
            {
                return height;
            }
            set
            {
                SetProperty(ref height, value);
            }
        }

        /// <summary>
        /// 体重
        /// </summary>
        public double? Weight
        {
            get
            {
                return weight;
            }
            set
            {
                SetProperty(ref weight, value);
            }
        }

        /// <summary>
        /// 适应症
        /// </summary>
        public string Indication
        {
            get
            {
                return indication;
            }
            set
            {
                SetProperty(ref indication, value);
            }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string DM_New
        {
            get
            {
                return dm_New;
            }
            set
            {
                SetProperty(ref dm_New, value);
            }
        }

        /// <summary>
        /// 转诊医师
        /// </summary>
        public string SelectedExamReferringPhysician
        {
            get
            {
                return SelectedExam?.ReferringPhysician;
            }
            set
            {
                // This property and the department, indication and operator properties below write
                // straight through to SelectedExam. They do nothing and raise nothing when no exam
                // is selected or the value is unchanged, and they are the names the SelectedExam
                // setter re-raises after a selection.
                if (SelectedExam != null && SelectedExam.ReferringPhysician != value)
                {
                    SelectedExam.ReferringPhysician = value;
                    RaisePropertyChanged(nameof(SelectedExamReferringPhysician));
                }
            }
        }

        /// <summary>
        /// 检查科室
        /// </summary>
        public string SelectedExamExamDept
        {
            get
            {
                return SelectedExam?.ExamDept;
            }
            set
            {
                if (SelectedExam != null && SelectedExam.ExamDept != value)
                {
                    SelectedExam.ExamDept = value;
                    RaisePropertyChanged(nameof(SelectedExamExamDept));
                }
            }
        }

        /// <summary>
        /// 申请科室
        /// </summary>
        public string SelectedExamApplyDept
        {
            get
            {
                return SelectedExam?.ApplyDept;
            }
            set
            {
                if (SelectedExam != null && SelectedExam.ApplyDept != value)
                {
                    SelectedExam.ApplyDept = value;
                    RaisePropertyChanged(nameof(SelectedExamApplyDept));
                }
            }
        }

        /// <summary>
        /// 适应症
        /// </summary>
        public string SelectedExamIndication
        {
            get
            {
                return SelectedExam?.Indication;
            }
            set
            {
                if (SelectedExam != null && SelectedExam.Indication != value)
                {
                    SelectedExam.Indication = value;
                    RaisePropertyChanged(nameof(SelectedExamIndication));
                }

            }
        }

        /// <summary>
        /// 检查医师
        /// </summary>
        public string SelectedExamOperator
        {
            get
            {
                return SelectedExam?.Operator;
            }
            set
            {
                if (SelectedExam != null && SelectedExam.Operator!=value)
                {
                    SelectedExam.Operator = value;
                    RaisePropertyChanged(nameof(SelectedExamOperator));
                }
            }
        }

        public ObservableCollection<string> OperatorItems { get; set; }
        private void SelectedExam_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Subscribed by the SelectedExam setter. Each tracked field sets its Changed flag to
            // the exam's overall IsDirty at that moment, not to whether that one field differs; a
            // DateOfBirth change only re-notifies Age.
            if (SelectedExam != null)
            {
                if (e.PropertyName == nameof(SelectedExam.ReferringPhysician))
                {
                    ReferringPhysicianChanged = SelectedExam.IsDirty;
                }

                if (e.PropertyName == nameof(SelectedExam.Indication))
                {
                    IndicationChanged = SelectedExam.IsDirty;
                }

                if (e.PropertyName == nameof(SelectedExam.ApplyDept))
                {
                    ApplyDeptChanged = SelectedExam.IsDirty;
                }

                if (e.PropertyName == nameof(SelectedExam.ExamDept))
                {
                    ExamDeptChanged = SelectedExam.IsDirty;
                }

                if (e.PropertyName == nameof(SelectedExam.DateOfBirth))
                {
                    OnPropertyChanged(nameof(Age));
                }

                if (e.PropertyName == nameof(SelectedExam.Operator))
                {
                    OperatorChanged = SelectedExam.IsDirty;
                }
            }
        }
        #endregion

        public bool EnableUS
        {
            // Read from _configuration on every access, while ShowFASTScore reads _copy.
            get { return _configuration.GetValue<bool>((KeyPath)"EnableUSView"); }
        }

        public bool EnableAndShowUSImages
        {
            get { return EnableUS && ShowUSImages; }
        }

        public bool HasUSImages
        {
            get
            {
                // Null or empty Dirs give false, and the Dirs setter raises this after every
                // change.
                if (Dirs == null) return false;
                return Dirs.Any();
            }
        }

        public DirectoryInfo[] Dirs
        {
            get { return _dirs; }
            set
            {
                if (_dirs != value)
                {
                    _dirs = value;
                    // A non-empty array selects its first folder, which loads that folder's
                    // images; a null or empty array leaves SelectedDir and USImages as they were.
                    if (_dirs?.Length > 0)
                    {
                        SelectedDir = _dirs[0];
                    }

                    RaisePropertyChanged(nameof(Dirs));
                    RaisePropertyChanged(nameof(HasUSImages));
                }
            }
        }

        public DirectoryInfo SelectedDir
        {
            get { return _selectedDir; }
            set
            {
                if (_selectedDir != value)
                {
                    _selectedDir = value;
                    RaisePropertyChanged(nameof(SelectedDir));
                    // Images reload only when a different DirectoryInfo instance is set, even one
                    // for the same path.
                    UpdateUSImages();
                }
            }
        }

        public ObservableCollection<FileInfo> USImages
        {
            get { return _USImages; }
            set
            {
                if (_USImages != value)
                {
                    _USImages = value;
                    RaisePropertyChanged(nameof(USImages));
                }
            }
        }

        public ObservableCollection<FileInfo> SelectedUSImages
        {
            get { return _selectedUSImages; }
            set
            {
                if (_selectedUSImages != value)
                {
                    // The CollectionChanged handler moves from the old collection to the new one,
                    // so only the current collection is observed; null is allowed on either side.
                    if (_selectedUSImages != null)
                    {
                        _selectedUSImages.CollectionChanged -= SelectedUSImages_CollectionChanged;
                    }

                    _selectedUSImages = value;

                    if (_selectedUSImages != null)
                    {
                        _selectedUSImages.CollectionChanged += SelectedUSImages_CollectionChanged;
                    }


                    RaisePropertyChanged(nameof(SelectedUSImages));
                }
            }
        }

        public bool ShowUSImages
        {
            get { return _showUSImages; }
            set
            {
                if (_showUSImages != value)
                {
                    _showUSImages = value;
                    RaisePropertyChanged(nameof(ShowUSImages));
                    // EnableAndShowUSImages depends on ShowUSImages, so it is raised here too.
                    RaisePropertyChanged(nameof(EnableAndShowUSImages));
                }
            }
        }

        private void UpdateUSImages()
        {
            // A missing or non-existent folder, or one with no files, gives a new empty
            // collection; otherwise only the folder's top-level files are listed, newest
            // CreationTime first.
            if (SelectedDir != null && SelectedDir.Exists)
            {
                var files = SelectedDir.GetFiles().OrderByDescending(f => f.CreationTime);
                if (files.Any())
                {
                    USImages = new ObservableCollection<FileInfo>(files);
                    return;
                }
            }

            USImages = new ObservableCollection<FileInfo>();
        }
    }
}
