/*
 * Holds the server log text for the log screen and reloads it when the view loads and through
 * RefreshCommand. Refresh sets the busy flag, posts to the server's log download route on the
 * endpoint from the service manager, and puts the answer into LogText. A failure is logged and
 * shown, and the busy flag is cleared in every case.
 */
using Garvoza.FSConnect.LogManagementModule.http;
using System;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Presentation;

namespace Garvoza.FSConnect.LogManagementModule
{
    /// <summary>
    /// The server log screen: fetches the log through LogHttpClient from the server's
    /// api/LogDownload/Download when the view loads and on Refresh.
    /// </summary>
    public class LogManagementViewModel : ViewModelBase
    {
        private readonly LogHttpClient _logHttpClient;
        private string _logText;

        public LogManagementViewModel(IServiceContainer container, LogHttpClient logHttpClient) : base(container)
        {
            _logHttpClient = logHttpClient;
            // The command can run only while IsBusy is false, so it cannot start a second fetch
            // during a running one.
            RefreshCommand = new RelayCommand(async () => await Refresh(), () => !IsBusy);
        }

        public string LogText
        {
            get => _logText;
            set => SetProperty(ref _logText, value);
        }

        public RelayCommand RefreshCommand { get; }

        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();
            await Refresh();
        }

        public async Task Refresh()
        {
            try
            {
                SetBusy(true);
                LogText = await _logHttpClient.GetServerLogPost(0, _serviceManager.GetServiceEndpoint() + "/api/LogDownload/Download");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                ShowErrorMessage(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }
    }
}
