/*
 * Wraps a PatientScoreViewModel as a list row. RecordID, DateTime, Age, Gender, DM and ScoreResult
 * are read through to the wrapped instance and return null when it is null. IsSelected and
 * ReportStatus are held on this object.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System;
using System.Collections.Generic;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class PatientScoreTempViewModel : BindableBase
    {
        PatientScoreViewModel patientScoreViewModel = new PatientScoreViewModel();
        public PatientScoreTempViewModel(PatientScoreViewModel patientScoreViewModel)
        {
            this.patientScoreViewModel = patientScoreViewModel;
            // ReportStatus is copied once, so later status changes on the wrapped instance are not
            // seen through this row.
            ReportStatus = patientScoreViewModel.ReportStatus;
        }

        private int? recordID;

        /// <summary>
        /// The getter reads only the wrapped instance, not recordID; DateTime, Age, Gender, DM and
        /// ScoreResult below follow the same pattern.
        /// </summary>
        public int? RecordID
        {
            get => patientScoreViewModel?.RecordID;
            set => SetProperty(ref recordID, value);
        }

        private DateTime? dateTime;

        public DateTime? DateTime
        {
            get => patientScoreViewModel?.DateTime;

            set => SetProperty(ref dateTime, value);
        }

        private int? age;

        public int? Age
        {
            get => patientScoreViewModel?.Age;

            set => SetProperty(ref age, value);
        }

        private Gender? gender;

        public Gender? Gender
        {
            get => patientScoreViewModel?.Gender;

            set => SetProperty(ref gender, value);
        }

        private bool? dm;

        public bool? DM
        {
            get => patientScoreViewModel?.DM;
            set => SetProperty(ref dm, value);
        }

        private List<KeyValue<ScoreIllustrateEnum, double>> scoreResult;

        public List<KeyValue<ScoreIllustrateEnum, double>> ScoreResult
        {
            get => patientScoreViewModel?.ScoreResult;

            set => SetProperty(ref scoreResult, value);
        }
        /// <summary>
        /// Selection state belongs to the row, not to the wrapped score.
        /// </summary>
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        private ReportStatus reportStatus;

        public ReportStatus ReportStatus
        {
            get => reportStatus;
            set => SetProperty(ref reportStatus, value);
        }
    }
}
