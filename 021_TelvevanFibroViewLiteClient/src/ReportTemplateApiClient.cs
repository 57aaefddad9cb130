/*
 * Wraps the server's report-template HTTP routes: each method appends a fixed route to the
 * endpoint that the service manager currently resolves, sends the request through one shared
 * HttpClient, and returns the response body (or parsed templates, or a file-exists flag) on a
 * success status. On a non-success status it returns null or false, while transport, file and JSON
 * errors are rethrown unchanged. Downloads land in the workspace's template folder unless another
 * destination is given. No call order is needed, but every call depends on the service manager
 * yielding a usable endpoint.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public class ReportTemplateApiClient : IReportTemplateApiClient
    {
        protected IServiceManager _serviceManager;
        private const string apiGetConfig = "/api/ReportTemplate/GetConfigParams";
        private const string apiUpdateConfig = "/api/ReportTemplate/UpdateReportTemplateConfig";
        private const string apiGetAll = "/api/ReportTemplate/GetAll";
        private const string apiAddOrUpdate = "/api/ReportTemplate/AddOrUpdate";
        private const string apiUpdate = "/api/ReportTemplate/Update";
        private const string apiDelete = "/api/ReportTemplate/Delete";
        private const string apiUploadFile = "/api/ReportTemplate/UploadFile";
        private const string apiDownloadFile = "/api/ReportTemplate/DownloadFile";
        private readonly IConfigurationService _configService;
        private readonly IClientWorkspace _clientWorkspace;


        /// <summary>
        /// Resolved on every request, so after the service manager reconnects to another server,
        /// later calls go there without rebuilding this client.
        /// </summary>
        protected string Url => _serviceManager?.GetServiceEndpoint();

        /// <summary>
        /// Responses are disposed per call, but the shared client itself is never disposed here.
        /// </summary>
        protected HttpClient Client => HttpClientSingleton.Instance;

        public ReportTemplateApiClient(IServiceManager serviceManager, IConfigurationService configService, IClientWorkspace clientWorkspace)
        {
            _serviceManager = serviceManager;
            _configService = configService;
            _clientWorkspace = clientWorkspace;
        }

        public async Task<string> AddOrUpdateAsync(ReportTemplateModelV1 template)
        {
            try
            {
                var url = Url + apiAddOrUpdate;
                // The whole template becomes the request body, serialized with Newtonsoft's
                // default settings.
                var param = JObject.FromObject(template);

                using (HttpResponseMessage response = await Client.PostAsync(url,
                    new StringContent(param.ToString(), Encoding.UTF8, "application/json")))
                {
                    // A non-success status falls through to the null return, so callers must treat
                    // null as a server-side refusal and an exception as a transport or parsing
                    // failure.
                    if(response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync();
                }
                return null;
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> UpdateAsync(IEnumerable<ReportTemplateModelV1> collection)
        {
            try
            {
                var url = Url + apiUpdate;
                // Select is lazy, so these assignments run while SerializeObject enumerates, and
                // they change the caller's template objects in place as well as the JSON that is
                // sent.
                var json = JsonConvert.SerializeObject(collection.Select(p =>
                {
                    // UtcNow already has Kind Utc, so ToUniversalTime leaves it as is. For
                    // CreatedAt, a Local or Unspecified value is shifted from local time to UTC
                    // and a Utc value is kept. The cast needs CreatedAt to hold a value.
                    p.UpdatedAt = DateTime.UtcNow.ToUniversalTime();
                    p.CreatedAt = ((DateTime)p.CreatedAt).ToUniversalTime();
                    return p;
                }));

                using (HttpResponseMessage response = await Client.PostAsync(url,
                    new StringContent(json, Encoding.UTF8, "application/json")))
                {
                    if(response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync();
                }
                return null;
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> DeleteAsync(int id)
        {
            try
            {
                // The id becomes a path segment, e.g. id 7 gives
                // ".../api/ReportTemplate/Delete/7".
                var url = $"{Url}{apiDelete}/{id}";

                using (HttpResponseMessage response = await Client.DeleteAsync(url))
                {
                    if(response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync();
                }
                return null;
            }
            catch
            {
                throw;
            }
        }

        public async Task<IEnumerable<ReportTemplateModelV1>> GetAllAsync()
        {
            try
            {
                var url = Url + apiGetAll;

                using (HttpResponseMessage response = await Client.GetAsync(url))
                {
                    if(response.IsSuccessStatusCode)
                        return JArray.Parse(await response.Content.ReadAsStringAsync()).ToObject<IEnumerable<ReportTemplateModelV1>>();
                }
                return null;
            }
            catch
            {
                throw;
            }
        }

        public async Task<string> GetConfigJsonAsync(string configName)
        {
            try
            {
                // configName is appended as a raw path segment.
                var url = Url + apiGetConfig + "/" + configName;

                using (HttpResponseMessage response = await Client.GetAsync(url))
                {
                    if(response.IsSuccessStatusCode)
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        // The server returns the config as a JSON-encoded string, so it is decoded
                        // once to unwrap it, e.g. the body "\"{\\\"a\\\":1}\"" becomes {"a":1}.
                        return JsonConvert.DeserializeObject<string>(result);
                    }
                    return null;
                }
            }
            catch(Exception)
            {
                throw;
            }
        }


        public async Task<string> UpdateConfigJsonAsync(string json)
        {
            try
            {
                var url = Url + apiUpdateConfig;

                // The caller's text is sent unchanged as the JSON body.
                using (HttpResponseMessage response = await Client.PostAsync(url,
                    new StringContent(json, Encoding.UTF8, "application/json")))
                {
                    if(response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync();
                }
                return null;
            }
            catch
            {
                throw;
            }

        }

        public async Task<string> UploadFile(int id, string path, string apiToken)
        {
            try
            {
                var url = Url + apiUploadFile + $"/{id}";
                // For id 3 and token t the request goes to ".../UploadFile/3?token=t".
                url += $"?token={apiToken}";

                using (MultipartFormDataContent formData = new MultipartFormDataContent())
                {

                    // OpenRead throws if the path is missing. The stream belongs to the
                    // StreamContent, which is disposed together with formData when the using block
                    // ends.
                    var file = new StreamContent(File.OpenRead(path));

                    formData.Add(file, "file", Path.GetFileName(path));
                    formData.Add(new StringContent("some value"), "abc");
                    

                    using (HttpResponseMessage response = await Client.PostAsync(url, formData))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var str = await response.Content.ReadAsStringAsync();
                            // A success status with an empty or whitespace body is treated like a
                            // failure and yields null.
                            if (!string.IsNullOrWhiteSpace(str))
                            {
                                return str;
                            }
                        }
                    }
                }
                return null;
            }
            catch
            {
                throw;
            }
        }

        public async Task<bool> DownloadFile(string file, string destPath, string apiToken)
        {
            try
            {
                // The default destination is the template root plus the server file name, e.g.
                // "a.docx" becomes TemplateRoot\a.docx.
                if(string.IsNullOrWhiteSpace(destPath))
                    destPath = Path.Combine(_clientWorkspace.TemplateRoot.FullName, file);
                var url = Url + apiDownloadFile + $"/{file}";
                url += $"?token={apiToken}";

                using (HttpResponseMessage response = await Client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // FileMode.Create overwrites an existing file. FileShare.None makes the
                        // open fail with an IOException, which is rethrown, if another handle
                        // holds the file.
                        using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fs);
                        }
                        // The stream has already been closed, so the file is complete before its
                        // existence is checked.
                        return File.Exists(destPath);
                    }
                }
                return false;
            }
            catch
            {
                throw;
            }
        }
    }
}
