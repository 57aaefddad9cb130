/*
 * Gathers tracking data for a plugin event, packs it into encrypted text and posts it over HTTP,
 * falling back to local files for exam data. OnExecute drives the flow. BuildTrackData fills a
 * TrackData whose sections depend on which event flag is set. PackMessage turns that data into
 * text through AesEncryptService and Base32Converter with a fixed key and IV. TryHttpPost sends
 * the text to the configured ServiceUrl and then to the default URL. If both posts fail on a
 * reports event, each exam is packed on its own and appended as one line to a monthly file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Plugin;
using System.IO;
using Telvevan.Core.Messaging;
using System.Net.Http;
using Newtonsoft.Json;

namespace AppTrackerPlugin
{
    public class AppTracker : IPlugin, IPluginMetaDataProvider
    {
        private const string DEFAULT_TRACK_URL = "http://track.example";
        private const string AES_KEY = "AES_KEY_PLACEHOLDER";
        private const string AES_IV = "AES_IV_PLACEHOLDER";
        /// <summary>
        /// Returns a new metadata object on every read. EventType combines four flags, which
        /// BuildTrackData tests in turn.
        /// </summary>
        public static PluginMetaData Meta
        {
            get
            {
                return new Telvevan.FibroViewLite.Plugin.PluginMetaData
                {
                    ID = "AppTracker",
                    Description = "track application activation, usage, crash, anonymous exam data, etc.",
                    Enabled = true, //true for production
                    EventType = PluginEventType.ReportsScoped | PluginEventType.SystemComponentScoped | PluginEventType.LicenseScoped | PluginEventType.SettingsScoped,
                    Order = 999 //run end of the extensions
                };
            }
        }

        public PluginMetaData Get()
        {
            return Meta;
        }

        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            try
            {
                context.Log.Info($"[AppTracker] plugin is configurated as Eanbled: {Meta.Enabled}");
                context.Log.Info($"[AppTracker] start to execute on event {context.EventType}");
                // A missing or malformed ServiceUrl does not stop the run: TryHttpPost catches the
                // exception and returns false, so the default URL is tried next.
                string _trackUrl = context.Configuration.GetStringValue("ServiceUrl");
                TrackData data = await this.BuildTrackData(context);

                // The message is packed once and the same text is reused for both endpoints.
                string msg = this.PackMessage(data);
                bool success = await this.TryHttpPost(_trackUrl, msg);
                context.Log.Info($"[AppTracker] post data to {_trackUrl}, success = {success}");
                /*
                 * try to push data to default endpoint
                 */
                if (!success)
                {
                    success = await this.TryHttpPost(DEFAULT_TRACK_URL, msg);
                    context.Log.Info($"[AppTracker] post data to default {DEFAULT_TRACK_URL}, success = {success}");
                }
                /*
                 * if network access failed, write msg in a text file in service/e directory
                 */
                if (!success && context.EventType.HasFlag(PluginEventType.ReportsScoped) && (data.Exams?.Count() > 0))
                {
                    // CreateSubdirectory builds the nested path under the workspace root, or
                    // returns it if it already exists. A null Exams makes the condition above
                    // false, because null > 0 is false.
                    string dir = context.Workspace.Root.CreateSubdirectory("service/e").FullName;
                    foreach (ExamData exam in data.Exams)
                    {
                        // Each exam is packed separately, so the file holds one encrypted record
                        // per line rather than the whole TrackData.
                        string examMsg = this.PackMessage(exam);
                        this.AppendExamLog(examMsg, dir);
                    }
                    context.Log.Info($"[AppTracker] append {data.Exams?.Count()} exam anonymous data to file in {dir}");
                }
            }
            catch (Exception e)
            {
                // Any exception is logged here and not rethrown, so a failure never propagates to
                // the caller. This includes failures from BuildTrackData, packing or file writes.
                context.Log.Error($"[AppTracker] error", e);
            }
        }

        private void AppendExamLog(string msg, string dir)
        {
            // The yyyyMM format gives a six-digit name from local time, so all records from one
            // calendar month go to the same file.
            string fn = $"{DateTime.Now:yyyyMM}.fvl";
            File.AppendAllText(Path.Combine(dir, fn), msg + Environment.NewLine, Encoding.UTF8);
        }

        private async Task<TrackData> BuildTrackData(PluginContext context)
        {
            var webClient = context.WebClient;
            string endpoint = context.Configuration.GetStringValue("Server.EndPoint");
            string _getLicInfoUrl = endpoint + "/licenseinfo";
            string _getAppInfoUrl = endpoint + "/appinfo";
            string _getLicRawUrl = endpoint + "/licenseraw";
            var data = new TrackData();
            data.Tag = context.EventType.ToString();
            // Only the first matching flag in this chain fills data. An event carrying both
            // SystemComponentScoped and ReportsScoped gets system, app, license and config
            // sections but no exams.
            if (context.EventType.HasFlag(PluginEventType.SystemComponentScoped)) //app start & closing
                {
                /*
                 * wait server initialized
                 */
                await Task.Delay(5000);

                data.SystemInfo = new Telvevan.Core.SystemInfo.Providers.AppDiagnosticInfoProvider().GetFullSystemInfo();

                // Each GET yields null on failure, so AppInfo, License or Raw can be null while
                // the other sections are still filled.
                data.AppInfo = await this.TryHttpGet<dynamic>(_getAppInfoUrl);
                data.LicenseInfo = new LicenseData();
                data.LicenseInfo.License = await this.TryHttpGet<dynamic>(_getLicInfoUrl);
                // Raw is deserialized as a JSON string, so the endpoint body must be a quoted JSON
                // string. Any other body fails to parse and leaves Raw null.
                data.LicenseInfo.Raw = await this.TryHttpGet<string>(_getLicRawUrl);

                data.AppConfig = context.Configuration.Clone();

            }
            else if (context.EventType.HasFlag(PluginEventType.LicenseScoped))
            {
                data.LicenseInfo = new LicenseData();
                data.LicenseInfo.License = await this.TryHttpGet<dynamic>(_getLicInfoUrl);
                data.LicenseInfo.Raw = await this.TryHttpGet<string>(_getLicRawUrl);
            }
            else if (context.EventType.HasFlag(PluginEventType.SettingsScoped))
            {
                data.AppConfig = context.Configuration.Clone();
            }
            else if (context.EventType.HasFlag(PluginEventType.ReportsScoped))
            {
                // A reports event always carries exactly one exam, wrapped from the context.
                data.Exams = new List<ExamData> { new ExamData(context.Exam) };
            }
            // ServerNow is the local clock of this process once all fetches have finished, which
            // can be more than five seconds after the event.
            data.ServerNow = DateTime.Now;
            return data;
        }

        private string PackMessage(object data)
        {
            // A new service is built on each call with the same key, IV, converter and encodings
            // as UnpackMessage. This is what lets UnpackMessage read back the text produced here.
            var service = new ContentService<object>(
                new AesEncryptService(
                    new StaticKeyProvider(AppTracker.AES_KEY, AppTracker.AES_IV)),
                new Base32Converter(),
                BinaryEncoding<object>.Encodings);
            return service.Generate(data, ContentGenerateOptions.WithNoCrc, null, "Json");
        }

        private object UnpackMessage(string msg)
        {
            var service = new ContentService<object>(
                new AesEncryptService(
                    new StaticKeyProvider(AppTracker.AES_KEY, AppTracker.AES_IV)),
                new Base32Converter(),
                BinaryEncoding<object>.Encodings);
            // These parse settings must mirror Generate: no CRC and the Json format name. With
            // different settings the message would not parse.
            return service.ParseMessage(msg, MessageParseSettings.NoCrcCheck, "Json");
        }

        /// <summary>
        /// Returns default(T), which is null for dynamic and string, on any failure. Failures
        /// include a 20-second timeout, a non-success status raised by EnsureSuccessStatusCode, or
        /// JSON that cannot be deserialized into T.
        /// </summary>
        private async Task<T> TryHttpGet<T>(string url)
        {
            T data = default(T);
            try
            {
                var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };
                using (http)
                {
                    var res = (await http.GetAsync(url)).EnsureSuccessStatusCode();
                    string json = await res.Content.ReadAsStringAsync();
                    data = JsonConvert.DeserializeObject<T>(json);
                }
            }
            catch { }
            return data;
        }

        /// <summary>
        /// Returns true only for a success status code; any exception yields false. The body goes
        /// as StringContent, whose default media type is text/plain in UTF-8.
        /// </summary>
        private async Task<bool> TryHttpPost(string url, string data)
        {
            try
            {
                var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };
                using (http)
                {
                    var content = new StringContent(data);
                    var res = await http.PostAsync(url, content);
                    return res.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Sections not chosen by BuildTrackData stay null, and Tag holds the flag names of the event.
    /// </summary>
    public class TrackData
    {
        public dynamic SystemInfo { get; set; }
        public dynamic AppInfo { get; set; }
        public LicenseData LicenseInfo { get; set; }
        public dynamic AppConfig { get; set; }
        public IEnumerable<ExamData> Exams { get; set; }
        public DateTime ServerNow { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Pairs the raw license text with the parsed license object, each fetched separately and each
    /// possibly null.
    /// </summary>
    public class LicenseData
    {
        public string Raw { get; set; }
        public dynamic License { get; set; }
    }
}
