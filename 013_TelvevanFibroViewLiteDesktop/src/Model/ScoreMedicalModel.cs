/*
 * Models a medical score and its recorded results for binding. ScoreMedicalModel describes one
 * score with its list of ScoreMedicalValueModel entries and one selected entry, and each
 * ScoreMedicalValueModel holds one result with its patient, time and notes. All properties go
 * through the base class's SetProperty, except ScoreMedicalModel.IsChecked, which raises its
 * notification by hand. The selected entry is set only once, in the constructor, from the entries'
 * IsSelected flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.Model
{
    public class ScoreMedicalModel : BindableBase
    {
        private int id;
        public int ID
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        private int patientId;
        public int PatientID
        {
            get { return patientId; }
            set { SetProperty(ref patientId, value); }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        private string unit;
        public string Unit
        {
            get { return unit; }
            set { SetProperty(ref unit, value); }
        }

        private DateTime createTime;
        public DateTime CreateTime
        {
            get { return createTime; }
            set { SetProperty(ref createTime, value); }
        }

        private string notes;
        /// <summary>
        /// 简述
        /// </summary>
        public string Notes
        {
            get { return notes; }
            set { SetProperty(ref notes, value); }
        }

        private string introduce;
        /// <summary>
        /// 简述
        /// </summary>
        public string Introduce
        {
            get { return introduce; }
            set { SetProperty(ref introduce, value); }
        }

        /// <summary>
        /// Changing an item's IsSelected later does not update this property, and setting this
        /// property does not change any item's IsSelected.
        /// </summary>
        private ScoreMedicalValueModel selectedScoreMedicalValueModel;
        public ScoreMedicalValueModel SelectedScoreMedicalValueModel
        {
            get { return selectedScoreMedicalValueModel; }
            set { SetProperty(ref selectedScoreMedicalValueModel, value); }
        }

        /// <summary>
        /// This is a plain List, so adding or removing items is not reported. Only assigning a
        /// whole new list goes through SetProperty.
        /// </summary>
        private List<ScoreMedicalValueModel> scoreMedicalValueModels;

        public List<ScoreMedicalValueModel> ScoreMedicalValueModels
        {
            get { return scoreMedicalValueModels; }
            set { SetProperty(ref scoreMedicalValueModels, value); }
        }

        public ScoreMedicalModel()
        {
            // The backing list is still null when the constructor runs, so ?. makes this null.
            // Assigning ScoreMedicalValueModels afterwards does not recompute the selection.
            SelectedScoreMedicalValueModel = ScoreMedicalValueModels?.Where(s => s.IsSelected).FirstOrDefault();
        }

        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Assigns the value and raises the IsChecked notification on every set, including
                // a set to the same value.
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }
    }

    /// <summary>
    /// Holds one result of a score for a patient. IsSelected is the flag that ScoreMedicalModel's
    /// constructor searches for.
    /// </summary>
    public class ScoreMedicalValueModel : BindableBase
    {
        private int id;
        public int ID
        {
            get { return id; }
            set { SetProperty(ref id, value); }
        }

        private int medicalIllustrateID;
        public int MedicalIllustrateID
        {
            get { return medicalIllustrateID; }
            set { SetProperty(ref medicalIllustrateID, value); }
        
        }

        private int patientID;
        public int PatientID
        {
            get { return patientID; }
            set { SetProperty(ref patientID, value); }
        }


        /// <summary>
        /// Stored as a plain double, so there is no null state for a missing result; it defaults to
        /// 0.
        /// </summary>
        private double result;
        public double Result
        {
            get { return result; }
            set { SetProperty(ref result, value); }
        }


        private string notes;
        public string Notes
        {
            get { return notes; }
            set { SetProperty(ref notes, value); }
        }

        private DateTime createTime;
        public DateTime CreateTime
        {
            get { return createTime; }
            set { SetProperty(ref createTime, value); }
        }
        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }


        private readonly Core.IServiceContainer container;

        public ScoreMedicalValueModel()
        {
        }
    }
}
