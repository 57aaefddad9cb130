/*
 * Editor for ESCloud exam publisher settings. `OnSetContentString` reads a JSON text into the view
 * model's properties, and `OnGetContentString` builds a settings object from them and serializes
 * it back. Save raises the base saved notification. Test creates a publisher from the current
 * unsaved values and reports the result in a message box. The view model's `Interval` is neither
 * loaded nor saved by this view.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Processors;
using Telvevan.FibroViewLite.Connectivity.ViewModel;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// ESCloudExamPublisherEditorView.xaml 的交互逻辑
    /// </summary>
    public partial class ESCloudExamPublisherSettingEditorView : EditorView
    {
        private ESCloudExamPublisherSettingEditorViewModel _vm;
        public ESCloudExamPublisherSettingEditorView(IServiceContainer container)
        {
            InitializeComponent();
            // The view model comes from the container, so its base receives the container's
            // services (such as `_log` and `_configuration`, used in `TestConnection`).
            _vm = container.Resolve<ESCloudExamPublisherSettingEditorViewModel>();
            _vm.Init(this);
        }

        internal override object OnSetContentString(string obj)
        {
            // A null result from deserializing falls back to a default settings object, so the
            // fields below are always assigned, possibly with nulls.
            var json = Deserialize<ESCloudExamPublisherSettings>(obj) ?? new ESCloudExamPublisherSettings();
            if (json != null)
            {
                _vm.ClientId = json.ClientId;
                _vm.ClientSecret = json.ClientSecret;
                _vm.ESCloudAuthority = json.ESCloudAuthority;
                _vm.Scope = json.Scope;
                _vm.EventPostUrl = json.EventPostUrl;
                _vm.ExamPostUrl = json.ExamPostUrl;
            }
            // Returns the same view model instance on every call; only its properties are
            // refreshed.
            return _vm;
        }


        /// <summary>
        /// `_vm` is set in the constructor, so the null branch only applies if that resolution
        /// returned null.
        /// </summary>
        internal override string OnGetContentString()
        {
            if (_vm != null)
            {
                var json = new ESCloudExamPublisherSettings
                {
                    ClientId = _vm.ClientId,
                    ClientSecret = _vm.ClientSecret,
                    ESCloudAuthority = _vm.ESCloudAuthority,
                    EventPostUrl = _vm.EventPostUrl,
                    Scope = _vm.Scope,
                    ExamPostUrl = _vm.ExamPostUrl,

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
        /// An `async void` handler has no caller that could see a failure, so all exceptions are
        /// caught and shown here.
        /// </summary>
        private async void Test_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Only a true result produces a message; a false result with no exception shows
                // nothing.
                if (await _vm.TestConnection())
                {
                    CustomMessageBox.Show($"Connection OK.", $"ESCloud Test Result", MessageBoxButton.OK);
                }
            }
            catch (Exception ex)
            {
                // `ToString` includes the exception type and stack trace, not just the message.
                CustomMessageBox.Show(ex.ToString(), "Error on ESCloud Test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Every setter raises `PropertyChanged` only when the new value differs (ordinal comparison
    /// for strings), so reloading identical settings triggers no notifications.
    /// </summary>
    internal class ESCloudExamPublisherSettingEditorViewModel : ViewModelBase
    {
        private string _ClientId;
        private string _ClientSecret;
        private string _ESCloudAuthority;
        private int _Interval;
        private string _Scope;
        private string _ExamPostUrl;
        private string _EventPostUrl;

        public ESCloudExamPublisherSettingEditorViewModel(IServiceContainer container) : base(container)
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

        public string ExamPostUrl
        {
            get => _ExamPostUrl;
            set
            {
                if (_ExamPostUrl != value)
                {
                    _ExamPostUrl = value;
                    RaisePropertyChanged(nameof(ExamPostUrl));
                }
            }
        }

        public string EventPostUrl
        {
            get => _EventPostUrl;
            set
            {
                if (_EventPostUrl != value)
                {
                    _EventPostUrl = value;
                    RaisePropertyChanged(nameof(EventPostUrl));
                }
            }
        }

        /// <summary>
        /// Tests the values currently in the form, not the last saved text. The publisher gets the
        /// log and configuration inherited from `ViewModelBase`.
        /// </summary>
        public async Task<bool> TestConnection()
        {

            var setting = new ESCloudExamPublisherSettings
            {
                Scope = Scope,
                ESCloudAuthority = ESCloudAuthority,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                EventPostUrl = EventPostUrl,
                ExamPostUrl = ExamPostUrl,
            };
            var publisher = new ESCloudExamPublisher(setting, _log, _configuration);
            return await publisher.TestConnection();
        }
    }
}
