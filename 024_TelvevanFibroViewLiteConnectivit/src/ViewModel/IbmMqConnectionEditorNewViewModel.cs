/*
 * Collects IBM MQ connection settings through bindable properties and tests them against a chosen
 * MQ implementation. MQTypes offers the MQType names as strings, and the selected name picks which
 * service TestConnection builds. TestConnection copies host, port, channel, user, password, queue
 * manager, queue name and interval into an IBMMQSetting. It then calls CanExecute on a background
 * task and shows the first error or a success message, keeping IsBusy set while the task runs.
 * CCSID, OpenOptions and WaitInternal are held for binding but are not part of the setting the
 * test builds.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.IBMMQ.Common;
using Telvevan.FibroViewLite.IBMMQ7_0_0_4;
using Telvevan.FibroViewLite.IBMMQ_DradeBex;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;
using RelayCommand = Telvevan.Core.Presentation.RelayCommand;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class IbmMqConnectionEditorNewViewModel : ViewModelBase
    {
        /// <summary>
        /// Replaced on each test that has a type selected. When SelectedType is empty, it keeps
        /// whatever an earlier test created, or stays null.
        /// </summary>
        private IMQService MQService { get; set; }

        private int _interval;
        private string _host;
        private int _port;
        private string _channel;
        private string _queueManager;
        private string _queueName;
        private string _user;
        private string _password;
        private int _ccsid = 1208;
        /// <summary>
        /// Null means no open options are set; it starts null rather than 0.
        /// </summary>
        private int? _openOptions = null;
        ICommand _testConnectionCommand;

        public IbmMqConnectionEditorNewViewModel(IServiceContainer container) : base(container)
        {
            // The entries are enum names because SelectedType is turned back into an MQType with
            // Enum.Parse, so they must match MQType names exactly.
            MQTypes = new ObservableCollection<string>();
            MQTypes.Add(MQType.IBM731.ToString());
            MQTypes.Add(MQType.YHMQ.ToString());
        }

        public ICommand TestConnectionCommand
        {
            get
            {
                // Created on first read and cached for later reads.
                return _testConnectionCommand = _testConnectionCommand ?? new RelayCommand(TestConnection);
            }
        }

        private void TestConnection()
        {
            // IsBusy is set before the task starts and cleared in finally, so it drops back even
            // when the test throws.
            IsBusy = true;
            // The task is not awaited, so TestConnection returns at once while the test runs on a
            // thread-pool thread.
            Task.Run(() =>
            {
                try
                {
                    var mqSetting = new IBMMQSetting()
                    {
                        Host = this.Host,
                        Port = this.Port,
                        Channel = this.Channel,
                        User = this.User,
                        Password = this.Password,
                        QueueManager = this.QueueManager,
                        QueueName = this.QueueName,
                        Interval = this.Interval
                    };
                    if (!string.IsNullOrEmpty(SelectedType))
                    {
                        // Enum.Parse is case-sensitive here and throws ArgumentException for a
                        // name that is not in MQType. That exception leaves the task through the
                        // catch below.
                        var type = Enum.Parse(typeof(MQType), SelectedType);
                        if (type != null)
                        {
                            // IBM731 maps to IBMMQ7 and YHMQ to BradeTixMQSDK. Any other MQType
                            // value leaves MQService unchanged.
                            switch ((MQType)type)
                            {
                                case MQType.IBM731:
                                    MQService = new IBMMQ7(mqSetting, _log);
                                    break;

                                case MQType.YHMQ:
                                    MQService = new BradeTixMQSDK(mqSetting, _log);
                                    break;
                            }
                        }
                    }

                    // With no type ever selected, the test ends silently with no message.
                    if (MQService == null)
                    {
                        return;
                    }
                    // A failed result shows only its first error message.
                    var result= MQService.CanExecute();
                    if (!result.IsSuccess)
                    {
                        ShowMessage(result.GetFirstErrorMessage());
                    }
                    else
                    {
                        ShowMessage("IBM MQ is connected.");
                    }

                }
                catch (Exception)
                {
                    // Rethrows so the exception leaves the task, while finally still resets
                    // IsBusy.
                    throw;
                }
                finally
                {
                    IsBusy = false;
                }
            })
                .Forget(_log);
        }

        private string selectedType;
        public string SelectedType
        {
            get
            {
                return selectedType;
            }
            set
            {
                selectedType = value;
                this.OnPropertyChanged(nameof(SelectedType));
            }
        }

        private ObservableCollection<string> mqTypes;
        public ObservableCollection<string> MQTypes
        {
            get
            {
                return mqTypes;
            }
            set
            {
                mqTypes = value;
                this.OnPropertyChanged(nameof(MQTypes));
            }
        }

        public int Interval
        {
            get
            {
                return _interval;
            }
            set
            {
                // Like the other setters below, it raises a notification only when the value
                // actually changes.
                if (_interval != value)
                {
                    _interval = value;
                    RaisePropertyChanged(nameof(Interval));
                }
            }
        }

        private int waitInternal;
        public int WaitInternal
        {
            get
            {
                return waitInternal;
            }
            set
            {
                // Unlike Interval, this value is not copied into the setting that TestConnection
                // builds.
                SetProperty(ref waitInternal, value);
            }
        }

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
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }

        public string Host
        {
            get
            {
                return _host;
            }
            set
            {
                if (_host != value)
                {
                    _host = value;
                    RaisePropertyChanged(nameof(Host));
                }
            }
        }

        public string Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                if (_channel != value)
                {
                    _channel = value;
                    RaisePropertyChanged(nameof(Channel));
                }
            }
        }

        public string QueueManager
        {
            get
            {
                return _queueManager;
            }
            set
            {
                if (_queueManager != value)
                {
                    _queueManager = value;
                    RaisePropertyChanged(nameof(QueueManager));
                }
            }
        }

        public string QueueName
        {
            get
            {
                return _queueName;
            }
            set
            {
                if (_queueName != value)
                {
                    _queueName = value;
                    RaisePropertyChanged(nameof(QueueName));
                }
            }
        }

        public string User
        {
            get
            {
                return _user;
            }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    RaisePropertyChanged(nameof(User));
                }
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged(nameof(Password));
                }
            }
        }
        
        public int CCSID
        {
            get
            {
                return _ccsid;
            }
            set
            {
                if (_ccsid != value)
                {
                    _ccsid = value;
                    RaisePropertyChanged(nameof(CCSID));
                }
            }
        }
        public int? OpenOptions
        {
            get
            {
                return _openOptions;
            }
            set
            {
                // Nullable comparison: null to null is no change, but null to 0 counts as a change
                // and raises the notification.
                if (_openOptions != value)
                {
                    _openOptions = value;
                    RaisePropertyChanged(nameof(OpenOptions));
                }
            }
        }
    }
}
