/*
 * Server-side IServiceManager that treats its own endpoint as always reachable. Connect and ping
 * succeed at once, GetServiceEndpoint returns the URL given to the constructor, and the licence is
 * fetched over HTTP from that URL. Hub, ApplyLicense, GetLicenseModeAsync, GetUserInfo,
 * RefreshAPIToken and Subscribe throw NotImplementedException.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite
{
    public class ServerSideServiceManager : IServiceManager
    {
        string _url;
        public ServerSideServiceManager(string url)
        {
            _url = url;
        }
        public bool IsConnected => true;

        public HubConnection Hub => throw new NotImplementedException();

        /// <summary>
        /// Explicit interface implementation, so the flag can be reached only through an
        /// IServiceManager reference.
        /// </summary>
        bool IServiceManager.IsNeedRefresh { get; set; }

        /// <summary>
        /// ServiceConnected and ServiceDisconnected are declared but never raised here; only
        /// Activated is.
        /// </summary>
        public event EventHandler<EventArgs> ServiceConnected;
        public event EventHandler<EventArgs> ServiceDisconnected;
        public event EventHandler<ActivationEventArgs> Activated;

        public Task<ActivationInfo> ApplyLicense(string lic)
        {
            throw new NotImplementedException();
        }
		
		public async Task<bool> Connect(string url, string institutionid= null)
        {
			return await Task.FromResult(true);
        }

        /// <summary>
        /// The server reads its licence through its own licenseinfo route, as the desktop's
        /// ServiceManager does, and raises Activated with it.
        /// </summary>
        public async Task<ActivationInfo> GetActivationInfoAsync()
        {
            // TrimEnd removes any trailing slashes before the route is appended, so a URL with or
            // without a final slash gives one slash before licenseinfo.
            var res = await new WebClient().Get<ActivationInfo>(_url.TrimEnd('/') + "/licenseinfo");
            if (res.HasError)
            {
                // A failed request throws before Activated fires, so subscribers only see
                // successful results.
                throw new InvalidOperationException(res.Error);
            }
            Activated?.Invoke(this, new ActivationEventArgs(res.Value));
            return res.Value;
        }

        public Task<LicenseModeEnum> GetLicenseModeAsync()
        {
            throw new NotImplementedException();
        }

        public string GetServiceEndpoint()
        {
            return _url;
        }

        public string GetUserInfo()
        {
            throw new NotImplementedException();
        }

        public async Task<bool> PingAsync(string url = null)
        {
			return await Task.FromResult(true);

		}

        public Task<string> RefreshAPIToken()
        {
            throw new NotImplementedException();
        }

        public void Subscribe(string eventName, Action<object> eventHandler)
        {
            throw new NotImplementedException();
        }
    }
}
