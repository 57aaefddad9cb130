/*
 * Drives a batch screen for exam reports: it loads a filtered, paged list of exams into
 * ExamViewModel items, lets the user tick rows, and runs bulk jobs on the ticked rows. The jobs
 * generate doctor comments with a Lua script, publish reports (or score records on tab 1), export
 * rendered report files or a CSV, and print through plugins. Each bulk command takes the selection
 * from GetLinkData and may first fill empty comments through CheckCommentsAutoGeneration. It then
 * creates a fresh cancellationTokenSource, which Close cancels, and feeds the items to a batch
 * processor whose percentage callback updates BusyContent. Rendering goes through GetReportSource
 * and Telerik ReportProcessor, and image output passes through temp files whose streams and paths
 * sit in shared fields guarded by _lockObj. Most settings are read from the configuration on every
 * property get rather than cached.
 */
using Telvevan.Core;
using Telvevan.Core.Common;
using Telvevan.Core.Data;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Command;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FSConnect.Localization;
using Neo.IronLua;
using Telerik.Reporting.Processing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Reporting;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Members used here but not declared in this class (IsBusy, BusyContent, _configuration,
    /// _configurationService, _log, _messageService, ViewContainer, ShowMessage, ExecuteOnUIThread,
    /// SetProperty) come from the PopupViewModel base, because the class is not partial.
    /// </summary>
    public class BatchProcessViewModel : PopupViewModel
    {
        /// <summary>
        /// Kept after construction to build each ExamViewModel in LoadExam, to resolve the
        /// export-format child window command, and to re-resolve the configuration when it changes.
        /// </summary>
        private readonly IServiceContainer _container;
        #region ==导出 ChoseExportFormart 页面 命令==
        private ChildWindowCommand _choseExportFormartCommand;
        /// <summary>
        /// Set only by the export-format window callback. Both ExportPDF overloads then read it, so
        /// it must be assigned before ExportPDF(object) runs.
        /// </summary>
        private ReportPublishFormat chosenExportFormat;
        #endregion
        #region ==导出格式==
        /// <summary>
        /// Overwritten on every GetReportTemplate call and returned from there, so it holds only
        /// the most recently chosen template URI.
        /// </summary>
        private string _reportTemplateName;
        /// <summary>
        /// Static, so every instance of this view model shares one lock. It serialises Telerik
        /// rendering, the shared _streams and _fileImagesPath lists, and the byte writes in
        /// ExportPDF.
        /// </summary>
        private static object _lockObj = new object();//线程锁对象
        /// <summary>
        /// Every stream the render callbacks open is added here, so CloseStreams can flush and
        /// release them once RenderReport returns. The page files can only be read after that.
        /// </summary>
        private List<Stream> _streams = new List<Stream>();//数据流
        /// <summary>
        /// Cleared at the start of GetReportFormatImages. It then holds one temp file path per
        /// rendered page, in the order the renderer asked for the streams.
        /// </summary>
        private List<string> _fileImagesPath = new List<string>();//Jpeg 数据流文档地址
        /// <summary>
        /// Name of the dictionary whose items LoadCommentsAsync copies into Comments; the Lua
        /// script receives that list as its Comments global.
        /// </summary>
        private const string DictionaryName = "CommentDictionary";
        #endregion

        #region ==构造函数==
        /// <summary>
        /// Services are resolved before the commands and collections are built, and InitData runs
        /// last. By then Filters, SelectedFilter, Devices and the page size are set, because it
        /// relies on _configuration and the collections already existing.
        /// </summary>
        public BatchProcessViewModel(IServiceContainer container) : base(container)
        {
            this._container = container;

            #region ==容器==
            // The handler re-resolves the configuration and reloads the device lists whenever a
            // setting changes, so Devices and SelectedDevices return to the full configured list.
            _configuration = container.Resolve<IConfiguration>();
            //注册配置参数改变事件
            _configuration.Changed += _configuration_Changed;
            #endregion

            #region ==Service==
            _examService = _container.Resolve<IExamService>();//报告记录管理
            _userManager = _container.Resolve<IUserManager>();//用户记录管理
            _dictionaryItemService = _container.Resolve<IDictionaryItemService>();//批量创建字典
            _workSpace = container.Resolve<IWorkspace>();//路径
            _dictService = _container.Resolve<IDictionaryService>();
            _devicePropertyService = _container.Resolve<IDevicePropertyProxy>();//本院设置
            this._institutionService = _container.Resolve<FibroViewLite.ExpertInstitution.Client.IInstitutionService>();//当前院区
            _pluginManager = _container.Resolve<IPluginManager>();
            _batchProcessService = _container.Resolve<IBatchProcessServiceProxy>(); //批处理
            _scoreIllustrateService = _container.Resolve<IScoreIllustrateService>();
            #endregion
            #region ==命令注册==

            // Each command wraps an async method. Those methods catch and log their own
            // exceptions, so failures do not escape from the fire-and-forget relay lambda.
            this.BatchCreateCommontCommand = new RelayCommand(async () => await BatchCreateCommont());//批量创建医生意见
            this.BatchPublishCommand = new RelayCommand(async () => await BatchPublish());//批量发布
            this.BatchExportCommand = new RelayCommand(async () => await BatchExport());//批量导出
            this.SearchCommand = new RelayCommand(async () => await Search());//查询
            this.BatchPrintCommand = new RelayCommand(async () => await BatchPrint());//批量打印

            #endregion
            SelectedDevices = new ObservableCollection<string>();
            Exams = new ObservableCollection<ExamViewModel>();
            // The initial view sorts by PatientCode. LoadExam later replaces Exams and ItemsView
            // with the default view of the new collection.
            this.ItemsView = CollectionViewSource.GetDefaultView(Exams);
            this.ItemsView.SortDescriptions.Add(new SortDescription("PatientCode", ListSortDirection.Ascending));
            Comments = new List<DictionaryItem>();
            // InitData's BuildFilterList selects the all-time filter, and its setter rewrites both
            // date pickers. The SelectedPageSize assignment then sets pageSize without searching,
            // because the old pageSize is still 0.
            InitData();

        }
        #endregion
        /// <summary>
        /// Runs only a restore-and-search when the opening window passed a payload. The payload's
        /// SelectedFilter, SelectedDevices, SelectPublishStatus, SelectedOrderExamEnum and IsDesc
        /// are read through dynamic binding. Without a payload no search is started here.
        /// </summary>
        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();
            OrderByExamsEnum selectedOrderByExamsEnum = default(OrderByExamsEnum);
            if (ViewContainer.Payload != null)
            {
                dynamic payload = ViewContainer.Payload;
                dynamic filter = payload.SelectedFilter;
                dynamic devices = payload.SelectedDevices;
                dynamic publishStatus = payload.SelectPublishStatus;
                dynamic selectOrderField = payload.SelectedOrderExamEnum;
                dynamic isDesc = payload.IsDesc;

                if (filter != null)
                {
                    // The incoming filter is matched by Label against the list from
                    // BuildFilterList. An unknown label leaves SelectedFilter null, and the next
                    // lines dereference it.
                    this.SelectedFilter = this.Filters.Where(f => f.Label == filter.Label).FirstOrDefault();
                    if (selectOrderField != null && selectOrderField is OrderByExamsEnum)
                    {
                        selectedOrderByExamsEnum = (OrderByExamsEnum)selectOrderField;
                    }
                    // OrderField is written only when IsDesc is a bool. If the order field was
                    // absent or not an OrderByExamsEnum, the name of default(OrderByExamsEnum) is
                    // stored instead.
                    if (isDesc is bool)
                    {
                        this.SelectedFilter.OrderField = Enum.GetName(typeof(OrderByExamsEnum), selectedOrderByExamsEnum);
                        this.SelectedFilter.IsDesc = isDesc;
                    }
                    // The filter's properties were changed in place, so SetProperty never fired;
                    // the notification is raised by hand.
                    this.RaisePropertyChanged("SelectedFilter");
                }
                if (devices != null)
                {
                    IEnumerable<string> toPrintDevices = devices as IEnumerable<string>;
                    // The helper's list replaces SelectedDevices only when it is non-null.
                    // Otherwise the devices set by LoadDevice during construction stay selected.
                    List<string> deviceArray = StringHelper.RemoveParenthesesListContent(toPrintDevices);
                    if (deviceArray != null)
                    {
                        this.SelectedDevices = new ObservableCollection<string>(deviceArray);
                    }

                }
                if (publishStatus != null && publishStatus is PublishStatusEnums)
                {
                    SelectPublishStatus = (PublishStatusEnums)publishStatus;
                }
                // Awaited here, so the restored filter, devices and publish status are all in
                // place before LoadExam builds the query.
                await Search();
            }
        }

        /// <summary>
        /// Cancels only the token of the latest bulk run, because every bulk command replaces
        /// cancellationTokenSource. It has no effect before any run has started.
        /// </summary>
        public void Close()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }
        }

        #region ==事件==
        /// <summary>
        /// Returns the ticked items in the view's current order, as a new list. A null or empty
        /// view gives an empty list rather than null, which keeps the callers' null checks from
        /// ever failing.
        /// </summary>
        private LinkedList<ExamViewModel> GetLinkData(ICollectionView view)
        {
            LinkedList<ExamViewModel> result = new LinkedList<ExamViewModel>();
            if (view == null || view.IsEmpty)
            {
                return result;
            }

            return new LinkedList<ExamViewModel>(view.Cast<ExamViewModel>().Where(evm => evm.IsSelected));
        }

        /// <summary>
        /// Read again before every comment-generation run, so edits to the script file apply
        /// without restarting. A missing file leaves LuaScriptCode empty, and OnCreateComments then
        /// returns null for every item.
        /// </summary>
        private void LoadLuaScript()
        {
            var lua = string.Empty;

            // 34533读取文件路径，拼接文件路径
            var luaScriptPath = LuaScriptsHelper.GetScriptPath(this.IsEnableIndicationReport && this.IsEnableNewIndicationValue, _workSpace.ConfigRoot.FullName);
            _log.Info("OnViewLoad load luaScript path is :" + luaScriptPath + " ");
            if (File.Exists(luaScriptPath))
            {
                lua = File.ReadAllText(luaScriptPath);
            }

            LuaScriptCode = lua;
        }


        /// <summary>
        /// 批量打印
        /// </summary>
        /// <returns></returns>
        private async Task BatchPrint()
        {
            try
            {
                // Flow: take the ticked rows, offer to fill empty comments, create a token,
                // confirm the count, then run the plugin print for each row. Cancel in the comment
                // prompt or the confirm box ends with nothing printed.
                LinkedList<ExamViewModel> examLink = GetLinkData(ItemsView);
                if (examLink != null && examLink.Any())
                {
                    if (!await CheckCommentsAutoGeneration(examLink))
                    {
                        return;
                    }
                    // The token is created before the confirmation box, so Close can cancel it
                    // even if the user then declines.
                    cancellationTokenSource = new System.Threading.CancellationTokenSource();
                    if (CustomMessageBox.Show(string.Format("当前有{0}个报告即将打印，是否确认？", examLink.Count), "批量打印确认", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        IsBusy = true;
                        BusyContent = $"完成进度：{0}%";
                        // Each item goes to BatchPrint(ExamViewModel), which returns a
                        // PrintResult. The progress callback gets a percentage, e.g. 3 of 12 done
                        // shows "完成进度：25%".
                        await new BatchTaskProcessorResult<ExamViewModel, PrintResult>(BatchPrint, 1, 0, 10000, (p) =>
                        {
                            BusyContent = $"完成进度：{p}%";
                        }, (ex) =>
                        {
                            _log.Error(ex);
                        }).RunAsync(examLink, cancellationTokenSource.Token);
                    }
                }
                else
                {
                    ShowMessage("请选择需要打印的数据");
                    IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
            finally
            {
                // Also runs when CheckCommentsAutoGeneration returns false, so the busy indicator
                // set by BatchCreateCommont is always cleared.
                IsBusy = false;
            }
        }


        /// <summary>
        /// 批量导出
        /// </summary>
        /// <returns></returns>
        private async Task BatchExport()
        {
            try
            {
                // Does not export by itself: it only opens the format window. The export starts in
                // that window's callback, which reads the selection from examvmlistTemp.
                LinkedList<ExamViewModel> examLink = GetLinkData(ItemsView);
                if (examLink != null && examLink.Any())
                {
                    bool isAutoGenerateComments = await CheckCommentsAutoGeneration(examLink);
                    if(isAutoGenerateComments)
                    {
                        IsBusy = true;
                    }
                    else
                    {
                        return;
                    }

                    _log.Info(string.Format("开始批量导出  -  数量：{0}", examLink.Count));
                    this.OpenChoseExportFormartView(examLink);
                }
                else
                {
                    ShowMessage("请选择需要导出的数据");
                    IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowMessage(ex.Message);
            }
            finally
            {
                // Clears the busy flag as soon as the window has been opened. PrintReport sets
                // IsBusy again when the folder has been chosen.
                IsBusy = false;
            }
        }

        /// <summary>
        /// 检查医师意见自动生成
        /// </summary>
        /// <param name="exams"></param>
        /// <returns></returns>
        private async Task<bool> CheckCommentsAutoGeneration(IEnumerable<ExamViewModel> exams)
        {
            // Returns false only when the user picks Cancel. Auto-generation off, no empty
            // comments, Yes (after generating), No, or closing the box all return true. Example: 5
            // ticked rows, 2 with empty Comments: the prompt names 2, and Yes generates comments
            // for those 2 only.
            if(this.EnableAutoGenerateComments)
            {
                if (exams.Any(e => string.IsNullOrEmpty(e.Comments)))
                {
                    List<ExamViewModel> examList = exams.Where(e => string.IsNullOrEmpty(e.Comments)).ToList();
                    var result = CustomMessageBox.Show($"发现{examList.Count}个检查报告没有生成医生意见，点击是将自动生成医生意见并执行批量操作。点击否将直接批量操作，点击取消将退出批量操作。", null, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        // BatchCreateCommont replaces cancellationTokenSource and clears IsBusy in
                        // its finally. Callers therefore create their own token after this check
                        // returns.
                        await BatchCreateCommont(examList);
                    }
                    else if (result == MessageBoxResult.Cancel)
                    {
                        return false;
                    }
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// 批量发布
        /// </summary>
        /// <returns></returns>
        private async Task BatchPublish()
        {
            try
            {
                // Order: selection, comment check, optional removal of already-published reports,
                // the 200-item limit, the final confirmation, then PublishInternal for each
                // remaining item.
                LinkedList<ExamViewModel> examLink = GetLinkData(ItemsView);
                if (examLink != null && examLink.Any())
                {
                    if (!await CheckCommentsAutoGeneration(examLink))
                    {
                        return;
                    }
                    cancellationTokenSource = new System.Threading.CancellationTokenSource();
                    //筛选
                    if (examLink.Any(examData => examData.ReportStatus == ReportStatus.Published))
                    {
                        MessageBoxResult r1 = CustomMessageBox.Show("是否重新发布已发布过的报告？",
                           Telvevan.FSConnect.Localization.Resources.UserConfirm,
                           MessageBoxButton.YesNo,
                                    MessageBoxImage.Question);
                        if (r1 == MessageBoxResult.None) { return; }
                        if (r1 != MessageBoxResult.Yes)
                        {
                            examLink = new LinkedList<ExamViewModel>(examLink.Where(el => el.ReportStatus != ReportStatus.Published).ToList());
                        }

                    }
                    // The limit is checked after filtering, so 230 ticked with 40 already
                    // published and No chosen leaves 190 and passes. Whatever button is pressed,
                    // the method returns.
                    if (examLink.Count > 200) //新加批量处理上限
                    {
                        CustomMessageBox.Show($"批量处理单次上限200个，数量超过最大值！",
                            Telvevan.FSConnect.Localization.Resources.UserConfirm,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        return;
                    }
                    // Can be empty when every ticked report was already published and No was
                    // chosen; the method then ends silently.
                    if (examLink.Any())
                    {
                        MessageBoxResult r = CustomMessageBox.Show($"有{examLink.Count}个报告即将发布，是否发布？",
                            Telvevan.FSConnect.Localization.Resources.UserConfirm,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);
                        if (r == MessageBoxResult.None) { return; }
                        else if (r == MessageBoxResult.Yes)
                        {
                            this.IsBusy = true;
                            this.BusyContent = "批量发布完成进度：0%";
                            // Each item is published by PublishInternal, which picks exam or score
                            // publishing by tab. Its bool result is the per-item outcome.
                            await new BatchTaskProcessor<ExamViewModel>(PublishInternal, batchSize: 1, interval: 60000, sleep: 2, p =>
                            {
                                BusyContent = $"完成进度：{p}%";
                            }, (ex) =>
                            {
                                _log.Error(ex);
                            }).RunAsync(examLink, cancellationTokenSource.Token);
                        }
                    }

                }
                else { this.ShowMessage("未选择需要发布的数据,或者需要发布的数据为空"); }
            }
            catch (Exception e)
            {
                _log.Error(e);
                this.ShowMessage(e.Message);
            }
            finally { IsBusy = false; }
        }
        /// <summary>
        /// 批量创建医生意见
        /// </summary>
        /// <returns></returns>
        private async Task BatchCreateCommont(IEnumerable<ExamViewModel> exams = null)
        {
            try
            {
                // With an explicit list (from CheckCommentsAutoGeneration) only those exams are
                // processed. Without one, the ticked rows are used.
                LinkedList<ExamViewModel> examLink = exams != null ? new LinkedList<ExamViewModel>(exams) : GetLinkData(ItemsView);
                LoadLuaScript();
                //新增上限提示
                if (examLink != null && examLink.Count() > 200)
                {
                    CustomMessageBox.Show($"批量处理上限200个，数量超过最大值！",
                                                    Telvevan.FSConnect.Localization.Resources.UserConfirm,
                                                    MessageBoxButton.YesNo,
                                                    MessageBoxImage.Question);
                    return;
                }
                if (examLink != null && examLink.Any())
                {
                    this.IsBusy = true;
                    this.BusyContent = "生成医生意见完成进度：0%";
                    cancellationTokenSource = new System.Threading.CancellationTokenSource();
                    _log.Info(string.Format("开始批量生成报告建议 - 数量：{0}", examLink.Count));
                    // Refreshes Comments from the dictionary before any item runs, because
                    // OnCreateComments passes that list to the script and returns null when it is
                    // null.
                    await LoadCommentsAsync();
                    // CreateComments runs for each item. It returns false when the script produced
                    // nothing or the save failed, and that outcome goes to the processor.
                    await new BatchTaskProcessor<ExamViewModel>(CreateComments, batchSize: 3, interval: 60000, sleep: 1, p =>
                    {
                        BusyContent = $"完成进度：{p}%";
                    }, (ex) =>
                    {
                        _log.Error(ex);
                    }).RunAsync(examLink, cancellationTokenSource.Token);
                }
                else
                {
                    this.ShowMessage("请选择需要生成报告建议的数据");
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                this.ShowMessage(e.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Searches only when both the old and new index are non-negative and differ. The search is
        /// started without awaiting it, so the setter returns before the page loads.
        /// </summary>
        private void PageIndexChanged(int newIndex)
        {
            if (newIndex >= 0 && this.pageIndex >= 0 && this.pageIndex != newIndex)
            {
                this.pageIndex = newIndex;
                this.Search();
            }
        }
        /// <summary>
        /// Searches only when both the old and new size are positive and differ. Example: the first
        /// assignment from 0 to a real size stores it and raises PageSize without querying, because
        /// the old value is 0.
        /// </summary>
        private void PageSizeChanged(int newSize)
        {
            if (newSize > 0 && this.pageSize > 0 && this.pageSize != newSize)
            {
                this.pageSize = newSize;
                this.Search();
            }
            this.pageSize = newSize;
            this.RaisePropertyChanged("PageSize");

        }
        /// <summary>
        /// 数据筛选
        /// </summary>
        /// <returns></returns>
        private async Task Search()
        {
            // CheckAll is reset first, so its setter unticks the current rows before they are
            // replaced.
            try
            {
                SetBusy(true);
                CheckAll = false;
                // 筛选设备
                string devices = string.Empty;
                if (SelectedDevices != null && SelectedDevices.Any())
                {
                    // Ticked devices are joined with commas, e.g. {"A","B"} gives "A,B". With none
                    // ticked, the full configured TargetDevices string is used instead.
                    devices = string.Join(",", SelectedDevices);
                }
                else
                {
                    devices = _configuration.GetValue<string>("TargetDevices");
                }
                // Written into the shared SelectedFilter so LoadExam copies it into the query
                // filter. The same string is also passed separately to the service.
                this.SelectedFilter.Devices = devices;
                await LoadExam(devices);
            }
            catch (Exception ex)
            {
                this._log.Error(ex);
                ShowMessage(ex.Message);
            }
            finally
            {
                // The busy flag is cleared at ApplicationIdle priority, so the indicator stays up
                // until the dispatcher has handled the pending updates for the new list.
                ExecuteOnUIThread(() =>
                {
                    SetBusy(false);
                }, DispatcherPriority.ApplicationIdle);

            }
        }

        private async Task LoadExam(string devices)
        {
            // A fresh ExamFilter is built for each query, so the shared SelectedFilter is not
            // modified by the service. IsScore is true only on tab 1.
            ExamFilter examFilter = new ExamFilter()
            {
                Code = this.SelectedFilter.Code,
                Devices = this.SelectedFilter.Devices,
                ExamUID = this.SelectedFilter.ExamUID,
                IsDesc = this.SelectedFilter.IsDesc,
                Label = this.SelectedFilter.Label,
                Name = this.SelectedFilter.Name,
                Predicate = this.SelectedFilter.Predicate,
                PublishStatus = this.SelectedFilter.PublishStatus,
                OrderField = this.SelectedFilter.OrderField,
                IsScore = tabSelectedIndex == 1,
            };
            // The date pickers hold local times and are converted to UTC for the query. For the
            // "All" filter the start is DateTime.MinValue.
            examFilter.TimeRange = new TimeRange()
            {
                To = this.DateTimeEnd.ToUniversalTime(),
                From = this.DateTimeStart.ToUniversalTime()
            };
            // The publish status chosen in the combo overrides the value copied from
            // SelectedFilter.
            examFilter.PublishStatus = (int)SelectPublishStatus;
            // The result's Key is the total number of matching records and its Value is the
            // current page, requested with pageSize and pageIndex.
            var exams = await _examService.GetExamByPageV2(examFilter, pageSize, pageIndex, false, devices);
            if (exams != null && exams.Key > 0)
            {
                // Each row is built with the container and the score flag, so rows on the score
                // tab are built with IsScore true.
                var examviews = exams.Value.Select(e => new ExamViewModel(this._container, e, e.Patient, examFilter.IsScore));
                this.Exams = new ObservableCollection<ExamViewModel>(examviews);
                this.ItemsView = CollectionViewSource.GetDefaultView(this.Exams);
                // ItemCount gets the total across all pages for the pager, not the number of rows
                // on this page.
                this.ItemCount = exams.Key;
                this.Label = string.Format("查询结果：{0}条记录", exams.Key);
                this.RaisePropertyChanged("Exams");
                this.RaisePropertyChanged("ItemsView");
            }
            else
            {
                this.Exams = new ObservableCollection<ExamViewModel>();
                this.ItemsView = CollectionViewSource.GetDefaultView(this.Exams);
                this.ItemCount = exams.Key;
                this.Label = string.Format("查询结果：{0}条记录", exams.Key);
                this.RaisePropertyChanged("Exams");
                this.RaisePropertyChanged("ItemsView");
            }
            // Every new row is subscribed so ticking rows keeps the select-all checkbox in step
            // through Item_PropertyChanged.
            if (this.Exams.Any() == true)
            {
                foreach (var exam in this.Exams)
                {
                    exam.PropertyChanged += Item_PropertyChanged;
                }
            }
        }
        /// <summary>
        /// Set true by Item_PropertyChanged when a row is unticked while CheckAll is on; nothing in
        /// this class sets it back.
        /// </summary>
        public bool IsSelectAllInvalid { get; set; }
        /// <summary>
        /// Only IsSelected changes matter. Unticking a row while CheckAll is on raises
        /// "SelectAllCancel" without changing CheckAll, so the other rows stay ticked. When every
        /// row is ticked, CheckAll is set true, whose setter assigns IsSelected true to each row
        /// again, and "SelectAllOK" is raised.
        /// </summary>
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                ExamViewModel model;
                if ((model = (sender as ExamViewModel)) != null)
                {
                    if (CheckAll & !model.IsSelected)
                    {
                        IsSelectAllInvalid = true;
                        NotifyAllControlStateChanged?.Invoke(sender, "SelectAllCancel");
                    }
                    if (Exams?.All(x => x.IsSelected) == true)
                    {
                        CheckAll = true;
                        NotifyAllControlStateChanged?.Invoke(sender, "SelectAllOK");
                    }

                }
            }
        }

        /// <summary>
        /// Re-resolving replaces the cached configuration reference. LoadDevice then resets both
        /// device lists, discarding the user's device selection.
        /// </summary>
        private void _configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            _configuration = _container.Resolve<IConfiguration>();
            LoadDevice();
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            this.DateTimeStart = new DateTime(DateTime.Now.Year - 10, 1, 1);
            this.DateTimeEnd = new DateTime(DateTime.Now.Year, 12, 31);
            // BuildFilterList selects the "All" filter. Its setter sets DateTimeEnd to 31 December
            // of the current year and DateTimeStart to DateTime.MinValue, since that filter's
            // TimeRange has no bounds.
            BuildFilterList();
            LoadDevice();
            // Goes through the SelectedPageSize setter, which assigns PageSize from the enum's
            // numeric value.
            this.SelectedPageSize = PageSizeEnums.PageSize1;
        }

        /// <summary>
        /// 加载设备列表
        /// </summary>
        private void LoadDevice()
        {
            // The comma-separated setting is split without trimming, so "A, B" yields "A" and "
            // B". An empty setting leaves both lists as they were.
            var targetDevices = _configuration.GetValue<string>("TargetDevices");
            if (!string.IsNullOrEmpty(targetDevices))
            {
                string[] deviceArray = targetDevices.Split(',');
                this.Devices = new ObservableCollection<string>(deviceArray);
                // All devices start selected, so Search sends every configured device until the
                // user changes the selection.
                this.SelectedDevices = new ObservableCollection<string>(deviceArray);
            }
        }

        /// <summary>
        /// 构建筛选器列表
        /// </summary>
        public void BuildFilterList()
        {
            // Five fixed filters. Predicates compare against a UTC cut-off and skip deleted exams
            // (IsDeleted null), while TimeRange.From holds the local day N days back. The
            // SelectedFilter setter turns that into DateTimeStart.
            var filters = new ObservableCollection<ExamFilter>();
            filters.Add(new ExamFilter()
            {
                Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_Today,
                Predicate = e => e.Date > DateTime.Now.Date.ToUniversalTime() && e.IsDeleted == null,
                TimeRange = new TimeRange() { From = DateTime.Today }
            });
            filters.Add(new ExamFilter()
            {
                Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastSevenDays,
                Predicate = e => e.Date > DateTime.Now.AddDays(-7).ToUniversalTime() && e.IsDeleted == null,
                TimeRange = new TimeRange() { From = DateTime.Today.AddDays(-7) }
            });
            filters.Add(new ExamFilter()
            {
                Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastThirtyDays,
                Predicate = e => e.Date > DateTime.Now.AddDays(-30).ToUniversalTime() && e.IsDeleted == null,
                TimeRange = new TimeRange() { From = DateTime.Today.AddDays(-30) }
            });
            filters.Add(new ExamFilter()
            {
                Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_LastOneYear,
                Predicate = e => e.Date > DateTime.Now.AddDays(-365).ToUniversalTime() && e.IsDeleted == null,
                TimeRange = new TimeRange() { From = DateTime.Today.AddDays(-365) }
            });
            filters.Add(new ExamFilter()
            {
                Label = Telvevan.FSConnect.Localization.Resources.MainWindow_Filter_All,
                Predicate = e => e.IsDeleted == null,
                TimeRange = new TimeRange()
            });
            this.Filters = filters;
            // Index 4 is the "All" filter added last, so reordering the Add calls changes the
            // default selection.
            this.SelectedFilter = filters[4];
        }
        #endregion
        #region ==数据==
        /// <summary>
        /// 绑定的本院设置
        /// </summary>
        public ReportPublishFormat ReportPublishFormat
        {
            // The format used when publishing, read fresh each time. Export uses
            // chosenExportFormat from the format window instead.
            get { return _configuration.GetValue<ReportPublishFormat>("ReportPublishFormat"); }
        }

        /// <summary>
        /// 触发全选事件控件状态改变
        /// </summary>
        public event EventHandler<string> NotifyAllControlStateChanged;
        /// <summary>
        /// Holds the UID and adjusted timestamp of the last published exam. PublishExam copies the
        /// time onto the exam only when the UIDs match, e.g. when the same exam is published again.
        /// </summary>
        public KeyValue<string, DateTime?> UpdateExamDateTime { get; set; }


        /// <summary>
        /// 医生意见的集合
        /// </summary>
        public List<DictionaryItem> Comments { get; set; }

        /// <summary>
        /// 批量处理是否匿名化
        /// </summary>
        public bool IsAnonymous
        {
            // Read for every CSV row. When true, the name goes through HideMiddleString and the
            // birth date is cut to its year.
            get { return _configuration.GetValue<bool>("IsAnonymous"); }
        }
        /// <summary>
        /// 批量导出文件名设置
        /// </summary>
        public string BatchExamFileName
        {
            // A DotLiquid template rendered against each exam to name its exported file; the
            // setter writes straight back to configuration.
            get { return _configuration.GetValue<string>("OtherSetting.BatchExamFileName"); }
            set
            {
                this._configuration.SetValue<string>("OtherSetting.BatchExamFileName", value);
                this.OnPropertyChanged("BatchExamFileName");
            }
        }
        //新指标报告
        public bool IsEnableNewIndicationValue
        {
            // Together with IsEnableIndicationReport it picks both the Lua script path and the
            // NewIndicationReport template. Both must be true.
            get { return _configuration.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue"); }
        }
        public bool IsEnableIndicationReport
        {
            get { return _configuration.GetValue<bool>("Plugin.IsEnableIndicationReport"); }
        }

        /// <summary>
        /// 是否批量生成医师意见
        /// </summary>
        public bool EnableAutoGenerateComments
        {
            // Checked by CheckCommentsAutoGeneration; when false, bulk jobs never prompt about
            // empty comments.
            get { return _configuration.GetValue<bool>("EnableAutoCreatComment"); }
        }
        /// <summary>
        /// 导出分辨率
        /// </summary>
        public int DPI
        {
            // Used as both DpiX and DpiY for JPEG and TIFF rendering.
            get { return _configuration.GetValue<int>("DPI"); }
            set
            {
                this._configuration.SetValue<int>("DPI", value);
                this.RaisePropertyChanged("DPI");
            }
        }

        /// <summary>
        /// 筛选器
        /// </summary>
        private ObservableCollection<ExamFilter> _filters;

        #endregion
        #region ==字段==
        DateTime _dateTimeStart;
        DateTime _dateTimeEnd;
        IEnumerable<EnumMemberViewModel> _availablePublishStatus;
        public PublishStatusEnums _selectPublishStatus;

        private bool checkAll;
        /// <summary>
        /// Value 1 selects the score tab: LoadExam then queries with IsScore, and PublishInternal
        /// routes to PublishScore.
        /// </summary>
        private int tabSelectedIndex;

        /// <summary>
        /// pageSize and pageIndex are passed straight to GetExamByPageV2; they are changed only
        /// through PageSizeChanged and PageIndexChanged.
        /// </summary>
        private int pageSize;
        private int pageIndex;
        private int itemCount;
        private PageSizeEnums selectedPageSize;
        private IEnumerable<EnumMemberViewModel> availablePageSizes;
        #endregion
        #region ==属性==
        public ObservableCollection<ExamFilter> Filters
        {
            get { return _filters; }
            set { SetProperty(ref this._filters, value); }
        }
        #endregion
        #region ==命令==
        public RelayCommand SearchCommand { get; set; }

        public RelayCommand BatchExportCommand { get; set; }
        public RelayCommand BatchPublishCommand { get; set; }
        public RelayCommand BatchCreateCommontCommand { get; set; }
        public RelayCommand<ExamViewModel> SelecteExamCommand { get; set; }
        public RelayCommand<ExamViewModel> UnSelecteExamCommand { get; set; }
        public RelayCommand BatchPrintCommand { get; set; }
        #endregion

        #region ==属性==

        public DateTime DateTimeStart
        {
            get { return _dateTimeStart; }
            set
            {
                _dateTimeStart = value;
                this.RaisePropertyChanged("DateTimeStart");
            }
        }
        public DateTime DateTimeEnd
        {
            get { return _dateTimeEnd; }
            set
            {
                _dateTimeEnd = value;
                this.RaisePropertyChanged("DateTimeEnd");
            }
        }
        public IEnumerable<EnumMemberViewModel> AvailablePublishStatus
        {
            get
            {
                return this._availablePublishStatus ?? (this._availablePublishStatus = EnumDataSource.FromType<PublishStatusEnums>());
            }
        }
        public PublishStatusEnums SelectPublishStatus
        {
            get { return _selectPublishStatus; }
            set { _selectPublishStatus = value; this.OnPropertyChanged("SelectPublishStatus"); }
        }
        /// <summary>
        /// 全选绑定
        /// </summary>
        public bool CheckAll
        {
            get { return checkAll; }
            set
            {
                // The field is updated before the rows change, so Item_PropertyChanged sees the
                // new value. Unticking all through CheckAll false therefore never raises
                // "SelectAllCancel".
                SetProperty(ref checkAll, value);
                if (Exams != null)
                {
                    if (CheckAll)
                    {
                        foreach (var item in Exams)
                        {
                            item.IsSelected = true;
                        }
                    }
                    else
                    {
                        foreach (var item in Exams)
                        {
                            item.IsSelected = false;
                        }
                    }
                }
            }
        }
        public int TabSelectedIndex
        {
            get
            {
                return tabSelectedIndex;
            }
            set
            {
                // The view is cleared before the tab index changes. The search that follows runs
                // with the new tabSelectedIndex, so IsScore matches the tab, and builds a new
                // view. The search is not awaited.
                this.ItemsView = CollectionViewSource.GetDefaultView(null);
                this.SetProperty(ref tabSelectedIndex, value);
                this.Search();
            }
        }

        public int PageSize
        {
            get { return this.pageSize; }
            set
            {
                // All validation and the change notification happen in PageSizeChanged, which also
                // decides whether to search.
                this.PageSizeChanged(value);
            }
        }
        public int PageIndex
        {
            get { return this.pageIndex; }
            set
            {
                this.PageIndexChanged(value);
            }
        }
        public int ItemCount
        {
            get
            {
                return this.itemCount;
            }
            set
            {
                this.itemCount = value;
                this.RaisePropertyChanged("ItemCount");
            }
        }
        public PageSizeEnums SelectedPageSize
        {
            get { return this.selectedPageSize; }
            set
            {
                this.selectedPageSize = value;
                // The enum's numeric value is the page size, so the enum members must be declared
                // with the intended row counts.
                this.PageSize = (int)SelectedPageSize;
                this.SetProperty(ref this.selectedPageSize, value);
            }
        }
        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            get
            {
                return this.availablePageSizes ?? (this.availablePageSizes = EnumDataSource.FromType<PageSizeEnums>());
            }
        }

        //设备列表
        private ObservableCollection<string> devices;
        public ObservableCollection<string> Devices
        {
            get { return devices; }
            set { SetProperty(ref this.devices, value); }
        }
        //筛选设备列表
        private ObservableCollection<string> selectedDevices;
        public ObservableCollection<string> SelectedDevices
        {
            get { return selectedDevices; }
            set { SetProperty(ref this.selectedDevices, value); }
        }
        //选中的筛选
        private ExamFilter selectedFilter;
        public ExamFilter SelectedFilter
        {
            get { return selectedFilter; }
            set
            {
                SetProperty(ref this.selectedFilter, value);

                // The date pickers follow the chosen filter. A missing To gives 31 December of the
                // current year, and a missing From gives DateTime's default (year 1). Example:
                // "last seven days" picked on the 10th sets the start to the 3rd at midnight local
                // time.
                if (SelectedFilter != null)
                {
                    if (SelectedFilter.TimeRange.To.HasValue)
                    {
                        this.DateTimeEnd = SelectedFilter.TimeRange.To.Value.ToLocalTime();
                    }
                    else
                    {
                        this.DateTimeEnd = new DateTime(DateTime.Now.Year, 12, 31);
                    }
                    if (SelectedFilter.TimeRange.From.HasValue)
                    {
                        this.DateTimeStart = SelectedFilter.TimeRange.From.Value.ToLocalTime();
                    }
                    else
                    {
                        this.DateTimeStart = new DateTime();
                    }
                }
            }
        }

        /// <summary>
        /// 排序属性
        /// </summary>
        private string fieldName;
        public string PropertyName
        {
            get
            {
                return fieldName;
            }
            set
            {
                SetProperty(ref fieldName, value);
            }
        }
        /// <summary>
        /// 检查报告列表
        /// </summary>
        private ObservableCollection<ExamViewModel> exams;
        public ObservableCollection<ExamViewModel> Exams
        {
            get { return exams; }
            set { SetProperty(ref this.exams, value); }
        }

        /// <summary>
        /// Replaced by LoadExam on every search; GetLinkData reads the ticked rows from it.
        /// </summary>
        public ICollectionView ItemsView { get; private set; }

        /// <summary>
        /// 加载Label
        /// </summary>
        private string label;
        public string Label
        {
            get { return label; }
            set { SetProperty(ref this.label, value); }
        }
        #endregion


        #region  ==只读字段==
        private readonly IExamService _examService;
        private readonly IUserManager _userManager;
        private readonly IDictionaryItemService _dictionaryItemService;
        private readonly IWorkspace _workSpace;
        private readonly IDictionaryService _dictService;
        private readonly IDevicePropertyProxy _devicePropertyService;
        private readonly FibroViewLite.ExpertInstitution.Client.IInstitutionService _institutionService;
        private readonly FibroViewLite.Plugin.IPluginManager _pluginManager;
        private readonly IBatchProcessServiceProxy _batchProcessService;
        private readonly IScoreIllustrateService _scoreIllustrateService;
        #endregion

        /// <summary>
        /// Filled by LoadLuaScript before each comment run and read by OnCreateComments; an empty
        /// value makes every item fail.
        /// </summary>
        public string LuaScriptCode;

        /// <summary>
        /// Replaced by every bulk run, so Close only reaches the latest one.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource;

        #region ==导出报告==

        #region ==选择导出格式==
        /// <summary>
        /// The format window command is created once, and its callback closure reads this field.
        /// Later exports therefore pass their selection through here rather than through a
        /// parameter.
        /// </summary>
        private IEnumerable<ExamViewModel> examvmlistTemp;
        private void OpenChoseExportFormartView(IEnumerable<ExamViewModel> examvm)
        {
            try
            {
                examvmlistTemp = examvm;
                // Created lazily on first use. Later calls reuse the same command and options, and
                // only examvmlistTemp changes.
                if (_choseExportFormartCommand == null)
                {
                    _choseExportFormartCommand = _container
                    .Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ChoseExportFormartView",
                        Size = new Size(300, 200),
                        Title = "请选择导出格式",
                        OpenModal = true,
                        CanClose = true,
                        CanExecute = () =>
                        {
                            return true;
                        },
                        Callback = async (ChildWindowResult r) =>
                        {
                            if (r.Result == true)
                            {
                                if (r.Payload is ReportPublishFormat)  //筛选出导出的类型
                                {
                                    chosenExportFormat = (ReportPublishFormat)r.Payload;
                                    await ExportPDF(examvmlistTemp);
                                }
                            }
                            else
                            {
                                IsBusy = false;
                            }
                        }
                    }));
                }
                this._choseExportFormartCommand.Execute(null);

            }
            catch (Exception ex)
            {
                this._log.Error(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
        /// <summary>
        /// 导出PDF
        /// </summary>
        /// <param name="examvm"></param>
        /// <returns></returns>
        private async Task ExportPDF(object examvm)
        {
            // The argument must be enumerable. An empty selection falls back to the whole current
            // Exams page, and a non-enumerable argument shows a message and stops.
            try
            {
                List<ExamViewModel> dataitem = null;
                if (examvm is IEnumerable)
                {
                    dataitem = ((IEnumerable)examvm).Cast<ExamViewModel>().ToList();
                    if (dataitem != null && dataitem.Count == 0)
                    {
                        if ((this.Exams == null || this.Exams.Count == 0) || examvm == null)
                        {
                            ShowMessage("请选择需要导出的报告或报告列表");
                            return;
                        }
                        else
                        {
                            dataitem = new List<ExamViewModel>(this.Exams);
                            IsBusy = true;
                        }
                    }
                }
                else
                {
                    ShowMessage("请选择需要导出的报告或报告列表");
                    return;
                }

                var data = dataitem?.ToArray();
                cancellationTokenSource = new System.Threading.CancellationTokenSource();
                // Every format except CSV, including unknown values through default, goes to
                // PrintReport, which renders files per exam. CSV goes to Export, which writes one
                // table.
                switch (chosenExportFormat)
                {
                    case ReportPublishFormat.JPEG:
                    case ReportPublishFormat.TIFF:
                    case ReportPublishFormat.PDF:
                    default:
                        await this.PrintReport(data); break;
                    case ReportPublishFormat.CSV:
                        await this.Export(dataitem); break;
                }
            }
            catch (Exception ex)
            {
                this._messageService.ShowExceptionMessage(ex);
                _log.Error(ex);
            }
        }
        /// <summary>
        /// 单个批量导出文件
        /// </summary>
        /// <param name="examViewModel"></param>
        /// <returns></returns>
        private async Task ExportPDF(ExamViewModel examViewModel, string selectedPath)
        {
            // The file name template is rendered with the exam's properties as variables. An empty
            // result aborts this exam with a message and writes no file.
            string namePath = DotLiquid.Template.Parse(this.BatchExamFileName).Render(DotLiquid.Hash.FromAnonymousObject(examViewModel, false), null);
            string replacement = "-";
            // Backslash, slash and colon become "-", e.g. "A/B:C" becomes "A-B-C", so the name
            // cannot point into another folder.
            string pattern = @"[\\/:]";
            if (string.IsNullOrEmpty(namePath))
            {
                this.ShowMessage("请在 “设置-模板设置-批量导出文件名” 设置批量导出文件名");
                return;
            }

            Regex rg = new Regex(pattern);
            namePath = rg.Replace(namePath, replacement);// 替换掉文件名名特殊字符
            // JPEG output is one file per page, numbered from 1: "name_1.jpeg", "name_2.jpeg" and
            // so on.
            if (this.chosenExportFormat == ReportPublishFormat.JPEG)
            {
                string format = string.Empty;
                var jpegFormatList = GetScoreReportImages(examViewModel, out format, examViewModel.IsSpleenExam, this.chosenExportFormat);
                int count = 0;
                foreach (var item in jpegFormatList)
                {
                    var reportBytes = item;
                    count++;

                    var filePath = System.IO.Path.Combine(selectedPath, string.Format("{0}_{1}{2}", namePath, count, format));
                    // Angle brackets, ampersand, quotes and question marks are removed from the
                    // whole combined path, including the folder part.
                    string illegalPatternInPath = "[<>&\"'?]";
                    Regex rg2 = new Regex(illegalPatternInPath);
                    filePath = rg2.Replace(filePath, "");
                    using (var fs = new FileStream(filePath ?? "", FileMode.Create))
                    {
                        if (reportBytes == null)
                        {
                            ShowMessage($"{examViewModel.Name}:失败,reportBytes is null");
                            // An audit record is written for every page file, marked failed or
                            // successful by whether bytes were produced.
                            await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = "导出一份报告,报告ID:" + examViewModel.UID + ",报告名称:" + examViewModel.Name + ",报告格式:" + this.chosenExportFormat.ToString() + ",失败原因:reportBytes is null", Result = "失败" });
                        }
                        else
                        {
                            await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = "导出一份报告,报告ID:" + examViewModel.UID + ",报告名称:" + examViewModel.Name + ",报告格式:" + this.chosenExportFormat.ToString(), Result = "成功" });
                        }
                        // The shared static lock keeps writes from parallel batch items from
                        // interleaving with rendering on the same lock.
                        lock (_lockObj)
                        {
                            fs.Write(reportBytes, 0, reportBytes.Length);
                        }
                    }
                }
            }
            else
            {
                string format = string.Empty;
                // Non-JPEG formats produce a single file named after the template plus the
                // extension returned by GetReport, e.g. ".pdf" or ".TIF".
                var reportBytes = GetReport(examViewModel, out format, examViewModel.IsSpleenExam, this.chosenExportFormat);
                string illegalPatternInPath = "[<>&\"'?]";
                var filePath = System.IO.Path.Combine(selectedPath, namePath + format);
                Regex rg2 = new Regex(illegalPatternInPath);
                filePath = rg2.Replace(filePath, "");
                using (var fs = new FileStream(filePath ?? "", FileMode.Create))
                {
                    if (reportBytes == null)
                    {
                        ShowMessage($"{examViewModel.Name}:失败,reportBytes is null");
                        await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = "导出一份报告,报告ID:" + examViewModel.UID + ",报告名称:" + examViewModel.Name + ",报告格式:" + this.chosenExportFormat.ToString() + ",失败原因:reportBytes is null", Result = "失败" });
                    }
                    else
                    {
                        await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = "导出一份报告,报告ID:" + examViewModel.UID + ",报告名称:" + examViewModel.Name + ",报告格式:" + this.chosenExportFormat.ToString(), Result = "成功" });
                    }
                    lock (_lockObj)
                    {
                        fs.Write(reportBytes, 0, reportBytes.Length);
                    }
                }
            }
        }
        #endregion

        #region ==导出报告==

        public async Task PrintReport(ExamViewModel[] data)
        {

            try
            {
                _log.Info("开始导出报告 - PrintReport");
                // Nothing to export returns before the folder dialog is shown.
                if (data == null || data.Length == 0)
                {
                    return;
                }
                System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The selected folder is passed as the context argument, so each
                    // ExportPDF(item, folder) call writes into the same directory.
                    BatchTaskProcessorContext<ExamViewModel, string> batch = new BatchTaskProcessorContext<ExamViewModel, string>((item, ctx) =>
                    {
                        return ExportPDF(item, ctx);
                    }, batchSize: 3, interval: 20000, sleep: 0, (p) =>
                    {
                        BusyContent = $"完成进度：{p}%";
                    }, (ex) =>
                    {
                        _log.Error(ex);
                    });
                    IsBusy = true;
                    // The token comes from ExportPDF(object), which replaced
                    // cancellationTokenSource just before this call.
                    await batch.RunAsync(data, folderDialog.SelectedPath, cancellationTokenSource.Token);
                }
                folderDialog.Dispose();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return;
            }
            finally
            {
                IsBusy = false;
            }

        }
        /// <summary>
        /// Only JPEG is handled and returns one byte array per page. Any other format, or any
        /// exception, returns null with format left empty.
        /// </summary>
        private List<byte[]> GetScoreReportImages(ExamViewModel exam, out string format, bool isSpleenExam, ReportPublishFormat reportPublishFormat)
        {
            format = string.Empty;
            try
            {
                var source = GetReportSource(exam);
                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();
                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        var docName = string.Empty;
                        return GetReportFormatImages(reportProcessor, source, deviceInfo, out docName);
                }
            }
            catch (Exception ex) { _log.Error(ex); return null; }
            return null;
        }
        /// <summary>
        /// Under the shared lock: clear the page list, render with CreateStreamImages so each page
        /// gets its own temp file, then close the streams so the files are complete before they are
        /// read.
        /// </summary>
        private List<byte[]> GetReportFormatImages(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                _fileImagesPath.Clear();
                var res = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStreamImages, out docName);
                CloseStreams();
                var pdfBytes = new List<byte[]>();
                // Pages are read in render order and each file is deleted after reading. If
                // rendering failed or a page file is missing, the method returns null after
                // deleting that one file. Example: 3 good pages give a list of 3 byte arrays.
                foreach (var filePath in _fileImagesPath)
                {
                    if (res && File.Exists(filePath))
                    {
                        var fileBytes = File.ReadAllBytes(filePath);
                        pdfBytes.Add(fileBytes);
                        File.Delete(filePath);
                    }
                    else
                    {
                        _log.Error("Publish jepg report failed.");
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        return null;
                    }
                }
                return pdfBytes;
            }
        }
        /// <summary>
        /// JPEG and TIFF go through temp files via GetReportFormat and return the first page's
        /// bytes. PDF and any other value render in memory. The out parameter carries the extension
        /// used for file names.
        /// </summary>
        private byte[] GetReport(ExamViewModel exam, out string format, bool isSpleenExam, ReportPublishFormat reportPublishFormat)
        {
            format = string.Empty;
            try
            {
                var source = GetReportSource(exam);
                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();
                RenderingResult result = null;
                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        var docName = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docName);
                    case ReportPublishFormat.TIFF:
                        format = ".TIF";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        deviceInfo["OutputFormat"] = "TIF";
                        var docName1 = string.Empty;
                        return GetReportFormat(reportProcessor, source, deviceInfo, out docName1);
                    case ReportPublishFormat.PDF:
                    default:
                        // Only the render call is locked. A result with errors logs its first
                        // error and returns null.
                        lock (_lockObj)
                        {
                            format = ".pdf";
                            result = reportProcessor.RenderReport("PDF", source, deviceInfo);
                        }
                        if (result.HasErrors)
                        {
                            _log.Error(result.Errors[0]);
                            return null;
                        }
                        return result.DocumentBytes;
                }
            }
            catch (Exception ex) { this.ShowMessage("失败：" + ex.Message); _log.Error(ex); return null; }
        }
        /// <summary>
        /// Builds the report request: template URI, the ExamUid parameter and six ultrasound image
        /// slots. Spleen exams replace the URI with ReportTemplateSpleen, or ReportTemplate when
        /// that is unset.
        /// </summary>
        private UriReportSource GetReportSource(ExamViewModel exam)
        {
            _log.Info("开始寻找模板");
            UriReportSource source = null;
            source = new UriReportSource() { Uri = this.GetReportTemplate(exam) };
            _log.Info(string.Format("是否是脾脏：{0}", exam.IsSpleenExam));
            if (exam.IsSpleenExam)
            {
                source.Uri = _configuration.GetStringValue("ReportTemplateSpleen") ?? _configuration.GetStringValue("ReportTemplate");
            }
            source.Parameters.Add(new Telerik.Reporting.Parameter("ExamUid", exam.GetExam()?.ExamUID));
            if (!string.IsNullOrEmpty(exam.USImages))
            {
                // Semicolon-separated and empty entries dropped. Example: "a.png;;b.png" gives
                // USImage1=a.png, USImage2=b.png and USImage3 to USImage6 set to blank.png. More
                // than six names add USImage7 and beyond.
                string[] usImages = exam.USImages.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (usImages != null)
                {
                    for (int i = 1; i <= usImages.Length; i++)
                    {
                        source.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", usImages[i - 1]));
                    }
                    if (usImages.Length < 6)
                    {
                        for (int i = usImages.Length + 1; i <= 6; i++)
                        {
                            source.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", "blank.png"));
                        }
                    }
                }
            }
            else
            {
                for (int i = 1; i <= 6; i++)
                {
                    source.Parameters.Add(new Telerik.Reporting.Parameter($"USImage{i}", "blank.png"));
                }
            }
            return source;
        }

        /// <summary>
        /// Priority: spleen exam, then the licence mode check, then the two indication flags (both
        /// required), then the default ReportTemplate. A null exam skips only the spleen check.
        /// </summary>
        private string GetReportTemplate(ExamViewModel examViewModel)
        {
            if (examViewModel != null)
            {
                if (examViewModel.IsSpleenExam)
                {
                    this._reportTemplateName = _configuration.GetValue<string>("ReportTemplateSpleen") ?? _configuration.GetValue<string>("ReportTemplate");
                }
                else if (GetLicenseModel() == true)
                {
                    this._reportTemplateName = _configuration.GetValue<string>("PublicWelfareReportTemplate");
                }
                else
                {
                    if (this.IsEnableNewIndicationValue && this.IsEnableIndicationReport)
                    {
                        this._reportTemplateName = _configuration.GetValue<string>("NewIndicationReport");
                    }
                    else
                    {
                        this._reportTemplateName = _configuration.GetValue<string>("ReportTemplate");
                    }
                }
            }
            else
            {
                if (GetLicenseModel() == true)
                {
                    this._reportTemplateName = _configuration.GetValue<string>("PublicWelfareReportTemplate");
                }
                else
                {
                    if (this.IsEnableNewIndicationValue && this.IsEnableIndicationReport)
                    {
                        this._reportTemplateName = _configuration.GetValue<string>("NewIndicationReport");
                    }
                    else
                    {
                        this._reportTemplateName = _configuration.GetValue<string>("ReportTemplate");
                    }
                }
            }
            return _reportTemplateName;
        }
        /// <summary>
        /// 是否为公益版
        /// </summary>
        private bool GetLicenseModel()
        {
            // Waits synchronously on the async configuration read inside Task.Run, so the
            // continuation does not need the calling thread's synchronization context. Failures
            // are shown, logged and rethrown from Wait.
            const string key = "Reporting.Standard.LicenseModel";
            try
            {
                var licModel = LicenseModeEnum.TrialMode;
                Task.Run(async () =>
                {
                    licModel = await _configurationService.Get<LicenseModeEnum>(key);
                }).Wait();
                return LicenseModeEnum.PublicWelFareMode.Equals(licModel);
            }
            catch (Exception ex)
            {
                this.ShowMessage(ex.Message);
                _log.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Under the shared lock, the page file paths are captured from _streams before
        /// CloseStreams clears that list.
        /// </summary>
        private byte[] GetReportFormat(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                var result = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStream, out docName);
                // A multi-page image gives its first page, as the JPEG publish takes page 0; the
                // other page files are deleted.
                var pagePaths = _streams.OfType<FileStream>().Select(s => s.Name).ToList();
                CloseStreams();
                _filePath = pagePaths.FirstOrDefault() ?? _filePath;
                pagePaths.Skip(1).Where(File.Exists).ToList().ForEach(File.Delete);
                // The first page is returned only when rendering reported success and its file
                // exists; the temp file is deleted either way.
                if (result && File.Exists(_filePath))
                {
                    var fileBytes = File.ReadAllBytes(_filePath);
                    File.Delete(_filePath);
                    return fileBytes;
                }
                else
                {
                    _log.Error("Publish jepg report failed.");
                    if (File.Exists(_filePath))
                    {
                        File.Delete(_filePath);
                    }
                    return null;
                }
            }
        }
        /// <summary>
        /// This field holds the path of the most recently created render stream. GetReportFormat
        /// sets it to the first page's path after RenderReport returns.
        /// </summary>
        private string _filePath;//jpeg、Tiff文件地址
        /// <summary>
        /// Each stream opens a new temp file named after the renderer's name plus a timestamp to
        /// the second, e.g. "report_20000101120000.jpeg". FileMode.Create overwrites an existing
        /// file with that name.
        /// </summary>
        private Stream CreateStream(string name, string extension, Encoding encoding, string mimeType)
        {
            var path = Path.GetTempPath();
            _filePath = Path.Combine(path, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            var stream = new FileStream(_filePath, FileMode.Create);
            _streams.Add(stream);
            return stream;
        }
        /// <summary>
        /// Same as CreateStream, but the path is also recorded in _fileImagesPath so
        /// GetReportFormatImages can read every page back.
        /// </summary>
        private Stream CreateStreamImages(string name, string extension, Encoding encoding, string mimeType)
        {
            var path = Path.GetTempPath();
            _filePath = Path.Combine(path, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            _fileImagesPath.Add(_filePath);
            var stream = new FileStream(_filePath, FileMode.Create);
            _streams.Add(stream);
            return stream;
        }
        /// <summary>
        /// Closing flushes the data and releases the files so they can be read and deleted.
        /// Clearing keeps the next render from closing old streams again.
        /// </summary>
        private void CloseStreams()
        {
            foreach (var stream in _streams)
            {
                stream.Close();
            }
            this._streams.Clear();
        }
        #endregion

        #region ==导出CSV 数据==
        //批量导出病例数据
        private async Task Export(IEnumerable<ExamViewModel> examvm)
        {
            // Also returns when the screen has no rows at all, even if rows were passed in.
            if (this.Exams == null || this.Exams.Count == 0 || examvm == null || examvm.Count() == 0)
            {
                return;
            }
            try
            {
                StringBuilder sb = null;
                var data = examvm?.ToArray();
                if (data != null)
                {
                    var watch = new Stopwatch();
                    watch.Start();
                    // An initial capacity only, about 360 characters per row: 50 rows reserve
                    // 18000 characters.
                    sb = new StringBuilder(data.Length * 18 * 20);
                    // The header comes from resources and must list the same 27 columns, in the
                    // same order, as the format string below.
                    sb.AppendLine(Telvevan.FSConnect.Localization.Resources.Text_Export_Header_Csv);
                    for (int i = 0; i < data.Length; i++)
                    {
                        var item = data[i];
                        var indications = string.Empty;
                        if (!string.IsNullOrEmpty(item.Indication))
                        {
                            // Indication codes are converted to display names joined with "/". A
                            // null conversion result leaves the column empty.
                            var ins = await this._dictionaryItemService.CodeToIndicationNameConvert(item.Indication);
                            indications = ins == null ? string.Empty : string.Join("/", ins.Select(x => x.DisplayValue));
                        }
                        // Line breaks are replaced in a copy of the comment. Fields are joined with
                        // commas, and the name and comment are quoted when they contain one.
                        var comments = item.Comments?.Replace("\r\n", " ");
                        // Only the name and comment go through CsvField. The other fields are
                        // written raw, so a comma inside them would shift the columns.
                        sb.AppendFormat("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15},{16},{17},{18},{19},{20},{21},{22},{23},{24},{25},{26}",
                            item.UID,
                            CsvField(IsAnonymous ? item.Name.HideMiddleString() : item.Name),
                            item.PatientCode,
                            item.DisplayGender,
                            item.Height,
                            item.Weight,
                            indications,
                            item.ReferringPhysician,
                            IsAnonymous ? item.DateOfBirth?.ToString("yyyy") : item.DateOfBirthString,
                            item.ExamType,
                            item.ExamTime,
                            item.Stiffness,
                            item.StiffnessIQR,
                            item.StiffnessIQRToMedian,
                            item.CAP,
                            item.CAPIQR,
                            item.CAPc,
                            item.CAPSD,
                            item.AST,
                            item.ASTDate,
                            item.FASTScore,
                            item.ValidMeasurements,
                            item.TotalMeasurements,
                            item.Operator,
                            item.Physician,
                            CsvField(comments),
                            item.Source);
                        sb.AppendLine();
                    }
                    watch.Stop();
                    _log.Info($"Export content generated, elapsed:{watch.ElapsedMilliseconds}");
                    // The CSV text is passed as an argument to the save dialog on the UI thread at
                    // ApplicationIdle priority. The file starts with the UTF-8 byte order mark (EF
                    // BB BF) followed by the UTF-8 bytes.
                    ExecuteOnUIThread<string>((d) =>
                    {
                        Stream stream = null;
                        System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                        saveFileDialog.FileName = "exams_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                        saveFileDialog.InitialDirectory = @"C:\";

                        if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            try
                            {
                                if ((stream = saveFileDialog.OpenFile()) != null)
                                {
                                    var bytes = Encoding.UTF8.GetBytes(d);
                                    stream.WriteByte(0xEF);
                                    stream.WriteByte(0xBB);
                                    stream.WriteByte(0xBF);
                                    stream.Write(bytes, 0, bytes.Length);
                                    stream.Close();
                                }
                                this._messageService.ShowMessage(Telvevan.FSConnect.Localization.Resources.Message_Export_Succeed, 2000, 80);
                            }
                            catch (Exception ex)
                            {
                                this._messageService.ShowExceptionMessage(ex);
                                _log.Error(ex);
                            }
                        }
                    }, sb.ToString(), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    // The success audit records how many exams were in the export.
                    await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = $"导出报告,报告记录数:{examvm.Count()}", Result = "成功" });
                }
            }
            catch (Exception ex)
            {

                this.ExecuteOnUIThread(() =>
                                {
                                    this._messageService.ShowExceptionMessage(ex);
                                }, DispatcherPriority.ApplicationIdle);
                _log.Error(ex);
                // Failures are shown on the UI thread, logged, and recorded as a failed audit
                // entry with the exception message.
                await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = $"导出报告失败,失败信息:{ex.Message}", Result = "失败" });
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Quotes a value only when it contains a comma, double quote, CR or LF, doubling any inner
        /// quotes. Example: He said "hi", ok becomes "He said ""hi"", ok". Null and empty values
        /// are returned unchanged.
        /// </summary>
        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        #endregion

        #region ==批量发布==
        /// <summary>
        /// The tab decides the path: tab 1 publishes score records, every other tab publishes
        /// rendered exam reports.
        /// </summary>
        private async Task<bool> PublishInternal(ExamViewModel examViewModel)
        {
            if (this.tabSelectedIndex == 1)
            {
                return await this.PublishScore(examViewModel);
            }
            else
            {
                return await this.PublishExam(examViewModel);
            }
        }
        private async Task<bool> PublishExam(ExamViewModel examViewModel)
        {
            _log.Info($"开始发布 - {examViewModel.Name}- {examViewModel.PatientName}");
            try
            {
                if (examViewModel != null)
                {
                    // Renders the configured format first. A separate PDF is rendered whenever
                    // that format is not PDF, and the per-page JPEG list only for JPEG, so JPEG
                    // publishing renders three times.
                    var reportBytes = GetReport(examViewModel, out var format, examViewModel.IsSpleenExam, this.ReportPublishFormat);
                    byte[] reportJPG = null;
                    byte[] reportPDF = null;
                    List<byte[]> reportJPGs = null;
                    if (this.ReportPublishFormat != ReportPublishFormat.PDF)
                    {
                        reportPDF = GetReport(examViewModel, out var ff, examViewModel.IsSpleenExam, ReportPublishFormat.PDF);
                    }
                    if (this.ReportPublishFormat == ReportPublishFormat.JPEG)
                    {
                        reportJPGs = GetScoreReportImages(examViewModel, out var ffs, examViewModel.IsSpleenExam, ReportPublishFormat.JPEG);
                    }
                    // Publishing needs non-empty main report bytes. Otherwise the user is told the
                    // report image was not found and the item counts as failed.
                    if (reportBytes != null && reportBytes.Length > 0 && examViewModel != null)
                    {
                        var exam = examViewModel.GetExam();
                        //修改时间逻辑
                        if (this.UpdateExamDateTime != null)
                        {
                            if (this.UpdateExamDateTime.Key == exam.ExamUID)
                            {
                                exam.Timestamp = this.UpdateExamDateTime.Value;
                            }

                        }
                        var publishData = new Core.Data.Report()
                        {
                            ExamId = examViewModel.UID,
                            PatientId = examViewModel.Patient?.ID.ToString() ?? examViewModel.PatientId,
                            DsPatientUid = examViewModel.Patient?.DsPatientUid ?? examViewModel.PatientId?.ToString(),
                            Format = format,
                            ReportBinary = reportBytes,
                            ReportJPEGBinary = reportJPGs,
                            ReportPDFBinary = reportPDF,
                            Exam = exam
                        };

                        //报告发布增加用户信息验证
                        var currentInstitution = new Core.Institution();
                        // The device's bound institution is looked up by property name. Without
                        // that property, an empty Institution is sent with the message.
                        var device = await this._devicePropertyService.GetByDeviceAndProperty(examViewModel.Device, Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));
                        if (device != null)
                        {
                            currentInstitution = await this._institutionService.QueryByInstitutionIdAsync(device.Value, null);
                        }
                        var extendMessageData = new ExtendMessageData<Core.Data.Report>
                        {
                            UserInfo = this._userManager?.CurrentUser,
                            MessgaeData = publishData,
                            ExtendAdditional = new ExtendProperty()
                            {
                                User = _userManager?.CurrentUser,
                                Institution = currentInstitution
                            }
                        };
                        // The result's Key is a message and its Value a timestamp string. An empty
                        // Key means failure and returns before any local state changes.
                        KeyValue<string, string> result = await this._examService.PublishReport(extendMessageData);
                        string resultMsg = result.Key;
                        if (string.IsNullOrEmpty(resultMsg))
                        {
                            return false;
                        }
                        // The returned time is parsed and shifted by updateSelectExamTS, and that
                        // shifted value is stored in UpdateExamDateTime for the next publish of
                        // the same exam.
                        this.updateSelectExamTS(examViewModel, result.Value.ToDateTime(), exam.ExamUID);
                        if (examViewModel != null)
                        {

                            examViewModel.ReportStatus = ReportStatus.Published;
                            examViewModel.GetExam().ReportStatus = ReportStatus.Published;

                        }

                        // The item counts as a success when the service returned a non-empty
                        // message key. The local status is set to Published only in that case.
                        return !string.IsNullOrEmpty(resultMsg);
                    }
                    else
                    {
                        this.ShowMessage("报告图像文件未找到,暂不能发布。");
                    }
                }
                return false;
            }
            catch (Exception exp)
            {
                _log.Error(exp);
                await this._userManager.CreateAuditLog(new Core.Data.AuditLog() { Place = "检查报告管理", Operate = $"发布一条报告信息失败,报告ID:{examViewModel.UID},报告名称:{examViewModel.Name},失败信息:{exp.Message}", Result = "失败" });
                this.ShowMessage("报告发布失败，过程出现异常。");
                return false;
            }
        }

        #region ==== 公用 ====
        /// <summary>
        /// Adds eight hours to the given time, e.g. 02:00 becomes 10:00. With a UID it updates the
        /// list row with that UID, and also the passed view model and UpdateExamDateTime when that
        /// model has the same UID. Without a UID it uses the passed model's own UID.
        /// </summary>
        void updateSelectExamTS(ExamViewModel examViewModel, DateTime newDateTime, string examUID = "")
        {
            DateTime currentUpdateDateTime = newDateTime.AddHours(8);


            if (!string.IsNullOrEmpty(examUID))
            {
                var currentExam = Exams.FirstOrDefault(p => p.UID == examUID);
                UpdateExamsList(currentUpdateDateTime, currentExam);

                if (examViewModel != null)
                {
                    if (examViewModel.UID == examUID)
                    {
                        examViewModel.Timestamp = currentUpdateDateTime;
                        UpdateExamDateTime = new KeyValue<string, DateTime?>() { Key = examViewModel.UID, Value = currentUpdateDateTime };
                    }
                }
            }
            else
            {
                if (examViewModel != null)
                {
                    ExamViewModel currentExam = Exams.FirstOrDefault(p => p.UID == examViewModel.UID);
                    UpdateExamsList(currentUpdateDateTime, currentExam);
                    examViewModel.Timestamp = currentUpdateDateTime;
                    UpdateExamDateTime = new KeyValue<string, DateTime?>() { Key = examViewModel.UID, Value = currentUpdateDateTime };
                }
            }

        }
        /// <summary>
        /// Writes the timestamp onto the matching row in Exams; a null row or one not in the list
        /// changes nothing.
        /// </summary>
        void UpdateExamsList(DateTime currentUpdateDateTime, ExamViewModel currentExam)
        {
            if (currentExam != null)
            {
                int index = Exams.IndexOf(currentExam);
                if (index > -1)
                {
                    Exams[index].Timestamp = currentUpdateDateTime;
                }
            }
        }

        #endregion

        #endregion

        #region == FSScoreData批量发布
        /// <summary>
        /// Loads the batch records for the exam's worklist UID and groups them by worklist and exam
        /// UID. Each group keeps its newest record by CreateTime, and only the first group is used.
        /// Example: two records for the same pair created at t1 and t2 publish the t2 record.
        /// </summary>
        private async Task<bool> PublishScore(ExamViewModel examViewModel)
        {
            var id = examViewModel?.WorklistUid;

            KeyValue<bool, KeyValue<string, IEnumerable<BatchProcessDataView>>> batchProcessList = await this._batchProcessService.GetByWorklistID(id);
            if (batchProcessList != null && batchProcessList.Key && batchProcessList.Value.Value.Any())
            {
                var batchProcessData = batchProcessList.Value.Value.GroupBy(x => new { x.WorklistUid, x.ExamUid }).Select(g =>
                 {
                     if (g.Count() == 1)
                     {
                         return g.First();
                     }
                     return g.OrderByDescending(x => x.CreateTime).First();
                 }).FirstOrDefault();
                // RecordID is converted with ToInt. A missing CreateTime falls back to the current
                // local time.
                var publishData = new ReportCollection
                {
                    WorklistUid = batchProcessData.WorklistUid,
                    PatientId = batchProcessData.PatientId,
                    RecordId = batchProcessData.RecordID.ToInt(),
                    Format = null,
                    ReportBinary = null,
                    BatchProcessViewData = batchProcessData,
                    CreatedAt = batchProcessData.CreateTime ?? DateTime.Now,
                    ExamUid = batchProcessData.ExamUid
                };
                var extendMessageData = new ExtendMessageData<ReportCollection>
                {
                    MessgaeData = publishData,
                    UserInfo = _userManager?.CurrentUser,

                };
                // After a successful publish the method returns true whether or not the score data
                // update succeeds. The row's ReportStatus becomes Published only when that update
                // returns a true Key.
                if (await this._examService.PublishFSScoreReport(extendMessageData))
                {
                    _log.Info($" 发布FS-Score报告成功 - recordID：{batchProcessData.RecordID}");
                    var scoreCaculatorData = await this._scoreIllustrateService.GetScoreCaculatorDataByRecordID(batchProcessData.RecordID.ToInt());
                    if (scoreCaculatorData != null)
                    {
                        var scoreViewModel = new PatientScoreViewModel()
                        {
                            ReportStatus = ReportStatus.Published,
                            Age = scoreCaculatorData.Age,
                            DM = scoreCaculatorData.DM,
                            Gender = scoreCaculatorData.Gender,
                            RecordID = scoreCaculatorData.ID
                        };
                        var updateResult = await this._scoreIllustrateService.UpdateScoreData(scoreViewModel);
                        if (updateResult != null && updateResult.Key)
                        {
                            examViewModel.ReportStatus = ReportStatus.Published;
                            _log.Info($" UpdateScoreData状态成功 - recordID：{batchProcessData.RecordID}");
                            return true;
                        }
                        return true;
                    }
                    else
                    {
                        return true;
                    }

                }
                // A failed publish is logged and shown with the record ID. No records, or an
                // unsuccessful lookup, also return false.
                _log.Info($" 发布FS-Score报告失败 - recordID：{batchProcessData.RecordID}");
                ShowMessage($" 发布FS-Score报告失败 - recordID：{batchProcessData.RecordID}");
            }
            return false;
        }
        #endregion

        #region ==批量创建医生意见==
        private async Task<bool> CreateComments(ExamViewModel examViewModel)
        {
            // The generated text is assigned to the view model before it is saved. A failed save
            // still leaves the new text shown on screen; a failed script leaves the comment as it is.
            var comments = this.OnCreateComments(examViewModel); //34371
            if (comments == null)
                return false;
            examViewModel.Comments = comments;
            if (!string.IsNullOrEmpty(examViewModel.Comments))
            {
                // The exam and its new text are saved together. A failed save is logged with the
                // patient name and returns false.
                var success = await this._examService.UpdateComment(new System.Tuple<Core.Data.Exam, string>(examViewModel.GetExam(), examViewModel.Comments));
                if (!success)
                    _log.Error("患者 - " + examViewModel.PatientName + "，批量生成报告建议失败");
                return success;
            }
            else
            {
                return false;
            }
        }

        //批量生成医生意见
        private string OnCreateComments(ExamViewModel examViewModel)
        {
            // Returns null, which counts as a failure, when there is no exam, no Comments list or
            // no script text. A script error is logged, shown as a notification, and also returns
            // null.
            _log.Info("开始生成医师意见 - OnCreateComments");

            try
            {
                if (examViewModel == null)
                {
                    return null;
                }
                if (this.Comments == null)
                {
                    return null;
                }
                if (string.IsNullOrEmpty(LuaScriptCode))
                {
                    return null;
                }

                var luaScriptCode = LuaScriptCode;
                // A new Lua engine and environment are created for each exam, and the script is
                // compiled again every time. The script sees the exam as "exam" and the dictionary
                // items as "Comments".
                using (var lua = new Lua())
                {
                    LuaGlobal env = lua.CreateEnvironment();
                    env["exam"] = examViewModel;
                    env["Comments"] = this.Comments;
                    var result = env.DoChunk(luaScriptCode, "test.lua");
                    // The script's first return value is the comment; "test.lua" is only the chunk
                    // name given to DoChunk.
                    var comments = result[0];

                    if (comments != null)
                    {
                        // Leading CRs are trimmed, then leading LFs. Example: "\r\n\r\nText"
                        // becomes "\r\nText", because the second CR follows an LF.
                        return comments.ToString().TrimStart('\r').TrimStart('\n');
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowNotification(NotificationType.Error, "生成出现问题，未生成完全，请选择后重新生成");
                return null;
            }
        }

        private async Task LoadCommentsAsync()
        {
            try
            {
                // SingleOrDefault throws when two dictionaries share the name, and that error is
                // shown by the catch below. A missing dictionary clears Comments but keeps the
                // list non-null, so the script receives an empty list.
                var dictionary = (await this._dictService.Query(d => d.Name == DictionaryName, false)).SingleOrDefault();
                if (dictionary != null)
                {
                    var items = dictionary.Items;
                    this.Comments = new List<DictionaryItem>(items ?? Enumerable.Empty<DictionaryItem>());
                }
                else
                {
                    this.Comments?.Clear();
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }
        #endregion

        #region ==排序==

        #region ==本地排序，暂弃用==    
        /// <summary>
        /// Returns early only when both Exams and ItemsView are null. The sort runs on the UI
        /// thread at idle priority and replaces any earlier sort with one key.
        /// </summary>
        public void SortExams(string propertyName, ListSortDirection direction)
        {
            if (Exams == null && ItemsView == null)
            {
                return;
            }

            this.ExecuteOnUIThread(() =>
            {
                ItemsView.SortDescriptions.Clear();
                ItemsView.SortDescriptions.Add(new SortDescription(propertyName, direction));
                ItemsView.Refresh();
            }, DispatcherPriority.ApplicationIdle);
        }

        #endregion



        /// <summary>
        /// Reads a public instance property by name through reflection; a null object or an unknown
        /// name gives null.
        /// </summary>
        private object GetPropertyValue(object obj, string propertyName)
        {
            return obj?.GetType().GetProperty(propertyName)?.GetValue(obj);
        }
        #endregion

        #region ==批量打印==
        /// <summary>
        /// Runs the Print plugin event for the exam's underlying record. The callback marks success
        /// only when the plugin hands back a non-empty Dictionary&lt;string, bool&gt;, and the
        /// message then names the first key. Otherwise Success stays at its default.
        /// </summary>
        private async Task<PrintResult> BatchPrint(ExamViewModel examViewModel)
        {
            PrintResult msg = new PrintResult() { ExamId = examViewModel.UID };
            await this._pluginManager.ExecuteEventType(PluginEventType.Print, examViewModel._exam, async (o) =>
            {
                _log.Info("Plugin executed.");
                await Task.Delay(100);
                //判断是否调用打印方法,2018-6-20
                if (o != null)
                {
                    var ps = o as Dictionary<string, bool>;
                    if (ps != null && ps.Any())
                    {
                        msg.Content = "患者：" + examViewModel.Name + "报告-" +ps.First().Key;
                        msg.Success = true;
                        msg.ExamId = examViewModel.UID;
                    }
                }
            });
            return msg;
        }
        #endregion
    }
}
