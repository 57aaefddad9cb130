/*
 * Dialog for choosing a report publish format; OK hands the chosen ReportPublishFormat back
 * through the dialog payload and closes with true, while Cancel closes with false.
 */
using Telvevan.Core;
using Telvevan.Core.Enums;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ChoseExportFormartViewModel : ViewModelBase
    {
        ReportPublishFormat reportPublishFormat;

        /// <summary>
        /// Raises the change notification on every set, even when the value is unchanged.
        /// </summary>
        public Telvevan.Core.Enums.ReportPublishFormat ReportPublishFormat { get => reportPublishFormat; set { reportPublishFormat = value;RaisePropertyChanged(nameof(ReportPublishFormat)); } }

        public RelayCommand<string> OKCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }

        public ChoseExportFormartViewModel(IServiceContainer container) : base(container)
        {
            OKCommand = new RelayCommand<string>(OK);
            CancelCommand = new RelayCommand(Cancel);
        }

        void Cancel()
        {
            ViewContainer?.Close(false);
        }

        void OK(string obj)
        {
            // The payload is set before closing, so the caller can read the choice once the dialog
            // returns true.
            ViewContainer.Payload = this.ReportPublishFormat;
            ViewContainer?.Close(true);
        }
    }
}
