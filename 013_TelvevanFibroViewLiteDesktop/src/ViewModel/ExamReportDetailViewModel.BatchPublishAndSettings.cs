/*
 * Computes a combined score for the selected exam, queues exams for batch publishing one at a
 * time, builds physician comments by running a Lua script, and exposes settings and lab inputs as
 * bound properties. For scoring, ExecuteAddScore reads the lab value strings and the patient
 * fetched by PatientId, sends them to the score service, and prepends the result to PatientScores
 * on the UI thread. For publishing, MultiPublish filters the chosen exams, Enqueue adds each to
 * _messageQueue, and StartProcessing runs a single consumer that awaits PublishInternal for every
 * item in turn. For comments, LoadCommentsAsync fills Comments, and OnCreateComments runs only
 * once Comments is non-null, passing it and the exam to the script. The settings properties read
 * and write keyed values through GetValue and SetValue on every access.
 */
namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    using Telvevan.Core;
    using Telvevan.Core.Acl;
    using Telvevan.Core.Data;
    using Telvevan.Core.Data.Model;
    using Telvevan.Core.Modularity;
    using Telvevan.Core.Presentation;
    using Telvevan.Core.SystemInfo;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FibroViewLite.Desktop.Command;
    using Telvevan.FibroViewLite.SendMessage;
    using Telvevan.FSConnect.Localization;
    using Telvevan.Scores;
    using IdentityModel;
    using Microsoft.Win32;
    using Neo.IronLua;
    using Newtonsoft.Json;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Linq.Expressions;
    using System.Collections.ObjectModel;
    using System.IO;
    using System;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Telerik.Reporting;
    using Telerik.Reporting.Processing;
    using Telerik.Windows.Controls;
    using ICSharpCode.AvalonEdit.Document;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Data;
    using System.Collections;
    using System.Collections.Generic;
    using Telvevan.QRCode;
    using System.Windows;
    using Telerik.ReportViewer.Common;
    using Telvevan.FibroViewLite.Desktop.Model;
    using System.Windows.Threading;
    using Telvevan.FibroViewLite.Plugin;
    using System.Windows.Shapes;
    using System.Windows.Controls.Primitives;
    using Telerik.Windows.Controls.Data;
    using System.Drawing;
    using System.Windows.Forms;
    using Telvevan.Common;
    using log4net;
    using System.Data.Common;
    using System.Collections.Concurrent;
    using System.Collections.Specialized;
    using Telerik.ReportViewer.Wpf;
    using System.Windows.Documents;
    using Telvevan.FibroViewLite.Desktop.Properties;
    using System.Drawing.Printing;
    using System.Threading;
    using Newtonsoft.Json.Serialization;
    using static System.Net.Mime.MediaTypeNames;
    using Application = System.Windows.Application;
    using Image = System.Windows.Controls.Image;
    using System.Windows.Media.TextFormatting;
    using Path = System.IO.Path;
    using System.Threading.Tasks;
    using System.Runtime.CompilerServices;
    using System.Windows.Markup;
    using System.Printing;
    using Brush = System.Windows.Media.Brush;
    using Rectangle = System.Windows.Shapes.Rectangle;
    using TextBox = System.Windows.Controls.TextBox;
    using Binding = System.Windows.Data.Binding;

    public partial class ExamReportDetailViewModel : Telvevan.Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// 报告综合评分projector
        /// </summary>
        /// <returns></returns>
        private async Task<PatientScoreTempViewModel?> ExecuteAddScore()
        {
            // The finally block below runs on every exit, including each early return of null, so
            // IsBusy is always cleared and Refresh always runs once the method ends.
            try
            {
                // IsBusy is raised before the first await, so the view shows busy for the whole
                // patient check and score request.
                base.IsBusy = true;

                // 检查患者信息是否已经改变
                bool checkSelectedPatient = false;
                // This flag stays false unless a score is selected and its DM, gender and age all
                // match the exam. A mismatch, or an exception during the check, therefore leads to
                // the confirmation prompt below.
                bool checkSelectScorePatient = false;

                // With no exam there is nothing to score; the finally block still resets IsBusy.
                if (this.SelectedExam == null)
                {
                    return null;
                }

                // A missing patient is only logged here. Execution continues to the check and to
                // the lookup by PatientId further down.
                if (this.SelectedExam != null && this.SelectedExam.Patient == null)
                {
                    _log.Info("SelectedExam or patient is not valid.");
                }

                // Any exception from the check is swallowed by the empty catch, so both flags keep
                // the values they reached. The prompt below then decides whether to go on.
                try
                {
                    // A false result counts as changed patient information in the test below.
                    checkSelectedPatient = await _patientService.CheckPatient(this.SelectedExam.Patient);
                    if (this.SelectedPatientScorce != null)
                    {
                        // DM is compared against whether the exam's DM_New is Yes, and the age is
                        // compared as text. For example, Age 45 matches DisplayAge "45", but " 45"
                        // does not, because string == is an exact ordinal comparison.
                        if (
                        this.SelectedPatientScorce.DM == (this.SelectedExam.DM_New == IsOrNotEnum.Yes) &&
                        this.SelectedPatientScorce.Gender == this.SelectedExam.Gender &&
                        this.SelectedPatientScorce.Age.ToString() == this.SelectedExam.DisplayAge)
                        {
                            checkSelectScorePatient = true;
                        }
                    }

                }
                catch { }

                // The warning appears only when an earlier score is selected. With no selection
                // the calculation goes ahead without asking.
                if (this.SelectedPatientScorce != null)
                {
                    if (!checkSelectedPatient || !checkSelectScorePatient)
                    {
                        MessageBoxResult warningResult = MessageBoxResult.None;
                        // The pool thread calls Dispatcher.Invoke, so the modal box runs on the UI
                        // thread. The pool thread waits for the user's answer, which is captured
                        // into warningResult.
                        await Task.Run(() =>
                        {
                            warningResult = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                return CustomMessageBox.Show("报告的患者信息已经更新，将使用最新的绑定患者信息进行计算。请确认是否生成评分结果？", null, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                            });
                        });
                        // Only OK continues. Cancel, or None when the box returned nothing, aborts
                        // with null.
                        if (warningResult == MessageBoxResult.Cancel || warningResult == MessageBoxResult.None)
                        {
                            return null;
                        }
                    }
                }

                // The request is built from the patient record fetched now rather than from the
                // copy held on the exam. This matches the prompt, which says the latest bound
                // patient information will be used.
                var patient = await _patientService.GetById(this.SelectedExam.PatientId);
                if (patient == null)
                {
                    // Without a stored patient no request can be built, so the user sees a failure
                    // message and null is returned.
                    _log.Error("[Score] : Add score failded. Unable to obtain patients bound to the selected exam ");
                    base.ShowMessage("添加失败，选中报告绑定患者为空");
                    return null;
                }

                var scoreCaculateReq = new ScoreCaculatorReq
                {
                    ALB = this.ALBValue.ToDouble(),
                    ALT = this.ALTValue.ToDouble(),
                    AST = this.ASTValue.ToDouble(),
                    TBIL = this.TBILValue.ToDouble(),
                    PLT = this.PLTValue.ToDouble(),
                    DateOfBirth = patient.DateOfBirth ?? this.SelectedExam.DateOfBirth,
                    ExamUID = this.SelectedExam?.UID,
                    DM = patient.DM_New == IsOrNotEnum.Yes,
                    Gender = patient.Gender ?? this.SelectedExam.Gender,
                    PatientID = patient.ID,
                    WorklistUID = this.SelectedExam.WorklistUid,
                    ScoreTypeList = this.medicTypeByScoreTypeReqs?.ScoreTypes,
                };
                // The initializer maps everything except Yes to false. This branch sends null
                // instead when diabetes status is NoInformation or missing, so unknown is not
                // reported as no.
                if (patient.DM_New == IsOrNotEnum.NoInformation || patient.DM_New == null)
                {
                    scoreCaculateReq.DM = null;
                }
                // returnInfo carries both the computed score view model and an error message;
                // either may be set.
                var returnInfo = await _scoreMedicalService.ScoreCaculatorNewest(scoreCaculateReq);
                var result = returnInfo.PatientScoreViewModel;
                // A null result or an empty ScoreResult counts as failure, and the service's error
                // text is appended to the message shown.
                if (result == null || result.ScoreResult.Count <= 0)
                {
                    base.ShowMessage("添加失败，错误信息:" + returnInfo.ErrorMessage);
                    return null;
                }
                // A non-empty error that comes with a usable result is shown only as a warning,
                // and the score is still added below.
                if (!string.IsNullOrEmpty(returnInfo.ErrorMessage))
                {
                    CustomMessageBox.Show(returnInfo.ErrorMessage, null, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Only these seven fields are copied from the service result into the item that is
                // stored and displayed.
                var patientSourceItem = new PatientScoreViewModel
                {
                    RecordID = result.RecordID,
                    DateTime = result.DateTime,
                    ScoreResult = result.ScoreResult,
                    Age = result.Age,
                    Gender = result.Gender,
                    DM = result.DM,
                    ReportStatus = result.ReportStatus
                };

                // The collection changes are posted to the UI thread at ApplicationIdle priority,
                // because PatientScores and SelectedPatientScorce are bound to the view.
                base.ExecuteOnUIThread(() =>
                {
                    if (this.PatientScores == null)
                    {
                        this.PatientScores = new ObservableCollection<PatientScoreTempViewModel>();
                    }
                    // The newest score goes to index 0, so First() on the next lines selects the
                    // score just computed.
                    this.PatientScores.Insert(0, new PatientScoreTempViewModel(patientSourceItem));
                    this.RaisePropertyChanged(nameof(this.PatientScores));
                    this.SelectedPatientScorce = null; // Force refresh
                    this.SelectedPatientScorce = this.PatientScores.First();
                    this.RaisePropertyChanged(nameof(this.SelectedPatientScorce));
                    // ShowLatestScore receives its own wrapper, separate from the instance
                    // inserted into PatientScores.
                    this.ShowLatestScore(new PatientScoreTempViewModel(patientSourceItem));
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                // The caller gets a third wrapper around the same PatientScoreViewModel, not the
                // instance held in the list.
                return new PatientScoreTempViewModel(patientSourceItem);
            }
            catch (Exception ex)
            {
                // Any failure in the calculation or the service call is shown to the user and
                // logged, and the method returns null.
                CustomMessageBox.Show(ex.Message, null, MessageBoxButton.OK, MessageBoxImage.Warning);
                _log.Error(ex);
                return null;
            }
            finally
            {
                // Clearing IsBusy and calling Refresh are queued at the same idle priority as the
                // list update, so they are posted after it on the success path.
                base.ExecuteOnUIThread(() =>
                {
                    base.IsBusy = false;
                    Refresh();
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        #region ExamReport
        /// <summary>
        /// 取消
        /// </summary>
        /// <param name="score"></param>
        private void UnSelectedScore(ScoreMedicalValueModel score)
        {
            // This finds the illustrate that owns the value by MedicalIllustrateID. If none of its
            // values is still selected, the illustrate's SelectedScoreMedicalValueModel is
            // cleared; while another value remains selected, it is kept.
            var item = this.ScoreMedicalIndexIllustrates?.Where(s => s.ID == score.MedicalIllustrateID).FirstOrDefault();
            var index = this.ScoreMedicalIndexIllustrates.IndexOf(item);
            // The ! applies to Any before the comparison with true, so the test reads "no value of
            // this illustrate is selected".
            if (!this.ScoreMedicalIndexIllustrates[index].ScoreMedicalValueModels.Any(s => s.IsSelected) == true)
            {
                this.ScoreMedicalIndexIllustrates[index].SelectedScoreMedicalValueModel = null;
            }
        }
        /// <summary>
        /// 选中
        /// </summary>
        /// <param name="score"></param>
        private void SelectScore(ScoreMedicalValueModel score)
        {
            // Selection is exclusive within one illustrate. Every other value of the same
            // illustrate is deselected, and the value with the matching ID becomes
            // SelectedScoreMedicalValueModel. An unknown illustrate ID leaves everything
            // unchanged.
            var item = this.ScoreMedicalIndexIllustrates?.Where(s => s.ID == score.MedicalIllustrateID).FirstOrDefault();
            if (item == null)
            {
                return;
            }
            var index = this.ScoreMedicalIndexIllustrates.IndexOf(item);
            foreach (var sc in item?.ScoreMedicalValueModels)
            {
                // Values are matched by ID, not by reference. The passed score's own IsSelected is
                // not changed here.
                if (sc?.ID != score?.ID)
                {
                    sc.IsSelected = false;
                }
                else
                {
                    ScoreMedicalIndexIllustrates[index].SelectedScoreMedicalValueModel = score;
                }
            }
        }
        #endregion

        #region ExamReport  批量发布
        ////启动串行队列
        private int _processingStarted;

        /// <summary>
        /// _processingStarted is 0 when no consumer runs and 1 while one does, and the
        /// CompareExchange both tests and sets it in one atomic step.
        /// </summary>
        public void StartProcessing()
        {
            // A call starts a consumer only when none is running. The async lambda returns to the
            // thread at its first await, and the loop continues on whatever thread the awaits
            // resume on.
            if (Interlocked.CompareExchange(ref _processingStarted, 1, 0) != 0) return;
            // The finally resets the flag however ProcessQueue ends, including by an exception, so
            // a later StartProcessing can start a new consumer.
            Thread processingThread = new Thread(async () => { try { await ProcessQueue(); } finally { _processingStarted = 0; } });
            processingThread.IsBackground = true; // 允许程序在队列处理完成前退出
            processingThread.Start();
        }

        ///将一个新的消息添加到队列中
        public void Enqueue(ExamViewModel examViewModel)
        {
            // Add only places the exam in the queue; publishing happens on the consumer. Exams
            // added while a consumer runs are taken by that consumer in the order they were added.
            _messageQueue.Add(examViewModel); // 添加消息到队列
        }
        private async Task ProcessQueue()
        {
            // GetConsumingEnumerable waits for new items when the queue is empty, so the loop does
            // not end once the queue drains. The flag therefore stays at 1, and later
            // StartProcessing calls reuse this consumer instead of starting another.
            foreach (ExamViewModel item in _messageQueue.GetConsumingEnumerable())
            {
                // Each publish is awaited before the next item is taken, which keeps batch
                // publishing strictly serial.
                await PublishInternal(item, false);
            }
        }

        private async Task ProcessItem(ExamViewModel examViewModel)
        {
            // This path goes through PublishAsync, whereas the queue consumer calls
            // PublishInternal directly.
            await PublishAsync(examViewModel);
        }

        /// <summary>
        /// 批量发布
        /// </summary>
        /// <param name="m">选中报告</param>
        private void MultiPublish(object m)
        {
            // A parameter that is not enumerable does nothing. Otherwise the skip prompt is shown
            // before the code checks whether anything was selected.
            if (m is IEnumerable mm)
            {
                var eviewModels = mm.Cast<ExamViewModel>().ToList();
                //弹窗提示（跳过/不跳过)
                MessageBoxResult result = CustomMessageBox.Show("是否跳过已发布的报告？", "批量发布确认", MessageBoxButton.YesNoCancel);

                if (!eviewModels.Any())
                {
                    // An empty selection falls back to a copy of all Exams, so the loops below
                    // work on a separate list.
                    eviewModels = new List<ExamViewModel>(this.Exams);
                }
                if (eviewModels.Any())
                {
                    // Yes skips completed reports and reports with no patient, while No skips only
                    // those with no patient. For example, with three exams, one Completed and one
                    // without a patient, Yes enqueues one exam and No enqueues two.
                    if (result == MessageBoxResult.Yes)
                    {
                        foreach (var item in eviewModels)
                        {
                            if (item.ReportStatus == ReportStatus.Completed || item.Patient == null)
                            {
                                _log.Info("该报告已发布或者未绑定患者已跳过：" + item.PatientLasName);
                                continue;
                            }
                            this.Enqueue(item);
                        }
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        foreach (var item in eviewModels)
                        {
                            if (item.Patient == null)
                            {
                                _log.Info("该报告未绑定患者已跳过：" + item.PatientLasName);
                                continue;
                            }
                            this.Enqueue(item);
                        }
                    }
                    // This also runs after Cancel, when nothing was enqueued; it starts a consumer
                    // only if none is running.
                    this.StartProcessing();
                }
            }
        }

        #endregion

        //ExamReport Event 处理
        private async void _examNotification_OnServerEventArrived(object sender, ServerEventArgs e)
        {
            // Server events are ignored unless the view is active and connected. Created, Updated
            // and Deleted events reload devices, and Config events reload the report template.
            if (!IsActive || !IsConnected) return;

            if (e.EventType == ServerEventType.Created || e.EventType == ServerEventType.Updated || e.EventType == ServerEventType.Deleted)
            {
                await LoadDevices();
            }

            if (e.EventType == ServerEventType.Config)
            {
                LoadReportTemplate(Usage.Serialization, LicenseModeEnum.Remote);
            }
        }

        #region INTERACTIONS

        private void SelectExam(ExamViewModel t)
        {
        }
        #endregion

        #region Create report comments


        /// <summary>
        /// 创建评论
        /// </summary>
        /// <param name="examViewModel"></param>
        private void OnCreateCommentsCommand(ExamViewModel examViewModel)
        {
            // The exam's comments are replaced only when the script produced text; a null result
            // leaves them as they were. The SelectedExam change notification is raised in both
            // cases.
            this.isNewExam = false;
            var comments = this.OnCreateComments(examViewModel);
            if (comments != null)
            {
                examViewModel.Comments = comments;
            }
            this.RaisePropertyChanged(nameof(SelectedExam));
        }


        /// <summary>
        /// 执行lua脚后获取检查意见
        /// </summary>
        /// <param name="examViewModel"></param>
        /// <returns></returns>
        private string OnCreateComments(ExamViewModel examViewModel)
        {
            _log.Info("开始生成医师意见 - OnCreateComments");
            try
            {
                if (examViewModel == null)
                {
                    return null;
                }
                // The script runs only after LoadCommentsAsync has set Comments; until then no
                // comment is generated.
                if (this.Comments == null)
                {
                    return null;
                }
                var luaScript = string.Empty;
                // The script path depends on both indication flags being enabled, and it is
                // resolved under the workspace's config root.
                var luaScriptPath = LuaScriptsHelper.GetScriptPath(IsEnableIndicationReport && IsEnableNewIndicationValue,_workSpace.ConfigRoot.FullName);
                _log.Info("OnViewLoad load luaScript path is :" + luaScriptPath + " ");
                // A missing script file leaves luaScript empty. The chunk then runs with no code and
                // produces no result, so null is returned.
                if (File.Exists(luaScriptPath))
                {
                    luaScript = File.ReadAllText(luaScriptPath);
                }
                // using var disposes the Lua engine when the method returns, after the result has
                // already been converted to a string.
                using var L = new Lua();

                // The exam and the comment dictionary are exposed to the script as the globals
                // exam and Comments. test.lua is only the chunk name, since the code itself comes
                // from luaScript.
                var g = L.CreateEnvironment();
                g["exam"] = examViewModel;
                g["Comments"] = this.Comments;
                // Only the first value the chunk returns is used; any further return values are
                // ignored.
                var result = g.DoChunk(luaScript, "test.lua").FirstOrDefault();
                // The two trims remove only one leading line break. For example, "\r\n\r\nText"
                // becomes "\n\r\nText" after the first trim and "\r\nText" after the second.
                if (result != null)
                    return result.ToString().TrimStart('\r').TrimStart('\n');
                else
                    return null;
            }
            catch (Exception ex)
            {
                // Script errors are shown as a notification and the comments are left unchanged by
                // the caller.
                base.ShowErrorNotification(ex);
                return null;
            }
        }

        private async Task LoadCommentsAsync()
        {
            try
            {
                // SingleOrDefault throws if more than one dictionary has this name, and that
                // exception is caught and shown below.
                var commentsDictionary = (await _dictService.Query(d => d.Name == DictionaryName, false)).SingleOrDefault();
                if (commentsDictionary != null)
                {
                    var items = commentsDictionary.Items;
                    // A new collection replaces Comments rather than the old one being updated in
                    // place, and null Items yields an empty collection.
                    base.ExecuteOnUIThread<List<DictionaryItem>>((items) =>
                    {
                        this.Comments = new ObservableCollection<DictionaryItem>(items ?? Enumerable.Empty<DictionaryItem>());
                    }, items, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                }
                else
                {
                    // When the dictionary is missing, an existing Comments is emptied but stays
                    // non-null, so the script still runs with no entries. A Comments that was
                    // never loaded stays null.
                    base.ExecuteOnUIThread(() =>
                    {
                        this.Comments?.Clear();
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                base.ShowErrorMessage(ex);
            }
        }
        #endregion

        #region 报告导出

        /// <summary>
        /// USImages is rebuilt from every selected image on each change, except while
        /// _isTransferring is set. For example, images a.jpg and b.jpg give "a.jpg;b.jpg", and an
        /// empty selection gives an empty string.
        /// </summary>
        private void SelectedUSImages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_selectedUSImages != null && !_isTransferring)
            {
                var imagePaths = new StringBuilder();
                foreach (var image in _selectedUSImages)
                {
                    imagePaths.Append(image.FullName);
                    imagePaths.Append(';');
                }
                this.SelectedExam.USImages = imagePaths.ToString().TrimEnd(';');
            }
        }

        public void ExportEndCommand(object obj, ExportEndEventArgs args)
        {
            string pCode = string.Empty;
            string pName = string.Empty;
            if (this.SelectedExam.PatientCode != null)
            {
                pCode = this.SelectedExam.PatientCode;
            }
            if (this.SelectedExam.Name != null)
            {
                pName = this.SelectedExam.Name;
            }
            // Null name or code parts become empty strings. For example, a null name and the code
            // "P01" produce the document name "_P01".
            args.DocumentName = pName + "_" + pCode;

        }

        #endregion

        #region 检查项目
        /// <summary>
        /// 已选择的检查项目
        /// </summary>
        public ObservableCollection<DictionaryItem> SelectedIndications
        {
            get
            {
                return selectedIndications;
            }
            set
            {
                // The field is replaced without an equality check, so both notifications are
                // raised on every assignment, and DisplayIndication is re-read each time.
                selectedIndications = value;
                this.RaisePropertyChanged(nameof(SelectedIndications));
                this.RaisePropertyChanged(nameof(DisplayIndication));

                //同步到 ExamViewModel
                if (this.SelectedExam != null)
                {
                    // The selected keys are joined with commas, so keys A and B give "A,B". A null
                    // collection gives a null string, and an empty one gives an empty string.
                    string? indicationStr = this.SelectedIndications?.Select(s => s.Key)?.Pipe(s => string.Join(",", s));
                    // The exam is written only when its Indication differs from the new string,
                    // a null Indication included.
                    if (this.SelectedExam.Indication != indicationStr)
                    {
                        this.SelectedExam.Indication = indicationStr;
                    }
                }
            }
        }
        /// <summary>
        /// 所有可用检查项目
        /// </summary>
        public ObservableCollection<DictionaryItem> AllIndicationItems
        {
            get { return allIndicationItems; }
            set
            {
                SetProperty(ref allIndicationItems, value);
            }
        }
        #endregion

        #region 肋间隙
        public IntercostaleSpace? SelectedIntercostaleSpace
        {
            get
            {
                return this._selectedIntercostaleSpace;
            }
            set
            {
                // The value is stored in the field and also written to the selected exam, and
                // IsDirty is notified so bindings re-read it.
                _selectedIntercostaleSpace = value;
                this.SelectedExam.IntercostaleSpace = value;
                this.RaisePropertyChanged(nameof(SelectedIntercostaleSpace));
                RaisePropertyChanged(nameof(IsDirty));
            }
        }
        #endregion

        #region 配置
        /// <summary>
        /// 是否自动发布报告
        /// </summary>
        public bool AutoPublishBool
        {
            // Each setting in this region is read from the keyed store on every get and written
            // back on set, followed by a change notification. The key string alone links a
            // property to its stored value.
            get
            {
                return this.GetValue<bool>("Plugin.AutoPublish");
            }
            set
            {
                this.SetValue<bool>("Plugin.AutoPublish", value);
                this.OnPropertyChanged(nameof(AutoPublishBool));
            }
        }

        /// <summary>
        /// 是否开启检查报告打印配置
        /// </summary>
        public bool EnableAutoPrint
        {
            get
            {
                return this.GetValue<bool>("Plugin.AutoPrint.Enabled");
            }
            set
            {
                this.SetValue<bool>("Plugin.AutoPrint.Enabled", value);
                this.OnPropertyChanged(nameof(EnableAutoPrint));
            }
        }

        /// <summary>
        /// 出门诊号
        /// </summary>
        public string OutPatientCodeVisibility
        {
            get
            {
                // These visibility settings are plain strings, unlike the Visibility-typed lab
                // properties further down.
                return this.GetValue<string>("ExamViewSetting.Visibility.OutPatientCodeVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.OutPatientCodeVisibility", value);
                this.OnPropertyChanged(nameof(OutPatientCodeVisibility));
            }
        }

        /// <summary>
        /// 住院号配置
        /// </summary>
        public string InPatientCodeVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.InPatientCodeVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.InPatientCodeVisibility", value);
                this.OnPropertyChanged(nameof(InPatientCodeVisibility));
            }
        }
        /// <summary>
        /// 查床号配置
        /// </summary>
        public string BedCodeVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.BedCodeVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.BedCodeVisibility", value);
                this.OnPropertyChanged(nameof(BedCodeVisibility));
            }
        }

        /// <summary>
        /// 检查项目配置
        /// </summary>
        public string IndicationVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.IndicationVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.IndicationVisibility", value);
                this.OnPropertyChanged(nameof(IndicationVisibility));
            }
        }

        /// <summary>
        /// 申请科室配置
        /// </summary>
        public string ApplyDeptVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.ApplyDeptVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.ApplyDeptVisibility", value);
                this.OnPropertyChanged(nameof(ApplyDeptVisibility));
            }
        }

        /// <summary>
        /// 检查科室配置
        /// </summary>
        public string ExamDeptVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.ExamDeptVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.ExamDeptVisibility", value);
                this.OnPropertyChanged(nameof(ExamDeptVisibility));
            }
        }

        /// <summary>
        /// 申请医生配置
        /// </summary>
        public string ReferringPhysicianVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.ReferringPhysicianVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.ReferringPhysicianVisibility", value);
                this.OnPropertyChanged(nameof(ReferringPhysicianVisibility));
            }
        }

        /// <summary>
        /// 操作医生配置
        /// </summary>
        public string OperatorVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.OperatorVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.OperatorVisibility", value);
                this.OnPropertyChanged(nameof(OperatorVisibility));
            }
        }

        /// <summary>
        /// 检查号配置
        /// </summary>
        public string CheckUpNoVisibility
        {
            get
            {
                return this.GetValue<string>("ExamViewSetting.Visibility.CheckUpNoVisibility");
            }
            set
            {
                this.SetValue<string>("ExamViewSetting.Visibility.CheckUpNoVisibility", value);
                this.OnPropertyChanged(nameof(CheckUpNoVisibility));
            }
        }


        /// <summary>
        /// 缩放分辨率
        /// </summary>
        public int DPI
        {
            get
            {
                // DPI is stored as an integer under the key "DPI" and notifies through
                // RaisePropertyChanged rather than OnPropertyChanged.
                return this.GetValue<int>("DPI");
            }
            set
            {
                this.SetValue<int>("DPI", value);
                RaisePropertyChanged(nameof(DPI));
            }
        }
        public bool IsEnableSupplementDate
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.IsEnableSupplementDate");
            }
            set
            {
                this.SetValue<bool>("OtherSetting.IsEnableSupplementDate", value);
                RaisePropertyChanged(nameof(IsEnableSupplementDate));
            }
        }
        /// <summary>
        /// 默认申请医生
        /// </summary>
        public string DefaultApplyDoctor
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DefaultApplyDoctor");
            }
            set
            {
                this.SetValue<string>("OtherSetting.DefaultApplyDoctor", value);
                RaisePropertyChanged(nameof(DefaultApplyDoctor));
            }
        }
        /// <summary>
        /// 默认检查医生
        /// </summary>
        public string DefaultCheckDoctor
        {
            get
            {
                return this.GetValue<string>("OtherSetting.DefaultCheckDoctor");
            }
            set
            {
                this.SetValue<string>("OtherSetting.DefaultCheckDoctor", value);
                RaisePropertyChanged(nameof(DefaultCheckDoctor));
            }
        }
        /// <summary>
        /// 是否开启发布报告同时发布评分报告
        /// </summary>
        public bool EnableSametimePublishScoreReport
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableSametimePublishScoreReport");
            }
            set
            {
                this.SetValue<bool>("OtherSetting.EnableSametimePublishScoreReport", value);
                RaisePropertyChanged(nameof(EnableSametimePublishScoreReport));
            }
        }
        /// <summary>
        /// 是否开启发布报告时自动生成评分
        /// </summary>
        public bool EnableAutoCreateScoreReport
        {
            get
            {
                return this.GetValue<bool>("OtherSetting.EnableAutoCreateScoreReport");
            }
            set
            {
                this.SetValue<bool>("OtherSetting.EnableAutoCreateScoreReport", value);
                RaisePropertyChanged(nameof(EnableAutoCreateScoreReport));
            }
        }
        /// <summary>
        /// 是否启用lazy模式
        /// </summary>
        public bool EnableExamLazyLoad => this.GetValue<bool>("ServerOtherSetting.EnabledExamLazyLoad");

        /// <summary>
        /// 报告详情列表项目索引
        /// </summary>
        public int SelectedTabControlIndex { get; set; }
        #endregion

        #region 检查评分

        /// <summary>
        /// 评分说明
        /// </summary>
        public ObservableCollection<ScoreIllustrateViewModel>? ScoreIllustrates
        {
            get
            {
                return this.scoreIllustrates;
            }
            set
            {
                // Assignment always raises the notification, even when the same collection is
                // assigned again.
                scoreIllustrates = value;
                this.RaisePropertyChanged(nameof(ScoreIllustrates));
            }
        }

        /// <summary>
        /// 当前评分项
        /// </summary>
        public ScoreIllustrateViewModel SelectedScoreIllustrate
        {
            get
            {
                return selectedScoreIllustrate;
            }
            set
            {
                SetProperty(ref selectedScoreIllustrate, value);
            }
        }

        #endregion

        #region 评分计算相关数据

        /// <summary>
        /// CAPValue, AGILE4Value, AGILE3Value, AMAPValue, FASTValue, FIB4Value and LSMValue only
        /// notify on change and do not call IsDirty. ExecuteAddScore does not read them either.
        /// </summary>
        public string CAPValue
        {
            get
            {
                return this.capValue;
            }
            set
            {
                this.SetProperty(ref capValue, value);
            }
        }

        public string AGILE4Value
        {
            get
            {
                return this.agile4Value;
            }
            set
            {
                this.SetProperty(ref agile4Value, value);
            }
        }

        public string AGILE3Value
        {
            get
            {
                return this.agile3Value;
            }
            set
            {
                this.SetProperty(ref agile3Value, value);
            }
        }

        public string AMAPValue
        {
            get
            {
                return this.amapValue;
            }
            set
            {
                this.SetProperty(ref amapValue, value);
            }
        }

        public string FASTValue
        {
            get
            {
                return this.fastValue;
            }
            set
            {
                this.SetProperty(ref fastValue, value);
            }
        }

        public string FIB4Value
        {
            get
            {
                return this.fib4Value;
            }
            set
            {
                this.SetProperty(ref fib4Value, value);
            }
        }

        public string LSMValue
        {
            get
            {
                return this.lsmValue;
            }
            set
            {
                this.SetProperty(ref lsmValue, value);
            }
        }

        public string ASTValue
        {
            get
            {
                return this.astValue;
            }
            set
            {
                SetProperty(ref astValue, value);
                // IsDirty is called even when SetProperty found the value unchanged.
                base.IsDirty(nameof(ASTValue));
            }
        }

        public string ALTValue
        {
            get
            {
                return this.altValue;
            }
            set
            {
                SetProperty(ref altValue, value);
                base.IsDirty(nameof(ALTValue));
            }
        }

        public string PLTValue
        {
            get
            {
                return this.pltValue;
            }
            set
            {
                SetProperty(ref pltValue, value);
                base.IsDirty(nameof(PLTValue));
            }
        }

        public string TBILValue
        {
            get
            {
                return this.tbilValue;
            }
            set
            {
                SetProperty(ref tbilValue, value);
                base.IsDirty(nameof(TBILValue));
            }
        }

        public string ALBValue
        {
            get
            {
                return this.albValue;
            }
            set
            {
                SetProperty(ref albValue, value);
                base.IsDirty(nameof(ALBValue));
            }
        }

        /// <summary>
        /// These Visibility properties pair with the five lab inputs and notify only when the value
        /// actually changes.
        /// </summary>
        public Visibility ASTVisibility
        {
            get { return astVisibility; }
            set { SetProperty(ref astVisibility, value); }
        }

        public Visibility ALTVisibility
        {
            get { return altVisibility; }
            set { SetProperty(ref altVisibility, value); }
        }

        public Visibility PLTVisibility
        {
            get { return pltVisibility; }
            set { SetProperty(ref pltVisibility, value); }
        }

        public Visibility TBILVisibility
        {
            get { return tbilVisibility; }
            set { SetProperty(ref tbilVisibility, value); }
        }

        public Visibility ALBVisibility
        {
            get { return albVisibility; }
            set { SetProperty(ref albVisibility, value); }
        }
        #endregion

    }
}
