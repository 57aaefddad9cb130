// Stand-in for System.Web.Http.Owin (package Microsoft.AspNet.WebApi.Owin): the middleware that turns each OWIN request into
// an HttpRequestMessage, runs it through Web API's HttpServer and writes the HttpResponseMessage back.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Hosting;
using System.Web.Http.Routing;
using Microsoft.Owin;

namespace System.Web.Http.Owin
{
    public class HttpMessageHandlerAdapter : OwinMiddleware
    {
        private readonly HttpServer _server;
        private readonly HttpMessageInvoker _invoker;

        public HttpMessageHandlerAdapter(OwinMiddleware next, HttpServer server)
            : base(next)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _invoker = new HttpMessageInvoker(server, disposeHandler: false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            var owinRequest = context.Request;
            var owinResponse = context.Response;
            var host = owinRequest.Host.HasValueOr(owinRequest.LocalIpAddress + ":" + owinRequest.LocalPort);
            var uri = new Uri(owinRequest.Scheme + "://" + host + (owinRequest.PathBase + owinRequest.Path).ToUriComponent() + owinRequest.QueryString.ToUriComponent());
            var request = new HttpRequestMessage(new HttpMethod(owinRequest.Method), uri);
            HttpResponseMessage response = null;
            try
            {
                request.Content = new StreamContent(owinRequest.Body ?? new IO.MemoryStream());
                foreach (var header in owinRequest.Headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                var owinContext = context as OwinContext ?? new OwinContext(context.Environment);
                request.SetOwinContext(owinContext);
                request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => owinContext.Get<bool>("server.IsLocal"));
                request.SetRequestContext(new OwinHttpRequestContext(owinContext, request) { Configuration = _server.Configuration });

                response = await _invoker.SendAsync(request, owinRequest.CallCancelled);

                if (response.StatusCode == HttpStatusCode.NotFound
                    && request.Properties.TryGetValue(HttpPropertyKeys.NoRouteMatched, out var noRoute) && noRoute is bool noRouteMatched && noRouteMatched)
                {
                    await Next.Invoke(context);
                    return;
                }

                owinResponse.StatusCode = (int)response.StatusCode;
                owinResponse.ReasonPhrase = response.ReasonPhrase;
                foreach (var header in response.Headers.Where(h => !string.Equals(h.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)))
                {
                    owinResponse.Headers.AppendValues(header.Key, header.Value.ToArray());
                }
                var content = response.Content;
                if (content == null)
                {
                    owinResponse.ContentLength = 0;
                    return;
                }
                // Whether the response is buffered depends only on the content's type and declared
                // length here, whereas Web API asks the configured IHostBufferPolicySelector; the
                // request body is likewise passed through unbuffered.
                if (content.Headers.ContentLength == null && !(content is StreamContent) && !(content is PushStreamContent))
                {
                    await content.LoadIntoBufferAsync();
                }
                var length = content.Headers.ContentLength;
                foreach (var header in content.Headers)
                {
                    owinResponse.Headers.SetValues(header.Key, header.Value.ToArray());
                }
                if (length.HasValue)
                {
                    owinResponse.ContentLength = length;
                }
                // An exception thrown while copying the body goes straight to the host, whereas
                // Web API's adapter first hands such errors to its registered exception logger and
                // exception handler.
                await content.CopyToAsync(owinResponse.Body);
            }
            finally
            {
                request.DisposeRequestResources();
                request.Dispose();
                response?.Dispose();
            }
        }

        /// <summary>
        /// The request context Web API reads (principal, local flag, virtual path root, URL helper) over the OWIN request.
        /// </summary>
        private sealed class OwinHttpRequestContext : HttpRequestContext
        {
            private readonly IOwinContext _context;
            private readonly HttpRequestMessage _request;
            private UrlHelper _url;
            private X509Certificate2 _clientCertificate;
            private bool? _includeErrorDetail;

            public OwinHttpRequestContext(IOwinContext context, HttpRequestMessage request)
            {
                _context = context;
                _request = request;
            }

            public override X509Certificate2 ClientCertificate
            {
                get => _clientCertificate ?? _context.Get<X509Certificate2>("ssl.ClientCertificate");
                set => _clientCertificate = value;
            }

            public override bool IncludeErrorDetail
            {
                get
                {
                    if (_includeErrorDetail.HasValue)
                    {
                        return _includeErrorDetail.Value;
                    }
                    switch (Configuration?.IncludeErrorDetailPolicy ?? IncludeErrorDetailPolicy.Default)
                    {
                        case IncludeErrorDetailPolicy.Always:
                            return true;
                        case IncludeErrorDetailPolicy.Never:
                            return false;
                        default:
                            return IsLocal;
                    }
                }
                set => _includeErrorDetail = value;
            }

            public override bool IsLocal
            {
                get => _context.Get<bool>("server.IsLocal");
                set => _context.Set("server.IsLocal", value);
            }

            public override IPrincipal Principal
            {
                get => _context.Request.User;
                set => _context.Request.User = value;
            }

            public override UrlHelper Url
            {
                get => _url ?? (_url = new UrlHelper(_request));
                set => _url = value;
            }

            public override string VirtualPathRoot
            {
                get
                {
                    var pathBase = _context.Request.PathBase;
                    return pathBase.HasValue ? pathBase.Value : "/";
                }
                // A value assigned here is discarded, and the getter keeps returning the OWIN path
                // base, unlike Web API's own OWIN request context, which stores an assigned root.
                set { }
            }
        }
    }

    internal static class HostStringExtensions
    {
        public static string HasValueOr(this HostString host, string fallback)
        {
            return string.IsNullOrEmpty(host.Value) ? fallback : host.Value;
        }
    }
}
