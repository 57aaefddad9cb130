/*
 * Shows how one patient's results have changed over time. An ExamViewModel payload becomes
 * SelectedExam, and each assignment rebuilds a HistoricalExamChartViewModel from all the patient's
 * exams in date order. Each exam goes into the full list and into the CAP, liver stiffness and
 * spleen stiffness series for which it has a non-zero value. The chart is attached to the selected
 * exam only if that exam has none yet.
 */
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    using Core.Data;
    using Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using System;
    using System.Linq;

    public class ExamTrendViewModel : PopupViewModel
    {
        private ExamViewModel _selectedExam;

        private IExamService _examService;

        public ExamTrendViewModel(IServiceContainer container) : base(container)
        {
            this._examService = container.Resolve<IExamService>();
            // Kept so each HistoricalExamViewModel can get its own ExamReportDetailViewModel.
            this.Container = container;
        }

        protected override void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);
            if (payload != null)
            {
                // A payload that is not an ExamViewModel leaves the current selection unchanged.
                var examVm = payload as ExamViewModel;
                if (examVm != null)
                {
                    this.SelectedExam = examVm;
                }
            }
        }

        public ExamViewModel SelectedExam
        {
            get
            {
                return _selectedExam;
            }
            set
            {
                this.SetProperty(ref _selectedExam, value);
                // The rebuild runs on every assignment, including a null or unchanged value. It is
                // async void, so the setter returns before the history has loaded.
                SetHistoricalExamsChartData();
            }
        }

        /// <summary>
        /// Gets the container.
        /// </summary>
        /// <value>
        /// The container.
        /// </value>
        public IServiceContainer Container { get; }

        /// <summary>
        /// 设置当前患者历史检查的数据
        /// </summary> 
        private async void SetHistoricalExamsChartData()
        {
            try
            {
                var chartViewModel = new HistoricalExamChartViewModel(this._container);
                var selectedExam = this.SelectedExam;
                if (selectedExam != null)
                {
                    var exam = selectedExam.GetExam();
                    // Without a PatientId, the chart stays empty but is still assigned, with
                    // visibility off.
                    if (exam.PatientId != null)
                    {
                        var historicalExams =
                            await this._examService.GetHistoricalExamsByPatient(exam.PatientId);
                        foreach (var item in historicalExams.OrderBy(x => x.Date))
                        {
                            var historicalExam = new HistoricalExamViewModel(this._container, new ExamReportDetailViewModel(this.Container))
                                          {
                                              ExamUID = item.ExamUID,
                                              Date = item.Date != null ? item.Date.Value.ToLocalTime() : new DateTimeOffset(),
                                              PatientID = item.PatientId,
                                              CAPMedian = item.CAP == null ? 0 : item.CAP.Value,
                                              StiffnessMedian =
                                                  item.StiffnessMedian == null ? 0 : item.StiffnessMedian.Value
                                          };
                            // For a spleen exam the stiffness moves to the spleen series and CAP
                            // is zeroed. For example, a stiffness of 20 gives
                            // SpleenStiffnessMedian 20 with CAP and liver stiffness 0, so the exam
                            // is plotted only on Y3.
                            if (item.ExamType == ExamType.WaistSpleenExam)
                            {
                                historicalExam.CAPMedian = 0;
                                historicalExam.SpleenStiffnessMedian = historicalExam.StiffnessMedian;
                                historicalExam.StiffnessMedian = 0;
                            }

                            chartViewModel.HistoricalExams.Add(historicalExam);

                            // Every exam goes into HistoricalExams, but each series gets only
                            // exams whose value for it is non-zero.
                            if (historicalExam.CAPMedian != 0)
                            {
                                chartViewModel.Y1AxisData.Add(historicalExam);
                            }

                            if (historicalExam.StiffnessMedian != 0)
                            {
                                chartViewModel.Y2AxisData.Add(historicalExam);
                            }

                            if (historicalExam.SpleenStiffnessMedian != 0)
                            {
                                chartViewModel.Y3AxisData.Add(historicalExam);
                            }
                        }
                    }

                    chartViewModel.SelectedExam = selectedExam;
                    // The chart is shown only when the patient has at least two exams.
                    chartViewModel.IsHistoricalExamChartVisable = chartViewModel?.HistoricalExams.Count > 1;

                    // An exam that already has a chart keeps it, and the chart built here is
                    // discarded.
                    if (selectedExam.ChartViewModel == null)
                    {
                        selectedExam.ChartViewModel = chartViewModel;
                    }
                }

                // Re-raised so bindings re-read SelectedExam and any chart that was just attached.
                this.RaisePropertyChanged("SelectedExam");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the view keeps whatever chart it had before.
                this._log.Error(ex);
            }
        }
    }
}
