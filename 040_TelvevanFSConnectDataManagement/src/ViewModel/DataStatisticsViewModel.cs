/*
 * Builds a statistics dashboard for the signed-in user's exams. On activation it queries fifteen
 * months of exam rows, drops deleted ones, and turns them into OxyPlot models for daily and
 * monthly counts and for CAP and stiffness histograms, two pie collections (by indication and by
 * department), and three summary cards. Each exam insertion reported by the notification service
 * is later fetched by its ESUID and merged into the existing charts instead of requerying. The
 * merge methods rely on what the builders left behind: the first series of each plot, the card
 * order, datasBase and the colour palette.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroView.ChartsPlugin;
using Telvevan.FibroView.ChartsPlugin.Models;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.DataManagement.Interfaces;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.FSConnect.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Windows;
using System.Windows.Media;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// View model behind the statistics view, holding every chart model as a bindable property. The
    /// Set methods replace whole models, while the Update methods change the existing ones in place
    /// and then call InvalidatePlot so OxyPlot redraws them.
    /// </summary>
    public class DataStatisticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of exam change events; its OnExamChanged event drives the incremental chart
        /// updates.
        /// </summary>
        private INotificationService _examNotification;
        /// <summary>
        /// Converts indication codes on the exam rows into display names before the indication pie
        /// is built.
        /// </summary>
        private IDictionaryItemService _dictionaryItemService;
        /// <summary>
        /// Distinct non-empty patient ids from the last year's rows, filled by Initial.
        /// UpdateBarData checks a new exam's patient against it to decide whether the patient card
        /// grows, and appends the id so the same patient is counted once.
        /// </summary>
        private List<string> datasBase;
        /// <summary>
        /// Created on the first zoom and reused afterwards, so both pie zoom commands open the same
        /// window configuration.
        /// </summary>
        private ChildWindowCommand _indicationsZoomCommand;
        /// <summary>
        /// Numeric form of the indication pie threshold, parsed in Initial; an indication must
        /// exceed this share of all exams to get a slice of its own.
        /// </summary>
        private double indicationsPiePercentageDouble;
        /// <summary>
        /// Numeric form of the department pie threshold, parsed in Initial and compared the same
        /// way.
        /// </summary>
        private double deptPiePercentageDouble;
        private ObservableCollection<PieSerise> indicationsPieChartItemSource;
        private ObservableCollection<PieSerise> deptPieChartItemSource;
        /// <summary>
        /// Collection handed to the zoom window; it is set to one of the two pie collections just
        /// before the window opens.
        /// </summary>
        private ObservableCollection<PieSerise> pieChartItemSource;
        private bool _IsBusy;
        private PlotModel _EAndAgePlotModelSeries;
        private PlotModel _CAPAndAgePlotModelSeries;
        private PlotModel _PatientNumModeSeries;
        private ObservableCollection<TaskBar> _taskBarList;
        /// <summary>
        /// Nine palette hex strings filled by SetColor. The pie code indexes it with values from 0
        /// to 8, so it must be filled before any pie is built or updated.
        /// </summary>
        public List<String> colors;
        private PlotModel _DeptModeSeries;
        /// <summary>
        /// Configuration returned by Clone in the constructor; the two pie threshold properties
        /// read and write this object rather than _configuration.
        /// </summary>
        private readonly IConfiguration _copy;
        private readonly IServiceContainer container;
        private readonly IDataManagementService dataManagementService;
        private readonly IUserManager _userManager;
        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private readonly IInstitutionService _institutionService;
        private PlotModel _PieModeSeries;
        private PlotModel _BarPlotModelSeries;
        private PlotModel _EBarPlotModelSeries;
        private PlotModel _DeptPieModeSeries;
        /// <summary>
        /// Backing field of Nearly15MonthModelSeries, the monthly count chart.
        /// </summary>
        private PlotModel _PatientYearNumModeSeries;
        private ObservableCollection<DataManagementview> _querySeriesData;
        private ObservableCollection<PieTitleModel> _PieTitle;

        /// <summary>
        /// Resolves services, subscribes to exam and configuration changes and prepares empty
        /// collections. Chart models stay null until Initial runs, so the Update methods return
        /// early on events that arrive before that.
        /// </summary>
        public DataStatisticsViewModel(IServiceContainer container) : base(container)
        {
            _configuration = _container.Resolve<IConfiguration>();
            // This must come after _configuration is assigned, because the copy is cloned from it.
            _copy = _configuration.Clone();
            this.container = container;
            _examNotification = _container.Resolve<INotificationService>();
            _dictionaryItemService = _container.Resolve<IDictionaryItemService>();
            dataManagementService = container.Resolve<IDataManagementService>();
            _userManager = container.Resolve<IUserManager>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();
            _examNotification.OnExamChanged += OnExamChanged;
            _configuration.Changed += _configuration_Changed;
            QuerySeriesData = new ObservableCollection<DataManagementview>();
            PieChartItemSource = new ObservableCollection<PieSerise>();
            // Both zoom commands share OpenIndicationsZoomView and differ only in which pie
            // collection they pass to it.
            IndicationsZoomCommand = new RelayCommand(IndicationsZoom, false);
            DeptZoomCommand = new RelayCommand(DeptZoom, false);
            datasBase = new List<string>();
            IsActive = true;          
        }

        /// <summary>
        /// Shows the department pie in the zoom window by first making it the current
        /// PieChartItemSource.
        /// </summary>
        private void DeptZoom()
        {
            PieChartItemSource = DeptPieChartItemSource;
            OpenIndicationsZoomView(pieChartItemSource);
        }

        /// <summary>
        /// Shows the indication pie in the zoom window by first making it the current
        /// PieChartItemSource.
        /// </summary>
        private void IndicationsZoom()
        {
            PieChartItemSource = indicationsPieChartItemSource;
            OpenIndicationsZoomView(pieChartItemSource);
        }

        /// <summary>
        /// Opens the modal PieChartZoomView at 800 by 600 and passes the given slices as the
        /// command parameter; the callback ignores the window's result.
        /// </summary>
        private void OpenIndicationsZoomView(ObservableCollection<PieSerise> items)
        {
            // Resolved lazily with named options, once per view model instance.
            if (_indicationsZoomCommand == null)
                _indicationsZoomCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                {
                    View = "PieChartZoomView",
                    Size = new Size(800, 600),
                    Title = "",
                    OpenModal = true,
                    CanClose = true,                   
                    CanExecute = () => true,
                    Callback = r =>
                    {

                    }
                }));
            _indicationsZoomCommand.Execute(items);
        }


        /// <summary>
        /// Reloads both pie threshold strings from the changed configuration into the cloned copy
        /// through the property setters, then notifies the view. The Double thresholds that the pie
        /// builders compare against are parsed in Initial.
        /// </summary>
        private void _configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            // Events raised by anything other than an IConfiguration are ignored.
            if(sender is IConfiguration)
            {
                IConfiguration conf = (IConfiguration)sender;
                IndicationsPiePercentage = conf.GetValue<string>("OtherSetting.IndicationsPiePercentage");
                DeptPiePercentage = conf.GetValue<string>("OtherSetting.DeptPiePercentage");
                OnPropertyChanged("IndicationsPiePercentage");
                OnPropertyChanged("DeptPiePercentage");
                RefreshChartSeries();
            }
        }

        /// <summary>
        /// Every activation reloads all charts on a background thread; deactivation does nothing
        /// beyond the base behaviour.
        /// </summary>
        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            if (isActive)
            {
                ExecuteOnBackgroundThread(async () =>
                {
                    // Initial catches its own errors, so nothing escapes this background delegate.
                    await Initial();
                });
            }
        }

        /// <summary>
        /// Reacts only to inserted exams. After a five second wait it fetches the full row for the
        /// exam's ESUID and merges it into the charts. The handler is async void, so the raiser
        /// does not wait for it, and each event runs its own delayed update.
        /// </summary>
        private async void OnExamChanged(object sender, ExamEventArgs e)
        {
            Exam exam = e.ExamChange.Exam;
            // Events without an exam are dropped before the delay starts.
            if (exam == null) return;
            //延时获取完整数据，在5000毫秒后发起服务请求
            await Task.Delay(5000);
            // Modify, Delete, IndicationUpdated and CommentUpdated are accepted but leave every
            // chart as it is.
            switch (e.ExamChange.Type)
            {
                case ExamChange.ExamChangeType.Insert:
                    //获取指定检查数据
                    try
                    {
                        DataManagementview newExam = await dataManagementService.GetNewData(exam.ESUID);
                        // A null result from the service makes UpdateCharts return without touching any
                        // chart.
                        await UpdateCharts(newExam);
                    }
                    catch (Exception ex)
                    {
                        // Service or chart failures are shown to the user instead of escaping the
                        // async void handler.
                        ShowErrorNotification(ex);
                    }
                    break;
                case ExamChange.ExamChangeType.Modify:
                    break;
                case ExamChange.ExamChangeType.Delete:
                    break;
                case ExamChange.ExamChangeType.IndicationUpdated:
                    break;
                case ExamChange.ExamChangeType.CommentUpdated:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Applies one new exam row to every chart after a further one second pause. UpdateBarData
        /// relies on datasBase and on the card layout that SetBarData created, and each updater
        /// wraps its own work in a try block.
        /// </summary>
        private async Task UpdateCharts(DataManagementview newData)
        {
            if (newData == null)
            {
                return;
            }
            await Task.Delay(1000);
            UpdateDeptPieData(newData);
            UpdateNearly15MonthLineData(newData);
            UpdateNearly15DayLineData(newData);
            UpdateCAPBarData(newData);
            UpdateEBarData(newData);
            UpdateIndicationPieData(newData);
            UpdateBarData(newData);
        }

        /// <summary>
        /// Only defers to the base class; loading is driven by activation instead.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
        }


        /// <summary>
        /// Loads the dashboard: sets the palette, parses the two threshold strings, queries the
        /// service and hands the rows to each builder. IsBusy spans only this method. SetBarData,
        /// SetLineSeries, SetCAPSeries, SetESeries and SetYearLineSeries are async void and return
        /// at their first await, so they may still be filling models after IsBusy turns false. Only
        /// SetPieSeries is awaited.
        /// </summary>
        private async Task Initial()
        {
            try
            {
                IsBusy = true;
                // The palette has to exist before SetDeptPieSeries and SetPieSeries index into it.
                SetColor();
                DeptPiePercentageDouble = DeptPiePercentage.ToDouble();
                IndicationsPiePercentageDouble = IndicationsPiePercentage.ToDouble();
                UserInfo user = _userManager.CurrentUser;
                // With no signed-in user nothing is queried; the finally block still clears
                // IsBusy.
                if (user == null)
                {
                    return;
                }
                // The query covers fifteen months back, for the monthly chart, up to today 23:59:59
                // (tomorrow minus one second) for the current user; the other charts take the last
                // year of it. Rows flagged deleted as "True" or "1" are dropped before any chart sees them.
                IEnumerable<DataManagementview> nearly15MonthData = (await dataManagementService?.QueryByKanbanInfo(DateTime.Today.AddMonths(-15), DateTime.Today.AddDays(1).AddSeconds(-1), user.ID.ToInt()))
                                .Where(d => d.IsDeleted != "True" && d.IsDeleted != "1");
                // The other charts use only rows dated within the last year; rows with no Date
                // fail the comparison and are left out.
                IEnumerable<DataManagementview> data = nearly15MonthData.Where(d => d.Date >= DateTime.Today.AddYears(-1));
                // Distinct non-empty patient ids, which seed datasBase for later exams.
                IEnumerable<string> dataBase = data?.Where(d => !string.IsNullOrEmpty(d.Dspatientuid))?.GroupBy(g => g.Dspatientuid)?.Select(g => g.Key);
                // Both values are lazy queries over a successful result and are not null here, so
                // an empty result still reaches every builder.
                if (data != null && dataBase != null)
                {
                    // Copied into a list so that UpdateBarData can append to it.
                    datasBase = new List<string>(dataBase);
                    SetBarData(data);
                    SetLineSeries(data);
                    SetCAPSeries(data);
                    SetESeries(data);
                    SetDeptPieSeries(data);
                    await SetPieSeries(data);
                    // The monthly chart alone gets the full fifteen-month set.
                    SetYearLineSeries(nearly15MonthData);
                }
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
            finally
            {
                IsBusy = false;
            }
        }



        /// <summary>
        /// Reads a setting from the cloned configuration, _copy.
        /// </summary>
        private T GetValue<T>(string key)
        {
            return _copy.GetValue<T>(key);
        }

        /// <summary>
        /// Marks, per calling member name, that a setting was written; each write stores true
        /// whether or not the key was already present.
        /// </summary>
        private Dictionary<string, bool> _dirtyCheck = new Dictionary<string, bool>();
        /// <summary>
        /// The caller name comes from CallerMemberName, so inside a property setter it is the
        /// property's name.
        /// </summary>
        private void SetValue<T>(string key, T value, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            _copy.SetValue<T>(key, value);
            bool isDirty;
            if (_dirtyCheck.TryGetValue(caller, out isDirty))
            {
                _dirtyCheck[caller] = true;
            }
            else
            {
                _dirtyCheck.Add(caller, true);
            }
        }

        /// <summary>
        /// Threshold as a fraction: for example 0.05 means a slice needs more than five percent of
        /// all exams.
        /// </summary>
        public double IndicationsPiePercentageDouble { get { return indicationsPiePercentageDouble; } set { indicationsPiePercentageDouble = value;RaisePropertyChanged("IndicationsPiePercentageDouble"); } }
        public double DeptPiePercentageDouble { get { return deptPiePercentageDouble; } set { deptPiePercentageDouble =  value; RaisePropertyChanged("DeptPiePercentageDouble"); } }

        /// <summary>
        /// String form of the threshold, stored under OtherSetting. Setting it writes to _copy and
        /// marks the setter as written.
        /// </summary>
        public string IndicationsPiePercentage { get { return GetValue<string>("OtherSetting.IndicationsPiePercentage"); } set { SetValue("OtherSetting.IndicationsPiePercentage", value); RaisePropertyChanged("IndicationsPiePercentage"); } }

        public string DeptPiePercentage { get { return GetValue<string>("OtherSetting.DeptPiePercentage"); } set { SetValue("OtherSetting.DeptPiePercentage", value); RaisePropertyChanged("DeptPiePercentage"); } }

        /// <summary>
        /// Indication slices. Each PieSerise.Percentage carries an exam count, which the updaters
        /// raise by one.
        /// </summary>
        public ObservableCollection<PieSerise> IndicationsPieChartItemSource { get { return indicationsPieChartItemSource; } set { indicationsPieChartItemSource = value; RaisePropertyChanged("IndicationsPieChartItemSource"); } }
        public ObservableCollection<PieSerise> DeptPieChartItemSource { get { return deptPieChartItemSource; } set { deptPieChartItemSource = value; RaisePropertyChanged("DeptPieChartItemSource"); } }
        /// <summary>
        /// Whichever pie the zoom window is currently showing.
        /// </summary>
        public ObservableCollection<PieSerise> PieChartItemSource { get { return pieChartItemSource; } set { pieChartItemSource = value; RaisePropertyChanged("PieChartItemSource"); } }
        public RelayCommand DeptZoomCommand { get; set; }

        public bool IsBusy { get { return _IsBusy; } set { _IsBusy = value; RaisePropertyChanged("IsBusy"); } }

        public PlotModel EAndAgePlotModelSeries { get { return _EAndAgePlotModelSeries; } set { _EAndAgePlotModelSeries = value; RaisePropertyChanged("EAndAgePlotModelSeries"); } }

        public PlotModel CAPAndAgePlotModelSeries { get { return _CAPAndAgePlotModelSeries; } set { _CAPAndAgePlotModelSeries = value; RaisePropertyChanged("CAPAndAgePlotModelSeries"); } }

        public PlotModel PatientNumModeSeries { get { return _PatientNumModeSeries; } set { _PatientNumModeSeries = value; RaisePropertyChanged("PatientNumModeSeries"); } }

        /// <summary>
        /// Three summary cards in a fixed order: today's exams at index 0, all exams at 1 and
        /// distinct patients at 2. UpdateBarData addresses them by these indexes.
        /// </summary>
        public ObservableCollection<TaskBar> TaskBarList { get { return _taskBarList; } set { _taskBarList = value; RaisePropertyChanged("TaskBarList"); } }

        public PlotModel DeptModeSeries { get { return _DeptModeSeries; } set { _DeptModeSeries = value; RaisePropertyChanged("DeptModeSeries"); } }

        public PlotModel PieModeSeries { get { return _PieModeSeries; } set { _PieModeSeries = value; RaisePropertyChanged("PieModeSeries"); } }

        /// <summary>
        /// Exposed as CAPBarPlotModelSeries but stored in _BarPlotModelSeries.
        /// </summary>
        public PlotModel CAPBarPlotModelSeries { get { return _BarPlotModelSeries; } set { _BarPlotModelSeries = value; RaisePropertyChanged("CAPBarPlotModelSeries"); } }

        public PlotModel EBarPlotModelSeries { get { return _EBarPlotModelSeries; } set { _EBarPlotModelSeries = value; RaisePropertyChanged("EBarPlotModelSeries"); } }

        public PlotModel DeptPieModeSeries { get { return _DeptPieModeSeries; } set { _DeptPieModeSeries = value; RaisePropertyChanged("DeptPieModeSeries"); } }

        /// <summary>
        /// Exposed as Nearly15MonthModelSeries but stored in _PatientYearNumModeSeries.
        /// </summary>
        public PlotModel Nearly15MonthModelSeries { get { return _PatientYearNumModeSeries; } set { _PatientYearNumModeSeries = value; RaisePropertyChanged("Nearly15MonthModelSeries"); } }

        public ObservableCollection<DataManagementview> QuerySeriesData { get { return _querySeriesData; } set { _querySeriesData = value; RaisePropertyChanged("QuerySeriesData"); } }
        public ObservableCollection<PieTitleModel> PieTitle { get { return _PieTitle; } set { _PieTitle = value; RaisePropertyChanged("PieTitle"); } }

        public RelayCommand IndicationsZoomCommand { get; set; }
        public RelayCommand GetseriesCommand { get; set; }
        /// <summary>
        /// Adds a scatter point of age against stiffness for a new exam to the E and age plot. Age
        /// is the current year minus the birth year, and the stiffness string is divided by 10, so
        /// 125 plots at 12.5. Any exception is swallowed.
        /// </summary>
        private void UpdateEAndYearData(DataManagementview data)
        {
            try
            {
                // Expects the axes and scatter series created by SetEAndYearSeries; a model with
                // fewer is left alone.
                if (EAndAgePlotModelSeries.Axes.Count() < 2 || EAndAgePlotModelSeries.Series.Count() < 1)
                    return;
                ScatterSeries ScatterSeries = EAndAgePlotModelSeries.Series.FirstOrDefault() as ScatterSeries;
                if (!string.IsNullOrEmpty(data.DateofBirth) && !string.IsNullOrEmpty(data.StiffnessMedianValue))
                    ScatterSeries.Points.Add(new ScatterPoint(DateTime.Now.Year - Convert.ToDateTime(data.DateofBirth).Year, double.Parse(data.StiffnessMedianValue) / 10 * 1));
                EAndAgePlotModelSeries.InvalidatePlot(true);
            }
            catch (Exception ex) { }
        }


        /// <summary>
        /// Adds one exam to the daily count bars. The ItemsSource is copied into a new list that
        /// holds the same DateValue objects. A matching day has its Value raised in place;
        /// otherwise a new bar of 1 is appended. The new list is then assigned so the series
        /// rebinds. Example: bars of 2 and 4 and a new exam on the second day give 2 and 5.
        /// </summary>
        private void UpdateNearly15DayLineData(DataManagementview newData)
        {
            try
            {
                // Returns until SetLineSeries has built a model with both axes and its bar series.
                if (PatientNumModeSeries == null || PatientNumModeSeries?.Axes?.Count() < 2 || PatientNumModeSeries?.Series?.Count() < 1)
                    return;
                LinearBarSeries barLineSeries = PatientNumModeSeries.Series.FirstOrDefault() as LinearBarSeries;
                var lineSources = barLineSeries.ItemsSource as IEnumerable<DateValue>;
                var copyListData = lineSources?.ToList();
                // A series whose ItemsSource is not a DateValue sequence is left unchanged.
                if (copyListData == null)
                {
                    return;
                }
                List<DateValue> copySource = new List<DateValue>();
                copyListData.ForEach(s => copySource.Add(s));
                DateTime? newDate = newData.Date;
                DateTime result = newDate.GetValueOrDefault();
                // An exam without a Date changes no bar, though the plot is still invalidated.
                if (newDate.HasValue)
                {
                    // A day matches on year, month and day, so time of day does not matter.
                    var search = copyListData.Where(s => result.Month == s.Date.Month && result.Year == s.Date.Year && result.Day == s.Date.Day).FirstOrDefault();
                    if (search == null)
                    {
                        // The new bar takes the exam's Date value as it is and goes at the end of
                        // the list; its position on the axis comes from that value.
                        copySource.Add(new DateValue { Date = result, Value = 1 });
                        barLineSeries.ItemsSource = copySource;
                    }
                    else
                    {
                        // Finds the index of the first matching day. Because copySource holds the
                        // same objects, raising copySource[i] also changes the entry seen through
                        // the old source.
                        for (int i = 0; i < copyListData.Count; i++)
                        {
                            if (copyListData[i].Date.Month == search.Date.Month && copyListData[i].Date.Year == search.Date.Year && copyListData[i].Date.Day == search.Date.Day)
                            {
                                copySource[i].Value += 1;
                                break;
                            }
                        }
                        barLineSeries.ItemsSource = copySource;
                    }
                }
                PatientNumModeSeries.InvalidatePlot(true);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }

        /// <summary>
        /// Applies the same merge as the daily chart to the bars built by SetYearLineSeries, but
        /// keyed by year and month. A month bar of 7 becomes 8 when an exam from that month
        /// arrives, and an exam from a month with no bar adds a bar of 1.
        /// </summary>
        private void UpdateNearly15MonthLineData(DataManagementview newData)
        {
            try
            {
                if (Nearly15MonthModelSeries == null || Nearly15MonthModelSeries?.Axes?.Count() < 2 || Nearly15MonthModelSeries.Series.Count() < 1)
                    return;
                LinearBarSeries barLineSeries = Nearly15MonthModelSeries.Series.FirstOrDefault() as LinearBarSeries;
                var lineSources = barLineSeries.ItemsSource as IEnumerable<DateValue>;
                var copyListData = lineSources?.ToList();
                if (copyListData == null)
                {
                    return;
                }
                List<DateValue> copySource = new List<DateValue>();
                copyListData.ForEach(s => copySource.Add(s));
                DateTime? newDate = newData.Date;
                DateTime result = newDate.GetValueOrDefault();
                if (newDate.HasValue)
                {
                    // Finds the first bar whose month and year match the exam's date.
                    var search = copyListData.Where(s => result.Month == s.Date.Month && result.Year == s.Date.Year).FirstOrDefault();
                    if (search == null)
                    {
                        copySource.Add(new DateValue { Date = result, Value = 1 });
                        barLineSeries.ItemsSource = copySource;
                    }
                    else
                    {
                        // Locates the index of that bar by comparing month, then year.
                        for (int i = 0; i < copyListData.Count; i++)
                        {
                            if (copyListData[i].Date.Month == search.Date.Month)
                            {
                                if (copyListData[i].Date.Year == search.Date.Year)
                                {
                                    copySource[i].Value += 1;
                                    break;
                                }
                            }
                        }
                        barLineSeries.ItemsSource = copySource;
                    }
                }
                Nearly15MonthModelSeries.InvalidatePlot(true);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }
        /// <summary>
        /// Adds one exam to the CAP histogram; only exams with IsEnhancedAlgorithm set change it.
        /// Their EnhancedCapMean goes into a 10-wide bucket labelled at its centre, as in
        /// SetCAPSeries: 237 becomes 237 / 10 * 10 + 5 = 235. The matching bucket's count is raised
        /// or a new bucket of 1 is added, and the series gets the buckets ordered by Data so the
        /// bars stay left to right.
        /// </summary>
        private void UpdateCAPBarData(DataManagementview newData)
        {
            try
            {
                if (CAPBarPlotModelSeries == null || CAPBarPlotModelSeries?.Axes?.Count() < 2 || CAPBarPlotModelSeries?.Series?.Count() < 1)
                    return;
                if (newData == null)
                    return;
                LinearBarSeries barLineSeries = CAPBarPlotModelSeries.Series.FirstOrDefault() as LinearBarSeries;
                var lineSources = barLineSeries.ItemsSource as IEnumerable<DataValue>;
                var copyListData = lineSources?.ToList();
                if (copyListData == null)
                {
                    return;
                }
                List<DataValue> copySource = new List<DataValue>();
                copyListData.ForEach(d => copySource.Add(d));
                int capMean;
                if (newData.IsEnhancedAlgorithm)
                {
                    // A mean that is empty or not a whole number is skipped without error.
                    if (!string.IsNullOrEmpty(newData.EnhancedCapMean) && int.TryParse(newData.EnhancedCapMean, out capMean))
                    {
                        int i = capMean / 10 * 10 + 5;
                        var dataView = copyListData.Where(d => d.Data == i).FirstOrDefault();
                        if (dataView == null)
                        {
                            copySource.Add(new DataValue { Data = i, Value = 1 });
                        }
                        else
                        {
                            // copySource shares its DataValue objects with copyListData, so an
                            // index found in one is valid in the other.
                            for (int o = 0; o < copyListData.Count(); o++)
                            {
                                if (copyListData[o].Data == i)
                                {
                                    copySource[o].Value += 1;
                                    break;
                                }

                            }
                        }
                        // The ordered query is deferred and is evaluated over copySource when the
                        // plot reads it.
                        IOrderedEnumerable<DataValue> sortedSource = (from c in copySource orderby c.Data select c);
                        barLineSeries.ItemsSource = sortedSource;
                    }
                }
                CAPBarPlotModelSeries.InvalidatePlot(true);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }
        /// <summary>
        /// Adds one exam to the stiffness histogram. The stiffness string is read as a whole number
        /// in tenths and mapped to a bucket centre in the axis unit. With integer division 73 gives
        /// 73 / 10 + 0.5 = 7.5, the same value SetESeries produces for that reading. Values with a
        /// decimal point fail int.TryParse and are skipped.
        /// </summary>
        private void UpdateEBarData(DataManagementview newData)
        {
            try
            {
                if (EBarPlotModelSeries == null || EBarPlotModelSeries?.Axes?.Count() < 2 || EBarPlotModelSeries?.Series?.Count() < 1)
                    return;
                if (newData == null)
                    return;
                // First() would throw on an empty series list, but the count check above has
                // already returned in that case.
                LinearBarSeries barLineSeries = EBarPlotModelSeries.Series.First() as LinearBarSeries;
                var lineSources = barLineSeries.ItemsSource as IEnumerable<DataValue>;
                var copyListData = lineSources?.ToList();
                if (copyListData == null)
                {
                    return;
                }
                List<DataValue> copySource = new List<DataValue>();
                copyListData.ForEach(d => copySource.Add(d));
                int stiffness;
                if (!string.IsNullOrEmpty(newData.StiffnessMedianValue) && int.TryParse(newData.StiffnessMedianValue, out stiffness))
                {
                    double i = stiffness / 10 + 0.5;
                    // Bucket centres built here and in SetESeries are whole numbers plus 0.5,
                    // which a double holds exactly, so the equality test finds existing buckets.
                    var dataView = copyListData.Where(d => d.Data == i).FirstOrDefault();
                    if (dataView == null)
                    {
                        copySource.Add(new DataValue { Data = i, Value = 1 });
                    }
                    else
                    {
                        for (int o = 0; o < copyListData.Count(); o++)
                        {
                            if (copyListData[o].Data == i)
                            {
                                copySource[o].Value += 1;
                                break;
                            }

                        }
                    }
                    IOrderedEnumerable<DataValue> sortedSource = (from c in copySource orderby c.Data select c);
                    barLineSeries.ItemsSource = sortedSource;
                }
                EBarPlotModelSeries.InvalidatePlot(true);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }

        /// <summary>
        /// Merges one exam into the indication pie on the UI thread at ApplicationIdle priority. If
        /// a slice's Title equals the exam's Indication, it is removed when the exam is flagged
        /// deleted; otherwise its count is raised and the collection rebuilt. An unknown non-empty
        /// indication becomes a new slice of 1. An empty one raises the 其他 slice if there is one
        /// and is otherwise dropped. The threshold is not reapplied, so a new slice stands alone
        /// however small.
        /// </summary>
        private void UpdateIndicationPieData(DataManagementview newData)
        {
            try
            {
                if (newData == null)
                    return;
                if (IndicationsPieChartItemSource == null)
                    return;
                ExecuteOnUIThread(() =>
                {
                    // When no slice matches, oldPie is null and IndexOf returns -1, which selects
                    // the new-slice branch.
                    PieSerise oldPie = IndicationsPieChartItemSource.Where(d => d.Title == newData.Indication).FirstOrDefault();
                    int indexToUpdate = IndicationsPieChartItemSource.IndexOf(oldPie);
                    if (indexToUpdate != -1)
                    {
                        // An exam flagged deleted as "True" or "1" removes the whole matching slice
                        // instead of raising its count.
                        if (!string.IsNullOrEmpty(newData.IsDeleted) && (newData.IsDeleted == "True" || newData.IsDeleted == "1"))
                        {
                            // Removing changes the collection in place, so the collection raises
                            // its own change as well as the explicit property change.
                            IndicationsPieChartItemSource.Remove(oldPie);
                            RaisePropertyChanged("IndicationsPieChartItemSource");
                            return;
                        }
                        else
                        {
                            oldPie.Percentage += 1;
                            // Builds a collection of the same slices, with oldPie at its index, so
                            // assigning the property gives the view a new instance to rebind.
                            var result = IndicationsPieChartItemSource.Select((pie, index) => index == indexToUpdate ? oldPie : pie);
                            IndicationsPieChartItemSource = new ObservableCollection<PieSerise>(result);
                            RaisePropertyChanged("IndicationsPieChartItemSource");
                            return;
                        }
                    }
                    else
                    {
                        // Index of the last slice. It is -1 on an empty pie, but then the Count
                        // check in the loop condition stops before it is read.
                        var i = IndicationsPieChartItemSource.Count() - 1;
                        int colorIndex;
                        do
                        {
                            // Random.Next(0, 9) excludes 9, so the index stays within the nine
                            // palette colours. The loop repeats while its comparison with the
                            // brushes of the last and first slices holds.
                            colorIndex = new System.Random().Next(0, 9);
                        } while (IndicationsPieChartItemSource.Count > 0 && (new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])) == IndicationsPieChartItemSource[i].PieColor || new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])) == IndicationsPieChartItemSource[0].PieColor));
                        if (string.IsNullOrEmpty(newData.Indication))
                        {
                            // An exam without an indication only adds to the catch-all slice
                            // titled 其他 and never creates that slice.
                            var query = IndicationsPieChartItemSource.Where(d => d.Title == "其他");
                            if (query.Any())
                            {
                                PieSerise item = query.FirstOrDefault();
                                int indexOfItem = IndicationsPieChartItemSource.IndexOf(item);
                                item.Percentage += 1;
                                IEnumerable<PieSerise> result = IndicationsPieChartItemSource.Select((pie, index) => index == indexOfItem ? item : pie);
                                IndicationsPieChartItemSource = new ObservableCollection<PieSerise>(result);
                                RaisePropertyChanged("IndicationsPieChartItemSource");
                            }
                        }
                        else
                        {
                            // Null indications took the branch above, so the title here is the
                            // exam's own text and the new slice starts at a count of 1.
                            IndicationsPieChartItemSource.Add(new PieSerise { Percentage = 1, PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])), Title = newData.Indication == null ? "" : newData.Indication });
                        }
                    }
                    // Reached only for a new slice or the empty-indication case; the other
                    // branches return before it.
                    RaisePropertyChanged("IndicationsPieChartItemSource");
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }        
        }

        /// <summary>
        /// Department counterpart of UpdateIndicationPieData, keyed on ApplyDeptName and run
        /// synchronously through the application dispatcher. Errors are written to the log instead
        /// of being shown to the user.
        /// </summary>
        private void UpdateDeptPieData(DataManagementview newData)
        {
            try
            {
                if (newData == null)
                    return;
                if (DeptPieChartItemSource == null)
                    return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PieSerise oldPie = DeptPieChartItemSource.Where(d => d.Title == newData.ApplyDeptName).FirstOrDefault();
                    int indexToUpdate = DeptPieChartItemSource.IndexOf(oldPie);
                    if (indexToUpdate != -1)
                    {
                        if (!string.IsNullOrEmpty(newData.IsDeleted) && (newData.IsDeleted == "True" || newData.IsDeleted == "1"))
                        {
                            DeptPieChartItemSource.Remove(oldPie);
                            RaisePropertyChanged("DeptPieChartItemSource");
                            return;
                        }
                        else
                        {
                            oldPie.Percentage += 1;
                            var result = DeptPieChartItemSource.Select((pie, index) => index == indexToUpdate ? oldPie : pie);
                            DeptPieChartItemSource = new ObservableCollection<PieSerise>(result);
                            RaisePropertyChanged("DeptPieChartItemSource");
                            return;
                        }
                    }
                    else
                    {
                        // i is -1 on an empty pie, but the Count check stops the loop before it is
                        // read; oldInt stays 0, so the draw is compared with the first and last
                        // department slices.
                        var i = DeptPieChartItemSource.Count() - 1;
                        int oldInt = 0;
                        int colorIndex;
                        do
                        {
                            colorIndex = new System.Random().Next(0, 9);
                        } while (DeptPieChartItemSource.Count > 0 && (new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])) == DeptPieChartItemSource[i].PieColor || new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])) == DeptPieChartItemSource[oldInt].PieColor));
                        if (string.IsNullOrEmpty(newData.ApplyDeptName))
                        {
                            var query = DeptPieChartItemSource.Where(d => d.Title == "其他");
                            if (query.Any())
                            {
                                PieSerise item = query.FirstOrDefault();
                                int indexOfItem = DeptPieChartItemSource.IndexOf(item);
                                item.Percentage += 1;
                                var result = DeptPieChartItemSource.Select((pie, index) => index == indexOfItem ? item : pie);
                                DeptPieChartItemSource = new ObservableCollection<PieSerise>(result);
                                RaisePropertyChanged("DeptPieChartItemSource");
                            }
                        }
                        else
                        {
                            DeptPieChartItemSource.Add(new PieSerise { Percentage = 1, PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[colorIndex])), Title = newData.ApplyDeptName == null ? "" : newData.ApplyDeptName });
                        }
                    }
                    RaisePropertyChanged("DeptPieChartItemSource");
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }
        /// <summary>
        /// Adds a CAP-against-age point for a new exam to the scatter built by SetCAPAndYearSeries,
        /// taking EnhancedCapMean or CAPMedian according to IsEnhancedAlgorithm. int.Parse throws
        /// on an empty or fractional value, and the catch reports it.
        /// </summary>
        private void UpdateCAPAndeYearData(DataManagementview data)
        {
            try
            {
                if (data == null)
                    return;
                if (CAPAndAgePlotModelSeries == null || CAPAndAgePlotModelSeries?.Axes?.Count() < 2 || CAPAndAgePlotModelSeries?.Series?.Count() < 1)
                    return;
                ScatterSeries scatterSeries = CAPAndAgePlotModelSeries.Series.First() as ScatterSeries;
                var z = CAPAndAgePlotModelSeries.Axes.First() as LinearAxis;
                // Exams without a birth date add no point, but the plot is still invalidated.
                if (!string.IsNullOrEmpty(data.DateofBirth))
                {
                    if (data.IsEnhancedAlgorithm)
                    {
                        scatterSeries.Points.Add(new ScatterPoint(DateTime.Now.Year - Convert.ToDateTime(data.DateofBirth).Year, int.Parse(data.EnhancedCapMean)));
                    }
                    else
                    {
                        scatterSeries.Points.Add(new ScatterPoint(DateTime.Now.Year - Convert.ToDateTime(data.DateofBirth).Year, int.Parse(data.CAPMedian)));
                    }
                }
                CAPAndAgePlotModelSeries.InvalidatePlot(true);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }
        /// <summary>
        /// Updates the three summary cards for one new exam. The patient card gains 1 for an unseen
        /// patient id. When the exam is dated today, today's card gains 1 and recomputes its change
        /// against yesterday. The total card always gains 1. The list is wrapped in a new
        /// collection at the end so the view rebinds.
        /// </summary>
        private void UpdateBarData(DataManagementview newData)
        {
            try
            {
                if (newData == null || TaskBarList == null)
                {
                    return;
                }
                double v = 0;
                var taskBarLists = TaskBarList;
                // Today's count before this exam; the change percentage is derived again from it.
                var dataNum = taskBarLists[0].Data;
                // A patient id not yet in datasBase counts as a new patient and is recorded, so a
                // second exam for that patient leaves the card unchanged.
                if (datasBase?.Where(d => d == newData.Dspatientuid)?.FirstOrDefault() == null)
                {
                    taskBarLists[2].Data += 1;
                    datasBase.Add(newData.Dspatientuid);
                }
                if (newData.Date?.Date == DateTime.Today)
                {
                    // Detects the form SetBarData uses when yesterday had no exams: the change is
                    // then the plain count, so the trimmed 'P' text over 100 equals today's count.
                    // Example: yesterday 0 and today 3 shows 300 percent; 300 / 100 = 3 equals
                    // Data, so today becomes 4 and shows 400 percent.
                    if (((double.Parse(taskBarLists[0].Percentage.TrimEnd('%')) / 100) == dataNum))
                    {
                        taskBarLists[0].Data += 1;
                        dataNum = taskBarLists[0].Data;
                        taskBarLists[0].Percentage = (((dataNum - v) * 1)).ToString("P");
                    }
                    else
                    {
                        // Otherwise yesterday's count is recovered from today's count and the
                        // shown change, v = today / (1 + change). Today 6 at 50 percent gives v =
                        // 4, and after the increment the text becomes (7 - 4) / 4 = 75 percent.
                        // With today at 0, the stored YesterdayNum is used instead.
                        v = dataNum == 0 ? taskBarLists[0].YesterdayNum : dataNum / (1 + double.Parse(taskBarLists[0].Percentage.TrimEnd('%')) / 100);
                        taskBarLists[0].Data += 1;
                        dataNum = taskBarLists[0].Data;
                        taskBarLists[0].Percentage = (((dataNum - v) * 1) / v).ToString("P");
                    }
                }
                // The total-exams card counts every inserted exam, whatever its date.
                taskBarLists[1].Data += 1;
                TaskBarList = new ObservableCollection<TaskBar>(taskBarLists);
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }
        /// <summary>
        /// Builds the three summary cards from the last year's rows: exams dated today with their
        /// change against yesterday, all exams, and distinct patient ids. The change is (today -
        /// yesterday) / yesterday, or the plain difference when yesterday is 0. For example, 6
        /// today against 4 yesterday shows 50 percent, and 3 against 0 shows 300 percent.
        /// </summary>
        private async void SetBarData(IEnumerable<DataManagementview> data)
        {
            try
            {
                TaskBarList = null;
                TaskBarList = new ObservableCollection<TaskBar>();
                int alldata = 0, TodayData = 0, YesterdayData = 0;
                if (data == null)
                {
                    return;
                }
                // Date.Date drops the time of day, so any exam on today's calendar day counts.
                int todayExam = data.Where(d => d?.Date?.Date == System.DateTime.Now.Date).Count();            
                int yesterdayExam = data.Where(d => d?.Date?.Date == System.DateTime.Today.AddDays(-1).Date).Count();
                string percentage1 = yesterdayExam == 0 ? ((todayExam - yesterdayExam) * 1d).ToString("P") : (((todayExam - yesterdayExam) * 1d) / yesterdayExam).ToString("P");
                // Number of distinct non-null patient ids, shown on the patient card.
                alldata = data.Where(t => t.Dspatientuid != null).GroupBy(d => d.Dspatientuid).Count();
                TodayData = data.Where(d => d.Date?.ToString("yyyyMMdd") == System.DateTime.Now.ToString("yyyyMMdd")).Count();
                YesterdayData = data.Where(d => d.Date?.ToString("yyyyMMdd") == System.DateTime.Now.AddDays(-1).ToString("yyyyMMdd")).Count();
                string percentage = YesterdayData == 0 ? ((TodayData - YesterdayData) * 1d).ToString("P") : (((TodayData - YesterdayData) * 1d) / YesterdayData).ToString("P");
                // Every row of the last year, shown on the total card.
                int allExam = data.Count();
                IEnumerable<DataManagementview> dts = data.Where(d => d.Status == "3");
                int abnormal = dts.Where(d => System.DateTime.Now.ToString("yyyyMMdd") == Convert.ToDateTime(d.Date).ToString("yyyyMMdd")).Count();
                int yesterdayAbnormal = dts.Where(d => Convert.ToDateTime(d.Date).ToString("yyyyMMdd") == DateTime.Now.AddDays(-1).ToString("yyyyMMdd")).Count();
                string percentage2 = yesterdayAbnormal == 0 ? ((abnormal - yesterdayAbnormal) * 1d).ToString("P") : (((abnormal - yesterdayAbnormal) * 1d) / yesterdayAbnormal).ToString("P");
                await Task.Run(() =>
                {
                    // The cards are added inside a dispatcher Invoke so the bound collection
                    // changes on the UI thread, in the order UpdateBarData relies on.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        TaskBarList.Clear();
                        TaskBarList.Add(new TaskBar { Color = Brushes.CadetBlue, Icon = "\uE65A", Data = todayExam, YesterdayNum = yesterdayExam, Percentage = percentage1, Title = Resources.Datamanager_lable_todayNum, Msg = Resources.Datamanager_lable_Comparedystd });
                        TaskBarList.Add(new TaskBar { Color = Brushes.CadetBlue, Icon = "\uE6A6", Data = allExam, Title = Resources.DataManager_lable_TotalNum });
                        TaskBarList.Add(new TaskBar { Color = Brushes.CadetBlue, Icon = "\uE644", Data = alldata, Title = Resources.DataManager_lable_TotalPatient });
                    });

                });
            }
            catch (Exception e)
            {
                ShowErrorMessage(e);
            }
        }
        /// <summary>
        /// Builds the daily exam count bars for the last fifteen days: a date axis padded by a day
        /// on each side, a count axis from 0, and one bar series bound to DateValue objects through
        /// their Date and Value fields. Counting runs on a worker thread, and the model is
        /// published only after its ItemsSource and axis limits are set.
        /// </summary>
        private async void SetLineSeries(IEnumerable<DataManagementview> data)
        {

            {
                try
                {
                    // Rows must be dated strictly after this moment fifteen days ago, so the first
                    // day contributes only exams later in the day than now.
                    List<DataManagementview> nearly15DayData = data?.Where(d => d.Date > System.DateTime.Now.AddDays(-15)).ToList();
                    PlotModel model = new PlotModel();
                    DateTime start = System.DateTime.Now.AddDays(-15);
                    DateTime end = System.DateTime.Now.AddDays(0);
                    DateTimeAxis dateTimeAxis = new DateTimeAxis
                    {
                        MajorGridlineStyle = LineStyle.None,
                        MinorGridlineStyle = LineStyle.Dot,
                        IsZoomEnabled = false,
                        IsPanEnabled = false,
                        Position = AxisPosition.Bottom,
                        MinorIntervalType = DateTimeIntervalType.Days,
                        IntervalType = DateTimeIntervalType.Days,
                        Title = Resources.DataManager_lable_Time,
                        StringFormat = "MMMdd \n  yyyy",
                        Minimum = DateTimeAxis.ToDouble(start.AddDays(-1)),
                        Maximum = DateTimeAxis.ToDouble(end.AddDays(1))                       
                    };
                    model.Axes.Add(dateTimeAxis);
                    model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
                    LinearAxis linearAxisY = new LinearAxis
                    {
                        MajorGridlineStyle = LineStyle.None,
                        MinorGridlineStyle = LineStyle.Dot,
                        Minimum = 0,
                        IsZoomEnabled = false,
                        IsPanEnabled = false,
                        Title = Resources.DataManager_lable_RepotNum
                    };
                    model.Axes.Add(linearAxisY);
                    LinearBarSeries lineSeries1 = new LinearBarSeries
                    {
                        CanTrackerInterpolatePoints = false,
                        FillColor = OxyColor.Parse("#5AA5C8"),
                        StrokeColor = OxyColor.Parse("#5AA5C8"),
                        StrokeThickness = 1,
                        Font = "Microsoft YaHei",
                        BarWidth = 30,
                        DataFieldX = "Date",
                        DataFieldY = "Value",
                        TrackerFormatString = Resources.DataManager_lable_Time + "：{2:yyyy-MM-dd}\n" + Resources.DataManager_lable_RepotNum + "：{4:0.##}"
                    };
                    model.Series.Add(lineSeries1);
                    var date = start;
                    Collection<DateValue> datad = new Collection<DateValue>();
                    await Task.Run(() =>
                    {
                        // Walks 16 consecutive days from the start. Days without exams get no bar
                        // rather than a zero bar, which is why the updater may append new days.
                        for (int i = 0; i <= 15; i++)
                        {
                            var vg = nearly15DayData.Where(d => d.Date?.Day == date.Day && d.Date?.Year == date.Year && d.Date?.Month == date.Month).Count();
                            if (vg == 0)
                            {
                                date = date.AddDays(1);
                                continue;
                            }
                            // Round-tripping through yyyy-MM-dd drops the time of day, so each bar
                            // sits at midnight.
                            datad.Add(new DateValue() { Date = Convert.ToDateTime(date.ToString("yyyy-MM-dd")), Value = vg });
                            date = date.AddDays(1);
                        }
                    });
                    if (datad.Any())
                    {
                        // Leaves 30 percent headroom above the tallest bar: a peak of 10 sets the
                        // maximum to 13. With no bars, the axis keeps its automatic maximum.
                        linearAxisY.Maximum = datad.Max(d => d.Value) * 1.3;
                    }
                    lineSeries1.ItemsSource = datad;
                    PatientNumModeSeries = model;
                }
                catch (Exception e)
                {
                    ShowErrorNotification(e);
                }
            }
        }

        /// <summary>
        /// Read and written through the base class configuration helpers, not through _copy.
        /// </summary>
        public bool IsEnableNewIndicationValue { get { return GetConfigValue<bool>("OtherSetting.IsEnableNewIndicationValue"); } set { SetConfigValue("OtherSetting.IsEnableNewIndicationValue", value); RaisePropertyChanged("IsEnableNewIndicationValue"); } }
        public bool IsEnableIndicationReport { get { return GetConfigValue<bool>("Plugin.IsEnableIndicationReport"); } set { SetConfigValue("Plugin.IsEnableIndicationReport", value); RaisePropertyChanged("IsEnableIndicationReport"); } }

        //查询检查统计按照检查项目统计病例数 Indication
        private async Task SetPieSeries(IEnumerable<DataManagementview> data)
        {
            {
                // Builds the indication pie. Codes are turned into display names and rows are
                // counted per indication. Indications holding more than
                // IndicationsPiePercentageDouble of all exams get their own slice; the rest,
                // together with empty indications and any existing 其他, are summed into one 其他
                // slice. With a threshold of 0.05 and 100 exams, an indication with 4 exams joins
                // 其他 and one with 6 stands alone.
                try
                {
                    var dataList = data.ToList();
                    // Maps each ExamUid to the Indication of its first row, as input for the name
                    // conversion.
                    var dic = dataList.GroupBy(dg => dg.ExamUid).ToDictionary(group => group.Key, group => group.First().Indication);
                    var realTimeIndication = await _dictionaryItemService.CodeToIndicationNamesConvert(dic);

                    if (realTimeIndication != null && realTimeIndication.Any())
                    {
                        foreach (var item in dataList)
                        {
                            // Rows are matched to converted names by ESUID; a row with no entry
                            // keeps its Indication.
                            if (realTimeIndication.TryGetValue(item.ESUID, out var newIndication))
                            {
                                item.Indication = newIndication;
                            }
                        }
                    }

                    // Replaces null indications with the empty string on the rows themselves, then
                    // counts per indication; the Count > 0 filter keeps every group.
                    Dictionary<string, int> indicationquery = dataList?.Select(t => { t.Indication = t.Indication ?? ""; return t; }).GroupBy(d => d.Indication).Where(g => g.Count() > 0).ToDictionary(x => x.Key, y => (y.Count()));
                    ObservableCollection<PieSerise> pieSerise = new ObservableCollection<PieSerise>();
                    // Total exam count, used as the denominator of each share.
                    var value = indicationquery.Sum(o => o.Value.ToDouble());
                    int newa = 0;
                    double newq = 0;
                    // Slices are built and assigned on the UI thread at ApplicationIdle priority.
                    ExecuteOnUIThread(() =>
                    {
                        foreach (var item in indicationquery)
                        {
                            if (item.Value.ToDouble() / value > IndicationsPiePercentageDouble && !string.IsNullOrEmpty(item.Key) && item.Key != "其他")
                            {
                                pieSerise.Add(new PieSerise() { Title = item.Key, Percentage = item.Value.ToDouble(2), PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[newa])) });
                            }
                            else
                            {
                                newq += item.Value;
                            }
                            // The palette index advances for every indication, kept or not, and
                            // wraps to 0 after the ninth colour.
                            if (++newa >= 9)
                            {
                                newa %= 9;
                            }
                        }
                        if (newq > 0)
                        {
                            // The catch-all slice starts with the next palette colour in the
                            // cycle.
                            var k = new PieSerise() { Title = "其他", Percentage = newq, PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[newa])) };
                            // With more than one kept slice, the colour is changed until it
                            // differs from both the first and the last slice, each pass checking
                            // the colour left by the previous one. Example: first slice colors[0],
                            // last colors[2], catch-all at colors[0]. Passes 0 and 1 still see
                            // colors[0] and set colors[0], then colors[1], and pass 2 accepts
                            // colors[1].
                            if (pieSerise.Count > 1)
                            {
                                var i = pieSerise.Count() - 1;
                                var s = 0;
                                for (int l = 0; l < 9; l++)
                                {
                                    if (((SolidColorBrush)k.PieColor).Color != ((SolidColorBrush)pieSerise[i].PieColor).Color && ((SolidColorBrush)k.PieColor).Color != ((SolidColorBrush)pieSerise[s].PieColor).Color)
                                    {
                                        break;
                                    }
                                    k.PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[l]));
                                }
                            }
                            pieSerise.Add(k);
                        }
                        IndicationsPieChartItemSource = new ObservableCollection<PieSerise>(pieSerise);
                        RaisePropertyChanged("IndicationsPieChartItemSource");
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                catch (Exception e)
                {
                    ShowErrorNotification(e);
                }
            }
        }

        private void RefreshChartSeries()
        {

        }

        /// <summary>
        /// Builds the department pie the way SetPieSeries builds the indication pie, grouping on
        /// ApplyDeptName and using DeptPiePercentageDouble as the threshold. A department literally
        /// titled 其他 can keep its own slice next to the catch-all. The work runs synchronously
        /// through the application dispatcher.
        /// </summary>
        private void SetDeptPieSeries(IEnumerable<DataManagementview> data)
        {
            {
                try
                {
                    // Replaces null department names on the rows themselves, so later code sees
                    // empty strings.
                    Dictionary<string, int> deptquery = data?.Select(t => { t.ApplyDeptName = t.ApplyDeptName ?? ""; return t; })?.GroupBy(d => d.ApplyDeptName)?.Where(g => g.Count() > 0)?.ToDictionary(x => x.Key, y => (y.Count()));
                    ObservableCollection<PieSerise> pieSerise = new ObservableCollection<PieSerise>();
                    int i = 0;
                    double o = 0;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Sum of all department counts; each share is a department's count divided
                        // by this sum.
                        var value = deptquery.Sum(c => c.Value.ToDouble());
                        foreach (var item in deptquery)
                        {
                            if (item.Value.ToDouble() / value > DeptPiePercentageDouble && !string.IsNullOrEmpty(item.Key))
                            {
                                pieSerise.Add(new PieSerise() { Title = item.Key, Percentage = item.Value.ToDouble(2), PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i])) });
                            }
                            else
                            {
                                o += item.Value;
                            }
                            // The colour index i cycles from 0 to 8 over all departments, kept or
                            // not.
                            if (++i >= 9)
                            {
                                i %= 9;
                            }
                        }
                        if (o > 0)
                        {
                            var k = new PieSerise() { Title = "其他", Percentage = o, PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i])) };
                            if (pieSerise.Count > 1)
                            {
                                // s is the last kept slice and l the first; the catch-all colour
                                // must differ from both, as traced in SetPieSeries.
                                var s = pieSerise.Count() - 1;
                                var l = 0;
                                for (int m = 0; m < 9; m++)
                                {
                                    if (((SolidColorBrush)k.PieColor).Color != ((SolidColorBrush)pieSerise[s].PieColor).Color && ((SolidColorBrush)k.PieColor).Color != ((SolidColorBrush)pieSerise[l].PieColor).Color)
                                    {
                                        break;
                                    }
                                    k.PieColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[m]));
                                }
                            }
                            pieSerise.Add(k);
                        }
                       
                        DeptPieChartItemSource = new ObservableCollection<PieSerise>(pieSerise);
                        RaisePropertyChanged("DeptPieChartItemSource");
                    });
                }
                catch (Exception e)
                {
                    ShowErrorNotification(e);
                }
            }
        }

        /// <summary>
        /// Builds the CAP histogram. Each exam's CAP comes from EnhancedCapMean for
        /// enhanced-algorithm exams and from CAPMedian otherwise, skipping empty or 0. Values go
        /// into 10-wide bins labelled at their centre and are counted per bin, so readings of 231,
        /// 238 and 244 give a bar of 2 at 235 and a bar of 1 at 245. The bars sit on a logarithmic
        /// axis from 90 to 420 that can be zoomed but not past 420.
        /// </summary>
        private async void SetCAPSeries(IEnumerable<DataManagementview> data)
        {
            try
            {
                PlotModel model = new PlotModel();
                model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
                LinearAxis axisY = new LinearAxis()
                {
                    //从0开始
                    Minimum = 0,
                     //标题
                    Title = Resources.DataManager_lable_RepotNum,
                     //缩放禁用
                    IsZoomEnabled = false,
                     //位移禁用
                    IsPanEnabled = false
                };

                //对数轴
                LogarithmicAxis axisX = new LogarithmicAxis()
                {
                    Position = AxisPosition.Bottom,
                    Title = "CAP",
                    Minimum = 90,
                    Maximum = 420,
                    IsZoomEnabled = true,
                    //位移禁用
                    IsPanEnabled = false,
                    AbsoluteMaximum = 420
                };
                model.Axes.Add(axisX);
                model.Axes.Add(axisY);
                LinearBarSeries line = new LinearBarSeries()
                {
                    TrackerFormatString = Resources.DataManager_lable_Interval + "：{2:0.###}±5" + "\n" + Resources.DataManager_lable_RepotNum + "：{4:0.##}",
                    //根据名称绑定集合数据
                    DataFieldX = "Data",
                    //根据名称绑定集合数据
                    DataFieldY = "Value",
                    StrokeThickness = 1,
                    StrokeColor = OxyColor.Parse("#009FC5"),
                    FillColor = OxyColor.Parse("#009FC5"),
                    BarWidth = 14
                };

                List<DataValue> dataViews = new List<DataValue>();
                // Bucketing runs on a worker thread; dataViews is read only after the await
                // completes.
                await Task.Run(() =>
                {
                    var sqlFromCap = data?.Where(d => d.IsEnhancedAlgorithm && !string.IsNullOrEmpty(d.EnhancedCapMean))?.ToList();
                    var sqlFromCapm = data?.Where(d => !d.IsEnhancedAlgorithm && !string.IsNullOrEmpty(d.CAPMedian)  && d.CAPMedian != "0")?.ToList();
                    List<int> ListData = new List<int>();
                    // int.Parse throws on a fractional or non-numeric value; the catch then
                    // reports it and the model is not published.
                    foreach (DataManagementview view in sqlFromCap)
                    {
                        ListData.Add(int.Parse(view.EnhancedCapMean) / 10 * 10 + 5);
                    }
                    foreach (DataManagementview view in sqlFromCapm)
                    {
                        ListData.Add(int.Parse(view.CAPMedian) / 10 * 10 + 5);
                    }
                    // Groups identical bucket centres in ascending order so the bars are listed
                    // left to right.
                    var yDate = from d in ListData
                                group d by d into g
                                orderby g.Key
                                select g;
                    foreach (var item in yDate)
                    {
                        // Counts each key again over the whole list, which gives the same number
                        // as the group's own size.
                        int value = ListData.Where(d => d == item.Key).Count();
                        dataViews.Add(new DataValue() { Data = item.Key, Value = value });
                    }
                });
                if (dataViews.Any())
                {
                    // 30 percent headroom above the tallest bar.
                    axisY.Maximum = dataViews.Max(d => d.Value) * 1.3;
                }
                line.ItemsSource = dataViews;
                model.Series.Add(line);
                // Published last, so the view only sees a complete model.
                CAPBarPlotModelSeries = model;
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }
        /// <summary>
        /// Builds the stiffness histogram. StiffnessMedianValue is read as a whole number in
        /// tenths, bucketed in steps of 10 and divided by 10 for the axis, so 73 and 77 both land
        /// at 7.5. The bars sit on a logarithmic axis up to 80. If bucketing throws, the error is
        /// shown and EBarPlotModelSeries keeps its previous model.
        /// </summary>
        private async void SetESeries(IEnumerable<DataManagementview> data)
        {
            PlotModel model = new PlotModel();
            model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
            LinearAxis axisY = new LinearAxis()
            {
                //从0开始
                Minimum = 0,
                //标题
                Title = Resources.DataManager_lable_RepotNum,
                //缩放禁用
                IsZoomEnabled = false,
                //位移禁用
                IsPanEnabled = false
            };
            //对数轴
            LogarithmicAxis axisX = new LogarithmicAxis()
            {
                Position = AxisPosition.Bottom,
                Title = "E",
                Minimum = 0,
                Maximum = 80,
                IsZoomEnabled = true,
                //位移禁用
                IsPanEnabled = false,
                AbsoluteMaximum = 80
            };
            model.Axes.Add(axisX);
            model.Axes.Add(axisY);
            LinearBarSeries line = new LinearBarSeries()
            {
                TrackerFormatString = Resources.DataManager_lable_Interval + "：{2:0.###}±0.5" + "\n" + Resources.DataManager_lable_RepotNum + "：{4:0.##}",
                //根据名称绑定集合数据
                DataFieldX = "Data",
                //根据名称绑定集合数据
                DataFieldY = "Value",
                StrokeThickness = 1,
                StrokeColor = OxyColor.Parse("#FF7F00"),
                FillColor = OxyColor.Parse("#FF7F00"),
                BarWidth = 13
            };
            List<DataValue> dataViews = new List<DataValue>();
            try
            {
            await Task.Run(() =>
            {
                var sqlFromValue = data?.Where(d => !string.IsNullOrEmpty(d.StiffnessMedianValue));
                List<double> ListData = new List<double>();
                foreach (DataManagementview view in sqlFromValue)
                {
                    // The integer arithmetic happens before the value is stored as a double: 73 /
                    // 10 * 10 + 5 = 75.
                    ListData.Add(int.Parse(view.StiffnessMedianValue) / 10 * 10 + 5);
                }
                var yDate = from d in ListData
                            group d by d into g
                            orderby g.Key
                            select g;
                foreach (var item in yDate)
                {
                    int value = ListData.Where(d => d == item.Key).Count();
                    // Dividing the bucket key by 10 converts it to the axis unit, so 75 becomes
                    // 7.5.
                    dataViews.Add(new DataValue() { Data = item.Key / 10, Value = value });
                }
            });
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
                return;
            }
            if (dataViews.Any())
            {
                // 30 percent headroom above the tallest bar.
                axisY.Maximum = dataViews.Max(d => d.Value) * 1.3;
            }
            line.ItemsSource = dataViews;
            model.Series.Add(line);
            EBarPlotModelSeries = model;
        }

        /// <summary>
        /// Builds a scatter of CAP against age. Age is the current year minus the birth year, so
        /// the birthday within the year is not considered. The CAP axis runs from the lowest value
        /// minus an eighth of the highest to the highest plus an eighth (200 and 320 give 160 to
        /// 360). The age axis runs to ten past the oldest patient.
        /// </summary>
        private void SetCAPAndYearSeries(IEnumerable<DataManagementview> data)
        {
            try
            {
                PlotModel model = new PlotModel();
                model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
                // The model is published before its axes and points are added.
                CAPAndAgePlotModelSeries = model;
                LinearAxis xAxis = new LinearAxis()
                {
                    Title = Resources.DataManager_lable_Age,
                    Position = AxisPosition.Bottom
                };
                var r = data.Select(d => (System.DateTime.Now.Year - Convert.ToDateTime(d.DateofBirth).Year));
                var max = r.Max() + 10;
                model.Axes.Add(xAxis);
                LinearAxis yAxis = new LinearAxis
                {
                    Title = "CAP[dB/m]",
                    Minimum = -1,
                };
                // Max and Min are taken over the value strings, and only the chosen strings are
                // parsed.
                double maxSitffness = double.Parse(data.Select(d => d.IsEnhancedAlgorithm ? d.EnhancedCapMean : d.CAPMedian).Max());
                double minSitffness = double.Parse(data.Select(d => d.IsEnhancedAlgorithm ? d.EnhancedCapMean : d.CAPMedian).Min());
                yAxis.Maximum = (maxSitffness) + (maxSitffness / 8);
                yAxis.Minimum = minSitffness - maxSitffness / 8;
                model.Axes.Add(yAxis);
                ScatterSeries scatterSeries = new ScatterSeries();
                scatterSeries.MarkerStroke = OxyColor.Parse("#304F7D");
                scatterSeries.MarkerFill = OxyColor.Parse("#304F7D");
                scatterSeries.MarkerType = MarkerType.Square;
                scatterSeries.Title = "CAP与年龄的关系";
                scatterSeries.Points.Add(new ScatterPoint(99, 0.7015950887937075));
                List<int> ListData = new List<int>();
                foreach (DataManagementview view in data)
                {
                    if (!string.IsNullOrEmpty(view.DateofBirth))
                    {
                        ListData.Add(System.DateTime.Now.Year - Convert.ToDateTime(view.DateofBirth).Year);
                        // Enhanced-algorithm exams plot EnhancedCapMean; all others plot
                        // CAPMedian.
                        if (view.IsEnhancedAlgorithm)
                        {
                            scatterSeries.Points.Add(new ScatterPoint(System.DateTime.Now.Year - Convert.ToDateTime(view.DateofBirth).Year, int.Parse(view.EnhancedCapMean)));
                        }
                        else
                        {
                            scatterSeries.Points.Add(new ScatterPoint(System.DateTime.Now.Year - Convert.ToDateTime(view.DateofBirth).Year, int.Parse(view.CAPMedian)));
                        }
                    }
                }
                model.Series.Add(scatterSeries);
                // Ages come only from rows that have a birth date.
                xAxis.Maximum = ListData.Max() + 10;
                ListData = null;
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }
        /// <summary>
        /// Builds a scatter of stiffness against age, with stiffness divided by 10 to match the
        /// axis unit. The axis bounds use an eighth of the scaled maximum as margin, so readings
        /// from 40 to 120 give 4 - 1.5 = 2.5 up to 12 + 1.5 = 13.5.
        /// </summary>
        private void SetEAndYearSeries(IEnumerable<DataManagementview> data)
        {
            try
            {
                PlotModel model = new PlotModel();
                model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
                EAndAgePlotModelSeries = model;
                LinearAxis xAxis = new LinearAxis()
                {
                    Title = "年龄:岁",
                    Position = AxisPosition.Bottom
                };
                model.Axes.Add(xAxis);
                LinearAxis yAxis = new LinearAxis
                {
                    Title = "E:kPa",
                    Minimum = -1
                };
                // Bounds are computed over all rows before any point is added.
                double maxSitffness = data.Select(d => double.Parse(d.StiffnessMedianValue)).Max();
                double minSitffness = data.Select(d => double.Parse(d.StiffnessMedianValue)).Min();
                yAxis.Maximum = (maxSitffness / 10 * 1) + ((maxSitffness / 10 * 1) / 8);
                yAxis.Minimum = (minSitffness / 10 * 1) - ((maxSitffness / 10 * 1) / 8);
                model.Axes.Add(yAxis);
                ScatterSeries ScatterSeries = new ScatterSeries();
                ScatterSeries.MarkerStroke = OxyColor.Parse("#304F7D");
                ScatterSeries.MarkerFill = OxyColor.Parse("#304F7D");
                ScatterSeries.MarkerType = MarkerType.Square;
                ScatterSeries.Title = "E与年龄的关系";
                foreach (DataManagementview view in data)
                {
                    // Rows missing a birth date or a stiffness value add no point.
                    if (!string.IsNullOrEmpty(view.DateofBirth) && !string.IsNullOrEmpty(view.StiffnessMedianValue))
                        ScatterSeries.Points.Add(new ScatterPoint(System.DateTime.Now.Year - Convert.ToDateTime(view.DateofBirth).Year, double.Parse(view.StiffnessMedianValue) / 10 * 1));
                }
                model.Series.Add(ScatterSeries);
            }
            catch (Exception e)
            {
                ShowErrorNotification(e);
            }
        }
        /// <summary>
        /// Builds the monthly count bars over the fifteen-month set. The layout matches the daily
        /// chart, but the date axis steps in months and is padded by a month on each side, and the
        /// tracker shows year and month.
        /// </summary>
        private async void SetYearLineSeries(IEnumerable<DataManagementview> data)
        {
            {
                try
                {
                    var Nearly15MonthData = data?.Where(d => d.Date > DateTime.Now.AddMonths(-15))?.ToList();
                    PlotModel model = new PlotModel();
                    DateTime start = System.DateTime.Now.AddMonths(-15);
                    DateTime end = System.DateTime.Now.AddMonths(0);
                    DateTimeAxis datetimeAxis = new DateTimeAxis
                    {
                        IsZoomEnabled = false,
                        IsPanEnabled = false,
                        MajorGridlineStyle = LineStyle.None,
                        MinorGridlineStyle = LineStyle.Dot,
                        Position = AxisPosition.Bottom,
                        Minimum = DateTimeAxis.ToDouble(start.AddMonths(-1)),
                        Maximum = DateTimeAxis.ToDouble(end.AddMonths(1)),
                        MinorIntervalType = DateTimeIntervalType.Months,
                        IntervalType = DateTimeIntervalType.Months,
                        StringFormat = "MMM \nyyyy",
                        Title = Resources.DataManager_lable_Time
                    };
                    model.Axes.Add(datetimeAxis);
                    model.PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);
                    LinearAxis linearAxisY = new LinearAxis
                    {
                        MajorGridlineStyle = LineStyle.None,
                        MinorGridlineStyle = LineStyle.Dot,
                        IsZoomEnabled = false,
                        IsPanEnabled = false,
                        Title = Resources.DataManager_lable_RepotNum
                    };
                    model.Axes.Add(linearAxisY);
                    LinearBarSeries lineSeries1 = new LinearBarSeries
                    {
                        FillColor = OxyColor.Parse("#5AA5C8"),
                        StrokeColor = OxyColor.Parse("#5AA5C8"),
                        StrokeThickness = 1,
                        Font = "Microsoft YaHei",
                        BarWidth = 30,
                        DataFieldX = "Date",
                        DataFieldY = "Value",
                        TextColor = OxyColor.Parse("#686868"),
                        TrackerFormatString = Resources.DataManager_lable_Time + "：{2:yyyy-MM}\n" + Resources.DataManager_lable_RepotNum + "：{4:0.##}"
                    };
                    model.Series.Add(lineSeries1);
                    var date = start;
                    Collection<DateValue> datad = new Collection<DateValue>();
                    await Task.Run(() =>
                    {
                        // Walks 16 consecutive months from fifteen months ago; months without
                        // exams get no bar.
                        for (int i = 0; i <= 15; i++)
                        {
                            var vg = Nearly15MonthData.Where(d => d.Date?.Month == date.Month && d.Date?.Year == date.Year).Count();
                            if (vg == 0)
                            {
                                date = date.AddMonths(1);
                                continue;
                            }
                            // Parsing the yyyy-MM text gives the first day of that month, so each
                            // bar sits at the start of its month.
                            datad.Add(new DateValue() { Date = Convert.ToDateTime(date.ToString("yyyy-MM")), Value = vg });
                            date = date.AddMonths(1);
                        }
                    });
                    if (datad.Any())
                    {
                        // 30 percent headroom above the busiest month.
                        linearAxisY.Maximum = datad.Max(d => d.Value) * 1.3;
                    }

                    lineSeries1.ItemsSource = datad;
                    Nearly15MonthModelSeries = model;
                }
                catch (Exception e)
                {
                    ShowErrorNotification(e);
                }
            }
        }

        /// <summary>
        /// Refills the nine-colour palette that the pie builders and updaters index with 0 to 8;
        /// Initial calls it before any pie is built.
        /// </summary>
        private void SetColor()
        {
            colors = new List<string>();
            colors.Add("#61A0A8");
            colors.Add("#D48265");
            colors.Add("#91C7AE");
            colors.Add("#2F4554");
            colors.Add("#CA8622");
            colors.Add("#BDA29A");
            colors.Add("#6E7074");
            colors.Add("#C23531");
            colors.Add("#749F83");
        }

        /// <summary>
        /// Number of days in the month of the given date, leap years included.
        /// </summary>
        public int GetDaysInMonth(DateTime dt)
        {
            return DateTime.DaysInMonth(dt.Year, dt.Month);
        }

        /// <summary>
        /// Maps an Exam into the row type used by the charts, turning each field into a string.
        /// Dates of birth and timestamps become yyyy-MM-dd text, and Date keeps only the day. Null
        /// fields, a null Patient or a null Worklist give null strings rather than errors.
        /// </summary>
        private DataManagementview ExamtoDataMV(Exam exam)
        {
            DataManagementview dm = new DataManagementview()
            {
                LastName = exam.LastName?.ToString(),
                DateofBirth = exam.DateOfBirth?.ToString("yyyy-MM-dd"),
                ApplyDeptName = exam.ApplyDept?.ToString(),
                WorklistUid = exam.WorklistUid?.ToString(),
                ESUID = exam.ESUID?.ToString(),
                FirstName = exam.DateOfBirth?.ToString("yyyy-MM-dd"),
                Gender = exam.Gender?.ToString(),
                Height = exam.Height?.ToString(),
                ExamUid = exam.ExamUID?.ToString(),
                Date = exam.Date?.Date,
                IsDeleted = exam.IsDeleted?.ToString(),
                ExamType = exam.ExamType?.ToString(),
                StiffnessMedianValue = exam.StiffnessMedianValue?.ToString(),
                CAPIQR = exam.CAPIQR?.ToString(),
                EnhancedCapMean = exam.EnhancedCapMean?.ToString(),
                DeviceSerialNumber = exam.DeviceSerialNumber?.ToString(),
                Timestamp = exam.Timestamp?.ToString("yyyy-MM-dd"),
                Source = exam.Source?.ToString(),
                Operator = exam.Operator?.ToString(),
                StiffnessIQRValue = exam.StiffnessIQRValue?.ToString(),
                CAPMedian = exam.CAPMedian?.ToString(),
                EnhancedCapSD = exam.EnhancedCapSD?.ToString(),
                Indication = exam.Indication?.ToString(),
                Code = exam.Code?.ToString(),
                Dspatientuid = exam.Patient?.DsPatientUid?.ToString(),
                HospitalcardNo = exam.Patient?.HospitalCardNo?.ToString(),
                AeraCode = exam.Patient?.AeraCode?.ToString(),
                AeraName = exam.Patient?.AeraName?.ToString(),
                Active = exam.Worklist?.Active?.ToString(),
                Origin = exam.Worklist?.Origin?.ToString(),
                Comment = exam.Comments?.ToString(),
            };
            return dm;
        }
    }
}
