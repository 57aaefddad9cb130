/*
 * Manages the client's link to the server: it resolves the endpoint, keeps a SignalR hub
 * connection that reconnects itself five seconds after it closes, and calls license, version,
 * token and ping routes. The connection flag, the hub and the activation info are static, so every
 * instance shares them. Until Connect succeeds, the endpoint falls back to the configured
 * "Server.EndPoint". Hub state changes are confirmed with a ping before ServiceConnected or
 * ServiceDisconnected is raised.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telvevan.Core;
using Microsoft.AspNet.SignalR.Client;

namespace Telvevan.FibroViewLite.Client
{
	public class ServiceManager : IClientServiceManager, IServiceManager
	{
		private IConfiguration _config;

		private ILogger _log;

		/// <summary>
		/// In seconds. It applies to the activation and version requests, while ping uses its own
		/// 5-second limit.
		/// </summary>
		private const int Timeout = 30;

		private string _endpoint;

		private static bool _connected;

		private static HubConnection _hub;

		private HubMessageSubscriber _hubSubscriber;

		private static ActivationInfo _activationInfo;

		private IHubProxy _proxy;
		private string _institutionId;

		/// <summary>
		/// Holds the last Connect result, or the last ping result taken after a hub state change.
		/// </summary>
		public bool IsConnected => _connected;

		public HubConnection Hub
		{
			get { return _hub; }
			private set { _hub = value; }
		}

		bool IServiceManager.IsNeedRefresh { get; set; }

		public event EventHandler<EventArgs> ServiceConnected;

		public event EventHandler<EventArgs> ServiceDisconnected;

		public event EventHandler<ActivationEventArgs> Activated;

		public ServiceManager(IConfiguration configuration, ILogger log)
		{
			_config = configuration;
			_log = log;
			_hubSubscriber = new HubMessageSubscriber();
		}

		public async Task<ActivationInfo> GetActivationInfoAsync()
		{
			try
			{
				// A cache hit skips the network but still sets the static activation info and
				// raises Activated.
				bool useCache = FSCache.Contains("GetActivationInfoAsync");

				Response<ActivationInfo> res;

				if (useCache)
				{
					res = FSCache.Get<Response<ActivationInfo>>("GetActivationInfoAsync");
				}
				else
				{
					var url = GetServiceEndpoint() + "/licenseinfo";
					res = await new Core.WebClient { Timeout = TimeSpan.FromSeconds(Timeout) }.Get<ActivationInfo>(url);
				}

				if (!res.HasError)
				{
					if (!useCache)
					{
						// Only successful responses are cached, with an absolute expiry of local
						// now plus 10 minutes.
						FSCache.Set("GetActivationInfoAsync", res, absoluteTime: DateTime.Now.AddMinutes(10));
					}
					_log.Debug($"Activation info: {res.Value}");
					_activationInfo = res.Value;
					Activated?.Invoke(this, new ActivationEventArgs(_activationInfo));
					return _activationInfo;
				}
				else
				{
					// The entry is dropped so the next call asks the server again.
					FSCache.Remove("GetActivationInfoAsync");
					_log.Error("ServiceManager, error get activation info, error: " + res.Error);
				}
			}
			catch (Exception e)
			{
				_log.Error("Error get activation info", e);
			}
			// An error response and an exception both end here with null; unlike ApplyLicense,
			// nothing is rethrown.
			return null;
		}

		public async Task<ClientVersion> GetClientVersionAsync()
		{
			try
			{
				var url = GetServiceEndpoint() + "/client/version.json";
				var res = await new Core.WebClient { Timeout = TimeSpan.FromSeconds(Timeout) }.Get<ClientVersion>(url);

				if (!res.HasError)
				{
					_log.Debug($"Client version info: {res.Value}");
					return res.Value;
				}

				_log.Error("ServiceManager, error get version info, error: " + res.Error);


			}
			catch (Exception e)
			{

				_log.Error("Error get activation info", e);
			}
			return null;
		}

		public string GetServiceEndpoint()
		{
			// Prefers the URL from the last successful Connect, then the configured value.
			return _endpoint ?? _config.GetStringValue("Server.EndPoint");
		}

		public string GetUserInfo()
		{
			throw new NotImplementedException();
		}

		public async Task<bool> Connect(string url, string institutionid = null)
		{
			if (string.IsNullOrEmpty(url))
			{
				throw new ArgumentNullException("url");
			}

			var res = await ConnectHub(url, institutionid);

			// The flag follows every attempt, but the endpoint and institutions are replaced only
			// on success, so a failed Connect leaves the earlier values for the automatic
			// reconnect.
			_connected = res;

			if (res)
			{
				_endpoint = url;
				_institutionId = institutionid;
			}

			return res;
		}


		public async Task<bool> PingAsync(string url = null)
		{
			bool result = false;

			var ping_url = string.IsNullOrEmpty(url) ? GetServiceEndpoint() + "/ping" : url;

			if (!ping_url.EndsWith("ping"))
				ping_url += "/ping";

			if (!ping_url.StartsWith("https://") && !ping_url.StartsWith("http://"))
				ping_url = "http://" + ping_url;
				
			_log.Info("ServiceManager, ping server " + ping_url);

			try
			{
				var response = await new Core.WebClient { Timeout = TimeSpan.FromSeconds(5) }.Get<string>(ping_url);
				result = !response.HasError;
			}
			catch
			{
				result = false;
			}

			_log.Info($"ServiceManager, ping result: {result}");
			return result;
		}

		private async Task<bool> ConnectHub(string hubUrl, string institutionid = null)
		{

			try
			{
				// IMPORTANT: Check this connection is restart, existing connection must be release
				if (Hub != null)
				{
					_log.Info("ServiceManager, release and dispose existing Hub " + Hub.Url);

					// The handlers are detached before disposal, so events from the old connection
					// cannot reach Hub_StateChanged or Hub_Closed and start another reconnect.
					Hub.StateChanged -= Hub_StateChanged;
					Hub.Closed -= Hub_Closed;
					Hub.Dispose();
					Hub = null;
				}
				Hub = new HubConnection(hubUrl)
				{
					TraceLevel = TraceLevels.All,
					TraceWriter = new ESLoggerTextWriter(_log)
				};

				Hub.StateChanged += Hub_StateChanged;

				Hub.Closed += Hub_Closed;

				_log.Info("HubMessageSubscriber, start to subscribe MessageHub: " + Hub.Url + ".");
				// The MessageHub proxy is obtained from the subscriber before Start is awaited.
				_proxy = _hubSubscriber.OnHub(Hub, "MessageHub");

				// This is a process-wide setting that affects every HTTP connection pool created
				// afterwards, not only this hub.
				ServicePointManager.DefaultConnectionLimit = 10;

				await Hub.Start();

				_log.Info("ServiceManager, start a new Hub " + Hub.Url);

				if (_proxy != null && !string.IsNullOrEmpty(institutionid))
				{
					// A comma-separated list such as "12,15" makes the client leave and rejoin
					// group "12", then "15", with a 100 ms pause between each leave and join.
					var list = institutionid.Split(',');
					if (list != null && list.Length > 0)
					{
						foreach (var id in list)
						{
							await _proxy.Invoke("LeaveGroup", id);
							await Task.Delay(100);
							await _proxy.Invoke("JoinGroup", id);
						}
					}
				}

				return true;
			}
			catch(Exception e)
			{
				_log.Error("ServiceManager, MessageHub Error", e);
				// Any failure, including in Start or a group call, is logged and reported as
				// false.
				return false;
			}
		}
		private async void Hub_StateChanged(StateChange sc)
		{
			_log.Info($"ServiceManager, Hub StateChanged from {sc.OldState} to {sc.NewState}");
			// Leaving Connected raises ServiceDisconnected only if a ping also fails. Entering
			// Connected raises ServiceConnected only if a ping succeeds. Exceptions thrown by
			// subscribers are swallowed.
			if(sc.OldState == ConnectionState.Connected)
			{
				_connected = await PingAsync();				
				if(!_connected)
				{
					try {
						ServiceDisconnected?.Invoke(this, EventArgs.Empty);
					}
					catch { }
				}
			}
			if (sc.NewState == ConnectionState.Connected)
			{
				_connected = await PingAsync();
				if (_connected)
				{
					try
					{
						ServiceConnected?.Invoke(this, EventArgs.Empty);
					}
					catch { }
				}
			}
		}
		private async void Hub_Closed()
		{
			_log.Info("ServiceManager, Hub Closed. will try to Start Hub in 5s");
			await Task.Delay(5000);
			// Uses the endpoint and institutions from the last successful Connect. ConnectHub
			// attaches this handler to the new connection, so later closures also schedule a
			// reconnect.
			await ConnectHub(_endpoint, _institutionId);
		}

		public async Task<ActivationInfo> ApplyLicense(string lic)
		{
			try
			{
				// This request uses WebClient's own default timeout rather than the 30 seconds. An
				// error becomes an ActivationFailException, which is logged and rethrown, and the
				// static activation info and the cache are left unchanged.
				var client = new Core.WebClient();
				var url = GetServiceEndpoint() + "/setlicense";
				var content = new StringContent(lic);

				var res = await client.Post<ActivationInfo>(url, content);

				if (res.HasError)
				{
					throw new ActivationFailException(res.Error);
				}
				var ai = res.Value;
				Activated?.Invoke(this, new ActivationEventArgs(ai));
				return ai;
			}
			catch (Exception e)
			{
				_log.Error(e);
				throw;
			}
		}

		public void Subscribe(string eventName, Action<object> eventHandler)
		{
			_hubSubscriber.Subscribe(eventName, eventHandler);
			_log.Info("ServiceManager, Subscribed event: " + eventName + ".");
		}

		public async Task<string> RefreshAPIToken()
		{
			try
			{
				var client = new Core.WebClient();
				var url = GetServiceEndpoint() + "/refreshtoken";

				// An error response becomes an ActivationFailException, which is logged and
				// rethrown, so callers never get a null token.
				var res = await client.Get<string>(url);

				if (res.HasError)
				{
					throw new ActivationFailException(res.Error);
				}
				return res.Value;
			}
			catch (Exception e)
			{
				_log.Error(e);
				throw;
			}
		}

		public async Task<LicenseModeEnum> GetLicenseModeAsync()
		{
			try
			{
				var client = new Core.WebClient();
				var url = GetServiceEndpoint() + "/getlicensemodel";

				// Fails the same way as the token refresh: errors are logged and rethrown as
				// ActivationFailException.
				var res = await client.Get<LicenseModeEnum>(url);

				if (res.HasError)
				{
					throw new ActivationFailException(res.Error);
				}
				return res.Value;
			}
			catch (Exception e)
			{
				_log.Error(e);
				throw;
			}
		}
		public class ClientVersion
		{
			public string Version { get; set; }

			public DateTimeOffset Date { get; set; }

			public override string ToString()
			{
				// This is the text written to the debug log after a version fetch succeeds.
				return $"{Version}|{Date}";
			}
		}
	}
}
