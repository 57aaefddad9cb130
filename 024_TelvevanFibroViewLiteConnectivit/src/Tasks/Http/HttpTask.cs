/*
 * Runs one configurable HTTP call and returns its outcome as a task result. The setting's URL,
 * verb, query parameters, headers, authentication, body or multipart form are turned into a
 * request and sent. The reply is captured as an HttpResponse, and its text is also parsed into a
 * JSON token tree when its media type is JSON or XML. When settings hold Liquid templates,
 * BindData must run before ExecuteAsync; it renders them from the copy frozen in the constructor
 * into the live Setting. For ES Cloud settings, a client-credentials bearer token and the
 * discovery document are cached on the instance between calls; Assert, EnumerateResult and
 * ParseExternalId then work on the returned data.
 */
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using IdentityModel.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.Http
{
    /// <summary>
    /// Http call task. This task is usually as a part of workflow.
    /// In addition, it can also be invoked by a command-line or a standalone use-case.
    /// </summary>
    internal class HttpTask : ITask
    {
        /// <summary>
        /// When set through SetDebugMode, ExecuteAsync adds the request body, form values and
        /// response body to the result's info log.
        /// </summary>
        private bool _isDebugMode;
        /// <summary>
        /// Deep copy of the constructor's setting; BindData reads templates only from here and
        /// writes rendered values into Setting.
        /// </summary>
        private readonly FibroViewLite.Connectivity.Model.HttpSetting _readonlySetting;
        private readonly HttpFileWriter _httpFileWriter;

        //ESCloud
        private DiscoveryDocumentResponse _disco = null;
        /// <summary>
        /// Cached across calls on this instance; GetESCloudHttpClient reuses the token until it is
        /// missing, failed or TokenExpired reports true.
        /// </summary>
        private TokenResponse _tokenResponse = null;
        /// <summary>
        /// UTC time set when a token is fetched, to now plus the token lifetime minus 600 seconds.
        /// </summary>
        private DateTime _tokenExpired;

        public HttpTask(FibroViewLite.Connectivity.Model.HttpSetting setting)
        {
            // Setting keeps the caller's own object, so values written by BindData are visible to
            // the caller as well.
            this.Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            this._httpFileWriter = new HttpFileWriter(setting.EnableFileLogging, setting.FileLoggingPath);
            //JSON deep-clone the original setting
            this._readonlySetting = this.JsonClone(setting);
        }

        /// <summary>
        /// Round-trips through JSON text so the copy shares no references with the source; members
        /// Json.NET skips stay at their defaults.
        /// </summary>
        private T JsonClone<T>(T setting) where T : new()
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(setting));
        }

        #region implements of ITask

        public string Name => "HttpTask";
        private FibroViewLite.Connectivity.Model.HttpSetting Setting { get; }

        public ITaskResult CanExecute()
        {
            var task = new TaskResult()
                .Info("pre-check http request.");
            if (this.Setting == null)
                task.Error("HttpSetting is null or empty", null);
            // Errors are recorded but checking goes on, so the summary lines below are still
            // logged for a blank URL.
            if (string.IsNullOrWhiteSpace(this.Setting.Url))
                task.Error("HttpSetting.Url is null or empty", null);

            task.Info($"[{Setting.Verb}] {Setting.Url}");
            task.Info($"-authentication: {Setting.AuthType}, user={Setting.AuthUserName}");
            task.Info($"-contentType: {Setting.ContentType}");
            task.Info($"-timeout: {Setting.Timeout}");

            return task;
        }

        public ITaskResult Execute()
        {
            // Blocks the calling thread until the async call has completed.
            return ExecuteAsync().GetAwaiter().GetResult();
        }

        private async Task ESCloudExecuteAsync()
        {

        }

        /// <summary>
        /// True once the stored time is at least ten minutes in the past. With ExpiresIn 3600, the
        /// stored time is issue plus 3000 seconds, so a refresh starts from about 3600 seconds
        /// after issue.
        /// </summary>
        private bool TokenExpired() => (_tokenExpired <= DateTime.UtcNow.AddMinutes(-10));

        private async Task<HttpClient> GetESCloudHttpClient()
        {
            HttpClient clientHttpClient;
            // New credentials are fetched only when there is no token, the last one failed or it
            // has aged out. Otherwise a fresh client reuses the cached access token.
            if (_tokenResponse == null || _tokenResponse.IsError || TokenExpired())
            {
                // Without any Parameters no token can be requested, and the method returns null.
                if (Setting.Parameters?.Count > 0)
                {
                    // The first entry with each key wins; a missing key yields null.
                    var authority = Setting.Parameters.Where(k => k.Key == "ESCloudAuthority").Select(k => k.Value).FirstOrDefault();
                    var ClientId = Setting.Parameters.Where(k => k.Key == "ClientId").Select(k => k.Value).FirstOrDefault();
                    var ClientSecret = Setting.Parameters.Where(k => k.Key == "ClientSecret").Select(k => k.Value).FirstOrDefault();
                    var Scope = Setting.Parameters.Where(k => k.Key == "Scope").Select(k => k.Value).FirstOrDefault();

                    // This short-lived client, with a 60 second timeout, serves only the discovery
                    // and token calls and is disposed before return. The returned client is a
                    // separate one.
                    using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        // The discovery document is cached too and fetched again only if absent or
                        // failed. The policy demands HTTPS and a published key set.
                        if (_disco == null || _disco.IsError)
                        {
                            _disco = await client.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest()
                            {
                                Address = authority,
                                Policy = new DiscoveryPolicy()
                                {
                                    Authority = authority,
                                    RequireHttps = true,
                                    RequireKeySet = true
                                }
                            });
                            // A failed discovery throws, and ExecuteAsync turns that into an error
                            // result.
                            if (_disco?.IsError ?? false)
                                throw _disco.Exception;
                        }

                        if (_tokenResponse == null || _tokenResponse.IsError || TokenExpired())
                        {
                            _tokenResponse = await client.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
                            {
                                Address = _disco.TokenEndpoint,
                                ClientId = ClientId,
                                ClientSecret = ClientSecret,
                                GrantType = "client_credentials",
                                Scope = Scope
                            });
                            // When the library gives no exception object, the error code and
                            // description are wrapped in an InvalidOperationException.
                            if (_tokenResponse?.IsError ?? false)
                                throw _tokenResponse.Exception ?? new InvalidOperationException($"{_tokenResponse.Error}: {_tokenResponse.ErrorDescription}");
                            _tokenExpired = DateTime.UtcNow.AddSeconds(_tokenResponse.ExpiresIn - 600);
                        }

                        // Each call returns a new client carrying the bearer header; ExecuteAsync
                        // disposes it in its finally block.
                        clientHttpClient = new HttpClient();
                        clientHttpClient.SetBearerToken(_tokenResponse.AccessToken);
                    }
                }
                else
                {
                    clientHttpClient = null;
                }
            }
            else
            {
                clientHttpClient = new HttpClient();
                clientHttpClient.SetBearerToken(_tokenResponse.AccessToken);
            }

            return clientHttpClient;
        }

        /// <summary>
        /// Failures are caught and recorded in the returned result rather than thrown. result.Data
        /// holds an HttpResponse only when a response arrived.
        /// </summary>
        internal async Task<ITaskResult> ExecuteAsync()
        {
            var result = new TaskResult()
                .Info("start to do http request.");

            HttpClientHandler handler = null;
            HttpClient httpClient;

            if (Setting.IsESCloud)
            {
                try
                {
                    // Token or discovery failures end the call here with an error result, before
                    // anything is sent or written to the log file.
                    httpClient = await GetESCloudHttpClient();
                }
                catch (Exception ex)
                {
                    result.Error("failed to do http request", ex);
                    return result;
                }
            }
            else
            {
                // Only the non-ES-Cloud path has a handler. Its cookie container lets CookieHeader
                // be sent and the resulting cookies be read back into the response data.
                handler = new HttpClientHandler()
                {
                    UseCookies = true,
                    CookieContainer = new CookieContainer()
                };
                httpClient = new HttpClient(handler);
            }

            HttpRequestMessage request = new HttpRequestMessage();
            HttpResponseMessage response = null;
            var formFileData = new MultipartFormDataContent();
            try
            {
                result.Info("preparing http client and request.");
                var uri = new UriBuilder(Setting.Url);
                // bypass the existing query params
                if (Setting.Parameters?.Count > 0)
                {
                    // Parameters are merged into the URL's own query. A key already present with a
                    // non-blank value keeps its URL value, and the four ES Cloud credential keys
                    // are never sent. For example, Url ?a=1 with Parameters a=2, b=3 and
                    // ClientId=x yields a=1&b=3.
                    var qp = uri.Uri.ParseQueryString();
                    foreach (var kv in Setting.Parameters)
                    {
                        if (string.IsNullOrWhiteSpace(qp.Get(kv.Key)) &&
                        kv.Key != "ESCloudAuthority" &&
                        kv.Key != "ClientId" &&
                        kv.Key != "ClientSecret" && kv.Key != "Scope")
                        {
                            qp.Set(kv.Key, kv.Value);
                        }
                    }
                    uri.Query = qp.ToString();
                }

                request.RequestUri = uri.Uri;
                // Verbs outside the explicitly mapped enum members are sent under their enum name.
                request.Method = this.TryConvert(Setting.Verb);

                result.Info($"-url (with query parameters): {uri.Uri}");
                result.Info($"-method: {request.Method}");

                // Zero or a negative value keeps HttpClient's own default timeout.
                if (Setting.Timeout > 0)
                    httpClient.Timeout = TimeSpan.FromSeconds((double)Setting.Timeout);
                result.Info($"-timeout: {httpClient.Timeout}, setting.Timout: {Setting.Timeout}");

                // ES Cloud requests keep the bearer token set by GetESCloudHttpClient, so
                // configured Basic or Bearer credentials are ignored for them. Basic joins user
                // and password with a colon, as in a:b, and sends its ASCII bytes in Base64.
                if (Setting.AuthType == Model.HttpAuthTypes.Basic && !Setting.IsESCloud)
                {
                    var byteArray = Encoding.ASCII.GetBytes(Setting.AuthUserName + ":" + Setting.AuthPassword);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(byteArray));
                }
                else if (Setting.AuthType == Model.HttpAuthTypes.Bearer && !Setting.IsESCloud)
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Setting.AuthToken);
                }
                result.Info($"-authorization: {httpClient.DefaultRequestHeaders.Authorization?.Scheme}");

                // request headers
                if (Setting.Headers?.Count > 0)
                    foreach (var kv in Setting.Headers)
                    {
                        // Added without validation so nonstandard values pass; a header that the
                        // request header collection refuses, such as a content header, is silently
                        // not added.
                        request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                        result.Info($"-header append: {kv}");
                    }

                string contentMediaType = null;
                string contentType = null;
                // A Content-Type in Setting.Headers overrides the default media type chosen below,
                // and only its media type is kept. For example, "application/json; charset=utf-8"
                // gives application/json, and StringContent then sets UTF-8 itself.
                if (Setting.Headers != null)
                    if (Setting.Headers.TryGetValue("Content-Type", out contentType))
                        contentMediaType = new System.Net.Mime.ContentType(contentType)?.MediaType;

                //request content
                if (!string.IsNullOrEmpty(Setting.ContentText) && Setting.Verb != Model.HttpVerbs.GET)
                {
                    // A body is built only for non-GET verbs with non-empty ContentText. Each
                    // content type supplies its own media type when no header gave one.
                    if (Setting.ContentType == Model.ContentTypes.APPLICATION_JSON)
                    {
                        contentMediaType = contentMediaType ?? "application/json";
                        var content = new StringContent(Setting.ContentText, Encoding.UTF8, contentMediaType);
                        request.Content = content;
                    }
                    else if (Setting.ContentType == Model.ContentTypes.TEXT_XML)
                    {
                        // TEXT_XML defaults to application/xml, not text/xml.
                        contentMediaType = contentMediaType ?? "application/xml";
                        var content = new StringContent(Setting.ContentText, Encoding.UTF8, contentMediaType);
                        request.Content = content;
                    }
                    else if (Setting.ContentType == Model.ContentTypes.TEXT_PLAIN)
                    {
                        contentMediaType = contentMediaType ?? "text/plain";
                        var content = new StringContent(Setting.ContentText, Encoding.UTF8, contentMediaType);
                        request.Content = content;
                    }
                    else if (Setting.ContentType == Model.ContentTypes.URL_ENCODED || Setting.ContentType == Model.ContentTypes.FORM_URLENCODED)
                    {
                        contentMediaType = contentMediaType ?? "application/x-www-form-urlencoded";
                        // This body is built from ContentForms, or from ContentText when there are
                        // no forms; the block at line 265 may replace it.
                        var content = Setting.ContentForms?.Count > 0
                            ? (HttpContent)new FormUrlEncodedContent(Setting.ContentForms)
                            : new StringContent(Setting.ContentText, Encoding.UTF8, contentMediaType);
                        request.Content = content;
                    }
                }

                // content forms
                if (Setting.ContentForms != null && Setting.ContentForms.Any())
                {
                    // Each form entry becomes a multipart part. Keys named file or ending in ;file
                    // upload the file at the value's path, and all other keys are sent as text
                    // fields. Entries with a blank key or value are skipped, as are file entries
                    // whose path does not exist.
                    foreach (KeyValuePair<string, string> formParam in Setting.ContentForms)
                    {
                        string left = formParam.Key?.Trim();
                        string right = formParam.Value?.Trim();

                        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                            continue;

                        // The key comparison ignores case, so File and upload;FILE both count as
                        // file entries.
                        if (left.ToLower().Equals("file") || left.ToLower().EndsWith(";file"))
                        {
                            // 如果传具体的文件路径
                            if (!string.IsNullOrWhiteSpace(right) && File.Exists(right))
                            {
                                try
                                {
                                    string fileName = Path.GetFileName(right);
                                    // 如果传Content-type
                                    if (left.IndexOf(';') > -1)
                                        left = left.Split(';')[0];

                                    // A key such as upload;file becomes the part name upload,
                                    // while plain file stays file. The part's file name is the
                                    // last segment of the path.
                                    formFileData.Add(new ByteArrayContent(File.ReadAllBytes(right)), left, fileName);
                                }
                                catch (Exception ex)
                                {
                                    result.Error("http request file read error:" + right + ".", ex);
                                    // Rethrown after logging, so the outer catch also records the
                                    // failure and calls OnError.
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            formFileData.Add(new StringContent(right), left);
                        }
                    }

                    // When any part was added, the multipart body replaces whatever body was built
                    // above, for any verb including GET.
                    if (formFileData.Count() > 0)
                    {
                        request.Content = formFileData;
                    }
                }

                if (!request.Headers.TryGetValues("Content-Type", out _))
                {
                    request.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                result.Info("-contentType: " + contentType);

                if (Setting.CookieHeader != null && !Setting.IsESCloud)
                {
                    // handler exists only outside ES Cloud, which this condition also checks.
                    handler.CookieContainer.SetCookies(request.RequestUri, Setting.CookieHeader);
                }

                if (_isDebugMode)
                {
                    // Form pairs are listed as key:value; one per line.
                    var formContents = Setting.ContentForms?.Select(kv => $"{kv.Key}:{kv.Value};") ?? Enumerable.Empty<string>();
                    result.Info("request.content:")
                        .Info(Setting.ContentText)
                        .Info("request.form:")
                        .Info(string.Join(Environment.NewLine, formContents));
                }
                // Logged before sending, so a request that then fails still has its entry next to
                // the text written by OnError.
                await _httpFileWriter.OnRequest(request);
                result.Info("start to send http request message.");
                // The timer starts before sending and stops after the response body has been read,
                // so TimeCostMilliseconds includes download time.
                var dt = DateTime.Now;
                response = await httpClient.SendAsync(request);
                result.Info("response: ")
                    .Info(response?.ToString());

                if (response != null)
                {
                    var data = new FibroViewLite.Connectivity.Model.HttpResponse
                    {
                        Version = response.Version?.ToString(),
                        StatusCode = response.StatusCode,
                        IsSuccessStatusCode = response.IsSuccessStatusCode,
                        RawContent = await response.Content?.ReadAsStringAsync(),
                        ContentHeaders = response.Content?.Headers,
                        Headers = response.Headers,
                        CookieHeader = handler?.CookieContainer.GetCookieHeader(request.RequestUri),
                        ReasonPhrase = response.ReasonPhrase,
                        RequestHeaders = response.RequestMessage?.Headers,
                        RequestMethod = response.RequestMessage?.Method.Method,
                        RequestUri = response.RequestMessage?.RequestUri,
                        RequestVersion = response.RequestMessage?.Version.ToString(),
                        TimeCostMilliseconds = (DateTime.Now - dt).TotalMilliseconds
                    };
                    // Parsing follows the response's own media type, not the request setting.
                    string responseMediaType = response.Content?.Headers.ContentType?.MediaType;
                    data.StructContent = TryDeserializeStruct(data.RawContent, responseMediaType);

                    result.Data = data;
                    await _httpFileWriter.OnResponse(response);

                    if (_isDebugMode)
                    {
                        result.Info($"body: {data.RawContent}");
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error("failed to do http request", ex);
                // OnError writes the exception into the same file as the request entry, since both
                // key on the request's hash code.
                _httpFileWriter.OnError(request, ex);
            }
            finally
            {
                // Disposes everything created for this call, including the per-call client and,
                // outside ES Cloud, its handler; the next ExecuteAsync builds new ones.
                request?.Dispose();
                response?.Dispose();
                handler?.Dispose();
                httpClient?.Dispose();
                formFileData?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Toggle debug mode.
        /// </summary>
        /// <param name="isDebug"></param>
        internal void SetDebugMode(bool isDebug)
        {
            this._isDebugMode = isDebug;
        }

        /// <summary>
        /// assert the result in combine with connector mapping
        /// 
        /// assertScript: [json-expression], ie `body.code == 200 && body.success`
        /// assertData:  { body: http response structure }
        /// </summary>
        /// <param name="assertData"></param>
        /// <param name="assertScript"></param>
        internal ITaskResult Assert(object assertData, string assertScript)
        {
            var result = new TaskResult()
                .Info("start to assert result");

            // A blank script is not a failure; the result only notes the skip.
            if (!string.IsNullOrWhiteSpace(assertScript))
            {
                // A false outcome records an error carrying the evaluator's error, if there is
                // one.
                var eval = JScriptEvaluator.Eval<bool>(assertScript, assertData);
                if (eval.TResult)
                    result.Info($"-assert: PASS.");
                else
                    result.Error($"-assert: FAILED.", eval.Error);
            }
            else
            {
                result.Info("assert script is null, skip.");
            }

            return result;
        }

        /// <summary>
        /// enumerate the result as per jsonPath expression
        /// </summary>
        /// <param name="data"></param>
        /// <param name="jsonPath"></param>
        /// <param name="items"></param>
        internal ITaskResult EnumerateResult(object data, string jsonPath, out IEnumerable<object> items)
        {
            var result = new TaskResult()
                .Info($"start to enumerate result by jsonPath={jsonPath}");
            // items starts empty, so a blank path or an exception before assignment still leaves a
            // non-null sequence. A path that matches nothing, though, leaves items null.
            items = Enumerable.Empty<object>();
            try
            {
                if (!string.IsNullOrWhiteSpace(jsonPath))
                {
                    // Strings must hold a JSON object. Other data goes through JObject.FromObject,
                    // which throws for arrays and primitive values and so ends in the catch.
                    var jo = (data is string) ? JObject.Parse((string)data) : JObject.FromObject(data);
                    items = jo?.SelectToken(jsonPath, false)?.ToObject<IEnumerable<object>>();
                    result.Data = items;
                    // Count() enumerates items; when items is null, an empty count is logged.
                    result.Info($"enumerated result as {items?.Count()} items");
                }
                else
                {
                    result.Info("enumerate jsonPath is null, skip.");
                }
            }
            catch (Exception ex)
            {
                result.Error("error enumerate result by jsonPath", ex);
            }
            return result;
        }

        /// <summary>
        /// parse the external record id, see ConnectorMappingEntity.ExternalId.
        /// 
        /// Supports dynamic expression.
        /// - ie. "ExternalId": "{$.echoId}-{$.retryCount}" will parse the [echoId] with [retryCount] to combine the [ExternalId],
        ///       the output may looks like:
        ///       - 002-uwb-sed-2-1
        ///       - 002-uwb-sed-2-2
        ///       - 002-uwb-sed-2-3
        ///       - 002-uwb-sed-2-4
        ///       - 002-uwb-sed-2-5
        /// </summary>
        /// <param name="data"></param>
        /// <param name="idExpression"></param>
        /// <returns></returns>
        internal string ParseExternalId(object data, string idExpression)
        {
            try
            {
                // An empty expression or null data returns an empty string, not null.
                if (string.IsNullOrEmpty(idExpression) || data == null)
                    return string.Empty;

                // Liquid expressions such as {{echoId}}-{{retryCount}} are rendered against the
                // data, turned into a dictionary by a JSON round-trip. Anything else is treated as
                // a JSON path.
                if (IsDotLiquidTemplate(idExpression))
                {
                    var _data = JsonConvert.DeserializeObject<IDictionary<string, object>>(JsonConvert.SerializeObject(data));
                    return this.ParseDotLiquidData(idExpression, _data);
                }
                else
                {
                    var jo2 = JObject.FromObject(data);
                    // errorWhenNoMatch is true, so a path that finds nothing throws. For example,
                    // $.echoId on {echoId: "002-uwb-sed-2"} returns 002-uwb-sed-2.
                    var jToken = jo2.SelectToken(idExpression, true);
                    return jToken?.ToString();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing path or a render error, surfaces as
                // InvalidExpressionException with the expression in its message.
                throw new InvalidExpressionException("error parse ExternalId via expression: " + idExpression, ex);
            }
        }

        /// <summary>
        /// Bind the input building context into the source config.
        /// This method will transform the input params into specific structures based on [.dot-liquid templating engine].
        /// 
        /// https://github.com/Shopify/dotliquid
        /// 
        /// Supports:
        /// - ConnectivitySetting.Url
        /// - ConnectivitySetting.ContentForms
        /// - ConnectivitySetting.Headers
        /// - ConnectivitySetting.ContentText (JSON/XML request)
        /// --- with or without the FileContent
        /// </summary>
        internal void BindData(IDictionary<string, object> data = null)
        {
            // Null data renders against an empty dictionary, so templates are still replaced.
            if (data == null)
                data = new Dictionary<string, object>();

            // Templates are always read from the frozen copy. A second BindData with new data
            // therefore re-renders the originals, not the values left by the first call.
            if (IsDotLiquidTemplate(this._readonlySetting.Url))
            {
                // ie. url="http://203.0.113.4:5678/api/{{callResult.Id}}"
                this.Setting.Url = ParseDotLiquidData(this._readonlySetting.Url, data);
            }
            if (IsDotLiquidTemplate(this._readonlySetting.ContentText))
            {
                // ie. body="var_a={{callResult.Id}}&vara_b={{callResult.User.Name}}"
                this.Setting.ContentText = this.ParseDotLiquidData(this._readonlySetting.ContentText, data);
            }
            // Rendered values are written into Setting.ContentForms by key; entries that are not
            // templates keep their current values.
            if (this.Setting.ContentForms?.Count > 0)
            {
                foreach (var kv in this._readonlySetting.ContentForms)
                {
                    if (IsDotLiquidTemplate(kv.Value))
                    {
                        // ie.  csv="{{callResult.EchoId}};{{callResult.Patient}};"
                        this.Setting.ContentForms[kv.Key] = this.ParseDotLiquidData(kv.Value, data);
                    }
                }
            }
            // A CookieHeader entry in data overrides the setting's cookie, which ExecuteAsync
            // later places in the cookie container. data cannot be null at this point.
            if (data != null && data.TryGetValue("CookieHeader", out var cookieHeader))
            {
                this.Setting.CookieHeader = cookieHeader?.ToString();
            }
            if (this.Setting.Headers != null && this.Setting.Headers.Count > 0)
            {
                // Headers are rebuilt from the frozen copy and replace Setting.Headers as a whole,
                // so a header added to Setting after construction is dropped.
                IDictionary<string, string> _headers = new Dictionary<string, string>(this._readonlySetting.Headers);
                foreach (var kv in this._readonlySetting.Headers)
                {
                    if (IsDotLiquidTemplate(kv.Value))
                    {
                        _headers[kv.Key] = this.ParseDotLiquidData(kv.Value, data);
                    }
                }
                this.Setting.Headers = _headers;
            }
        }

        private string ParseDotLiquidData(string src, IDictionary<string, object> data)
        {
            // Data is wrapped in a DotLiquid Hash so top-level keys become template variables; for
            // example, {{callResult.Id}} reads the key callResult.
            return DotLiquid.Template.Parse(src).Render(DotLiquid.Hash.FromDictionary(data));
        }

        private bool IsDotLiquidTemplate(string src)
        {
            // Needs at least one character between the braces and no line break inside them: {{x}}
            // and {% if a %} match, {{}} does not.
            return !string.IsNullOrWhiteSpace(src) && Regex.IsMatch(src, @"({{.+}}|{%.+%})+");
        }

        #endregion implements of ITask

        #region utility

        /// <summary>
        /// Returns null for blank content, for media types other than the JSON and XML ones listed,
        /// and for any parse error, which is swallowed.
        /// </summary>
        private object TryDeserializeStruct(string rawContent, string mediaType)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(rawContent))
                {
                    switch (mediaType?.ToLower())
                    {
                        case "application/json":
                            // Yields Json.NET's token tree, for example a JObject for an object
                            // body.
                            return JsonConvert.DeserializeObject(rawContent);

                        case "application/xml":
                        case "application/soap+xml":
                        case "text/xml":
                            // DecodeXmlResult unescapes HTML entities first, for replies whose XML
                            // arrives entity-encoded, so &lt;a&gt; becomes <a>.
                            if (Setting.DecodeXmlResult) rawContent = WebUtility.HtmlDecode(rawContent);
                            var doc = XDocument.Parse(rawContent);
                            RemoveXmlNamespacePrefix(doc);
                            // XML goes to JSON text and back, so callers get the same kind of
                            // token tree as for JSON replies. For example, <r><id>5</id></r> gives
                            // {"r":{"id":"5"}}.
                            return JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(doc, Newtonsoft.Json.Formatting.Indented));
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private HttpMethod TryConvert(Model.HttpVerbs verb)
        {
            switch (verb)
            {
                case Model.HttpVerbs.GET:
                    return HttpMethod.Get;
                case Model.HttpVerbs.PUT:
                    return HttpMethod.Put;
                case Model.HttpVerbs.POST:
                    return HttpMethod.Post;
                case Model.HttpVerbs.DELETE:
                    return HttpMethod.Delete;
                case Model.HttpVerbs.HEAD:
                    return HttpMethod.Head;
                case Model.HttpVerbs.OPTIONS:
                    return HttpMethod.Options;
                case Model.HttpVerbs.TRACE:
                    return HttpMethod.Trace;
                default:
                    // Any other member is sent with its enum name as the method text.
                    return new HttpMethod(verb.ToString());
            }
        }

        /// <summary>
        /// Strips the declaration, comments and namespace prefixes from the document.
        /// </summary>
        /// <param name="doc"></param>
        private void RemoveXmlNamespacePrefix(XDocument doc)
        {
            // Removing the declaration and the xmlns attributes keeps ?xml and @xmlns keys out of
            // the JSON. Renaming elements to their local names turns soap:Body into Body.
            doc.Declaration = null;
            doc.DescendantNodes().OfType<XComment>().Remove();
            doc.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            foreach (XElement e in doc.Descendants())
                e.Name = e.Name.LocalName;
        }

        #endregion utility
    }
}
