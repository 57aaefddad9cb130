/*
 * View model for a command listener setting that offers two fixed choice lists, report formats and
 * message type names taken from CommandType, and holds the selected entry of each. Both lists are
 * filled once in the constructor; the two selection properties raise PropertyChanged so bound
 * pickers stay in step with the view model.
 */
using System.Collections.Generic;
using Telvevan.Core;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// fs connect command listener setting view model
    /// </summary>
    public class FsConnectCommandListenerSettingViewModel : ViewModelBase
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="container"></param>
        public FsConnectCommandListenerSettingViewModel(IServiceContainer container) : base(container)
        {
            // Fixed list of format strings shown as the selectable report formats; as a plain
            // List, later adds or removes do not notify bound controls.
            ReportFormats = new List<string>()
            {
                "PDF","JEPG"
            };
            // Each entry is the enum member name produced by ToString, so SelectedMessageType
            // holds a name such as "PreviewReport" rather than a CommandType value.
            MessageTypes = new List<string>()
            {
                CommandType.CreateNewReport.ToString(),
                CommandType.PreviewReport.ToString(),
                CommandType.GetEquipmentParameters.ToString(),
                CommandType.IsShowPatientInfoInReport.ToString(),
                CommandType.ShowDeviceAndOperator.ToString(),
                CommandType.IsEnableShowFatigueWarningInReport.ToString(),
                CommandType.IsShowFatigueWarning.ToString(),
                CommandType.ShowCartAndHospital.ToString(),
                CommandType.IsShowTechQuality.ToString(),
                CommandType.IsShowMeasurementInProgress.ToString(),
                CommandType.IsShowQrCode.ToString(),
            };
        }
        private string _selectedReportFormat;
        /// <summary>
        /// selected report format
        /// </summary>
        public string SelectedReportFormat
        {
            get { return _selectedReportFormat; }
            set
            {
                // Assigning the current value again raises no notification, which avoids redundant
                // binding updates.
                if (_selectedReportFormat != value)
                {
                    _selectedReportFormat = value;
                    // The string must match the property name exactly, or bindings on
                    // SelectedMessageType are not refreshed.
                    RaisePropertyChanged("SelectedReportFormat");
                }
            }
        }
        private string _selectedMessageType;
        /// <summary>
        /// selected message type
        /// </summary>
        public string SelectedMessageType
        {
            get { return _selectedMessageType; }
            set
            {
                if (_selectedMessageType != value)
                {
                    _selectedMessageType = value;
                    RaisePropertyChanged("SelectedMessageType");
                }
            }
        }
        /// <summary>
        /// report formats
        /// </summary>
        public List<string> ReportFormats { get; set; }

        /// <summary>
        /// message type
        /// </summary>
        public List<string> MessageTypes { get; set; }
    }
}
