/*
 * Fetches exam, stiffness and CAP statistics from the reporting service and turns them into
 * Telerik chart points. Exam counts are summed per day, month or year as categorical points, and
 * stiffness and CAP values are binned into histograms as scatter points. A reload starts when the
 * view loads (on a background task), when an exam changes and when the service connects, and it
 * proceeds only while the service manager reports a connection. The fetches run one after another,
 * each chart is rebuilt only if its own fetch succeeded, and every new point collection is
 * assigned on the UI thread at ApplicationIdle priority. Building the exam chart also reconfigures
 * the view's horizontal axis, so it needs the view captured in OnViewLoaded.
 */
using log4net;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Resources;
using Telvevan.FibroViewLite.Desktop.View;
using Telvevan.FibroViewLite.SendMessage;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Telerik.Charting;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// 首页-快速统计视图、模型
    /// </summary>
    public class DashboardStatisticViewModel : ViewModelBase
    {
        private INotificationService _examNotificationService;
        private IReportingService _reportingService;
        private IServiceManager _serviceManager;
        /// <summary>
        /// Last fetched statistics. They are null until the first successful fetch, and a failed
        /// fetch keeps the previous value and leaves its chart as it was.
        /// </summary>
        private IEnumerable<double> _stiffnessStatisticsSource;
        private IEnumerable<ExamStatistic> _examStatisticsSource;
        private IEnumerable<double> _capStatisticsSource;
        /// <summary>
        /// Per-source in-progress flags; a fetch requested while its flag is set returns false at
        /// once instead of waiting.
        /// </summary>
        private bool _isLoadingCapStatistics;
        private bool _isLoadingExamStatistics;
        private bool _isLoadingStiffnessStatistics;
        /// <summary>
        /// Captured in OnViewLoaded by casting _view. SetExamReport writes to its examHAxis, so the
        /// exam chart can be built only after that cast has succeeded.
        /// </summary>
        private DashboardStatisticView _dashboardView;

        /// <summary>
        /// Besides OnViewLoaded, the charts reload when the service connects and when an exam
        /// changes.
        /// </summary>
        public DashboardStatisticViewModel(IServiceContainer container) : base(container)
        {
            _reportingService = container.Resolve<IReportingService>();
            _serviceManager = _container.Resolve<IServiceManager>();
            _examNotificationService = _container.Resolve<INotificationService>();
            _examNotificationService.OnExamChanged += OnExamChanged;
        }

       
        /// <summary>
        /// This is async void because it is an event handler; LoadInternal catches exceptions from
        /// the load and reports them.
        /// </summary>
        private async void OnExamChanged(object sender, ExamEventArgs e)
        {
            await LoadInternal();
        }

        /// <summary>
        /// These start as empty collections so the charts bind to a non-null source before the
        /// first load; each report later replaces the whole collection rather than editing it.
        /// </summary>
        private ObservableCollection<ScatterDataPoint> _stiffnessDataPoints = new ObservableCollection<ScatterDataPoint>();
        private ObservableCollection<ScatterDataPoint> _capDataPoints = new ObservableCollection<ScatterDataPoint>();
        private ObservableCollection<CategoricalDataPoint> _examDataPoints = new ObservableCollection<CategoricalDataPoint>();

        /// <summary>
        /// 硬度图数据源
        /// </summary>
        public ObservableCollection<ScatterDataPoint> StiffnessDataPoints
        {
            get
            {
                return _stiffnessDataPoints;
            }
            set
            {
                if (_stiffnessDataPoints != value)
                {
                    _stiffnessDataPoints = value;
                    RaisePropertyChanged(nameof(StiffnessDataPoints));
                }
            }
        }

        /// <summary>
        /// CAP 图数据源
        /// </summary>
        public ObservableCollection<ScatterDataPoint> CapDataPoints
        {
            get
            {
                return _capDataPoints;
            }
            set
            {
                if (_capDataPoints != value)
                {
                    _capDataPoints = value;
                    RaisePropertyChanged(nameof(CapDataPoints));
                }
            }
        }

        /// <summary>
        /// 检查视图数据源
        /// </summary>
        public ObservableCollection<CategoricalDataPoint> ExamDataPoints
        {
            get
            {
                return _examDataPoints;
            }
            set
            {
                if (_examDataPoints != value)
                {
                    _examDataPoints = value;
                    RaisePropertyChanged(nameof(ExamDataPoints));
                }
            }
        }

        private IEnumerable<EnumMemberViewModel> _examStatisticsIntervals;

        /// <summary>
        /// 检查统计统计图表的统计时间间隔
        /// </summary>
        public IEnumerable<EnumMemberViewModel> ExamStatisticsIntervals
        {
            get
            {
                return _examStatisticsIntervals ?? (_examStatisticsIntervals = EnumDataSource.FromType<ExamStatisticInterval>());
            }
        }

        /// <summary>
        /// Defaults to Date, the enum's first member, which is also the interval every full reload
        /// draws with.
        /// </summary>
        private ExamStatisticInterval _selectedExamStatisticsInterval;

        public ExamStatisticInterval SelectedExamStatiscsInterval
        {
            get
            {
                return _selectedExamStatisticsInterval;
            }
            set
            {
                if (_selectedExamStatisticsInterval != value)
                {
                    _selectedExamStatisticsInterval = value;
                    this.RaisePropertyChanged(nameof(SelectedExamStatiscsInterval));

                    // Redraws from the cached _examStatisticsSource without refetching. It is
                    // queued at ApplicationIdle so it runs after pending UI work, and it does
                    // nothing if no statistics have been fetched yet.
                    ExecuteOnUIThread(() => SetExamReport(this.SelectedExamStatiscsInterval), System.Windows.Threading.DispatcherPriority.ApplicationIdle
                    );
                }
            }
        }

       
        /// <summary>
        /// 快速统计条形图的时间间隔
        /// </summary>
        public enum ExamStatisticInterval
        {
            /// <summary>
            /// 日间隔
            /// </summary>
            [Description("日视图")]
            Date,

            /// <summary>
            /// 月间隔
            /// </summary>
            [Description("月视图")]
            Month,

            /// <summary>
            /// 年间隔
            /// </summary>
            [Description("年视图")]
            Year
        }
        /// <summary>
        /// 当页面已经加载时触发
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            _dashboardView = _view as DashboardStatisticView;
            // LoadInternal runs on a thread-pool task and is not awaited here. StartNew returns a
            // task wrapping LoadInternal's task, so its errors are handled only inside
            // LoadInternal.
            Task.Factory.StartNew(LoadInternal);
         
        }

        /// <summary>
        /// Guards a full reload: a request that arrives while one is running is dropped, not
        /// queued, so a later trigger is needed to pick up changes made meanwhile.
        /// </summary>
        private bool _isLoading;

        private async Task LoadStatisticsAndSetReportsAsync()
        {
            if (!_isLoading)
            {
                _isLoading = true;
                if (await LoadExamStatisticsAsync())
                {
                    // The first exam chart after a reload always uses the daily interval.
                    ExecuteOnUIThread(() => SetExamReport(ExamStatisticInterval.Date), System.Windows.Threading.DispatcherPriority.ApplicationIdle
                    );

                }

                // Fetches are awaited in sequence. The Load methods catch service errors and
                // return false, so a failed fetch skips only its own chart and the flag is still
                // cleared at the end.
                if (await LoadStiffnessAsync())
                {
                    SetStiffnessReport();
                }

                if (await LoadCapStatisticsAsync())
                {
                    SetCapReport();
                }
                _isLoading = false;
            }  
        }

        /// <summary>
        /// 获取CAP统计
        /// </summary>
        private async Task<bool> LoadCapStatisticsAsync()
        {
            // Returns false both when a CAP fetch is already running and when the service call
            // throws; only a completed call replaces _capStatisticsSource. The finally block
            // clears the flag on both the success and the failure path.
            if (!_isLoadingCapStatistics)
            {
                try
                {
                    _isLoadingCapStatistics = true;
                    _capStatisticsSource = await _reportingService.GetCapStatistics();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    _isLoadingCapStatistics = false;
                }
            }
            return false;
        }
        #region Private
        /// <summary>
        /// 获取硬度统计
        /// </summary>
        private async Task<bool> LoadStiffnessAsync()
        {
            // Same pattern as LoadCapStatisticsAsync, for the stiffness values.
            if (!_isLoadingStiffnessStatistics)
            {
                try
                {
                    _isLoadingStiffnessStatistics = true;
                    _stiffnessStatisticsSource = await _reportingService.GetStiffnessStatistics();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    _isLoadingStiffnessStatistics = false;
                }
            }
            return false;
        }
        /// <summary>
        /// 获取检查统计
        /// </summary>
        private async Task<bool> LoadExamStatisticsAsync()
        {
            // Same pattern again; the result also feeds later redraws triggered by changing the
            // interval.
            if (!_isLoadingExamStatistics)
            {
                try
                {
                    _isLoadingExamStatistics = true;
                    _examStatisticsSource = await _reportingService.GetExamStatistics();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    _isLoadingExamStatistics = false;
                }
            }
            return false;
        }

        /// <summary>
        /// 设置检查统计图的 DataPoints
        /// </summary>
        public void SetExamReport(ExamStatisticInterval interval)
        {

            // Without fetched statistics, neither the axis nor the points change.
            if (_examStatisticsSource != null)
            {
                IEnumerable<IGrouping<DateTime, ExamStatistic>> group;
                switch (interval)
                {
                    case ExamStatisticInterval.Month:
                        // Every date in a month maps to the first of that month, so all exams in
                        // that month share one bar; the labels show a two-digit year and the
                        // month.
                        group = _examStatisticsSource.GroupBy(es => new DateTime(es.ExamDate.Year, es.ExamDate.Month, 1));
                        _dashboardView.examHAxis.DateTimeComponent = DateTimeComponent.Month;
                        _dashboardView.examHAxis.LabelFitMode = AxisLabelFitMode.MultiLine;
                        _dashboardView.examHAxis.LabelFormat = "yy-MM";
                        break;
                    case ExamStatisticInterval.Year:
                        group = _examStatisticsSource.GroupBy(es => new DateTime(es.ExamDate.Year, 1, 1));
                        _dashboardView.examHAxis.DateTimeComponent = DateTimeComponent.Year;
                        _dashboardView.examHAxis.LabelFitMode = AxisLabelFitMode.None;
                        _dashboardView.examHAxis.LabelFormat = "yyyy";
                        break;
                    case ExamStatisticInterval.Date:
                    default:
                        // Groups on the full ExamDate value, so entries share a bar only when
                        // their ExamDate values are equal, time part included. Interval values
                        // outside the three cases also fall back here.
                        group = _examStatisticsSource.GroupBy(es => es.ExamDate);
                        _dashboardView.examHAxis.DateTimeComponent = DateTimeComponent.Date;
                        _dashboardView.examHAxis.LabelFitMode = AxisLabelFitMode.Rotate;
                        _dashboardView.examHAxis.LabelFormat = "yy-MM-dd";
                        break;
                }

                // Each bar is the sum of ExamCount over its group, e.g. entries with counts 2, 0
                // and 5 give 7. The query is deferred and enumerated only when the collection is
                // built inside the UI-thread callback.
                var dataPoints = group.Select(g => new CategoricalDataPoint()
                {
                    Category = g.Key,
                    Value = (double)g.Sum(e => e.ExamCount)
                });

                ExecuteOnUIThread(() => this.ExamDataPoints = new ObservableCollection<CategoricalDataPoint>(dataPoints),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

        }

        /// <summary>
        /// 设置 CAP 统计图的 DataPoints
        /// </summary>
        private void SetCapReport()
        {
            if (_capStatisticsSource != null)
            {
                // Bins CAP values to the nearest whole number using Math.Round's default
                // round-half-to-even rule, so 250.5 lands at 250 and 251.5 at 252. Each point's Y
                // value is how many values fell in that bin.
                var dataPoints = _capStatisticsSource.GroupBy(cap => Math.Round(cap)).Select(g => new ScatterDataPoint()
                {
                    Label = g.Key,
                    XValue = g.Key,
                    YValue = (double)g.Count()
                });

                ExecuteOnUIThread(() => this.CapDataPoints = new ObservableCollection<ScatterDataPoint>(dataPoints),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// 设置 Stiffness 统计图的 DataPoints
        /// </summary>
        private void SetStiffnessReport()
        {
            if (_stiffnessStatisticsSource != null)
            {
                // Bins stiffness to one decimal place, e.g. 6.36 and 6.44 both land at 6.4 and
                // give a count of 2 there. Label and XValue both hold the bin value.
                var dataPoints = _stiffnessStatisticsSource.GroupBy(stiffness => Math.Round(stiffness,1)).Select(g => new ScatterDataPoint()
                {
                    Label = g.Key,
                    XValue = g.Key,
                    YValue = (double)g.Count()
                });

                ExecuteOnUIThread(() => this.StiffnessDataPoints = new ObservableCollection<ScatterDataPoint>(dataPoints),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);


            }

        }

        protected override async void OnServiceConnected(object sender, EventArgs e)
        {
            await LoadInternal();
        }

        private async Task LoadInternal()
        {
            try
            {
                // While disconnected, nothing is fetched and the charts keep their last points.
                if (_serviceManager.IsConnected)
                {
                    await LoadStatisticsAndSetReportsAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors from the load are shown to the user instead of propagating, which also
                // covers the async void callers.
                ShowErrorMessage(ex);
            }
        }
        #endregion
    }
}
