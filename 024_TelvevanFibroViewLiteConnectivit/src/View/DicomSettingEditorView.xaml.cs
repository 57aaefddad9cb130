/*
 * Edits a DICOM connection setting through a view model resolved from the service container.
 * OnSetContentString copies host, port, AE titles, interval, modality, encoding and time filter
 * from a deserialized DicomSetting into it. OnGetContentString rebuilds a DicomSetting from the
 * same fields and serializes it. SetWorklistSettingVisible lets subclasses hide the interval
 * controls.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;
namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// DicomSettingEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class DicomSettingEditorView : EditorView
    {
        private DicomSettingEditorViewModel _vm;

        public DicomSettingEditorView(IServiceContainer container)
        {
            InitializeComponent();
            // Runs before the view model is resolved, so the interval controls start visible; a
            // subclass constructor runs after this one and can switch them off again.
            SetWorklistSettingVisible(false);
            _vm = container.Resolve<DicomSettingEditorViewModel>();
            _vm.Init(this);
        }

        /// <summary>
        /// Passing true collapses both the interval label and its numeric input; false makes both
        /// visible.
        /// </summary>
        protected void SetWorklistSettingVisible(bool isWorklistSettingVisible)
        {
            if (isWorklistSettingVisible)
            {
                this.lbInterval.Visibility = System.Windows.Visibility.Collapsed;
                this.numInterval.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.lbInterval.Visibility = System.Windows.Visibility.Visible;
                this.numInterval.Visibility = System.Windows.Visibility.Visible;
            }
        }

        internal override object OnSetContentString(string content)
        {
            // A null result from Deserialize is replaced by a new DicomSetting, so every view
            // model field gets either the stored value or that object's default.
            var setting = Deserialize<DicomSetting>(content) ?? new DicomSetting();

            if (setting != null)
            {
                _vm.Host = setting.Host;
                _vm.Port = setting.Port;
                _vm.ServerAET = setting.ServerAET;
                _vm.ClientAET = setting.ClientAET;
                _vm.Interval = setting.Interval;
                _vm.Modality = setting.Modality;
                // EncodingName and TimeFilter map to SelectedEncoding and SelectedFilter, so a
                // renamed field must be changed here and in OnGetContentString together.
                _vm.SelectedEncoding = setting.EncodingName;
                _vm.SelectedFilter = setting.TimeFilter;
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                var setting = new DicomSetting
                {
                    Host = _vm.Host,
                    Port = _vm.Port,
                    ServerAET = _vm.ServerAET,
                    ClientAET = _vm.ClientAET,
                    Interval = _vm.Interval,
                    Modality = _vm.Modality,
                    EncodingName = _vm.SelectedEncoding,
                    TimeFilter = _vm.SelectedFilter
                };

                return this.Serialize(setting);
            }

            return null;
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
