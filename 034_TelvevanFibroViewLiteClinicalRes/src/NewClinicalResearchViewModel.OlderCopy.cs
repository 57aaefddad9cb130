/*
 * Popup view model for entering a clinical study. The constructor calls Initialize, which puts a
 * new empty ClinicalStudy into Item, and Item's setter raises a change so bindings see the new
 * object.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using System.Collections.ObjectModel;

namespace Telvevan.FibroViewLite.ClinicalResearch
{
    public class NewClinicalResearchViewModel : PopupViewModel
    {
        public RelayCommand Create { get; set; }
        public RelayCommand Update { get; set; }
        public RelayCommand Cancel { get; set; }

        ClinicalStudy _item;

        public ObservableCollection<ApplicationSettings> Settings { get; set; }

        public ClinicalStudy Item
        {
            get { return _item; }
            set
            {
                _item = value; RaisePropertyChanged(() => Item);
            }
        }

        public NewClinicalResearchViewModel(IServiceContainer container) : base(container)
        {
            Initialize();
        }


        protected void Initialize()
        {
            Item = new ClinicalStudy();
        }
    }
}
