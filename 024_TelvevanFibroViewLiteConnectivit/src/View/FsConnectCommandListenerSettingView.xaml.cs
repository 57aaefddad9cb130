/*
 * Edits an FsConnect command listener setting with two fields, report format and message type.
 * They are copied from a deserialized setting into the injected view model's selections and
 * serialized back from them. Save raises the saved event without any validation step.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// FsConnectCommandListenerSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class FsConnectCommandListenerSettingView : EditorView
    {
        private FsConnectCommandListenerSettingViewModel _vm;

        public FsConnectCommandListenerSettingView(FsConnectCommandListenerSettingViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RaiseOnSaved();
        }

        internal override object OnSetContentString(string content)
        {
            // A null deserialization result falls back to a new setting, which resets both
            // selections to its defaults.
            var setting = this.Deserialize<FsConnectCommandListenerSetting>(content) ?? new FsConnectCommandListenerSetting();

            if (setting != null)
            {
                _vm.SelectedReportFormat = setting.Format;
                _vm.SelectedMessageType = setting.MessageType;
            }

            return _vm;
        }

        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // Both values come from the current selections, so whatever the two selectors hold
                // at this moment is what gets stored.
                var setting = new FsConnectCommandListenerSetting
                {
                    Format = _vm.SelectedReportFormat,
                    MessageType = _vm.SelectedMessageType
                };

                return this.Serialize(setting);
            }

            return null;
        }
    }
}
