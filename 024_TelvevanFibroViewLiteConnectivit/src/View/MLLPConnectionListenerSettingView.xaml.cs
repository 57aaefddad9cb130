/*
 * Two editor views for an MLLP connection setting share one layout and one view model taken from
 * the service container. The listener view hides the message template selector and shows the
 * auto-ACK and ACK template controls, and the publisher view reverses that after the base
 * constructor has run. Content travels as serialized MLLPConnectionSetting text: loading copies
 * the stored fields into the view model, and saving builds a new setting from it.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using System.Linq;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    public class MLLPConnectionPublisherSettingView : MLLPConnectionListenerSettingView
    {
        public MLLPConnectionPublisherSettingView(IServiceContainer container) : base(container)
        {
            // The base constructor has already called SetVisible(false); this later call shows the
            // message template selector and hides the ACK controls.
            SetVisible(true);
        }
    }

        /// <summary>
        /// Interaction logic for MLLPConnectionListenerSettingView.xaml
        /// </summary>
        public partial class MLLPConnectionListenerSettingView : EditorView
    {
        private ViewModel.MLLPConnectionSettingViewModel _vm;

        public MLLPConnectionListenerSettingView(IServiceContainer container)
        {
            InitializeComponent();
            SetVisible(false);
            // The view model is resolved from the container, and Init then hands it this view.
            _vm = container.Resolve<ViewModel.MLLPConnectionSettingViewModel>();
            _vm.Init(this);
        }

        /// <summary>
        /// True shows the message template label and combo box and hides both ACK rows; false does
        /// the reverse. Hidden controls keep their layout space, so the rows do not collapse.
        /// </summary>
        protected void SetVisible(bool isVisible)
        {
            if (isVisible)
            {
                this.lbSelectedMessageTemplate.Visibility = System.Windows.Visibility.Visible;
                this.cbSelectedMessageTemplate.Visibility = System.Windows.Visibility.Visible;

                this.lbAutoACK.Visibility = System.Windows.Visibility.Hidden;
                this.cbAutoACK.Visibility = System.Windows.Visibility.Hidden;

                this.lbSelectedACKTemplate.Visibility = System.Windows.Visibility.Hidden;
                this.cbSelectedACKTemplate.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                this.lbSelectedMessageTemplate.Visibility = System.Windows.Visibility.Hidden;
                this.cbSelectedMessageTemplate.Visibility = System.Windows.Visibility.Hidden;

                this.lbAutoACK.Visibility = System.Windows.Visibility.Visible;
                this.cbAutoACK.Visibility = System.Windows.Visibility.Visible;

                this.lbSelectedACKTemplate.Visibility = System.Windows.Visibility.Visible;
                this.cbSelectedACKTemplate.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Apply connection string to UI if needed
        /// </summary>
        internal override object OnSetContentString(string obj)
        {
            var setting = this.Deserialize<MLLPConnectionSetting>(obj) ?? new MLLPConnectionSetting();
            if (setting != null)
            {
                _vm.Host = setting.Host;
                _vm.Port = setting.Port;
                _vm.MessageTemplateID = setting.MessageTemplateID;
                _vm.MessageFilterCondition = setting.MessageFilterCondition;
                _vm.AutoACK = setting.AutoACK;
                _vm.ACKTemplateID = setting.ACKTemplateID;
                _vm.SelectedEncoding = setting.ClientReceiveEncoding;
            }

            return _vm;
        }

        /// <summary>
        /// Get connectionstring from UI to store
        /// </summary>
        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // Besides the fields that loading sets, the saved setting also carries
                // SelectedACKTemplate, which OnSetContentString does not copy back into the view
                // model.
                MLLPConnectionSetting setting = new MLLPConnectionSetting()
                {
                    Host = _vm.Host,
                    Port = _vm.Port,
                    MessageTemplateID = _vm.MessageTemplateID,
                    MessageFilterCondition = _vm.MessageFilterCondition,
                    AutoACK = _vm.AutoACK,
                    ACKTemplateID = _vm.ACKTemplateID,
                    SelectedACKTemplate = _vm.SelectedACKTemplate,
                    ClientReceiveEncoding = _vm.SelectedEncoding,
                };
                return this.Serialize(setting);
            }
            // Without a view model there is nothing to serialize, so null is returned.
            return null;
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
