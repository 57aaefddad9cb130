// Stand-in for Microsoft.Owin (Katana): IOwinResponse/OwinResponse, the response half of the OWIN environment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string Protocol { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        long? ContentLength { get; set; }
        string ContentType { get; set; }
        DateTimeOffset? Expires { get; set; }
        string ETag { get; set; }
        Stream Body { get; set; }
        void OnSendingHeaders(Action<object> callback, object state);
        void Redirect(string location);
        void Write(string text);
        void Write(byte[] data);
        void Write(byte[] data, int offset, int count);
        Task WriteAsync(string text);
        Task WriteAsync(string text, CancellationToken token);
        Task WriteAsync(byte[] data);
        Task WriteAsync(byte[] data, CancellationToken token);
        Task WriteAsync(byte[] data, int offset, int count, CancellationToken token);
        T Get<T>(string key);
        IOwinResponse Set<T>(string key, T value);
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public virtual IDictionary<string, object> Environment { get; }

        public virtual IOwinContext Context => new OwinContext(Environment);

        public virtual int StatusCode
        {
            get => Environment.TryGetValue(OwinConstants.ResponseStatusCode, out var value) && value != null ? (int)value : 200;
            set => Set(OwinConstants.ResponseStatusCode, value);
        }

        public virtual string ReasonPhrase
        {
            get => Get<string>(OwinConstants.ResponseReasonPhrase);
            set => Set(OwinConstants.ResponseReasonPhrase, value);
        }

        public virtual string Protocol
        {
            get => Get<string>(OwinConstants.ResponseProtocol);
            set => Set(OwinConstants.ResponseProtocol, value);
        }

        public virtual IHeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>(OwinConstants.ResponseHeaders));

        public virtual ResponseCookieCollection Cookies => new ResponseCookieCollection(Headers);

        public virtual long? ContentLength
        {
            get => long.TryParse(Headers["Content-Length"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) ? length : (long?)null;
            set
            {
                if (value.HasValue)
                {
                    Headers["Content-Length"] = value.Value.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    Headers.Remove("Content-Length");
                }
            }
        }

        public virtual string ContentType
        {
            get => Headers["Content-Type"];
            set => Headers["Content-Type"] = value;
        }

        public virtual DateTimeOffset? Expires
        {
            get => DateTimeOffset.TryParse(Headers["Expires"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : (DateTimeOffset?)null;
            set => Headers["Expires"] = value?.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
        }

        public virtual string ETag
        {
            get => Headers["ETag"];
            set => Headers["ETag"] = value;
        }

        public virtual Stream Body
        {
            get => Get<Stream>(OwinConstants.ResponseBody);
            set => Set(OwinConstants.ResponseBody, value);
        }

        public virtual void OnSendingHeaders(Action<object> callback, object state)
        {
            var register = Get<Action<Action<object>, object>>(OwinConstants.OnSendingHeaders);
            if (register == null)
            {
                throw new NotSupportedException("The host does not support OnSendingHeaders.");
            }
            register(callback, state);
        }

        public virtual void Redirect(string location)
        {
            StatusCode = 302;
            Headers["Location"] = location;
        }

        public virtual void Write(string text) => Write(Encoding.UTF8.GetBytes(text));

        public virtual void Write(byte[] data) => Write(data, 0, data.Length);

        public virtual void Write(byte[] data, int offset, int count) => Body.Write(data, offset, count);

        public virtual Task WriteAsync(string text) => WriteAsync(text, CancellationToken.None);

        public virtual Task WriteAsync(string text, CancellationToken token) => WriteAsync(Encoding.UTF8.GetBytes(text), token);

        public virtual Task WriteAsync(byte[] data) => WriteAsync(data, CancellationToken.None);

        public virtual Task WriteAsync(byte[] data, CancellationToken token) => WriteAsync(data, 0, data.Length, token);

        public virtual Task WriteAsync(byte[] data, int offset, int count, CancellationToken token) => Body.WriteAsync(data, offset, count, token);

        public virtual T Get<T>(string key)
        {
            return Environment.TryGetValue(key, out var value) ? (T)value : default(T);
        }

        public virtual IOwinResponse Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }
}
