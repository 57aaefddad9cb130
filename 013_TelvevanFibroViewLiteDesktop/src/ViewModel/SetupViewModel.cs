/*
 * A view model for server setup that edits a cloned copy of the shared configuration rather than
 * the shared configuration itself. ServerEndpoint reads and writes the "Server.EndPoint" key in
 * that copy. PingServer asks the service manager whether the endpoint's /ping URL answers, and
 * reports the result through IsPinging, IsConnected and PingMessage. OnStart writes the copy back,
 * saves and closes the view with true, while Reset re-clones and closes it with false.
 */
using System;
using System.Windows.Input;
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.Resources;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    using Configuration = Core.Configuration;

    /// <summary>
    /// 服务器设置界面viewmodel
    /// </summary>
    public class SetupViewModel : Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// This copy holds every edit; in this class only OnStart pushes it into _configuration.
        /// </summary>
        private IConfiguration _copy;
        private string _pingMessage;
        private bool _isPinging;
        private bool _isConnected;
        private IServiceManager _serviceManager;


        public SetupViewModel(Core.IServiceContainer scope, IMessageService messageService)
            : base(scope) {
            // The clone must exist before any property is read, since ServerEndpoint reads from
            // _copy.
            _copy = _configuration.Clone();
            _serviceManager = _container.Resolve<IServiceManager>();
            _messageService = messageService;
            Init();
        }

        private void Init() { }

        /// <summary>
        /// Telvevan Server服务器地址
        /// </summary>
        public string ServerEndpoint {
            get { return GetValue<string>("Server.EndPoint"); }
            // SetValue only writes to the copy, so the change notification is raised here by hand.
            set { SetValue<string>("Server.EndPoint", value); OnPropertyChanged("ServerEndpoint"); }
        }

        /// <summary>
        /// ping网络结果信息
        /// </summary>
        public string PingMessage {
            get { return _pingMessage; }
            set { _pingMessage = value; RaisePropertyChanged(nameof(PingMessage)); }
        }
        public bool IsConnected {
            get { return _isConnected; }
            set {
                _isConnected = value; RaisePropertyChanged(nameof(IsConnected));
            }
        }
        /// <summary>
        /// 是否正在ping
        /// </summary>
        public bool IsPinging {
            get { return _isPinging; }
            set {
                _isPinging = value;
                RaisePropertyChanged(nameof(IsPinging));
            }
        }

        /// <summary>
        /// 网络连接命令
        /// </summary>
        public ICommand PingServerCommand { get { return new RelayCommand(PingServer); } }

        /// <summary>
        /// 设置确定按钮
        /// </summary>
        public ICommand StartCommand { get { return new RelayCommand(OnStart); } }

        /// <summary>
        /// The method is async void, so each failure from PingAsync has to be caught in here; the
        /// URL is the endpoint with "/ping" appended.
        /// </summary>
        private async void PingServer() {
            string pingUrl = $"{ServerEndpoint}/ping";
            try {
                // The old result is cleared and the pinging flag set before the await, so the view
                // shows progress instead of a stale status.
                PingMessage = String.Empty;
                IsPinging = true;
                IsConnected = false;
                _log.Info($"SetupView, start to ping service at {pingUrl}");
                var rs = await _serviceManager.PingAsync(pingUrl);
                _log.Info($"SetupView, ping service at {pingUrl} resp: Connected = {rs}") ;
                IsConnected = rs;
                PingMessage = IsConnected ? TextResources.Setting_ConnectedSuccess : TextResources.Setting_ConnectedFaild;
            } catch (Exception ex) {
                IsConnected = false;
                // This joins the failure text, the exception message and, on a new line, the inner
                // exception's message; that last part is empty when there is no inner exception.
                PingMessage = TextResources.Setting_ConnectedFaild + ": " + ex.Message + "." + Environment.NewLine + ex?.InnerException?.Message;
                _log.Info($"SetupView, ping service at {pingUrl} resp error: " + PingMessage);
            }
            finally {
                // This runs on success and on failure, so IsPinging is always cleared.
                IsPinging = false;
            }
        }


        private T GetValue<T>(string key) {
            return _copy.GetValue<T>(key);
        }

        private void SetValue<T>(string key, T value) {
            _copy.SetValue(key, value);
        }

        private void Reset() {
            // Unsaved edits are dropped by taking a fresh clone, and the view closes with false.
            _copy = (Configuration)_configuration.Clone();
            this.ViewContainer.Close(false);
        }

        private void OnStart() {
            // The changes are applied before Save so the saved configuration includes them; the
            // copy's dirty flag is then cleared and the view closes with true.
            _configuration.ApplyChanges(_copy);
            _configuration.Save();
            _copy.IsDirty = false;
            this.ViewContainer.Close(true);
        }

    }
}
