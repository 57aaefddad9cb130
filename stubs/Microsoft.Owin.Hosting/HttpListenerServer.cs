// Stand-in for Microsoft.Owin.Host.HttpListener (used through Microsoft.Owin.Hosting): serves an OWIN application
// with System.Net.HttpListener, one OWIN environment per request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin.Builder;
using Owin;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Hosting
{
    internal sealed class HttpListenerServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _disposing = new CancellationTokenSource();
        private readonly List<string> _basePaths = new List<string>();
        private AppFunc _app;
        private Thread _acceptThread;

        public HttpListenerServer(StartOptions options)
        {
            var urls = options.Urls.ToList();
            if (urls.Count == 0)
            {
                // With no URL and no port this listens on port 80, while Katana's hosting engine
                // falls back to port 5000.
                urls.Add("http://+:" + (options.Port ?? 80).ToString(CultureInfo.InvariantCulture) + "/");
            }
            foreach (var url in urls)
            {
                var prefix = url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
                _listener.Prefixes.Add(prefix);
                var hostEnd = prefix.IndexOf('/', prefix.IndexOf("://", StringComparison.Ordinal) + 3);
                _basePaths.Add(prefix.Substring(hostEnd).TrimEnd('/'));
            }
            _basePaths.Sort((a, b) => b.Length.CompareTo(a.Length));
        }

        public void Start(Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            builder.Properties["owin.Version"] = "1.0";
            builder.Properties["host.OnAppDisposing"] = _disposing.Token;
            builder.Properties["host.TraceOutput"] = Console.Out;
            builder.Properties["host.Addresses"] = _listener.Prefixes.Select(ToAddress).ToList();
            startup(builder);
            _app = (AppFunc)builder.Build(typeof(AppFunc));

            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "OWIN HttpListener" };
            _acceptThread.Start();
        }

        private static IDictionary<string, object> ToAddress(string prefix)
        {
            var uri = new Uri(prefix.Replace("://+", "://localhost").Replace("://*", "://localhost"));
            return new Dictionary<string, object>
            {
                { "scheme", uri.Scheme },
                { "host", prefix.Contains("://+") ? "+" : prefix.Contains("://*") ? "*" : uri.Host },
                { "port", uri.Port.ToString(CultureInfo.InvariantCulture) },
                { "path", uri.AbsolutePath.TrimEnd('/') },
            };
        }

        /// <summary>
        /// A single blocking GetContext loop accepts one request at a time and starts each without
        /// a limit on how many run at once, while Katana's listener keeps several asynchronous
        /// accepts pending and can cap them through its processing limits.
        /// </summary>
        private void AcceptLoop()
        {
            while (!_disposing.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (_disposing.IsCancellationRequested || !_listener.IsListening)
                {
                    break;
                }
                catch (HttpListenerException e)
                {
                    Console.Error.WriteLine("OWIN host: accept failed: " + e.Message);
                    continue;
                }
                Task.Run(() => ProcessAsync(context));
            }
        }

        private async Task ProcessAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var env = new Dictionary<string, object>(StringComparer.Ordinal);
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in request.Headers.AllKeys)
            {
                requestHeaders[key] = new[] { request.Headers.Get(key) };
            }
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            var body = new ResponseStream(env, request, response, responseHeaders);

            var rawUrl = request.RawUrl ?? "/";
            if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                rawUrl = new Uri(rawUrl).PathAndQuery;
            }
            var queryStart = rawUrl.IndexOf('?');
            // Repeated '/' are collapsed, as .NET Framework's Uri does on the client side (Mono's keeps them: "host///x").
            var rawPath = Regex.Replace(queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart), "/{2,}", "/");
            var pathBase = _basePaths.FirstOrDefault(b => b.Length == 0 || rawPath.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase) || string.Equals(rawPath, b, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
            var path = Uri.UnescapeDataString(rawPath.Substring(pathBase.Length));

            // The environment has no server.User, ssl.* or websocket.Accept entries, which
            // Katana's listener host adds for authenticated, HTTPS or WebSocket requests.
            env["owin.Version"] = "1.0";
            // This token is cancelled only when the server is disposed, while Katana's listener
            // also cancels owin.CallCancelled when the client disconnects.
            env["owin.CallCancelled"] = _disposing.Token;
            env["owin.RequestMethod"] = request.HttpMethod;
            env["owin.RequestScheme"] = request.Url.Scheme;
            env["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion.ToString(2);
            env["owin.RequestPathBase"] = Uri.UnescapeDataString(pathBase);
            env["owin.RequestPath"] = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
            env["owin.RequestQueryString"] = queryStart < 0 ? string.Empty : rawUrl.Substring(queryStart + 1);
            env["owin.RequestHeaders"] = requestHeaders;
            env["owin.RequestBody"] = request.InputStream;
            env["owin.ResponseHeaders"] = responseHeaders;
            env["owin.ResponseBody"] = body;
            env["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString();
            env["server.RemotePort"] = request.RemoteEndPoint?.Port.ToString(CultureInfo.InvariantCulture);
            env["server.LocalIpAddress"] = request.LocalEndPoint?.Address.ToString();
            env["server.LocalPort"] = request.LocalEndPoint?.Port.ToString(CultureInfo.InvariantCulture);
            env["server.IsLocal"] = request.IsLocal;
            env["server.OnSendingHeaders"] = new Action<Action<object>, object>(body.OnSendingHeaders);
            env["host.TraceOutput"] = Console.Out;
            env["host.OnAppDisposing"] = _disposing.Token;
            try
            {
                await _app(env);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("OWIN host: unhandled exception for " + request.HttpMethod + " " + request.RawUrl + ": " + e);
                if (!body.HeadersSent)
                {
                    responseHeaders.Clear();
                    env["owin.ResponseStatusCode"] = 500;
                }
            }
            try
            {
                body.Complete();
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("OWIN host: response not completed for " + request.RawUrl + ": " + e.Message);
                try
                {
                    response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            if (_disposing.IsCancellationRequested)
            {
                return;
            }
            _disposing.Cancel();
            try
            {
                if (_listener.IsListening)
                {
                    _listener.Stop();
                }
                _listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            _acceptThread?.Join(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// owin.ResponseBody: sends the status and headers from the environment on the first write (or at the end),
        /// then writes straight to the listener's output stream.
        /// </summary>
        private sealed class ResponseStream : Stream
        {
            private readonly IDictionary<string, object> _env;
            private readonly HttpListenerRequest _request;
            private readonly HttpListenerResponse _response;
            private readonly IDictionary<string, string[]> _headers;
            private readonly List<Tuple<Action<object>, object>> _onSendingHeaders = new List<Tuple<Action<object>, object>>();
            private readonly bool _isHead;
            private Stream _output;

            public ResponseStream(IDictionary<string, object> env, HttpListenerRequest request, HttpListenerResponse response, IDictionary<string, string[]> headers)
            {
                _env = env;
                _request = request;
                _response = response;
                _headers = headers;
                _isHead = string.Equals(request.HttpMethod, "HEAD", StringComparison.OrdinalIgnoreCase);
            }

            public bool HeadersSent { get; private set; }

            public void OnSendingHeaders(Action<object> callback, object state)
            {
                if (HeadersSent)
                {
                    throw new InvalidOperationException("The response headers have already been sent.");
                }
                _onSendingHeaders.Add(Tuple.Create(callback, state));
            }

            private void SendHeaders(bool completing)
            {
                if (HeadersSent)
                {
                    return;
                }
                for (var i = _onSendingHeaders.Count - 1; i >= 0; i--)
                {
                    _onSendingHeaders[i].Item1(_onSendingHeaders[i].Item2);
                }
                HeadersSent = true;
                var status = _env.TryGetValue("owin.ResponseStatusCode", out var code) && code != null ? Convert.ToInt32(code, CultureInfo.InvariantCulture) : 200;
                _response.StatusCode = status;
                if (_env.TryGetValue("owin.ResponseReasonPhrase", out var reason) && reason is string phrase && phrase.Length > 0)
                {
                    _response.StatusDescription = phrase;
                }
                long? contentLength = null;
                foreach (var header in _headers)
                {
                    var value = header.Value == null ? null : string.Join(",", header.Value);
                    switch (header.Key.ToLowerInvariant())
                    {
                        case "content-length":
                            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var length))
                            {
                                contentLength = length;
                            }
                            break;
                        case "content-type":
                            _response.ContentType = value;
                            break;
                        case "transfer-encoding":
                        case "keep-alive":
                        case "date":
                        case "server":
                            break;
                        case "connection":
                            if (string.Equals(value, "close", StringComparison.OrdinalIgnoreCase))
                            {
                                _response.KeepAlive = false;
                            }
                            break;
                        default:
                            foreach (var single in header.Value ?? new string[0])
                            {
                                try
                                {
                                    _response.Headers.Add(header.Key, single);
                                }
                                catch (ArgumentException e)
                                {
                                    Console.Error.WriteLine("OWIN host: header " + header.Key + " not sent: " + e.Message);
                                }
                            }
                            break;
                    }
                }
                var noBody = status == 204 || status == 304 || (status >= 100 && status < 200);
                if (contentLength.HasValue)
                {
                    _response.ContentLength64 = contentLength.Value;
                }
                else if (completing || noBody)
                {
                    if (!noBody)
                    {
                        _response.ContentLength64 = 0;
                    }
                }
                else if (_request.ProtocolVersion >= HttpVersion.Version11)
                {
                    _response.SendChunked = true;
                }
                else
                {
                    _response.KeepAlive = false;
                }
            }

            public void Complete()
            {
                SendHeaders(true);
                _output?.Flush();
            }

            private Stream Output
            {
                get
                {
                    SendHeaders(false);
                    return _output ?? (_output = _response.OutputStream);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (count == 0)
                {
                    return;
                }
                var output = Output;
                if (!_isHead)
                {
                    output.Write(buffer, offset, count);
                }
            }

            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                if (count == 0)
                {
                    return;
                }
                var output = Output;
                if (!_isHead)
                {
                    await output.WriteAsync(buffer, offset, count, cancellationToken);
                }
            }

            public override void Flush()
            {
                Output.Flush();
            }

            public override Task FlushAsync(CancellationToken cancellationToken)
            {
                return Output.FlushAsync(cancellationToken);
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
