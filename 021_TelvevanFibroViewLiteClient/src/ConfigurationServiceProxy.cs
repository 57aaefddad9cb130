/*
 * Reads and writes service configuration values under per-key paths of the config API, and reads
 * info values. Each method builds a URL from Url and the key, then posts or gets through the
 * inherited web client. It converts a reply flagged HasError into an Exception carrying the
 * server's error text and otherwise returns the reply's Value. Every catch block rethrows, so
 * callers receive the original exception and stack.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Telvevan.Core; //# IWebClient, Response<T>
using System.Linq.Expressions;


namespace Telvevan.FibroViewLite.Client
{
    public class ConfigurationServiceProxy : DataServiceProxy, IConfigurationService
    {
        public ConfigurationServiceProxy(IWebClient http, IServiceManager serviceManager) : base(http, serviceManager)
        {
        }

        /// <summary>
        /// The key is appended to the path unencoded. T is the type the web client deserializes the
        /// reply into.
        /// </summary>
        public async Task<T> Get<T>(string key)
        {
            var url = Url + "//api/config/" + key;

            try
            {
                var response = await lc.Get<T>(url);

                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }

                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Works like Get but reads from the info path and returns the untyped Value.
        /// </summary>
        public async Task<object> GetInfo(string key)
        {
            var url = Url + "//api/info/" + key;

            try
            {
                var response = await lc.Get<object>(url);

                if (response.HasError)
                {
                    throw new Exception(response.Error);
                }

                return response.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the value the service echoes back. Because null concatenates as empty text and
        /// EscapeJsonString passes null through, a null value is sent as the empty JSON string.
        /// </summary>
        public async Task<string> SetString(string key, string value)
        {
            try
            {
                var url = Url + "//api/config/setstring/" + key;

                // The value is wrapped in quotes to make a JSON string body; quotes, backslashes
                // and control characters inside value are escaped.
                var res = await lc.Post<string>(url, new StringContent("" + '"' + EscapeJsonString(value) + '"', Encoding.UTF8, "application/json"));

                if (res.HasError)
                {
                    throw new Exception(res.Error);
                }

                return res.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<int> SetInt(string key, int value)
        {
            try
            {
                var url = Url + "//api/config/setint/" + key;   
                // The int is handed to the web client as the body, so its encoding is whatever the
                // client uses for posted objects.
                var res = await lc.Post<int>(url, value);

                if (res.HasError)
                {
                    throw new Exception(res.Error);
                }

                return res.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<double> SetDouble(string key, double value)
        {
            try
            {
                var url = Url + "//api/config/setdouble/" + key;

                var res = await lc.Post<double>(url, value);

                if (res.HasError)
                {
                    throw new Exception(res.Error);
                }

                return res.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<bool> SetBool(string key, bool value)
        {
            try
            {
                var url = Url + "//api/config/setbool/" + key;
                var res = await lc.Post<bool>(url, value);

                if (res.HasError)
                {
                    throw new Exception(res.Error);
                }

                return res.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the whole dictionary of values in one request, identified by id in the path. The
        /// untyped reply Value is returned.
        /// </summary>
        public async Task<object> Set(string id, IDictionary<string, object> values)
        {
            try
            {
                string url = Url + "//api/config/set/" + id;

                var res = await lc.Post<object>(url, values);

                if (res.HasError)
                {
                    throw new Exception(res.Error);
                }

                return res.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static string EscapeJsonString(string s)
        {
            if (s == null)
            {
                return s;
            }

            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
