/*
 * Wraps a ScoreIllustrate record for binding. The descriptive properties read straight from the
 * wrapped object, while IsChecked and IsEnabled are state kept by the view model itself. Both
 * kinds raise change notifications through SetProperty.
 */
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ScoreIllustrateViewModel : BindableBase
    {
        private int? id;   
        private string name;  
        private string introduce;
        private string calculationPublicity;
        private string notes;
        private DateTime? createTime;
        private bool isChecked;
        /// <summary>
        /// May be null. Every data getter reads it through ?., so a null record yields null for
        /// each field instead of throwing.
        /// </summary>
        private readonly ScoreIllustrate scoreIllustrate;

        public ScoreIllustrateViewModel(ScoreIllustrate scoreIllustrate)
        {
            this.scoreIllustrate = scoreIllustrate;
        }

        /// <summary>
        /// Reads the wrapped record on each access, so a change made to that record is seen the
        /// next time a binding reads this property.
        /// </summary>
        public int? ID
        {
            get
            {
                return scoreIllustrate?.ID;
            }
            set
            {
                SetProperty(ref id, value);
            }
        }

        public string Name
        {
            get
            {
                return scoreIllustrate?.Name;
            }
            set
            {
                SetProperty(ref name, value);
            }
        }

        public string Introduce
        {
            get
            {
                return scoreIllustrate?.Introduce;
            }
            set
            {
                SetProperty(ref introduce, value);
            }
        }

        public string CalculationPublicity
        {
            get
            {
                return scoreIllustrate?.CalculationPublicity;
            }

            set
            {
                SetProperty(ref calculationPublicity, value);
            }
        }

        public string Notes
        {
            get
            {
                return scoreIllustrate?.Notes;
            }
            set
            {
                SetProperty(ref notes, value);
            }
        }

        public DateTime? CreateTime
        {
            get
            {
                return scoreIllustrate?.CreateTime;
            }
            set
            {
                SetProperty(ref createTime, value);
            }
        }
        
        /// <summary>
        /// Held only in this view model and not in the record, so the checked state is not kept
        /// when a new wrapper is created for the same record.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                SetProperty(ref isChecked, value);
            }
        }

        private bool isEnabled;

        public bool IsEnabled { get => isEnabled; set => SetProperty(ref isEnabled, value); }
    }
}
