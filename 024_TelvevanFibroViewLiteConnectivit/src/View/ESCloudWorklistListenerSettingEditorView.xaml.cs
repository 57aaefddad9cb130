/*
 * Editor for ESCloud worklist listener settings. Loading maps each JSON field into a view model
 * property, and saving copies them back into a new settings object and serializes it. Save raises
 * the base saved notification. Test polls ESCloud once with the current form values and reports
 * success when any result comes back. Failures are shown from the click handler, because the test
 * runs in an `async void` event.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Listeners;
using Telvevan.FibroViewLite.Connectivity.Processors;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// ESCloudWorklistListenerSettingEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class ESCloudWorklistListenerSettingEditorView : EditorView
    {
        private ESCloudWorklistListenerSettingEditorViewModel _vm;
        public ESCloudWorklistListenerSettingEditorView(IServiceContainer container)
        {
            InitializeComponent();
            _vm = container.Resolve<ESCloudWorklistListenerSettingEditorViewModel>();
            _vm.Init(this);
        }

        internal override object OnSetContentString(string obj)
        {
            // A missing or undeserializable text yields a default settings object, so every
            // property below is assigned.
            var json = Deserialize<ESCloudWorklistSettings>(obj) ?? new ESCloudWorklistSettings();
            if (json != null)
            {
                _vm.ClientId = json.ClientId;
                _vm.ClientSecret = json.ClientSecret;
                _vm.ESCloudAuthority = json.ESCloudAuthority;
                _vm.Interval = json.Interval;
                _vm.Scope = json.Scope;
                _vm.Url = json.Url;
                // `Device`, `CallingUrl` and `CallingInterval` are loaded and saved here but only
                // partly used by the connection test.
                _vm.Device = json.Device;
                _vm.CallingUrl = json.CallingUrl;
                _vm.CallingInterval = json.CallingInterval;
            }
            // Returns the same view model each time, with refreshed property values.
            return _vm;
        }


        /// <summary>
        /// Builds the settings object from the view model's properties; returns null only if the
        /// view model could not be resolved.
        /// </summary>
        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                var json = new ESCloudWorklistSettings
                {
                    ClientId = _vm.ClientId,
                    ClientSecret = _vm.ClientSecret,
                    ESCloudAuthority = _vm.ESCloudAuthority,
                    Interval = _vm.Interval,
                    Scope = _vm.Scope,
                    Url = _vm.Url,
                    Device = _vm.Device,
                    CallingInterval = _vm.CallingInterval,
                    CallingUrl = _vm.CallingUrl,

                };
                return Serialize(json);
            }
            return null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            RaiseOnSaved();
        }

        /// <summary>
        /// Exceptions from the poll are caught here so that they reach the user instead of escaping
        /// the `async void` handler.
        /// </summary>
        private async void Test_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // A false result shows no message.
                if (await _vm.TestConnection())
                {
                    CustomMessageBox.Show($"Connection OK.", $"ESCloud Test Result", MessageBoxButton.OK);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(ex.ToString(), "Error on ESCloud Test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Each setter raises `PropertyChanged` only on an actual change, so loading the same values
    /// again leaves bindings quiet.
    /// </summary>
    internal class ESCloudWorklistListenerSettingEditorViewModel : ViewModelBase
    {
        private string _ClientId;
        private string _ClientSecret;
        private string _ESCloudAuthority;
        /// <summary>
        /// `CallingInterval` and `Interval` are ints, so they default to 0 until settings are
        /// loaded.
        /// </summary>
        private int _callingInterval;
        private int _Interval;
        private string _Scope;
        private string _device;

        private string _Url;

        public ESCloudWorklistListenerSettingEditorViewModel(IServiceContainer container) : base(container)
        {
        }

        public string ClientId
        {
            get => _ClientId;
            set
            {
                if (_ClientId != value)
                {
                    _ClientId = value;
                    RaisePropertyChanged(nameof(ClientId));
                }
            }
        }

        public string ClientSecret
        {
            get => _ClientSecret;
            set
            {
                if (_ClientSecret != value)
                {
                    _ClientSecret = value;
                    RaisePropertyChanged(nameof(ClientSecret));
                }
            }
        }

        public string ESCloudAuthority
        {
            get => _ESCloudAuthority;
            set
            {
                if (_ESCloudAuthority != value)
                {
                    _ESCloudAuthority = value;
                    RaisePropertyChanged(nameof(ESCloudAuthority));
                }
            }
        }

        public int CallingInterval
        {
            get => _callingInterval;
            set
            {
                if (_callingInterval != value)
                {
                    _callingInterval = value;
                    RaisePropertyChanged(nameof(CallingInterval));
                }
            }
        }

        public int Interval
        {
            get => _Interval;
            set
            {
                if (_Interval != value)
                {
                    _Interval = value;
                    RaisePropertyChanged(nameof(Interval));
                }
            }
        }

        public string Scope
        {
            get => _Scope;
            set
            {
                if (_Scope != value)
                {
                    _Scope = value;
                    RaisePropertyChanged(nameof(Scope));
                }
            }
        }

        public string Device
        {
            get => _device;
            set
            {
                if (_device != value)
                {
                    _device = value;
                    RaisePropertyChanged(nameof(Device));
                }
            }
        }

        public string Url
        {
            get => _Url;
            set
            {
                if (_Url != value)
                {
                    _Url = value;
                    RaisePropertyChanged(nameof(Url));
                }
            }
        }

        /// <summary>
        /// Backing field for `CallingUrl`.
        /// </summary>
        private string _callingUrl;
        public string CallingUrl
        {
            get => _callingUrl;
            set
            {
                if (_callingUrl != value)
                {
                    _callingUrl = value;
                    RaisePropertyChanged(nameof(CallingUrl));
                }
            }
        }

        /// <summary>
        /// Works from the current form values, not the saved content.
        /// </summary>
        public async Task<bool> TestConnection()
        {
            // `ServicePointManager.SecurityProtocol` is process-wide, so after a test every later
            // connection made through it in this process uses TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // `Device` and `CallingUrl` are not copied, so the test polls without them.
            var setting = new ESCloudWorklistSettings
            {
                Scope = Scope,
                ESCloudAuthority = ESCloudAuthority,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                Interval = Interval,
                CallingInterval = CallingInterval,
                Url = Url,
            };
            var listener = new ESCloudWorklistListener(setting);
            // The second argument is passed as null for this one-off poll.
            var worklists = await listener.PollingESCloudWorklists(setting, null);
            // Any non-null result counts as success, including an empty worklist; errors arrive as
            // exceptions.
            return worklists != null;
        }
    }
}
