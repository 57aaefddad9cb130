/*
 * WebClient sends JSON HTTP requests through the client from GetHttpClient and wraps the outcome
 * in Response<T>. Each call builds a request that accepts JSON and limits it to Timeout through a
 * per-request CancellationTokenSource, without changing the client's own settings. HasError
 * detects failures by scanning the body for known error fields rather than by status code. Most
 * methods turn exceptions and error bodies into Response.Error, but Query, Download and
 * DownloadFile let exceptions reach the caller. Request bodies use JsonSerializerSettings, while
 * several responses are read by DeserializeResponse with type names switched off.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serialize.Linq.Extensions;
using Serialize.Linq.Serializers;

namespace Telvevan.Core
{
    public class WebClient : IWebClient
    {
        public WebClient()
        {
            Timeout = TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// TypeNameHandling.Objects adds a "$type" property to every object serialized into a
        /// request body. DateParseHandling.DateTimeOffset reads date text as DateTimeOffset.
        /// </summary>
        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.Objects
        };

        /// <summary>
        /// Applies to every request made after it is set. PrepareHttpClient overwrites it when
        /// given a timeout argument, and the new value persists for later calls on the same
        /// instance.
        /// </summary>
        public TimeSpan Timeout { get; set; }

        public virtual event Action UnauthorizeAccessEvent;

        /// <summary>
        /// Virtual so a subclass can supply a different client; the default returns
        /// HttpClientSingleton.Instance.
        /// </summary>
        protected virtual HttpClient GetHttpClient()
        {
            return HttpClientSingleton.Instance;
        }

        public async Task<Response<TResponse>> Get<TResponse>(string url, string token = null)
        {
            try
            {
                var client = PrepareHttpClient();

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrEmpty(token))
                {
                    // The one-argument AuthenticationHeaderValue sets only the scheme, so the
                    // header carries the token text exactly as given. Text containing spaces is
                    // rejected with a FormatException, which the catch below turns into an error
                    // Response.
                    request.Headers.Authorization = new AuthenticationHeaderValue(token);
                }
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    // The default completion option reads the whole body before SendAsync
                    // completes, so the timeout token also covers downloading the body.
                    using (var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        var strResult = await response.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            return new Response<TResponse>(default(TResponse), error);
                        }
                        // Unlike most Post overloads, this reads the body with JsonConvert's
                        // global defaults rather than DeserializeResponse.
                        return new Response<TResponse>(JsonConvert.DeserializeObject<TResponse>(strResult));
                    }
                }
            }
            catch (System.Exception e)
            {
                // Network failures, timeouts (surfacing as TaskCanceledException) and
                // deserialization errors all end here as error text.
                return new Response<TResponse>(default(TResponse), e.Message);
            }
        }

        public async Task<Response<TResponse>> Post<TData, TResponse>(string url, TData data)
        {
            try
            {
                var client = PrepareHttpClient();

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Serialized with JsonSerializerSettings, so every object in the body carries a
                // "$type" property.
                request.Content = new StringContent(JsonConvert.SerializeObject(data, JsonSerializerSettings), System.Text.Encoding.UTF8,
                "application/json");
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    using (var res = await client.SendAsync(request, cts.Token))
                    {
                        var strResult = await res.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            return new Response<TResponse>(default(TResponse), error);
                        }
                        return new Response<TResponse>(DeserializeResponse<TResponse>(strResult));
                    }
                }
            }
            catch (System.Exception e)
            {
                return new Response<TResponse>(default(TResponse), e.Message);
            }
        }

        public async Task<Response<TResponse>> Post<TResponse>(string url, object data=null)
        {
            try
            {
                var client = PrepareHttpClient();

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (data==null)
                {
                    // With no data the body is empty text, sent with StringContent's default
                    // text/plain content type.
                    request.Content = new StringContent(string.Empty);
                }
                else if(data is string)
                {
                    // A string is sent as a form body with an empty field name, so "a b" becomes
                    // "=a+b".
                    request.Content = new StringContent($"={WebUtility.UrlEncode((string)data)}", System.Text.Encoding.UTF8,
               "application/x-www-form-urlencoded");
                }
                else
                    request.Content = new StringContent(JsonConvert.SerializeObject(data, JsonSerializerSettings), System.Text.Encoding.UTF8,
                "application/json");
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    using (var res = await client.SendAsync(request, cts.Token))
                    {
                        var strResult = await res.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            return new Response<TResponse>(default(TResponse), error);
                        }
                        return new Response<TResponse>(DeserializeResponse<TResponse>(strResult));
                    }
                }
            }
            catch (System.Exception e)
            {
                return new Response<TResponse>(default(TResponse), e.Message);
            }
        }

        public async Task<Response<TResponse>> Post<TResponse>(string url, HttpContent content)
        {
            try
            {
                var client = PrepareHttpClient();

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The caller's content is sent as is, with its own Content-Type.
                request.Content = content;
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    using (var res = await client.SendAsync(request, cts.Token))
                    {
                        var strResult = await res.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            return new Response<TResponse>(default(TResponse), error);
                        }
                        return new Response<TResponse>(JsonConvert.DeserializeObject<TResponse>(strResult));
                    }
                }
            }
            catch (System.Exception e)
            {
                return new Response<TResponse>(default(TResponse), e.Message);
            }
        }

        public async Task<IEnumerable<TResponse>> Query<TResponse>(string url, Expression<Func<TResponse, bool>> expression)
        {
            try
            {
                var client = PrepareHttpClient();

                // The predicate is converted to a Serialize.Linq expression node and sent as JSON,
                // including type names.
                string data = JsonConvert.SerializeObject(expression.ToExpressionNode(),JsonSerializerSettings);

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Content = new StringContent(data, System.Text.Encoding.UTF8,
                "application/json");
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    using (var res = await client.SendAsync(request, cts.Token))
                    {
                        var strResult = await res.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            // Error bodies become exceptions here, so unlike the other calls Query
                            // reports failure by throwing.
                            throw new Exception(error);
                        }
                        return DeserializeResponse<IEnumerable<TResponse>>(strResult);
                    }
                }
            }
            catch (System.Exception)
            {
                // Rethrows with the original stack trace; nothing is wrapped.
                throw;
            }
        }

        private T DeserializeResponse<T>(string str)
        {
            var serializer = JsonSerializer.CreateDefault(JsonSerializerSettings);
            // Type names are switched off for reading, so any "$type" in a response does not
            // choose which types are created.
            serializer.TypeNameHandling = TypeNameHandling.None;
            // Any text after the first JSON value makes Deserialize throw instead of being
            // ignored.
            serializer.CheckAdditionalContent = true;
            using (var reader = new JsonTextReader(new StringReader(str)))
            {
                return serializer.Deserialize<T>(reader);
            }
        }

        private bool HasError(string str, out string error)
        {
            error = null;
            // A text search: a quoted "__error__" anywhere after the first character marks an
            // error body, so {"__error__":"not found"} gives the error "not found".
            if (str.IndexOf("\"__error__\"") > 0)
            {
                dynamic obj = JsonConvert.DeserializeObject<object>(str);
                error = obj.__error__;
                return true;
            }
            // A body containing an "ExceptionType" field is also treated as an error.
            if (str.IndexOf("\"ExceptionType\":") > 0)
            {
                IDictionary<string, object> objDy = JsonConvert.DeserializeObject<ExpandoObject>(str);
                // ExceptionMessage is preferred over Message when both are present.
                if (objDy.ContainsKey("ExceptionMessage"))
                {
                    error = objDy["ExceptionMessage"].ToString();
                }
                else if (objDy.ContainsKey("Message"))
                {
                    error = objDy["Message"].ToString();
                }
                return true;
            }
            return false;
        }

        public async Task<Stream> Download(string url, TimeSpan? timeout = null)
        {
            // A timeout given here replaces Timeout before the token source is created, so it
            // limits this download and later calls too.
            var client = PrepareHttpClient(timeout);

            using (CancellationTokenSource cts = CreateTimeoutTokenSource())
            {
                using (HttpResponseMessage r = await client.GetAsync(url, cts.Token))
                {
                    // Unlike the other calls, a non-success status throws HttpRequestException
                    // here.
                    r.EnsureSuccessStatusCode();
                    using (Stream stream = await r.Content.ReadAsStreamAsync())
                    {
                        // The body is copied into memory so the stream stays readable after the
                        // response is disposed. Position 0 lets the caller read from the start,
                        // and the caller must dispose the stream.
                        MemoryStream ms = new MemoryStream();
                        await stream.CopyToAsync(ms);
                        ms.Position = 0;
                        return ms;
                    }
                }
            }
        }

        public async Task<string> DownloadFile(string url)
        {
            // Uses a separate System.Net.WebClient, so neither GetHttpClient's client nor Timeout
            // applies.
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                // GetTempFileName creates an empty temporary file that the download overwrites;
                // the caller receives its path and owns the file.
                var file = Path.GetTempFileName();
                await client.DownloadFileTaskAsync(url, file);
                return file;
            }
        }

        public async Task<Response<FtpStatusCode>> UploadFileFtp(string url, string file, string username, string password, string domain)
        {
            try
            {
                var fTPClient = new FtpClient(username, password, domain);
                var result = await fTPClient.UploadAsync(url, file);
                return new Response<FtpStatusCode>(result);
            }
            catch (System.Exception e)
            {
                // Unlike the HTTP calls, the error holds e.ToString(), which includes the
                // exception type and stack trace.
                return new Response<FtpStatusCode>(FtpStatusCode.Undefined, error: e.ToString());
            }
        }

        public async Task<Response<bool>> Delete(string url)
        {
            try
            {
                var client = PrepareHttpClient();

                var request = new HttpRequestMessage(HttpMethod.Delete, url);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                {
                    using (var res = await client.SendAsync(request, cts.Token))
                    {
                        var strResult = await res.Content.ReadAsStringAsync();
                        if (HasError(strResult, out var error))
                        {
                            return new Response<bool>(false, error);
                        }
                        // Success means only that the body has no error markers; the HTTP status
                        // code is not checked.
                        return new Response<bool>(true);
                    }
                }
            }
            catch (System.Exception e)
            {
                return new Response<bool>(false, e.Message);
            }
        }

        private HttpClient PrepareHttpClient(TimeSpan? timeout = null)
        {
            var client = GetHttpClient();
            Timeout = timeout ?? Timeout;
            return client;
        }

        public async Task<Response<TResponse>> UploadFile<TResponse>(string url, string filePath)
        {
            try
            {
                var client = PrepareHttpClient();

                // A missing or locked file throws here and is returned as an error Response.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // The file's bytes are streamed as the raw body with no Content-Type header.
                    // The using blocks keep the file open until the response has been read.
                    using (StreamContent httpContent = new StreamContent(fs))
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        request.Content = httpContent;

                        using (CancellationTokenSource cts = CreateTimeoutTokenSource())
                        {
                            using (var res = await client.SendAsync(request, cts.Token))
                            {
                                var strResult = await res.Content.ReadAsStringAsync();
                                if (HasError(strResult, out var error))
                                {
                                    return new Response<TResponse>(default(TResponse), error);
                                }
                                return new Response<TResponse>(DeserializeResponse<TResponse>(strResult));
                            }
                        }
                    }

                }

            }
            catch (System.Exception e)
            {
                return new Response<TResponse>(default(TResponse), e.Message);
            }
        }

        private CancellationTokenSource CreateTimeoutTokenSource(TimeSpan? timeout = null)
        {
            // The delay starts when the source is created, just before sending, and when it
            // elapses the token cancels the pending request.
            return new CancellationTokenSource(timeout ?? Timeout);
        }
    }
}
