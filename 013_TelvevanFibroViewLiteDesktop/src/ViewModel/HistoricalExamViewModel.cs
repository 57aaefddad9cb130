/*
 * Serves one row in a list of a patient's earlier exams, holding its median measurements as plain
 * settable values. It adds display text and flags derived from them. The row marks itself as
 * current by comparing its exam UID with the owning detail view model's selected exam.
 */
namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    using Telvevan.Core;
    using Telvevan.Core.Presentation;
    using System;

    public class HistoricalExamViewModel : ViewModelBase
    {
        private readonly ExamReportDetailViewModel _examReportDetailViewModel;

        public HistoricalExamViewModel Self => this;

        public string ExamUID { get; set; }

        public string PatientID { get; set; }

        public DateTimeOffset? Date { get; set; }

        public int CAPMedian { get; set; }

        public double StiffnessMedian { get; set; }

        public double SpleenStiffnessMedian { get; set; }

        /// <summary>
        /// A zero median reads as "-", so a CAPMedian of 0 shows "-" and 250 shows "250"; the two
        /// stiffness texts follow the same rule.
        /// </summary>
        public string CAPMedianText => this.CAPMedian == 0 ? "-" : this.CAPMedian.ToString();

        public string StiffnessMedianText => this.StiffnessMedian == 0 ? "-" : this.StiffnessMedian.ToString();

        public string SpleenStiffnessMedianText => this.SpleenStiffnessMedian == 0 ? "-" : this.SpleenStiffnessMedian.ToString();

        /// <summary>
        /// The value is recomputed on every read; false when nothing is selected, unless ExamUID is
        /// also null.
        /// </summary>
        public bool IsCurrent => this._examReportDetailViewModel.SelectedExam?.UID == this.ExamUID;

        /// <summary>
        /// An exam counts as a spleen exam only when its spleen stiffness median is non-zero.
        /// </summary>
        public bool IsSpleenExam => this.SpleenStiffnessMedian == 0 ? false : true;

        public HistoricalExamViewModel(IServiceContainer container, ExamReportDetailViewModel examReportDetailViewModel) : base(container)
        {
            this._examReportDetailViewModel = examReportDetailViewModel;
        }
    }
}
