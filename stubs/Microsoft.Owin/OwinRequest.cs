// Stand-in for Microsoft.Owin (Katana): IOwinRequest/OwinRequest, the request half of the OWIN environment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinRequest
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        string Method { get; set; }
        string Scheme { get; set; }
        bool IsSecure { get; }
        HostString Host { get; set; }
        PathString PathBase { get; set; }
        PathString Path { get; set; }
        QueryString QueryString { get; set; }
        IReadableStringCollection Query { get; }
        Uri Uri { get; }
        string Protocol { get; set; }
        IHeaderDictionary Headers { get; }
        RequestCookieCollection Cookies { get; }
        string ContentType { get; set; }
        string Accept { get; set; }
        Stream Body { get; set; }
        CancellationToken CallCancelled { get; set; }
        string LocalIpAddress { get; set; }
        int? LocalPort { get; set; }
        string RemoteIpAddress { get; set; }
        int? RemotePort { get; set; }
        IPrincipal User { get; set; }
        Task<IFormCollection> ReadFormAsync();
        T Get<T>(string key);
        IOwinRequest Set<T>(string key, T value);
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public virtual IDictionary<string, object> Environment { get; }

        public virtual IOwinContext Context => new OwinContext(Environment);

        public virtual string Method
        {
            get => Get<string>(OwinConstants.RequestMethod);
            set => Set(OwinConstants.RequestMethod, value);
        }

        public virtual string Scheme
        {
            get => Get<string>(OwinConstants.RequestScheme);
            set => Set(OwinConstants.RequestScheme, value);
        }

        public virtual bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);

        public virtual HostString Host
        {
            get => new HostString(Headers["Host"]);
            set => Headers["Host"] = value.Value;
        }

        public virtual PathString PathBase
        {
            get => new PathString(Get<string>(OwinConstants.RequestPathBase));
            set => Set(OwinConstants.RequestPathBase, value.Value ?? string.Empty);
        }

        public virtual PathString Path
        {
            get => new PathString(Get<string>(OwinConstants.RequestPath));
            set => Set(OwinConstants.RequestPath, value.Value ?? string.Empty);
        }

        public virtual QueryString QueryString
        {
            get => new QueryString(Get<string>(OwinConstants.RequestQueryString));
            set => Set(OwinConstants.RequestQueryString, value.Value ?? string.Empty);
        }

        public virtual IReadableStringCollection Query
        {
            get
            {
                var text = Get<string>(OwinConstants.RequestQueryString) ?? string.Empty;
                var cached = Get<Tuple<string, ReadableStringCollection>>("Microsoft.Owin.Query#cache");
                if (cached == null || cached.Item1 != text)
                {
                    cached = Tuple.Create(text, new ReadableStringCollection(ParseQuery(text)));
                    Set("Microsoft.Owin.Query#cache", cached);
                }
                return cached.Item2;
            }
        }

        public virtual Uri Uri =>
            new Uri(Scheme + "://" + Host.ToUriComponent() + PathBase.ToUriComponent() + Path.ToUriComponent() + QueryString.ToUriComponent());

        public virtual string Protocol
        {
            get => Get<string>(OwinConstants.RequestProtocol);
            set => Set(OwinConstants.RequestProtocol, value);
        }

        public virtual IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>(OwinConstants.RequestHeaders));

        public virtual RequestCookieCollection Cookies
        {
            get
            {
                var text = Headers["Cookie"] ?? string.Empty;
                var cached = Get<Tuple<string, RequestCookieCollection>>("Microsoft.Owin.Cookies#cache");
                if (cached == null || cached.Item1 != text)
                {
                    cached = Tuple.Create(text, new RequestCookieCollection(ParseCookies(text)));
                    Set("Microsoft.Owin.Cookies#cache", cached);
                }
                return cached.Item2;
            }
        }

        public virtual string ContentType
        {
            get => Headers["Content-Type"];
            set => Headers["Content-Type"] = value;
        }

        public virtual string Accept
        {
            get => Headers["Accept"];
            set => Headers["Accept"] = value;
        }

        public virtual Stream Body
        {
            get => Get<Stream>(OwinConstants.RequestBody);
            set => Set(OwinConstants.RequestBody, value);
        }

        public virtual CancellationToken CallCancelled
        {
            get => Get<CancellationToken>(OwinConstants.CallCancelled);
            set => Set(OwinConstants.CallCancelled, value);
        }

        public virtual string LocalIpAddress
        {
            get => Get<string>(OwinConstants.LocalIpAddress);
            set => Set(OwinConstants.LocalIpAddress, value);
        }

        public virtual int? LocalPort
        {
            get => int.TryParse(Get<string>(OwinConstants.LocalPort), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : (int?)null;
            set => Set(OwinConstants.LocalPort, value?.ToString(CultureInfo.InvariantCulture));
        }

        public virtual string RemoteIpAddress
        {
            get => Get<string>(OwinConstants.RemoteIpAddress);
            set => Set(OwinConstants.RemoteIpAddress, value);
        }

        public virtual int? RemotePort
        {
            get => int.TryParse(Get<string>(OwinConstants.RemotePort), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : (int?)null;
            set => Set(OwinConstants.RemotePort, value?.ToString(CultureInfo.InvariantCulture));
        }

        public virtual IPrincipal User
        {
            get => Get<IPrincipal>(OwinConstants.User);
            set => Set(OwinConstants.User, value);
        }

        /// <summary>
        /// Reads an application/x-www-form-urlencoded body once; later calls give the same collection.
        /// </summary>
        public virtual async Task<IFormCollection> ReadFormAsync()
        {
            var form = Get<IFormCollection>("Microsoft.Owin.Form#collection");
            if (form == null)
            {
                string text;
                using (var reader = new StreamReader(Body, Encoding.UTF8, true, 4 * 1024, leaveOpen: true))
                {
                    text = await reader.ReadToEndAsync();
                }
                form = new FormCollection(ParseQuery(text));
                Set("Microsoft.Owin.Form#collection", form);
            }
            return form;
        }

        public virtual T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out var value) ? (T)value : default(T);
        }

        public virtual IOwinRequest Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }

        private static IDictionary<string, string[]> ParseQuery(string text)
        {
            var store = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Pairs are split only at '&' here, while Katana's query parsing also splits at ';'.
            foreach (var pair in (text ?? string.Empty).TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var eq = pair.IndexOf('=');
                var name = Unescape(eq < 0 ? pair : pair.Substring(0, eq));
                var value = eq < 0 ? string.Empty : Unescape(pair.Substring(eq + 1));
                if (!store.TryGetValue(name, out var values))
                {
                    store[name] = values = new List<string>();
                }
                values.Add(value);
            }
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in store)
            {
                result[kv.Key] = kv.Value.ToArray();
            }
            return result;
        }

        private static IDictionary<string, string> ParseCookies(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in text.Split(';', ','))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var name = Unescape(part.Substring(0, eq).Trim());
                var value = Unescape(part.Substring(eq + 1).Trim().Trim('"'));
                if (!result.ContainsKey(name))
                {
                    result[name] = value;
                }
            }
            return result;
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
