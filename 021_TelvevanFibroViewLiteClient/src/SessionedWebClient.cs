/*
 * Sends HTTP requests to a server and turns each reply into either a bare value or a Response<T>
 * that holds data or an error text. Most requests are built by CreateAuthenticatedRequest and sent
 * through one shared HttpClient, each under its own timeout token. HasError inspects the body
 * before it is deserialized with JsonSerializerSettings, whose ProjectTypeBinder limits which
 * $type names may be bound. The explicit IWebClient members pass each task through
 * AuthorizationWrapper, which raises UnauthorizeAccessEvent on a 401 and hands back a default
 * result. The Timeout and JsonSerializerSettings properties are read afresh on every call.
 */
namespace Telvevan.FibroViewLite.Client
{
	using Telvevan.Core;
	using Telvevan.Core.Data;
	using HtmlAgilityPack;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Serialization;
	using Serialize.Linq.Extensions;
	using System;
	using System.Collections.Generic;
	using System.Dynamic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;

	public class SessionedWebClient : IWebClient
	{
		/// <summary>
		/// 未授权访问事件通知
		/// </summary>
		public event Action UnauthorizeAccessEvent;

		/// <summary>
		/// Every request shares this one client, so the cookie, Authorization and Accept headers
		/// are set on each HttpRequestMessage and not on the client.
		/// </summary>
		protected HttpClient GetHttpClient()
		{
			return HttpClientSingleton.Instance;
		}

		private CancellationTokenSource CreateTimeoutTokenSource(TimeSpan? timeout = null)
		{
			// A null timeout falls back to the Timeout property as it is at call time. The source
			// cancels itself after that span, which is 60 seconds unless Timeout has been changed.
			return new CancellationTokenSource(timeout ?? Timeout);
		}

		/// <summary>
		/// Set only by the configuration constructor; it stays null when the client is built from a
		/// URL string.
		/// </summary>
		private readonly IConfiguration _config;
		private string _serverUrl;

		/// <summary>
		/// Awaits the task. If the result is a closed Response&lt;&gt; whose HasError is true, it
		/// checks the first non-empty line of the Error text for "401". For example,
		/// SendJsonRequest's "401 UnauthorizedAccess" raises the event and returns default, which
		/// is null for Response&lt;T&gt;. Any other result is returned unchanged. An
		/// UnauthorizedAccessException thrown by DoQueryAsync, DoDeleteAsync or DoDownloadAsync is
		/// caught here in the same way.
		/// </summary>
		private async Task<T> AuthorizationWrapper<T>(Task<T> actualResult)
		{
			try
			{
				var result = await actualResult.ConfigureAwait(false);
				if (result != null)
				{
					var type = result.GetType();
					if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Response<>))
					{
						// T is not known at compile time, so HasError and Error are read through
						// the runtime binder. If reading them fails, hasError stays false and the
						// result is returned as it is.
						dynamic r = result;
						var hasError = false;
						string txt = null;
						try
						{
							hasError = r.HasError;
							txt = (r.Error as string) ?? r.Error?.ToString();
						}
						catch
						{
							// ignored
						}

						if (hasError)
						{
							// Splitting on both CRLF and LF and dropping empty entries skips
							// leading blank lines. A flagged error whose text is null or empty
							// gives zero lines and throws a plain Exception, which the bare
							// rethrow passes on to the caller.
							var lines = (txt ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
							if (lines.Length == 0)
							{
								throw new Exception("Error is empty!");
							}

							// The 401 test is a case-insensitive substring match on this first
							// line only, so a "401" further down a multi-line error does not
							// count.
							var firstLine = lines[0];
							// 未授权访问尝试：
							if ((firstLine.IndexOf("HttpRequestException", StringComparison.OrdinalIgnoreCase) > -1 && firstLine.IndexOf("401", StringComparison.OrdinalIgnoreCase) > -1)
								|| (firstLine.IndexOf("401", StringComparison.OrdinalIgnoreCase) > -1)
								)
							{
								// Thrown only so that the catch block below handles it inside this
								// same method.
								throw new UnauthorizedAccessException("UnauthorizedUrlAccess");
							}
						}
					}
				}
				return result;
			}
			catch (UnauthorizedAccessException)
			{
				// Subscribers run synchronously on whatever thread finishes the await, which
				// because of ConfigureAwait(false) need not be the caller's context.
				UnauthorizeAccessEvent?.Invoke();
				return default;
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Adds the session cookie only when UserInfo.SessionID is non-empty. The token is parsed
		/// whole first, so "Bearer abc" gives scheme Bearer and parameter abc. If parsing throws,
		/// the token is split at its first space. If that also fails, the request is sent with no
		/// Authorization header.
		/// </summary>
		private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string url, string token = null)
		{
			var request = new HttpRequestMessage(method, url);

			if (!string.IsNullOrEmpty(UserInfo.SessionID))
			{
				request.Headers.Add("Cookie", "_SessionID=" + UserInfo.SessionID);
			}

			if (!string.IsNullOrEmpty(token))
			{
				try
				{
					request.Headers.Authorization = AuthenticationHeaderValue.Parse(token!);
				}
				catch
				{
					try
					{
						// A token such as "Basic a b" gives scheme "Basic" and parameter "a b". A
						// token with no space, or one that starts with a space (p == 0), is sent
						// whole as a Bearer parameter.
						var p = token.IndexOf(' ');
						if (p > 0)
						{
							var scheme = token.Substring(0, p);
							var para = token.Substring(p + 1);
							request.Headers.Authorization = new AuthenticationHeaderValue(scheme, para);
						}
						else
						{
							request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
						}
					}
					catch
					{
						// ignored
					}
				}
			}


			// JSON is asked for on every request built here, including file downloads and uploads.
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

			return request;
		}

		/// <summary>
		/// Turns failures into error responses rather than throwing. A 401 or 404 maps to a fixed
		/// text. Any other status is judged by its body, so a 500 reply carrying an "__error__"
		/// body is reported through HasError. Errors while deserializing land in the last catch.
		/// </summary>
		private async Task<Response<TResponse>> SendJsonRequest<TResponse>(HttpRequestMessage request, TimeSpan? timeout = null)
		{
			var client = GetHttpClient();
			// ResponseContentRead buffers the whole body before SendAsync returns, so the token
			// source can be disposed once the body has been read.
			using (var cts = CreateTimeoutTokenSource(timeout))
			{
				try
				{
					using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
					{
						if (response.StatusCode == HttpStatusCode.Unauthorized)
						{
							return new Response<TResponse>(default!, "401 UnauthorizedAccess");
						}

						if (response.StatusCode == HttpStatusCode.NotFound)
						{
							return new Response<TResponse>(default!, "404 NotFound");
						}

						var txt = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						if (HasError(txt, out var error))
						{
							return new Response<TResponse>(default!, error);
						}

						// The shared settings honour $type names in the reply, so a type rejected
						// by ProjectTypeBinder ends in the generic "Http Send Exception" error.
						return new Response<TResponse>(JsonConvert.DeserializeObject<TResponse>(txt, JsonSerializerSettings), null);
					}
				}
				catch (OperationCanceledException oe) when (cts.Token.IsCancellationRequested)
				{
					// Reached only when this call's own timeout token has fired. A cancellation
					// from elsewhere falls through to the TaskCanceledException branch.
					return new Response<TResponse>(default!, "Timeout Exception!");
				}
				catch (System.Net.Http.HttpRequestException ht)
				{
					return new Response<TResponse>(default!, "网络请求失败。原因：" + ht.Message);
				}
				catch (TaskCanceledException tc)
				{
					return new Response<TResponse>(default!, "任务被取消(TaskCanceledException)。原因:" + tc.Message);
				}
				catch (Exception e)
				{
					return new Response<TResponse>(default!, "Http Send Exception。原因：" + e.Message);
				}
			}
		}

		/// <summary>
		/// This is the only helper that forwards a token. The request, and with it its content, is
		/// disposed after the reply has been read.
		/// </summary>
		private async Task<Response<TResponse>> DoGetAsync<TResponse>(string url, string token = null, TimeSpan? timeout = null)
		{
			using (var request = CreateAuthenticatedRequest(HttpMethod.Get, url, token))
			{
				return await SendJsonRequest<TResponse>(request, timeout).ConfigureAwait(false);
			}
		}

		private async Task<Response<TResponse>> DoPostAsync<TData, TResponse>(string url, TData data, TimeSpan? timeout = null)
		{
			string payload = JsonConvert.SerializeObject(data, JsonSerializerSettings);
			// Request disposal also disposes this content, so each call serializes a new payload.
			var content = new StringContent(payload, Encoding.UTF8, "application/json");
			using (var request = CreateAuthenticatedRequest(HttpMethod.Post, url))
			{
				request.Content = content;
				return await SendJsonRequest<TResponse>(request, timeout).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Caller-supplied content is disposed together with the request and cannot be sent a
		/// second time.
		/// </summary>
		private async Task<Response<TResponse>> DoPostAsync<TResponse>(string url, HttpContent content, TimeSpan? timeout = null)
		{
			using (var request = CreateAuthenticatedRequest(HttpMethod.Post, url))
			{
				request.Content = content;
				return await SendJsonRequest<TResponse>(request, timeout).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Picks the body encoding by runtime type. Null sends an empty body. A string is sent as a
		/// form body, for example "a b" becomes "=a+b". Anything else is serialized to JSON with
		/// $type names.
		/// </summary>
		private async Task<Response<TResponse>> DoPostAsync<TResponse>(string url, object data = null, TimeSpan? timeout = null)
		{
			HttpContent content;
			if (data == null)
			{
				content = new StringContent(string.Empty);
			}
			else if (data is string)
			{
				content = new StringContent($"={WebUtility.UrlEncode((string)data)}", Encoding.UTF8, "application/x-www-form-urlencoded");
			}
			else
			{
				var payload = JsonConvert.SerializeObject(data, JsonSerializerSettings);
				content = new StringContent(payload, Encoding.UTF8, "application/json");
			}
			return await DoPostAsync<TResponse>(url, content, timeout).ConfigureAwait(false);
		}

		/// <summary>
		/// Serializes the predicate into an expression-node tree and posts it as JSON. Unlike the
		/// other helpers it returns a bare sequence. On a timeout or network failure it returns
		/// null. It throws on a 401 or on a server error text.
		/// </summary>
		private async Task<IEnumerable<TResponse>> DoQueryAsync<TResponse>(string url, Expression<Func<TResponse, bool>> expression, TimeSpan? timeout = null)
		{
			var exprNode = expression.ToExpressionNode();
			var payload = JsonConvert.SerializeObject(exprNode, JsonSerializerSettings);

			using (var request = CreateAuthenticatedRequest(HttpMethod.Post, url))
			{
				request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
				var client = GetHttpClient();
				using (var cts = CreateTimeoutTokenSource(timeout))
				{
					try
					{
						using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
						{
							if (response.StatusCode == HttpStatusCode.Unauthorized)
							{
								// AuthorizationWrapper catches this, raises the event and returns
								// null.
								throw new UnauthorizedAccessException("UnauthorizedUrlAccess");
							}
							var txt = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
							if (HasError(txt, out var error))
							{
								// Not caught here, so the server's message reaches the caller
								// through AuthorizationWrapper's rethrow.
								throw new Exception(error);
							}
							return JsonConvert.DeserializeObject<IEnumerable<TResponse>>(txt, JsonSerializerSettings);
						}
					}
					catch (OperationCanceledException oe) when (cts.Token.IsCancellationRequested)
					{
						return null;
					}
					catch (System.Net.Http.HttpRequestException ht)
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Any status other than 401 is judged only by its body. A reply without error markers
		/// counts as success, even if its body is empty.
		/// </summary>
		private async Task<Response<bool>> DoDeleteAsync(string url, TimeSpan? timeout = null)
		{
			using (var request = CreateAuthenticatedRequest(HttpMethod.Delete, url))
			{
				var client = GetHttpClient();
				using (var cts = CreateTimeoutTokenSource(timeout))
				{
					try
					{
						using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
						{
							if (response.StatusCode == HttpStatusCode.Unauthorized)
							{
								throw new UnauthorizedAccessException("UnauthorizedUrlAccess");
							}
							var txt = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
							if (HasError(txt, out var error))
							{
								return new Response<bool>(false, error);
							}
							return new Response<bool>(true, null);
						}
					}
					catch (OperationCanceledException oe) when (cts.Token.IsCancellationRequested)
					{
						return new Response<bool>(false, "Timeout Exception!");
					}
					catch (System.Net.Http.HttpRequestException ht)
					{
						return new Response<bool>(false, "网络请求失败。原因：" + ht.Message);
					}
				}
			}
		}

		/// <summary>
		/// ResponseHeadersRead streams the body, which is copied into memory before the response is
		/// disposed. The returned MemoryStream therefore outlives the connection and belongs to the
		/// caller. A non-success status other than 401 makes EnsureSuccessStatusCode throw, which
		/// ends up as null.
		/// </summary>
		private async Task<System.IO.Stream> DoDownloadAsync(string url, TimeSpan? timeout = null)
		{
			using (var request = CreateAuthenticatedRequest(HttpMethod.Get, url))
			{
				var client = GetHttpClient();
				using (var cts = CreateTimeoutTokenSource(timeout))
				{
					try
					{
						using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
						{
							if (response.StatusCode == HttpStatusCode.Unauthorized)
							{
								throw new UnauthorizedAccessException("UnauthorizedUrlAccess");
							}
							response.EnsureSuccessStatusCode();

							using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
							{
								var ms = new System.IO.MemoryStream();
								await stream.CopyToAsync(ms).ConfigureAwait(false);
								// Rewound so that the caller reads from the first byte.
								ms.Position = 0;
								return ms;
							}
						}
					}
					catch (OperationCanceledException oe) when (cts.Token.IsCancellationRequested)
					{
						return null;
					}
					catch (System.Net.Http.HttpRequestException ht)
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Any exception, including one from the FtpClient constructor, becomes
		/// FtpStatusCode.Undefined with the full exception text as the error.
		/// </summary>
		public async Task<Response<FtpStatusCode>> UploadFileFtp(string url, string file, string username, string password, string domain)
		{
			try
			{
				var ftp = new Core.FtpClient(username, password, domain);
				var ret = await ftp.UploadAsync(url, file).ConfigureAwait(false);
				return new Response<FtpStatusCode>(ret, null);
			}
			catch (Exception e)
			{
				return new Response<FtpStatusCode>(FtpStatusCode.Undefined, e.ToString());
			}
		}

		/// <summary>
		/// Sends the file as a stream instead of loading it all into memory. A failure to open the
		/// file, such as a missing path, comes back as the error message. The file is held open
		/// until the reply has been read.
		/// </summary>
		private async Task<Response<TResponse>> DoUploadFileAsync<TResponse>(string url, string filePath, TimeSpan? timeout = null)
		{
			try
			{
				// Avoid use http client below .Net Framewworl 4.7 to send big file, or it will occurre "out of memory" exception
				// https://stackoverflow.com/questions/42684341/out-of-memory-at-stream-readasstringasync-for-very-large-files/42684562#42684562
				using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
				using (var content = new StreamContent(fs))
				{
					using (var request = CreateAuthenticatedRequest(HttpMethod.Post, url))
					{
						request.Content = content;
						return await SendJsonRequest<TResponse>(request, timeout).ConfigureAwait(false);
					}
				}
			}
			catch (Exception ex)
			{
				return new Response<TResponse>(default, ex.Message);
			}
		}

		Task<Response<TResponse>> IWebClient.Get<TResponse>(string url, string token) => AuthorizationWrapper(DoGetAsync<TResponse>(url, token));

		Task<Response<TResponse>> IWebClient.Post<TData, TResponse>(string url, TData data) => AuthorizationWrapper(DoPostAsync<TData, TResponse>(url, data));

		Task<Response<TResponse>> IWebClient.Post<TResponse>(string url, HttpContent content) => AuthorizationWrapper(DoPostAsync<TResponse>(url, content));

		Task<Response<TResponse>> IWebClient.Post<TResponse>(string url, object data) => AuthorizationWrapper(DoPostAsync<TResponse>(url, data));

		/// <summary>
		/// Query does not return a Response, so the wrapper affects it only through a thrown
		/// UnauthorizedAccessException.
		/// </summary>
		Task<IEnumerable<TResponse>> IWebClient.Query<TResponse>(string url, Expression<Func<TResponse, bool>> expression) => AuthorizationWrapper(DoQueryAsync<TResponse>(url, expression));

		Task<Response<bool>> IWebClient.Delete(string url) => AuthorizationWrapper(DoDeleteAsync(url));

		/// <summary>
		/// Download is the only member that forwards a caller timeout; the others use the Timeout
		/// property.
		/// </summary>
		Task<System.IO.Stream> IWebClient.Download(string url, TimeSpan? timeout) => AuthorizationWrapper(DoDownloadAsync(url, timeout));

		Task<string> IWebClient.DownloadFile(string url) => AuthorizationWrapper(DownloadFileImpl(url));

		/// <summary>
		/// Uses WebClient rather than the shared HttpClient, so no session cookie, Authorization
		/// header or Timeout applies. The downloaded temp file is left on disk for the caller.
		/// </summary>
		private async Task<string> DownloadFileImpl(string url)
		{
			using (var client = new System.Net.WebClient())
			{
				var file = System.IO.Path.GetTempFileName();
				await client.DownloadFileTaskAsync(url, file).ConfigureAwait(false);
				return file;
			}
		}

		Task<Response<FtpStatusCode>> IWebClient.UploadFileFtp(string url, string file, string username, string password, string domain) => AuthorizationWrapper(UploadFileFtp(url, file, username, password, domain));

		Task<Response<TResponse>> IWebClient.UploadFile<TResponse>(string url, string filePath) => AuthorizationWrapper(DoUploadFileAsync<TResponse>(url, filePath));

		public TimeSpan Timeout { get; set; }

		/// <summary>
		/// Used both to write request payloads, adding $type to objects, and to read replies.
		/// Replacing this property also replaces the binder that limits which types can be bound.
		/// </summary>
		public Newtonsoft.Json.JsonSerializerSettings JsonSerializerSettings { get; set; } = new Newtonsoft.Json.JsonSerializerSettings
		{
			DateParseHandling = DateParseHandling.DateTimeOffset,
			TypeNameHandling = TypeNameHandling.Objects,
			SerializationBinder = new ProjectTypeBinder()
		};

		/// <summary>
		/// A $type resolves only to a type of the suite's own assemblies, or to a BCL collection or value of such types.
		/// </summary>
		private sealed class ProjectTypeBinder : DefaultSerializationBinder
		{
			/// <summary>
			/// The base binder resolves the name first, then the resolved type is checked. A type
			/// that is not allowed throws JsonSerializationException.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				var type = base.BindToType(assemblyName, typeName);
				if (!IsAllowed(type))
					throw new JsonSerializationException($"Type '{typeName}' is not allowed.");
				return type;
			}

			/// <summary>
			/// Checks array elements and closed generics recursively. List&lt;T&gt; of a Telvevan.*
			/// type passes through List&lt;&gt; and its argument, and int[] passes through Int32.
			/// Dictionary&lt;string, Uri&gt; fails because Uri is a reference type in System.
			/// </summary>
			private static bool IsAllowed(Type type)
			{
				if (type.IsArray)
					return IsAllowed(type.GetElementType());
				if (type.IsGenericType && !type.IsGenericTypeDefinition)
					return IsAllowed(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
				var assembly = type.Assembly.GetName().Name;
				// Assemblies are matched by a prefix of their simple name.
				return assembly.StartsWith("Telvevan.") || assembly.StartsWith("Garvoza.")
					|| type.Namespace == "System.Collections.Generic" || type.Namespace == "System.Collections.ObjectModel"
					|| (type.Namespace == "System" && (type.IsValueType || type == typeof(string) || type == typeof(object)));
			}
		}

		/// <summary>
		/// Reads Server.EndPoint only when the configuration implements IDynamicObject. Any failure
		/// leaves the server URL null.
		/// </summary>
		public SessionedWebClient(IConfiguration config)
		{
			_config = config;
			try
			{
				this._serverUrl = (_config as IDynamicObject)?.GetStringValue("Server.EndPoint");
			}
			catch
			{
				// ignored
			}
			Timeout = TimeSpan.FromSeconds(60.0);
		}

		public SessionedWebClient(string serverUrl)
		{
			_serverUrl = serverUrl;
			Timeout = TimeSpan.FromSeconds(60.0);
		}

		/// <summary>
		/// Not routed through AuthorizationWrapper, so a 401 comes back as an error response and
		/// the event is not raised.
		/// </summary>
		public async Task<Response<TResponse>> Get<TResponse>(string url)
		{
			return await DoGetAsync<TResponse>(url).ConfigureAwait(false);
		}

		/// <summary>
		/// Detects two reply shapes by substring. {"__error__":"boom"} yields "boom". A body with
		/// "ExceptionType" yields ExceptionMessage, or else Message. A null or empty body is not an
		/// error. A marker at index 0 is missed, but a key inside a JSON object always starts after
		/// "{".
		/// </summary>
		private bool HasError(string str, out string error)
		{
			error = null;
			if (string.IsNullOrEmpty(str))
			{
				return false;
			}

			if (str.IndexOf("\"__error__\"") > 0)
			{
				dynamic e = JsonConvert.DeserializeObject(str);
				error = e.__error__;
				return true;
			}
			else if (str.IndexOf("\"ExceptionType\":") > 0)
			{
				var d = JsonConvert.DeserializeObject<ExpandoObject>(str);
				var dd = d as IDictionary<string, object>;

				if (dd.ContainsKey("ExceptionMessage"))
				{
					error = dd["ExceptionMessage"]?.ToString();
				}
				else if (dd.ContainsKey("Message"))
				{
					error = dd["Message"]?.ToString();
				}
				// Returns true even when neither message key is present, and error is then left
				// null.
				return true;
			}
			return false;
		}
	}

}
