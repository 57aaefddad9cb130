/*
 * Writes a plain-text trace of HTTP traffic to disk when enabled. OnRequest, OnResponse and
 * OnError each build a text block and hand it to AppendToFile, which appends it to a file named
 * after the request object's hash code. Entries for one exchange therefore land in the same file,
 * inside one folder per local day under the output root, and folders are created on demand.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.Http
{
    internal class HttpFileWriter
    {
        // Under appSettings "Connectivity.ConnRoot", by default the Windows path.
        internal static readonly string DefaultOut = Path.Combine(System.Configuration.ConfigurationManager.AppSettings["Connectivity.ConnRoot"] ?? @"C:\telvevan\velmetecconnect\server\conn", "http");

        private bool _isEnabled;
        private readonly string _outPath;

        public HttpFileWriter(
            bool isEnabled,
            string outPath)
        {
            this._isEnabled = isEnabled;
            // A null, empty or whitespace path falls back to DefaultOut.
            this._outPath = string.IsNullOrWhiteSpace(outPath) ? DefaultOut : outPath;
        }

        internal async Task OnRequest(HttpRequestMessage request)
        {
            // Requests without a body are not logged, so a GET usually leaves no request entry.
            if (this._isEnabled && request != null && request.Content != null)
            {
                int reqId = request.GetHashCode();
                var sb = new StringBuilder();
                sb.AppendLine($"Request#{reqId} on {DateTime.Now}");
                sb.AppendLine().Append(request).AppendLine();
                var content = await request.Content.ReadAsStringAsync();
                sb.AppendLine(content);

                this.AppendToFile(reqId, sb.ToString());
            }
        }

        internal async Task OnResponse(HttpResponseMessage response)
        {
            if (this._isEnabled && response != null)
            {
                // Keys on the hash of the request that produced this response, so the text joins
                // the matching OnRequest entry. A response without a request message gets a null
                // id and its own time-named err_ file.
                int? reqId = response.RequestMessage?.GetHashCode();
                var sb = new StringBuilder().AppendLine();
                sb.AppendLine($"Response#{reqId} on {DateTime.Now}");
                sb.AppendLine().Append(response).AppendLine();
                var content = await response.Content?.ReadAsStringAsync();
                sb.AppendLine(content);

                this.AppendToFile(reqId, sb.ToString());
            }
        }

        internal void OnError(HttpRequestMessage request, Exception ex)
        {
            if (this._isEnabled && request != null)
            {
                int reqId = request.GetHashCode();
                var sb = new StringBuilder().AppendLine();
                sb.AppendLine($"Error#{reqId} on {DateTime.Now}");
                sb.AppendLine().Append(ex);

                this.AppendToFile(reqId, sb.ToString());
            }
        }

        private void AppendToFile(int? reqId, string contents)
        {
            // For example, id 12345 gives 00012345.fschttp. A null id gives a name built from the
            // current time to a ten-thousandth of a second, with no extension.
            string fileName = reqId.HasValue ? $"{reqId:D8}.fschttp" : $"err_{DateTime.Now:yyyyMMdd_HHmmss_ffff}";
            // Files are grouped into one subfolder per local date in yyyyMMdd form.
            var filePath = Path.Combine(_outPath, $"{DateTime.Now:yyyyMMdd}", fileName);
            EnsureDirectory(Path.GetDirectoryName(filePath));
            File.AppendAllText(filePath, contents, Encoding.UTF8);
        }

        private static void EnsureDirectory(string dir)
        {
            // CreateDirectory builds any missing parents too, so only the deepest folder needs
            // checking.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
