// Stand-in for Microsoft.Owin (Katana): request cookies (read from the Cookie header) and response cookies (written as Set-Cookie).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Microsoft.Owin
{
    public class CookieOptions
    {
        public CookieOptions()
        {
            Path = "/";
        }

        public string Domain { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }

    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        public RequestCookieCollection(IDictionary<string, string> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        private IDictionary<string, string> Store { get; }

        public string this[string key] => Store.TryGetValue(key, out var value) ? value : null;

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => Store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ResponseCookieCollection
    {
        public ResponseCookieCollection(IHeaderDictionary headers)
        {
            Headers = headers ?? throw new ArgumentNullException(nameof(headers));
        }

        private IHeaderDictionary Headers { get; }

        public void Append(string key, string value)
        {
            Headers.AppendValues("Set-Cookie", Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty) + "; path=/");
        }

        public void Append(string key, string value, CookieOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            var builder = new StringBuilder();
            builder.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
            if (!string.IsNullOrEmpty(options.Domain))
            {
                builder.Append("; domain=").Append(options.Domain);
            }
            if (!string.IsNullOrEmpty(options.Path))
            {
                builder.Append("; path=").Append(options.Path);
            }
            if (options.Expires.HasValue)
            {
                var expires = options.Expires.Value.Kind == DateTimeKind.Local ? options.Expires.Value.ToUniversalTime() : options.Expires.Value;
                builder.Append("; expires=").Append(expires.ToString("ddd, dd-MMM-yyyy HH:mm:ss ", CultureInfo.InvariantCulture)).Append("GMT");
            }
            if (options.Secure)
            {
                builder.Append("; secure");
            }
            if (options.HttpOnly)
            {
                builder.Append("; HttpOnly");
            }
            Headers.AppendValues("Set-Cookie", builder.ToString());
        }

        public void Delete(string key)
        {
            Delete(key, new CookieOptions());
        }

        public void Delete(string key, CookieOptions options)
        {
            // This stub only appends an expiring cookie, while Katana's Delete also drops earlier
            // Set-Cookie values for the same key.
            Append(key, string.Empty, new CookieOptions
            {
                Domain = options.Domain,
                Path = options.Path,
                Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                Secure = options.Secure,
                HttpOnly = options.HttpOnly,
            });
        }
    }
}
