/*
 * Editor view for an IBM MQ connection setting that moves data between a serialized
 * IbmMqConnectionSetting string and a view model resolved from the service container.
 * OnSetContentString deserializes the string and copies each field into the view model.
 * OnGetContentString copies the fields back into a new setting and serializes it. The interval
 * controls start hidden, and a derived view can show them. The Save button raises the base class
 * saved notification.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// IbmMqConnectionEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class IbmMqConnectionEditorView : EditorView
    {
        IbmMqConnectionEditorViewModel _vm;
        public IbmMqConnectionEditorView(IServiceContainer container)
        {
            InitializeComponent();
            // Interval controls are collapsed by default; a derived editor re-enables them by
            // calling SetIntervalVisible(true) after this constructor has run.
            SetIntervalVisible(false);
            // The view model must be resolved and bound to this view before the content methods
            // are called, because both read or write _vm.
            _vm = container.Resolve<IbmMqConnectionEditorViewModel>();
            _vm.Init(this);
        }

        /// <summary>
        /// 设置属性可视性
        /// </summary>
        /// <param name="isVisible"></param>
        protected void SetIntervalVisible(bool isVisible)
        {
            // Label and number box are always toggled together, so the interval caption never
            // shows without its input.
            if (isVisible)
            {
                this.lbInterval.Visibility = System.Windows.Visibility.Visible;
                this.numInterval.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.lbInterval.Visibility = System.Windows.Visibility.Collapsed;
                this.numInterval.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        internal override object OnSetContentString(string obj)
        {
            IbmMqConnectionSetting setting = Deserialize<IbmMqConnectionSetting>(obj);
            // When deserialization yields null, a new default setting is used, so the editor
            // fields are reset to defaults instead of keeping earlier values.
            if (setting == null)
                setting = new IbmMqConnectionSetting();
            if (setting != null)
            {
                _vm.Host = setting.Host;
                _vm.Port = setting.Port;
                _vm.CCSID = setting.CCSID;
                _vm.Channel = setting.Channel;
                _vm.QueueManager = setting.QueueManager;
                _vm.User = setting.User;
                _vm.Password = setting.Password;

                _vm.MessageHandler = setting.MessageHandler;
                _vm.Interval = setting.Interval;
                _vm.QueueName = setting.QueueName;
                _vm.OpenOptions = setting.OpenOptions;
            }
            // The filled view model is returned to the base class as the content object.
            return _vm;
        }

        internal override string OnGetContentString()
        {
            // Without a view model there is nothing to save, and null is returned instead of a
            // serialized string.
            if (_vm != null)
            {
                var setting = new IbmMqConnectionSetting()
                {
                    Host = _vm.Host,
                    Port = _vm.Port,
                    CCSID = _vm.CCSID,
                    Channel = _vm.Channel,
                    QueueManager = _vm.QueueManager,
                    User = _vm.User,
                    Password = _vm.Password,
                    Interval = _vm.Interval,
                    MessageHandler = _vm.MessageHandler,
                    QueueName = _vm.QueueName,
                    OpenOptions = _vm.OpenOptions
                };
                // The same fields copied in OnSetContentString are written back, so load and save
                // round-trip every listed setting.
                return Serialize(setting);
            }
            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Saving only raises the base notification; the caller reads the content through
            // OnGetContentString.
            RaiseOnSaved();
        }
    }
}
