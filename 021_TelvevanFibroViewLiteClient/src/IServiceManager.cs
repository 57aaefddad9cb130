/*
 * Declares the client's link to the service: endpoint lookup, ping, connect, SignalR hub access
 * and event subscription, plus licensing and API token refresh, with events raised on connect,
 * disconnect and activation.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Telvevan.Core;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvevan.Core.Data;
using Microsoft.AspNet.SignalR.Client;
using System.Net.NetworkInformation;

namespace Telvevan.FibroViewLite.Client
{
    public interface IServiceManager
    {
        HubConnection Hub { get; }

        string GetServiceEndpoint();

        Task<bool> PingAsync(string url = null);

        /// <summary>
        /// institutionid is optional and defaults to null, as url does for PingAsync.
        /// </summary>
        Task<bool> Connect(string url, string institutionid = null);

        string GetUserInfo();

        Task<ActivationInfo> GetActivationInfoAsync();

        event EventHandler<EventArgs> ServiceConnected;
        event EventHandler<EventArgs> ServiceDisconnected;

        event EventHandler<ActivationEventArgs> Activated;

        Task<ActivationInfo> ApplyLicense(string lic);

        Task<string> RefreshAPIToken();

        Task<LicenseModeEnum> GetLicenseModeAsync();

        bool IsConnected { get;  }

        /// <summary>
        /// IsNeedRefresh is the only property here with a setter.
        /// </summary>
        bool IsNeedRefresh { get; set; }


        void Subscribe(string eventName, Action<object> eventHandler);
    }
}
