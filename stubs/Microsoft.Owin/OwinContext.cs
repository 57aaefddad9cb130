// Stand-in for Microsoft.Owin (Katana): IOwinContext/OwinContext, a typed view over one request's OWIN environment.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin
{
    /// <summary>
    /// Katana's interface also has an Authentication member, which this stub leaves out.
    /// </summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IDictionary<string, object> Environment { get; }
        TextWriter TraceOutput { get; set; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
            Environment[OwinConstants.RequestHeaders] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            Environment[OwinConstants.ResponseHeaders] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
        }

        public virtual IOwinRequest Request { get; }

        public virtual IOwinResponse Response { get; }

        public virtual IDictionary<string, object> Environment { get; }

        public virtual TextWriter TraceOutput
        {
            get => Get<TextWriter>(OwinConstants.TraceOutput);
            set => Set(OwinConstants.TraceOutput, value);
        }

        public virtual T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out var value) ? (T)value : default(T);
        }

        public virtual IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    internal static class OwinConstants
    {
        public const string RequestMethod = "owin.RequestMethod";
        public const string RequestScheme = "owin.RequestScheme";
        public const string RequestPathBase = "owin.RequestPathBase";
        public const string RequestPath = "owin.RequestPath";
        public const string RequestQueryString = "owin.RequestQueryString";
        public const string RequestProtocol = "owin.RequestProtocol";
        public const string RequestHeaders = "owin.RequestHeaders";
        public const string RequestBody = "owin.RequestBody";
        public const string CallCancelled = "owin.CallCancelled";
        public const string ResponseStatusCode = "owin.ResponseStatusCode";
        public const string ResponseReasonPhrase = "owin.ResponseReasonPhrase";
        public const string ResponseProtocol = "owin.ResponseProtocol";
        public const string ResponseHeaders = "owin.ResponseHeaders";
        public const string ResponseBody = "owin.ResponseBody";
        public const string RemoteIpAddress = "server.RemoteIpAddress";
        public const string RemotePort = "server.RemotePort";
        public const string LocalIpAddress = "server.LocalIpAddress";
        public const string LocalPort = "server.LocalPort";
        public const string IsLocal = "server.IsLocal";
        public const string User = "server.User";
        public const string OnSendingHeaders = "server.OnSendingHeaders";
        public const string TraceOutput = "host.TraceOutput";
    }
}
