/*
 * Editor for IBM MQ connection settings. `OnSetContentString` reads a JSON `IBMMQSetting` into the
 * view model, and `OnGetContentString` serializes the view model back into one, turning the
 * message-queue type between its enum name and a string. The interval controls are hidden here;
 * `SetIntervalVisible` lets a derived editor show them. Save raises the base saved notification.
 */
using System.Windows;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// IbmMqConnectionNewEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class IbmMqConnectionNewEditorView : EditorView
    {
        private IbmMqConnectionEditorNewViewModel _vm;
        public IbmMqConnectionNewEditorView(IServiceContainer container)
        {
            InitializeComponent();
            // Must run after `InitializeComponent`, because `lbInterval` and `numInterval` are
            // created there. `Interval` is still loaded and saved while hidden.
            SetIntervalVisible(false);

            _vm = container.Resolve<IbmMqConnectionEditorNewViewModel>();
            _vm.Init(this);
        }

        /// <summary>
        /// Toggles the interval label and input together, between `Visible` and `Collapsed`, so
        /// hidden controls take no layout space.
        /// </summary>
        protected void SetIntervalVisible(bool isVisible)
        {
            if (isVisible)
            {
                lbInterval.Visibility = Visibility.Visible;
                numInterval.Visibility = Visibility.Visible;
            }
            else
            {
                lbInterval.Visibility = Visibility.Collapsed;
                numInterval.Visibility = Visibility.Collapsed;
            }
        }

        internal override object OnSetContentString(string obj)
        {
            // Missing or unreadable text falls back to a default setting, so all properties below
            // are assigned.
            var json = Deserialize<IBMMQSetting>(obj) ?? new IBMMQSetting();
            if (json != null)
            {
                _vm.Host = json.Host;
                _vm.Port = json.Port;
                _vm.CCSID = json.CCSID;
                _vm.Channel = json.Channel;
                _vm.QueueManager = json.QueueManager;
                _vm.User = json.User;
                _vm.Password = json.Password;
                _vm.Interval = json.Interval;
                _vm.QueueName = json.QueueName;
                _vm.OpenOptions = json.OpenOptions;
                // The enum is kept as its name, for example a member name of `MQType`, so the view
                // model can bind it as text.
                _vm.SelectedType = json.MQType.ToString();
                _vm.WaitInternal = json.WaitInternal;

            }
            // Returns the same view model instance, refreshed.
            return _vm;
        }


        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                // `SelectedType` must hold an `MQType` name (matched case-sensitively) or a
                // number; otherwise `Enum.Parse` throws and no text is produced.
                var json = new IBMMQSetting
                {
                    Host = _vm.Host,
                    Port = _vm.Port,
                    CCSID = _vm.CCSID,
                    Channel = _vm.Channel,
                    QueueManager = _vm.QueueManager,
                    User = _vm.User,
                    Password = _vm.Password,
                    Interval = _vm.Interval,
                    QueueName = _vm.QueueName,
                    OpenOptions = _vm.OpenOptions,
                    MQType = (MQType)System.Enum.Parse(typeof(MQType), _vm.SelectedType),
                    WaitInternal = _vm.WaitInternal,

                };
                return Serialize(json);
            }
            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }
    }
}
