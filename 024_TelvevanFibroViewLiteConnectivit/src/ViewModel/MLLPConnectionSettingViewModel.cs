/*
 * Holds the editable settings of an MLLP connection: host, port, receive encoding, message filter,
 * auto-acknowledge flag and two message template choices. When the view loads while connected,
 * templates are fetched from the template service and a placeholder entry is put in front of them,
 * so both template pickers have an entry to fall back on. Each template is exposed twice, as an ID
 * and as a template object. The setters of each pair update the other's backing field directly, so
 * the two stay consistent without calling back into each other. A test command tries to create an
 * MLLP client on a background task and reports the outcome as a message.
 */
using Telvevan.Core;
using IdentityModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class MLLPConnectionSettingViewModel : Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MLLPConnectionSettingViewModel"/> class.
        /// </summary>
        public MLLPConnectionSettingViewModel(Core.IServiceContainer container)
            : base(container)
        {
            // Resolves the template service and offers a fixed list of encoding names, selecting
            // the first (utf-8) by default.
            _messageTemplateService = container.Resolve<FibroViewLite.Client.IMessageTemplateService>();
            Encodings = new ObservableCollection<string>()
            {
                "utf-8",
                "unicode",
                "GB2312",
                "GB18030",
            };
            SelectedEncoding = Encodings[0];
        }

        private FibroViewLite.Client.IMessageTemplateService _messageTemplateService;

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Templates are loaded only while connected. The task is started without being awaited
            // and is passed to Forget together with the logger.
            if (IsConnected)
            {
                LoadMessageTemplatesAsync().Forget(_log);
            }
        }



        private async Task LoadMessageTemplatesAsync()
        {
            // Placeholder with an empty TemplateID. It is inserted at index 0 and used as the
            // fallback selection when a stored ID matches no loaded template.
            var noTemp = new Core.Data.MessageTemplate()
            {
                TemplateID = ""
            };
            try
            {
                IsBusy = true;

                var messageTemplates = await _messageTemplateService.GetAll(false);
                AvailableMessageTemplates = new ObservableCollection<Core.Data.MessageTemplate>(messageTemplates);
                AvailableMessageTemplates.Insert(0, noTemp);
                // Selections are resolved from the IDs already set, after the list is built. For
                // example, an ACKTemplateID that is not among the loaded templates selects the
                // placeholder.
                SelectedMessageTemplate = AvailableMessageTemplates.FirstOrDefault(x => x.TemplateID == MessageTemplateID) ?? noTemp;
                SelectedACKTemplate = AvailableMessageTemplates.FirstOrDefault(x => x.TemplateID == ACKTemplateID) ?? noTemp;
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private string selectedEncoding;

        public string SelectedEncoding
        {
            get { return selectedEncoding; }
            set
            {
                selectedEncoding = value;
                RaisePropertyChanged(nameof(SelectedEncoding));
            }
        }

        private ObservableCollection<string> encodings;

        public ObservableCollection<string> Encodings
        {
            get { return encodings; }
            set
            {
                encodings = value;
                RaisePropertyChanged(nameof(Encodings));
            }
        }

        string _host;
        public string Host
        {
            get
            {
                return _host;
            }
            set
            {
                // Change notification is raised only when the value differs, here and in the other
                // scalar setters of this class.
                if (_host != value)
                {
                    _host = value;
                    RaisePropertyChanged("Host");
                }
            }
        }

        int _port;
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    RaisePropertyChanged("Port");
                }
            }
        }

        string _messageFilterCondition;
        public string MessageFilterCondition
        {
            get
            {
                return _messageFilterCondition;
            }
            set
            {
                if (_messageFilterCondition != value)
                {
                    _messageFilterCondition = value;
                    RaisePropertyChanged("MessageFilterCondition");
                }
            }
        }

        bool _autoACK;
        public bool AutoACK
        {
            get
            {
                return _autoACK;
            }
            set
            {
                if (_autoACK != value)
                {
                    _autoACK = value;
                    RaisePropertyChanged("AutoACK");
                }
            }
        }

        string _ackTemplateID;
        public string ACKTemplateID
        {
            get
            {
                return _ackTemplateID;
            }
            set
            {
                if (_ackTemplateID != value)
                {
                    _ackTemplateID = value;
                    // Looks up the matching template in the loaded list and writes the selection
                    // field directly, bypassing the SelectedACKTemplate setter. Before templates
                    // load, or when nothing matches, the selection becomes null.
                    _selectedACKTemplate = _availableMessageTemplates?.FirstOrDefault(x => x.TemplateID == value);
                    RaisePropertyChanged("SelectedACKTemplate");
                    RaisePropertyChanged("ACKTemplateID");
                }
            }
        }

        string _messageTemplateID;
        public string MessageTemplateID
        {
            get
            {
                return _messageTemplateID;
            }
            set
            {
                if (_messageTemplateID != value)
                {
                    _messageTemplateID = value;
                    // Same lookup as in ACKTemplateID, applied to the message template selection.
                    _selectedMessageTemplate = _availableMessageTemplates?.FirstOrDefault(x => x.TemplateID == value);
                    RaisePropertyChanged("SelectedMessageTemplate");
                    RaisePropertyChanged("MessageTemplateID");
                }
            }
        }


        ObservableCollection<Core.Data.MessageTemplate> _availableMessageTemplates;

        Core.Data.MessageTemplate _selectedMessageTemplate;

        Core.Data.MessageTemplate _selectedACKTemplate;

        [ObservableIgnore]
        public ObservableCollection<Core.Data.MessageTemplate> AvailableMessageTemplates
        {
            get
            {
                return _availableMessageTemplates;
            }
            set
            {
                if (_availableMessageTemplates != value)
                {
                    _availableMessageTemplates = value;
                    RaisePropertyChanged("AvailableMessageTemplates");
                }
            }
        }

        [ObservableIgnore]
        public Core.Data.MessageTemplate SelectedACKTemplate
        {
            get
            {
                return _selectedACKTemplate;
            }
            set
            {
                // Null and unchanged values are ignored, so clearing the picker keeps the last
                // selection and its ID. The ID is written to its backing field so the lookup in
                // the ID setter does not run again.
                if (_selectedACKTemplate != value && value != null)
                {
                    _selectedACKTemplate = value;
                    _ackTemplateID = value?.TemplateID;
                    RaisePropertyChanged(nameof(ACKTemplateID));
                    RaisePropertyChanged(nameof(SelectedACKTemplate));
                }
            }
        }

        [ObservableIgnore]
        public Core.Data.MessageTemplate SelectedMessageTemplate
        {
            get
            {
                return _selectedMessageTemplate;
            }
            set
            {
                // Same guard and direct ID write as in SelectedACKTemplate.
                if (_selectedMessageTemplate != value && value != null)
                {
                    _selectedMessageTemplate = value;
                    _messageTemplateID = value?.TemplateID;
                    RaisePropertyChanged(nameof(MessageTemplateID));
                    RaisePropertyChanged(nameof(SelectedMessageTemplate));
                }
            }
        }

        private ICommand _testConnectionCommand;

        public ICommand TestConnectionCommand
        {
            get
            {
                return _testConnectionCommand ?? (_testConnectionCommand = new Core.Presentation.RelayCommand(TestConnection));
            }
        }

        private void TestConnection()
        {
            IsBusy = true;
            // The attempt runs on a pool thread, so the UI stays responsive. IsBusy was set
            // beforehand and is cleared in finally whether the attempt succeeds or fails.
            Task.Run(() =>
            {
                try
                {
                    var setting = new Model.MLLPConnectionSetting();
                    setting.Host = Host;
                    setting.Port = Port;
                    setting.ClientReceiveEncoding = SelectedEncoding;
                    setting.MessageFilterCondition = MessageFilterCondition;
                    setting.MessageTemplateID = MessageTemplateID;

                    // Success is reported as soon as a client is constructed for the current host
                    // and port. Any exception is shown in full through its ToString text, which
                    // includes the stack trace.
                    var client = new NHapiTools.Base.Net.SimpleMLLPClient(Host, Port);
                    ShowMessage("connection success.");
                }
                catch (Exception e)
                {
                    ShowMessage(e.ToString());
                }
                finally
                {
                    IsBusy = false;
                }
            }).Forget(_log);
        }
    }
}
