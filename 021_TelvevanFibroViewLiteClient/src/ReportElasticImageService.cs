/*
 * Finds the elastic images for an exam file, and stores or reads the image chosen for a report,
 * against the endpoint given by the service manager. The image lookup loads an HTML directory
 * listing with HtmlAgilityPack and parses its file rows into ElasticImage entries. When that
 * folder returns 404, it falls back to a single elasto.png. The two report calls go through the
 * injected IWebClient. Failures are logged and become null, false or an empty string rather than
 * exceptions.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using HtmlAgilityPack;
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public class ReportElasticImageService : IReportElasticImageService
    {
        protected IServiceManager _serviceManager;
        protected IWebClient _webClient;
        protected ILog _log;

        public ReportElasticImageService(IWebClient webClient, IServiceManager serviceManager,ILog log)
        {
            _webClient = webClient;
            _serviceManager = serviceManager;
            _log = log;
        }

        public async Task<IEnumerable<ElasticImage>> GetElasticImagesAsync(string fibxFileName, string apiToken)
        {
            string serviceUrl = _serviceManager?.GetServiceEndpoint();
            // A missing endpoint or token means no request is made, and the caller gets null, the
            // same result as a failed lookup.
            if (serviceUrl == null || apiToken == null)
            {
                return null;
            }

            // The token travels in the query string. ParseDirectoryListing relies on the "?token"
            // marker to splice file names into this URL.
            string url = $"{serviceUrl}/content/{fibxFileName}/ElasticImages/?token={apiToken}";

            try
            {
                // HtmlWeb.Timeout is in milliseconds, so each load may take up to 30 seconds.
                HtmlWeb web = new HtmlWeb
                {
                    Timeout = 30000
                };
                var htmlDoc = await web.LoadFromWebAsync(url);
                // StatusCode reflects the most recent load, which is why it is read right after
                // each await.
                if (web.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return ParseDirectoryListing(htmlDoc,url);
                }
                else if (web.StatusCode == HttpStatusCode.NotFound)
                {
                    // With no listing, one fixed file name is tried in the same folder. The Size
                    // reported is the character length of the loaded document's content, not a
                    // byte count from the server.
                    string defaultUrl = $"{serviceUrl}/content/{fibxFileName}/elasto.png?token={apiToken}";
                    htmlDoc = await web.LoadFromWebAsync(defaultUrl);
                    if (web.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var elasticImage = new ElasticImage()
                        {
                            Path = defaultUrl,
                            Name = "elasto.png",
                            Size = htmlDoc.DocumentNode.InnerLength
                        };
                        return new List<ElasticImage>() { elasticImage };
                    }
                }
                // Any other status, or a fallback that is not OK, returns null.
                return null;
            }
            catch (HttpRequestException e)
            {
                // Network failures are logged as warnings and anything else as errors; both return
                // null.
                _log.Warn(("Failed to get elastic images List: " + e.Message), e);
                return null;
            }
            catch (Exception e)
            {
                _log.Error("Error in GetElasticImagesAsync: " + e.Message, e);
                return null;
            }
        }

        /// <summary>
        /// Rows are produced lazily through yield, so parsing runs when the caller enumerates the
        /// result. Rows lacking a name link or a length cell are skipped, and a page with no file
        /// rows yields an empty sequence.
        /// </summary>
        private IEnumerable<ElasticImage> ParseDirectoryListing(HtmlDocument doc,string url)
        {
            HtmlNodeCollection fileRows = doc.DocumentNode.SelectNodes("//tr[@class='file']");
            // Each file name is inserted at this index. For example, .../ElasticImages/?token=abc
            // with a.png gives .../ElasticImages/a.png?token=abc.
            int startIndex = url.IndexOf("?token");
            if (fileRows != null)
            {
                foreach (var row in fileRows)
                {
                    HtmlNode nameNode = row.SelectSingleNode(".//td[@class='name']/a");
                    HtmlNode sizeNode = row.SelectSingleNode(".//td[@class='length']");

                    if (nameNode != null && sizeNode != null)
                    {
                        // Thousands separators are stripped, so "1,234" becomes 1234. Text that
                        // still fails to parse leaves size at 0.
                        int.TryParse(sizeNode.InnerText.Trim().Replace(",",""), out int size);
                        yield return new ElasticImage
                        {               
                            Name = nameNode.InnerText.Trim(),
                            Size = size,
                            Path = url.Insert(startIndex, nameNode.InnerText.Trim())
                        };
                    }
                }
            }
        }

        public async Task<bool> SetReportElasticImageAsync(string examUid, string elasticImage)
        {
            try
            {
                string url = $"{_serviceManager?.GetServiceEndpoint()}/report/SetReportElasticImageSingle";
                // The anonymous object produces JSON properties named examUid and elasticImage,
                // matching the parameter names.
                var content = new StringContent(JsonHelper.SerializeObject(new { examUid, elasticImage }), System.Text.Encoding.UTF8,"application/json");
                var response = await _webClient.Post<bool>(url, content);
                // True only when the call succeeded and the server returned true.
                return !response.HasError && response.Value;
            }
            catch (Exception e)
            {
                _log.Error("Error in SetReportElasticImageAsync: " + e.Message, e);
                return false;
            }
        }

        public async Task<string> GetReportElasticImageAsync(string examUid)
        {
            try
            {
                string url = $"{_serviceManager?.GetServiceEndpoint()}/report/GetReportElasticImageSingle/{examUid}";
                var response = await _webClient.Get<string>(url);
                // Surrounding double quotes are trimmed, so "img.png" in quotes becomes img.png. A
                // null value or an error response gives an empty string.
                return !response.HasError ? (response.Value?.Trim('"') ?? string.Empty) : string.Empty;
            }
            catch (Exception e)
            {
                _log.Error("Error in GetReportElasticImageAsync: " + e.Message, e);
                return string.Empty;
            }
        }
    }
}
