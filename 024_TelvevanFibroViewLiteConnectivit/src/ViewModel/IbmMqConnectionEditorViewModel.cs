/*
 * Backs the IBM MQ connection editor. Host, port, channel, queue manager, queue, credentials,
 * polling interval, CCSID, open options and the chosen message handler are bindable properties
 * whose setters raise a change only when the value differs. The handler list comes from
 * MessageHandlerManager.Current and is cached on first read. The MessageHandler setter swaps any
 * handler it receives for the matching entry in that list. TestConnectionCommand builds an
 * IbmMqGetTask from the current values on a worker thread and reports whether its CanExecute check
 * passes.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Tasks.MQ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// Ibm mq connection 编辑用的 viewmodel
    /// </summary>
    public class IbmMqConnectionEditorViewModel : ViewModelBase
    {
        public IbmMqConnectionEditorViewModel(IServiceContainer container) : base(container)
        {
        }

        private int _interval;
        private string _host;
        private int _port;
        private string _channel;
        private string _queueManager;
        private string _queueName;
        private string _user;
        private string _password;
        /// <summary>
        /// Stays null until a value is assigned.
        /// </summary>
        private int? _openOptions;
        private FsConnect.OpenAPI.Connectivity.IMessageHandler _messageHandler;
        private IEnumerable<FsConnect.OpenAPI.Connectivity.IMessageHandler> _availableMessageHandlers;
        private ICommand _testConnectionCommand;
        /// <summary>
        /// Starts at 1208 rather than 0, so a new editor shows that CCSID until the user changes
        /// it.
        /// </summary>
        private int _ccsid = 1208;

        /// <summary>
        /// 轮巡的间隔
        /// </summary>
        public int Interval
        {
            get { return _interval; }
            set
            {
                if (_interval != value)
                {
                    _interval = value;
                    RaisePropertyChanged(nameof(Interval));
                }
            }
        }

        public int Port
        {
            get { return _port; }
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
            get { return _host; }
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
            get { return _channel; }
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
            get { return _queueManager; }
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
            get { return _queueName; }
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
            get { return _user; }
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
            get { return _password; }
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
            get { return _ccsid; }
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
            get { return _openOptions; }
            set
            {
                // This is a nullable comparison: null against a number counts as different, so
                // setting or clearing the value raises a notification, while null to null does
                // not.
                if (_openOptions != value)
                {
                    _openOptions = value;
                    RaisePropertyChanged(nameof(OpenOptions));
                }

            }
        }

        public IEnumerable<FsConnect.OpenAPI.Connectivity.IMessageHandler> AvailableMessageHandlers
        {
            // Built once from MessageHandlerManager.Current.GetAll() on first read; later reads
            // return the cached sequence without asking the manager again.
            get => _availableMessageHandlers ?? (_availableMessageHandlers = FsConnect.OpenAPI.Connectivity.MessageHandlerManager.Current.GetAll());
        }


        public FsConnect.OpenAPI.Connectivity.IMessageHandler MessageHandler
        {
            get => _messageHandler;
            set
            {
                // This check is by reference, so another instance with the same display name still
                // passes it and is then resolved against the list below.
                if (_messageHandler != value)
                {
                    // A non-null value is replaced by the entry in AvailableMessageHandlers whose
                    // DisplayName matches exactly (ordinal, case-sensitive), so the stored handler
                    // is the same object the bound list holds. For example, another instance named
                    // "X" resolves to the list's "X" entry, and a name with no match leaves the
                    // field null.
                    if (value != null)
                        _messageHandler = this.AvailableMessageHandlers.FirstOrDefault(h => string.Equals(h.DisplayName, value.DisplayName));
                    else
                        _messageHandler = value;
                    RaisePropertyChanged(nameof(MessageHandler));
                }
            }
        }

        public ICommand TestConnectionCommand
        {
            get { return _testConnectionCommand ?? (_testConnectionCommand = new RelayCommand(TestConnection)); }
        }

        private void TestConnection()
        {
            // IsBusy is set on the calling thread before the worker starts and cleared in finally,
            // whatever the outcome.
            this.IsBusy = true;
            // Handed to Forget with _log rather than awaited, so the command returns at once.
            Task.Run(() =>
            {
                try
                {
                    var task = new IbmMqGetTask(new IbmMqConnectionSetting()
                    {
                        Host = this.Host,
                        Port = this.Port,
                        Channel = this.Channel,
                        User = this.User,
                        Password = this.Password,
                        QueueManager = this.QueueManager,
                        QueueName = this.QueueName,
                        MessageHandler = this.MessageHandler,
                        Interval = this.Interval,
                    });

                    // Only CanExecute is called; its result alone decides the message, and on
                    // failure only the first error is shown.
                    var rs = task.CanExecute();
                    if (!rs.IsSuccess)
                    {
                        ShowMessage(rs.GetFirstErrorMessage());
                    }
                    else
                    {
                        ShowMessage("IBM MQ is connected.");
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    this.IsBusy = false;
                }
            }).Forget(_log);

        }
    }
}
