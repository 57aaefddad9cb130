/*
 * Sizes the historical exam chart to the available width. A width change computes how many exam
 * groups fit (MaxSize, at least 3), and reading Width clamps the exam count into Size between 3
 * and MaxSize. CalculateSelection runs on width and selection changes. It either shows every exam
 * with zoom 1 and panning off, or zooms horizontally by the exam count divided by Size and sets
 * SelectionStart and SelectionEnd, as fractions of the exam count, to a window that covers the
 * selected exam. The width and MaxSize fields are static, so all instances share them.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.SendMessage;
using Telvevan.FSConnect.Localization;
using log4net;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls.ChartView;


namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class HistoricalExamChartViewModel : ViewModelBase
    {
        /// <summary>
        /// Width budget per axis label and width reserved for the Y axis, both used by
        /// CalculateMaxSize; MinSize is the smallest number of groups shown.
        /// </summary>
        private const double LabelCalculateWidth = 80;
        private const double YAxisCalculateWidth = 60;
        private const int MinSize = 3;
        /// <summary>
        /// These fields are static, so a width set on any instance changes AvailableWidth and
        /// MaxSize for every instance.
        /// </summary>
        private static double _availableWidth;
        private static int _maxSize;
        private Collection<HistoricalExamViewModel> _historicalExams;
        private Collection<HistoricalExamViewModel> _y1AxisData;
        private Collection<HistoricalExamViewModel> _y2AxisData;
        private Collection<HistoricalExamViewModel> _y3AxisData;

        private ExamViewModel _selectedExam;
        /// <summary>
        /// 当前可视界面宽度
        /// </summary>
        public double AvailableWidth
        {
            get { return _availableWidth; }
            set
            {
                // Zero or negative widths are ignored but still raise PropertyChanged, and MaxSize
                // keeps its old value.
                if (value > 0)
                {
                    _availableWidth = value;
                    CalculateMaxSize();
                }
                OnPropertyChanged(nameof(AvailableWidth));
            }
        }
        /// <summary>
        /// 最大显示组数
        /// </summary>
        public int MaxSize
        {
            get { return _maxSize; }
            // Plain setter with no change notification.
            set { _maxSize = value; }
        }
        /// <summary>
        /// 初始显示组数
        /// </summary>
        public int Size { get; set; }

        private bool _showHistoricalExamChart;
        public bool IsHistoricalExamChartVisable
        {
            get
            {
                return _showHistoricalExamChart;
            }
            set
            {
                _showHistoricalExamChart = value;
                OnPropertyChanged(nameof(IsHistoricalExamChartVisable));
            }
        }
        private ChartPanZoomMode _chartPanZoomMode;

        public ChartPanZoomMode ChartPanZoomMode
        {
            get { return _chartPanZoomMode; }
            set
            {
                _chartPanZoomMode = value;
                OnPropertyChanged(nameof(ChartPanZoomMode));
            }
        }
        private Size _historicalExamsChartZoom;

        public Size HistoricalExamsChartZoom
        {
            get { return _historicalExamsChartZoom; }
            set
            {
                _historicalExamsChartZoom = value;
                OnPropertyChanged(nameof(HistoricalExamsChartZoom));
            }

        }
        public Collection<HistoricalExamViewModel> HistoricalExams
        {
            get { return _historicalExams; }
            set
            {
                _historicalExams = value;
                OnPropertyChanged(nameof(HistoricalExams));
            }
        }
        public Collection<HistoricalExamViewModel> Y1AxisData
        {
            get { return _y1AxisData; }
            set
            {
                _y1AxisData = value;
                OnPropertyChanged(nameof(Y1AxisData));
            }
        }
        public Collection<HistoricalExamViewModel> Y2AxisData
        {
            get { return _y2AxisData; }
            set
            {
                _y2AxisData = value;
                OnPropertyChanged(nameof(Y2AxisData));
            }
        }
        public Collection<HistoricalExamViewModel> Y3AxisData
        {
            get { return _y3AxisData; }
            set
            {
                _y3AxisData = value;
                OnPropertyChanged(nameof(Y3AxisData));
            }
        }
        private double _selectionStart;
        public double SelectionStart
        {
            get { return _selectionStart; }
            set
            {
                if (_selectionStart != value)
                {
                    _selectionStart = value;
                    OnPropertyChanged(nameof(SelectionStart));
                }
            }
        }
        private double _selectionEnd;
        public double SelectionEnd
        {
            get { return _selectionEnd; }
            set
            {
                if (_selectionEnd != value)
                {
                    _selectionEnd = value;
                    OnPropertyChanged(nameof(SelectionEnd));
                }
            }
        }
        public double Width
        {
            get
            {
                // Clamps the exam count into Size, e.g. 10 exams with MaxSize 6 give 6 and 2 exams
                // give 3. The getter returns AvailableWidth unchanged.
                var i = HistoricalExams.Count;
                if (i >= MaxSize)
                {
                    i = MaxSize;
                }
                if (i < 3)
                {
                    i = 3;
                }
                // CalculateSelection reads Width first just so that Size is up to date before it is
                // compared with the exam count.
                this.Size = i;
                return AvailableWidth;
            }
        }
        public ExamViewModel SelectedExam
        {
            get { return _selectedExam; }
            set
            {
                if (_selectedExam != value)
                {
                    _selectedExam = value;
                    // Selection is recalculated before SelectedExam is announced, so zoom and
                    // range are already updated when bindings react.
                    CalculateSelection();
                    OnPropertyChanged(nameof(SelectedExam));
                }
            }
        }
        public HistoricalExamChartViewModel(IServiceContainer container) : base(container)
        {
            // Starts with no pan/zoom and with empty collections, so Width and CalculateSelection
            // have a non-null list to count. Size stays 0 until Width is first read.
            ChartPanZoomMode = ChartPanZoomMode.None;
            HistoricalExams = new Collection<HistoricalExamViewModel>();
            Y1AxisData = new Collection<HistoricalExamViewModel>();
            Y2AxisData = new Collection<HistoricalExamViewModel>();
            Y3AxisData = new Collection<HistoricalExamViewModel>();
        }

        #region methods
        /// <summary>
        /// 每次 AvailableWidth 有改动时计算每屏能显示的图表组数，存入 MaxSize 属性
        /// </summary>
        private void CalculateMaxSize()
        {
            //取整数部分并最小值为3
            var labelCount = Convert.ToInt32(Math.Floor((AvailableWidth - YAxisCalculateWidth) / LabelCalculateWidth));
            // Example: width 600 gives floor((600 - 60) / 80) = floor(6.75) = 6 groups; width 200
            // gives 1, which is raised to MinSize 3.
            if (labelCount < MinSize)
            {
                MaxSize = MinSize;
            }
            else
            {
                MaxSize = labelCount;
            }
            // Selection depends on MaxSize through Size, so it is recomputed here; Width is then
            // re-announced so the view re-reads it.
            CalculateSelection();
            OnPropertyChanged(nameof(Width));
        }

        /// <summary>
        /// If SelectedExam is null or the exam is not in HistoricalExams, index is -1.
        /// </summary>
        private void CalculateSelection()
        {
            var selectedHistoricalExam = SelectedExam == null ? null : HistoricalExams.FirstOrDefault(x => x.ExamUID == SelectedExam.UID);
            var index = HistoricalExams.IndexOf(selectedHistoricalExam);
            var width = Width;
            // When every exam fits, the full range 0 to 1 is selected, zoom is 1 and panning is
            // off.
            if (HistoricalExams.Count <= Size)
            {
                ChartPanZoomMode = ChartPanZoomMode.None;
                HistoricalExamsChartZoom = new Size(1, 1);
                SelectionStart = 0;
                SelectionEnd = 1;
            }
            else
            {
                ChartPanZoomMode = ChartPanZoomMode.Horizontal;
                // Zoom is the exam count over the visible group count, e.g. 12 exams with Size 4
                // give a horizontal zoom of 3.
                HistoricalExamsChartZoom = new Size((double)HistoricalExams.Count / Size, 1);

                // The window starts at the selected exam unless that exam is within the last Size
                // exams, in which case the window is pinned to the last Size exams. With 12 exams
                // and Size 4, index 2 gives 2 to 6 and index 10 gives 8 to 12.
                var start = index < HistoricalExams.Count - Size ? index : HistoricalExams.Count - Size;
                var end = index < HistoricalExams.Count - Size ? index + Size : HistoricalExams.Count;
                // The window is converted to fractions of the count: 2 to 6 of 12 becomes about
                // 0.167 to 0.5, and 8 to 12 becomes about 0.667 to 1.
                SelectionStart = (double)start / HistoricalExams.Count;
                SelectionEnd = (double)end / HistoricalExams.Count;
            }
        }

        #endregion

    }
}
