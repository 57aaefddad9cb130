/*
 * Pushes device license and PPE status and exam reports from this installation to a remote HTTP
 * platform, and keeps reports that could not be sent in a report_cache table so they can be sent
 * again later. The constructor resolves its services and reads its settings. When the feature is
 * enabled, it starts a background task that creates the cache table and then probes the platform's
 * home URL every 30 seconds. Report pushes first map an Exam into a Report, then call CacheToSQL,
 * which probes the platform and stores the report instead of sending it when the probe fails. When
 * a probe succeeds, ProcessCache resends cached normal reports as JSON batches and attachment
 * reports as multipart uploads, deleting a cache row only after its request is accepted.
 */
using Dapper;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service;
using Telvevan.Business.Service.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Data.LHMModel;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.SystemInfo;
using Telvevan.Core.SystemInfo.Providers;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.DS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Telvevan.FibroViewLite.Service
{
    public class LHMHttpClientService
    {
        /// <summary>
        /// Every request goes through one process-wide HttpClient instance; the per-call limits
        /// come from the cancellation tokens made by CreateTimeoutTokenSource.
        /// </summary>
        private HttpClient _client => Telvevan.Core.HttpClientSingleton.Instance;
        /// <summary>
        /// Endpoint for all JSON envelope posts: device PPE, live normal reports, cached normal
        /// batches and the PDF push switch query.
        /// </summary>
        private string apiUrl;
        /// <summary>
        /// Endpoint for the multipart uploads that carry a report file, both live and from the
        /// cache.
        /// </summary>
        private string reportAttachUrl;
        /// <summary>
        /// Name of the request header whose value is tokenSecret; the pair is added to every POST
        /// made by this class.
        /// </summary>
        private string tokenKey;
        private string tokenSecret;
        /// <summary>
        /// Probed by CheckServiceAvailability; this default is kept only when the HomeUrl setting
        /// comes back null, because an empty string from the settings still replaces it.
        /// </summary>
        private string lhmHomeUrl = "https://lhm.example";
        /// <summary>
        /// Regular expression that a channel value must match; when it is blank,
        /// ValidateChannelInfo accepts any non-empty value.
        /// </summary>
        private string channelInfoPattern;
        private IServiceContainer _container;
        private IConfiguration _config;
        private ILogger _log;
        private Business.Service.IDbContext dbContext;
        private Business.Interface.UserCase.Interface.IWorklistService _worklistService;
        private Business.Service.UserCase.Interface.IPPEManagementService ppeService;
        private Business.Service.Interface.IExamService _examService;
        private Business.Service.UserCase.Interface.IPatientService patientService;
        private IReportCacheService _cacheService;
        private IServiceManager _serviceManager;
        /// <summary>
        /// Filled on the first GetDevicePayloadAsync call and reused after that; it is fetched
        /// again only while it is still null.
        /// </summary>
        private Telvevan.Core.ActivationInfo _activationInfo;
        /// <summary>
        /// Root folder whose report subfolder holds the attachment files that are uploaded.
        /// </summary>
        private string _workspaceRoot;
        /// <summary>
        /// SelfHostName and SelfPCUUID are read from the local machine by LoadSelfInfo at the end
        /// of the constructor and sent in the PDF push switch payload.
        /// </summary>
        public string SelfHostName { get; private set; }
        public string SelfPCUUID { get; private set; }
        /// <summary>
        /// Default 30 seconds.
        /// </summary>
        public TimeSpan Timeout { get; private set; } = TimeSpan.FromMilliseconds(30000);

        /// <summary>
        /// Each payload and envelope sent to the platform is serialized with these settings, so the
        /// property names on the wire are camel case.
        /// </summary>
        public Newtonsoft.Json.JsonSerializerSettings JsonSerializerSettings { get; set; } = new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };

        /// <summary>
        /// Filled by LoadConfiguration with exactly three keys, so the indexer lookups in the send
        /// methods always find their key; the action names themselves come straight from the
        /// settings.
        /// </summary>
        public Dictionary<Core.Data.LHMModel.ActionMode, string> ActionsDictionary { get; set; }
        /// <summary>
        /// Set only by LoadConfiguration. The send methods other than GetPDFReportPushConfirm
        /// return early while it is false, and the monitoring loop keeps running for as long as it
        /// is true.
        /// </summary>
        public bool IsEnable { get; private set; }

        /// <summary>
        /// All services are resolved first so that _config exists. LoadConfiguration must run
        /// before the IsEnable test below because it is what sets that flag.
        /// </summary>
        public LHMHttpClientService(IServiceContainer container)
        {
            _container = container;
            _log = container.Resolve<ILogger>();
            _worklistService = container.Resolve<Business.Interface.UserCase.Interface.IWorklistService>();
            dbContext = container.Resolve<Business.Service.IDbContext>();
            ppeService =  container.Resolve<Business.Service.UserCase.Interface.IPPEManagementService>();
            _examService = container.Resolve<Business.Service.Interface.IExamService>();
            patientService = container.Resolve<Business.Service.UserCase.Interface.IPatientService>();
            _cacheService = container.Resolve<IReportCacheService>();
            _serviceManager = container.Resolve<IServiceManager>();
            _config = _container.Resolve<IConfiguration>();
            LoadConfiguration();

            if (IsEnable)
            {
                // The background task is not awaited, so the constructor returns at once. Table
                // creation finishes before the first availability probe of the endless monitoring
                // loop, and because table creation logs its own errors, monitoring still starts
                // when it fails.
                Task.Run(async () =>
                {
                    await InitializeCacheTableAsync();
                    await StartNetworkMonitoringAsync().ConfigureAwait(false);
                });
            }
            // Runs whether or not the service is enabled, so the host identity is always set for
            // GetPDFReportPushConfirm.
            LoadSelfInfo();
        }


        /// <summary>
        /// Reads the CREATE TABLE script embedded in this assembly and runs it on a connection
        /// taken from dbContext. A missing resource raises FileNotFoundException, which is only
        /// logged, just like any database error.
        /// </summary>
        private async Task InitializeCacheTableAsync()
        {
            try
            {
                string resourceName = "Telvevan.FibroViewLite.db.mysql._18.CreateTable_report_cache.sql";
                string sqlCreateReportCacheTable;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException($"资源 '{resourceName}' 未找到");
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        sqlCreateReportCacheTable = reader.ReadToEnd();
                    }
                }

                // An empty or whitespace-only script is skipped instead of being sent to the
                // database.
                if (!string.IsNullOrWhiteSpace(sqlCreateReportCacheTable))
                {
                    // The second using disposes the transaction's connection once the script has
                    // run.
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        await tran.Connection.ExecuteAsync(sqlCreateReportCacheTable);
                    }

                }
            }
            catch (Exception ex)
            {
                _log.Error("创建report_cache表 失败:" + ex);
            }
        }
        /// <summary>
        /// Copies every LHMService setting into fields once, at construction; nothing in this class
        /// reads the configuration again afterwards.
        /// </summary>
        private void LoadConfiguration()
        {
            _workspaceRoot = _config.GetStringValue("Server.WorkspaceRoot");
            // 從配置中读取 URL
            lhmHomeUrl = _config.GetStringValue("LHMService.HomeUrl") ?? lhmHomeUrl;
            apiUrl = _config.GetStringValue("LHMService.Url");
            reportAttachUrl = _config.GetStringValue("LHMService.ReportAttachUrl");
            IsEnable = _config.GetValue<bool>("LHMService.IsEnable");
            tokenKey = _config.GetStringValue("LHMService.TokenKey");
            tokenSecret = _config.GetStringValue("LHMService.TokenSecret");
            channelInfoPattern = _config.GetStringValue("LHMService.ChannelInfoPattern");
            ActionsDictionary = new Dictionary<Core.Data.LHMModel.ActionMode, string>
            {
                { Core.Data.LHMModel.ActionMode.DevicePPE ,  _config.GetStringValue("LHMService.Actions.Action_DevicePPE") },
                { Core.Data.LHMModel.ActionMode.ExamReport ,  _config.GetStringValue("LHMService.Actions.Action_ExamReport") },
                { Core.Data.LHMModel.ActionMode.PDFReportPushSwitch , _config.GetStringValue("LHMService.Actions.Action_PDFReportPushSwitch") }
            };
        }


        /// <summary>
        /// 获取 FSConnect 中已注册的有活跃状态的 VelmeTec
        /// </summary>
        /// <returns></returns>
        private async Task<IEnumerable<Device>> GetActiveDevicesAsync()
        {
            // Returns null rather than an empty sequence when the query fails;
            // GetDevicePayloadAsync treats both the same, as having no devices.
            try
            {
                using (var tran = dbContext.BeginTransaction())
                {
                    string sql = @"select * from fsconnect_device where active = 1";
                    return await tran.Connection.QueryAsync<Device>(sql);
                }

            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the device PPE payload. Active devices are narrowed to the serial numbers listed
        /// in the license, each device gets its unexpired PPE entries, and the result carries the
        /// license UID and the client version.
        /// </summary>
        private async Task<DevicePPEPayload> GetDevicePayloadAsync(object clientComputerParm)
        {
            _activationInfo ??= await _serviceManager.GetActivationInfoAsync();
            // Without an activation license there is nothing to report: null goes back, and
            // PostDevicePPEAsync logs a warning and returns false.
            if (_activationInfo?.License is null) return null;
            var devices = await GetActiveDevicesAsync();
            if (devices == null || (devices != null && !devices.Any())) return null;
            //匹配已激活的 VelmeTec 中，有已注册的 VelmeTec 加入到新列表中，返回给接收方
            var activeVelmeTecs = devices.Where(p => _activationInfo.License.VelmeTecDevices.Contains(p.SerialNumber));
            var deviceSerialNumber = new List<string>();
            var fsDevices = new List<FSDevice>();
            foreach (var item in activeVelmeTecs)
            {
                deviceSerialNumber.Add(item.SerialNumber);
                // SigninTime is formatted with milliseconds and a literal Z suffix without
                // converting the value; a device with no sign-in time gets a null string.
                FSDevice device = new FSDevice { SN = item.SerialNumber, SigninTime = item?.SigninTime?.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), SoftwareVersion = item.SoftwareVersion };
                fsDevices.Add(device);
            }
            var ppes = await ppeService.QueryByDevicesAsync(deviceSerialNumber);
            // An entry whose ExpireOn equals the current UTC time still counts, because the
            // comparison is >=.
            var ppess = ppes.Where(p => p.ExpireOn >= DateTime.UtcNow);//已过期的 PPE 不推送
            // Each device gets its own list, which may be empty, built by matching VelmeTecDevice
            // against the device serial number; for n devices the filtered PPE sequence is scanned
            // n times.
            for (int i = 0; i < fsDevices.Count; i++)
            {
                var list = ppess.Where(p => p.VelmeTecDevice == fsDevices[i].SN);
                var lp = new List<PPE>();
                foreach (var l in list)
                {
                    lp.Add(new PPE() { RemainingCount = l.RemainingTimes, UID = l.UID });
                }
                fsDevices[i].PPEInfo = lp;
            }
            var clientVersion = await (_serviceManager as IClientServiceManager).GetClientVersionAsync();
            // ConnectVersion becomes "V" followed by the client version, or just "V" when no
            // version object is returned.
            DevicePPEPayload dp = new DevicePPEPayload
            {
                LicenseUID = _activationInfo?.License?.UID ?? "",
                ConnectVersion = "V" + clientVersion?.Version,
                FSDeviceInfo = fsDevices,
            };

            // Only a string argument is used. It is split on semicolons into UUID, host name and
            // IP address in that order, so "a;b;c" sets PCUUID a, HostName b and IPAddress c. Any
            // other argument type leaves these three fields unset.
            if (clientComputerParm is not null)
            {
                switch (clientComputerParm)
                {
                    case string uuidHostnameIPAdr:
                        string[] UHI = uuidHostnameIPAdr.Split(';');
                        dp.PCUUID = UHI[0] ?? string.Empty;
                        dp.HostName = UHI[1] ?? string.Empty;
                        dp.IPAddress = UHI[2] ?? string.Empty;
                        break;
                }
            }
            return dp;
        }



        /// <summary>
        /// Sends the device payload under the DevicePPE action and returns true only for a success
        /// status. A disabled service, a null payload, a failure status, a timeout or any exception
        /// all give false.
        /// </summary>
        public async Task<bool> PostDevicePPEAsync(object param)
        {
            if (!IsEnable)
            {
                return false;
            }

            try
            {
                var payLoad = await GetDevicePayloadAsync(param);
                if (payLoad == null)
                {
                    _log.Warning("DevicePPE is Null");
                    return false;
                }
                // The payload is serialized to a string first and then placed in the envelope, so
                // the platform receives it as an escaped JSON string inside the outer JSON.
                string jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(payLoad, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(new LHMRequestMsg
                {
                    Action = this.ActionsDictionary[Core.Data.LHMModel.ActionMode.DevicePPE],
                    Request_id = Guid.NewGuid().ToString(),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    Payload = jsonPayload
                }, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                // 创建请求消息
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                // The configured header name and secret authenticate the call.
                request.Headers.Add(tokenKey, tokenSecret);
                request.Content = content;


                // The send is cancelled after the default 30 second Timeout, and the cancellation
                // is caught below as a logged exception.
                using (var cts = CreateTimeoutTokenSource())
                using (var response = await _client.SendAsync(request, cts.Token))
                {
                    // 检查响应状态
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // 记录日志
                        _log.Warning("PostDevicePPE Fail：" + responseContent);
                        return false;
                    }
                    _log.Info("PostDevicePPE Success");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("LHM API通信异常", ex);
                return false;
            }
        }
        /// <summary>
        /// 上传报告
        /// </summary>
        /// <param name="examid">检查的 UID</param>
        /// <returns></returns>
        public async Task UploadReportToLHM(string examid, string status)
        {

            // Chooses between an attachment push and a normal push. The exam's trimmed FirstName
            // is treated as a channel value, and only when it passes ValidateChannelInfo and the
            // local confirm endpoint answers true is the file uploaded. Every other case goes
            // through PostReportAsync with the given status.
            if (!IsEnable)
            {
                return;
            }
            //推送报告的时候也判断是否为附件报告，请求lhm是否允许推送PDF附件
            var exam = await _examService.GetById(examid);
            // The trimmed value is what gets validated, while the untrimmed FirstName is what is
            // passed to the confirm call below.
            bool isChannel = ValidateChannelInfo(exam.FirstName?.Trim());
            bool isAttach = false;  //false-推送正常报告;true-推送附件报告
            if (isChannel)
            {
                //有渠道号的，判断下能不能推送
                isAttach = await LHMApiGetPDFReportPushConfirm(exam.FirstName, exam.DeviceSerialNumber, examid);
            }

            if (isAttach && isChannel)
            {
                //推送附件
                await PostReportWithAttachAsync(exam);
            }
            else
            {
                // The exam is loaded again before the normal push, so PostReportAsync works from a
                // fresh copy rather than the one read for the channel check.
                exam = await _examService.GetById(examid);
                await PostReportAsync(exam, status);
            }

        }

        //外部可直接调用的，用于上传检查报告
        public async Task PostReportAsync(Exam exam, string examsStatus = "CREATED")
        {
            // Maps the exam, stamps the given status (CREATED by default) and sends the report
            // under the ExamReport action.
            if (!IsEnable)
            {
                return;
            }

            try
            {
                var report = await CreateReporthSingle(exam);
                report.XExamsStatus = examsStatus;
                // The single report is wrapped in a one-element list, so the payload has the same
                // array shape as the batches sent by ReuploadNormalAsync.
                string serializeString = Newtonsoft.Json.JsonConvert.SerializeObject(new List<Core.Data.LHMModel.Report> { report }, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(new LHMRequestMsg
                {
                    Action = this.ActionsDictionary[Core.Data.LHMModel.ActionMode.ExamReport],
                    Request_id = Guid.NewGuid().ToString(),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    Payload = serializeString
                }, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                // CacheToSQL probes the platform first. When the probe fails, the report is stored
                // in report_cache and false comes back here, leaving delivery to the resend loop.
                // A failed send after a good probe is only logged and is not cached.
                if (!await CacheToSQL(report))
                {
                    return;
                }
                // 创建请求消息
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Headers.Add(tokenKey, tokenSecret);
                request.Content = content;

                // A timeout or network error inside this block is caught by the outer handler and
                // logged.
                using (var cts = CreateTimeoutTokenSource())
                {
                    // 发送请求
                    var response = await _client.SendAsync(request, cts.Token);

                    // 检查响应状态
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // 记录日志
                        _log.Warning($"推送报告PostReport State[{examsStatus}]:ExamUid={report.ExamUid}；请求失败：" + responseContent);
                    }
                    else
                    {
                        _log.Info($"推送报告PostReport State[{examsStatus}]:ExamUid={report.ExamUid}");
                    }
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Error("LHM API通信异常", ex);
            }
        }

        /// <summary>
        /// 缓存到Sql中
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CacheToSQL(Core.Data.LHMModel.Report report, string reportType="Normal")
        {
            // Returns the probe result, so true tells the caller to send now and false means the
            // report went into the cache instead.
            bool connected = await CheckServiceAvailability();
            if (!connected)
            {
                // The whole report, serialized with the camel-case settings, becomes ContentStr.
                // The resend code later posts this text unchanged, or deserializes it to read
                // FileName and ExamUid.
                ReportCache reportCache = new ReportCache
                {
                    ExamUid = report.ExamUid,
                    ContentStr = Newtonsoft.Json.JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings),
                    CreationTime = DateTime.UtcNow,
                    ReportStatus = report.XExamsStatus,
                    ReportType= reportType,
                };
                ///同一个报告，同一个状态，同一个报告类型，就只缓存一次，创建和发布可以各报告一次
                var cache = await _cacheService.GetReportCacheAsync(reportCache.ExamUid, reportCache.ReportStatus, reportCache.ReportType);
                if (cache is null)
                {
                    await _cacheService.InsertAsync(reportCache);
                }
                else
                {
                    await _cacheService.UpdateAsync(reportCache);
                }
                _log.Info($"NetworkAnomaly ReportCache ExamUid:{report.ExamUid},Status:{report.XExamsStatus}");
            }
            return connected;
        }

        /// <summary>
        /// Probes lhmHomeUrl with a 10 second limit, reading only the response headers; true means
        /// a success status. Timeouts and HttpRequestException give false, while any other
        /// exception type reaches the caller.
        /// </summary>
        public async Task<bool> CheckServiceAvailability()
        {
            if (!IsEnable)
            {
                return false;
            }
            try
            {
                using (var cts = CreateTimeoutTokenSource(TimeSpan.FromSeconds(10)))
                using (var response = await _client.GetAsync(lhmHomeUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Loops while IsEnable is true, which nothing in this class clears after construction.
        /// Each pass probes the platform, drains the cache when it answers, and then waits 30
        /// seconds.
        /// </summary>
        public async Task StartNetworkMonitoringAsync()
        {
            while (IsEnable)
            {
                if (await this.CheckServiceAvailability())
                {
                    await ProcessCache();
                }
                await Task.Delay(30000);
            }
        }
        private async Task ProcessCache()
        {

            // Batches are sent until the cache is empty, the service stops answering, or a round
            // removes nothing, with 500 ms between rounds. A batch the platform keeps rejecting
            // stays in the cache and is tried again after the next probe.
            while (await CheckServiceAvailability())
            {
                // Worked case: with 25 cached rows, a round that deletes 10 leaves 15, and the
                // loop continues. If the count is still 25 or more after a round, for example
                // because new rows arrived as fast as old ones were removed, the loop stops.
                int totalCount = await _cacheService.QueryCountAsync();
                if (totalCount <= 0)
                {
                    break;
                }
                // Normal reports are sent before attachment reports in every round; each method
                // reads at most the ten oldest rows of its own type.
                await this.ReuploadNormalAsync();
                await this.ReuploadAttachmentAsync();
                if (await _cacheService.QueryCountAsync() >= totalCount)
                {
                    break;
                }
                await Task.Delay(500);
            }
        }
        /// <summary>
        /// 缓存重新补传--正常报告
        /// </summary>
        /// <returns></returns>
        private async Task ReuploadNormalAsync()
        {
            // Sends up to the ten oldest normal reports in one request, and deletes them only when
            // that request succeeds; a failure leaves the whole batch in the cache for the next
            // round.
            try
            {
                var sql = @"SELECT * FROM report_cache Where ReportType = 'Normal' ORDER BY CreationTime ASC LIMIT 10;";
                var reports = await _cacheService.QueryAsync(sql);
                if (reports is null)
                {
                    return;
                }
                // The cached ContentStr values are already JSON objects, so they are joined by
                // hand into an array: each gets a trailing comma, the last comma is removed, and
                // brackets wrap the result, which gives [r1,r2] for two rows.
                StringBuilder sb = new StringBuilder();
                List<string> statusLog = new();
                if (reports?.Any() == true)
                {
                    sb.Append("[");
                    foreach (var report in reports)
                    {
                        statusLog.Add(report.ExamUid + ";" + report.ReportStatus);
                        sb.Append(report.ContentStr + ",");
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append("]");
                }
                // The batch goes out under the same ExamReport action and the same envelope as a
                // single live report.
                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new LHMRequestMsg
                {
                    Action = this.ActionsDictionary[Core.Data.LHMModel.ActionMode.ExamReport],
                    Request_id = Guid.NewGuid().ToString(),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    Payload = sb.ToString()
                }, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings), Encoding.UTF8, "application/json");
                // 创建请求消息
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Headers.Add(tokenKey, tokenSecret);
                request.Content = content;

                using (var cts = CreateTimeoutTokenSource())
                {
                    // 发送请求
                    var response = await _client.SendAsync(request, cts.Token);
                    // 检查响应状态
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // 记录日志
                        _log.Warning("Cache推送报告PostReport；请求失败：" + responseContent);
                    }
                    else
                    {
                        // Rows are deleted one at a time after the single successful response; if
                        // an exception stops this loop, the rows not yet deleted stay cached and
                        // are sent again later.
                        foreach (var report in reports)
                        {
                            await _cacheService.DeleteAsync(report);
                        }
                        _log.Info($"Cache推送报告PostReport完成,Count:{reports?.Count()}");
                    }
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Error("LHM API通信异常", ex);
            }
        }
        /// <summary>
        /// 缓存重新补传--有附件报告
        /// </summary>
        /// <returns></returns>
        private async Task ReuploadAttachmentAsync()
        {
            // Uploads up to the ten oldest attachment reports with one request each, so a failed
            // upload does not hold back the others; only accepted uploads are deleted from the
            // cache.
            try
            {
                var sql = @"SELECT * FROM report_cache Where ReportType = 'Attachment' ORDER BY CreationTime ASC LIMIT 10;";
                var reports = await _cacheService.QueryAsync(sql);
                if (reports is null)
                {
                    return;
                }
                //循环推送报告
                if (reports.Any())
                {
                    using (var tran = dbContext.BeginTransaction())
                    using (tran.Connection)
                    {
                        foreach (var reportCache in reports)
                        {
                            // The cached text is deserialized only to read FileName and ExamUid;
                            // the original text is what goes into the payload field.
                            var report = Newtonsoft.Json.JsonConvert.DeserializeObject<Core.Data.LHMModel.Report>(reportCache.ContentStr);
                            var multipartFormContent = new MultipartFormDataContent
                            {
                                { new StringContent("V1.0.0"), "version" },
                                { new StringContent(Guid.NewGuid().ToString()), "request_id" },
                                { new StringContent(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")) , "timestamp" },
                                { new StringContent(reportCache.ContentStr), "payload" },
                            };
                            //组合报告路径

                            string endpath = Path.Combine(_workspaceRoot, "report", report.FileName);
                            // A missing file skips this row without deleting it, so the row stays
                            // cached and is tried again in later rounds.
                            if (File.Exists(endpath))
                            {

                                var stream = File.OpenRead(endpath);
                                multipartFormContent.Add(new StreamContent(stream), "examAttach", report.FileName);
                            }
                            else
                            {
                                _log.Info("Method(ReuploadAttachmentAsync) Report file does not exist, upload aborted");
                                continue;
                            }

                            // 创建请求消息
                            using var request = new HttpRequestMessage(HttpMethod.Post, reportAttachUrl);
                            request.Headers.Add(tokenKey, tokenSecret);
                            request.Content = multipartFormContent;
                            using (var cts = CreateTimeoutTokenSource())
                            {
                                // 发送请求
                                var response = await _client.SendAsync(request, cts.Token);

                                // 检查响应状态
                                var responseContent = await response.Content.ReadAsStringAsync();
                                if (!response.IsSuccessStatusCode)
                                {
                                    // 记录日志
                                    _log.Warning("Cache推送报告ReportWithAttacht:ExamUid=" + report.ExamUid + "；请求失败：" + responseContent);
                                }
                                else
                                {
                                    await _cacheService.DeleteAsync(reportCache);
                                    _log.Info("Cache推送报告ReportWithAttach:ExamUid=" + report.ExamUid);
                                    // A 200 ms pause follows each accepted upload before the next
                                    // file is sent.
                                    await Task.Delay(200);
                                }
                                response.Dispose();
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _log.Error("LHM API通信异常", ex);
            }
        }
        /// <summary>
        /// Asks the service endpoint returned by the service manager whether a PDF may be pushed,
        /// passing channel, serial number and exam UID as query values. A blank channel gives
        /// false. Otherwise only a success response whose body parses as a boolean decides the
        /// answer, and every other outcome, including an exception, gives true.
        /// </summary>
        private async Task<bool> LHMApiGetPDFReportPushConfirm(string channelId, string sn = "none", string examUid = "none")
        {
            if (string.IsNullOrWhiteSpace(channelId)) return false;
            try
            {
                var url = _serviceManager.GetServiceEndpoint();
                string requestUrl = url + $"/api/LHMApi/GetPDFReportPushConfirm?channelId={channelId}&sn={sn}&examUid={examUid}";
                using (var cts = CreateTimeoutTokenSource())
                using (var res = await _client.GetAsync(requestUrl, cts.Token))
                {
                    if (res.IsSuccessStatusCode)
                    {
                        // bool.TryParse accepts true or false in any letter case; a body such as
                        // 1, or a JSON object, falls through to true.
                        if (bool.TryParse(await res.Content.ReadAsStringAsync(), out bool state))
                        {
                            return state;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return true;
            }
            return true;
        }
        /// <summary>
        /// Queries the platform directly under the PDFReportPushSwitch action, sending this
        /// machine's UUID and host name along with the exam, serial number and channel. An empty
        /// channel gives false, and so does a reply with the success code whose payload has
        /// ExamPush other than ON. Any other reply, status or error gives true.
        /// </summary>
        public async Task<bool> GetPDFReportPushConfirm(string channelId, string examUid, string sn)
        {
            try
            {
                if (string.IsNullOrEmpty(channelId))
                {
                    return false;//不具备
                }
                ExamPushSwitchPayload examPushSwitchPayload = new ExamPushSwitchPayload
                {
                    ExamUid = examUid,
                    SN = sn,
                    ChannelId = channelId,
                    PCUUID = SelfPCUUID,
                    HostName = SelfHostName,
                };
                string jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(new LHMRequestMsg
                {
                    Action = this.ActionsDictionary[Core.Data.LHMModel.ActionMode.PDFReportPushSwitch],
                    Request_id = Guid.NewGuid().ToString(),
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    Payload = Newtonsoft.Json.JsonConvert.SerializeObject(examPushSwitchPayload, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings)
                }, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                // 创建请求消息
                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                request.Headers.Add(tokenKey, tokenSecret);
                request.Content = content;
                using (var cts = CreateTimeoutTokenSource())
                {
                    using (var response = await _client.SendAsync(request, cts.Token))
                    {
                        // 检查响应状态
                        if (response.IsSuccessStatusCode)
                        {
                            var rsp = Newtonsoft.Json.JsonConvert.DeserializeObject<LHMResponseMsg>(await response.Content.ReadAsStringAsync());
                            // The answer is decided by the reply only when it has the expected
                            // response code and a non-empty payload; every other reply falls
                            // through to the true below.
                            if (rsp?.Code == "ES-LHM-THP-1000")
                            {
                                if (!string.IsNullOrEmpty(rsp?.Payload))
                                {
                                    ExamPushSwitchPayloadResp? s = Newtonsoft.Json.JsonConvert.DeserializeObject<ExamPushSwitchPayloadResp>(rsp.Payload);
                                    return s?.ExamPush == "ON";
                                }
                            }
                        }
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                _log.Error(string.Format("GetPDFReportPushConfirm Method Error:{0}", ex));
                return true;
            }
        }
        /// <summary>
        /// Reads the hardware UUID and the computer name once, during construction; this class does
        /// not refresh them.
        /// </summary>
        private void LoadSelfInfo()
        {
            var diagInfo = new AppDiagnosticInfoProvider();
            var hardwareInfo = diagInfo.GetHardwareInfo();
            var nwInfo = diagInfo.GetNetworkInfo();
            SelfPCUUID = hardwareInfo.UUID;
            SelfHostName = nwInfo.ComputerName;
        }

        /// <summary>
        /// 上传带有附件的报告
        /// </summary>
        /// <param name="exam">检查</param>
        /// <returns></returns>
        public async Task PostReportWithAttachAsync(Exam exam)
        {
            // Builds an attachment report with status PUBLISHED and uploads it together with its
            // report file as multipart form data to reportAttachUrl.
            if (!IsEnable)
            {
                return;
            }
            try
            {
                // Passing Attachment makes CreateReporthSingle fill FileName from the newest
                // fsconnect_report row for the exam.
                var report = await CreateReporthSingle(exam,"Attachment");
                report.XExamsStatus = "PUBLISHED";
                report.ThirdPartyUserId = exam.Patient.Code;    //渠道医院编码
                report.ChannelId = exam.Patient.FirstName;    //渠道医院编码

                // When the probe fails, the report is cached with type Attachment and this call
                // ends; ReuploadAttachmentAsync sends it later.
                if (!await CacheToSQL(report, "Attachment"))
                {
                    return;
                }
                var serializeString = Newtonsoft.Json.JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented, this.JsonSerializerSettings);
                // The form holds a fixed version string, a new request id, a UTC timestamp and the
                // report JSON; the file part is added below under the name examAttach.
                var multipartFormContent = new MultipartFormDataContent
                {
                    { new StringContent("V1.0.0"), "version" },
                    { new StringContent(Guid.NewGuid().ToString()), "request_id" },
                    { new StringContent(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")) , "timestamp" },
                    { new StringContent(serializeString), "payload" },
                };
                //组合报告路径

                string endpath = Path.Combine(_workspaceRoot, "report", report.FileName);
                // When online and the file is missing, the report is logged and cached so the
                // resend loop can try it again.
                if (File.Exists(endpath))
                {
                    var stream = File.OpenRead(endpath);
                    multipartFormContent.Add(new StreamContent(stream), "examAttach", report.FileName);
                }
                else
                {
                    _log.Warning("Method(PostReportWithAttachAsync) Report file does not exist, report cached:ExamUid=" + report.ExamUid);
                    ReportCache reportCache = new ReportCache
                    {
                        ExamUid = report.ExamUid,
                        ContentStr = serializeString,
                        CreationTime = DateTime.UtcNow,
                        ReportStatus = report.XExamsStatus,
                        ReportType = "Attachment",
                    };
                    if (await _cacheService.GetReportCacheAsync(reportCache.ExamUid, reportCache.ReportStatus, reportCache.ReportType) is null)
                    {
                        await _cacheService.InsertAsync(reportCache);
                    }
                    else
                    {
                        await _cacheService.UpdateAsync(reportCache);
                    }
                    return;
                }

                // 创建请求消息
                using var request = new HttpRequestMessage(HttpMethod.Post, reportAttachUrl);
                request.Headers.Add(tokenKey, tokenSecret);
                request.Content = multipartFormContent;
                using (var cts = CreateTimeoutTokenSource())
                {
                    // 发送请求
                    var response = await _client.SendAsync(request, cts.Token);

                    // 检查响应状态
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // A failed upload after a good probe is only logged; unlike the offline case,
                    // nothing is cached here.
                    if (!response.IsSuccessStatusCode)
                    {
                        // 记录日志
                        _log.Warning("推送报告ReportWithAttacht:ExamUid=" + report.ExamUid + "；请求失败：" + responseContent);
                    }
                    else
                    {
                        _log.Info("推送报告ReportWithAttach:ExamUid=" + report.ExamUid);
                    }
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Error("LHM API通信异常", ex);
            }
        }
        /// <summary>
        /// 将 FibroView 中的检查报告信息映射到 LHM 的报告信息中
        /// </summary>
        /// <param name="exam"></param>
        private async Task<Core.Data.LHMModel.Report> CreateReporthSingle(Exam exam, string reportType = "Normal")
        {
            // A null exam yields an empty Report, so callers still get an object they can set
            // fields on.
            if (exam == null)
            {
                return new Core.Data.LHMModel.Report();
            }
            // Copies every Exam property whose name matches a Report property by serializing to
            // JSON and reading it back; the lines below then fill the fields whose names differ or
            // that need conversion.
            var serializeString = Newtonsoft.Json.JsonConvert.SerializeObject(exam);
            var report = Newtonsoft.Json.JsonConvert.DeserializeObject<Core.Data.LHMModel.Report>(serializeString);

            report.IsEnhancedCAP = exam.IsEnhancedAlgorithm;
            // A lowercase "new" anywhere in Indication sets the flag: "new patient" gives true. A
            // null Indication gives false, because the lifted comparison with null is false.
            report.IsNewIndication = (report.Indication?.IndexOf("new") >= 0);
            report.CapSD = exam.EnhancedCapSD;
            report.CapMean = exam.EnhancedCapMean;
            report.Capiqr = exam.CAPIQR;
            report.CapMedian = exam.CAPMedian;
            report.WorklistUID = exam.WorklistUid;
            report.ExamDate = exam.Date;
            // Only attachment reports need a file name. The newest fsconnect_report row for the
            // exam supplies it, and a path such as reports/x/a.pdf keeps only a.pdf. With no row,
            // FileName keeps whatever was mapped from the exam.
            if (Equals(reportType, "Attachment"))
            {
                using (var tran = dbContext.BeginTransaction())
                using (tran.Connection)
                {
                    string sqlString = @"select Path from fsconnect_report where ExamId = @ExamId ORDER BY ID DESC LIMIT 1";
                    var path = await tran.Connection.QueryFirstOrDefaultAsync<string>(sqlString, new { ExamId = report.ExamUid });
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        report.FileName = Path.GetFileName(path);
                    }
                }
            }
            if (exam.Patient is not null)
            {
                report.PatientESPass = exam.Patient.ESPass;
                // Only M and F are sent, as lowercase m or f; any other gender value leaves the
                // mapped Gender untouched.
                if (exam.Patient.Gender == Core.Data.Gender.M || exam.Patient.Gender == Core.Data.Gender.F)
                {
                    report.Gender = exam.Patient.Gender.ToString().ToLower();
                }
                report.Height = exam.Patient.Height;
                report.Weight = exam.Patient.Weight;
            }

            // A loaded Worklist takes precedence: its Uid replaces WorklistUID and its EDC ids are
            // copied. Without it, the worklist is loaded by WorklistUID when one is set.
            if (exam.Worklist is not null)
            {
                if (exam.Worklist!.Uid != report.WorklistUID)
                {
                    report.WorklistUID = exam.Worklist!.Uid;
                }
                report.EdcFollowUpID = exam.Worklist.EDCFollowUpID;
                report.EdcProjectID = exam.Worklist.EDCProjectID;
                report.EdcSubjectID = exam.Worklist.EDCSubjectID;
                // A non-empty EDCSubjectID replaces the report Code. This branch tests
                // IsNullOrEmpty, so a whitespace-only id replaces Code here, but not in the lookup
                // branch below, which tests IsNullOrWhiteSpace.
                if (!string.IsNullOrEmpty(exam.Worklist.EDCSubjectID))
                {
                    this._log.Info("Source Data Report.Code=" + report.Code + ";Report.EdcSubjectID=" + report.EdcSubjectID);
                    report.Code = exam.Worklist.EDCSubjectID;
                }
            }
            else
            {
                if (report.WorklistUID is not null)
                {
                    var worklist = await _worklistService.GetById(report.WorklistUID);
                    if (worklist is not null)
                    {
                        report.EdcFollowUpID = worklist.EDCFollowUpID;
                        report.EdcProjectID = worklist.EDCProjectID;
                        report.EdcSubjectID = worklist.EDCSubjectID;
                        if (!string.IsNullOrWhiteSpace(worklist.EDCSubjectID))
                        {
                            report.Code = worklist.EDCSubjectID;
                        }
                    }
                }
            }

            return report;
        }
        /// <summary>
        /// Each call returns a new source that cancels itself after the given span, or after the 30
        /// second Timeout when none is given; callers dispose it with using.
        /// </summary>
        private CancellationTokenSource CreateTimeoutTokenSource(TimeSpan? timeout = null)
        {
            return new CancellationTokenSource(timeout ?? this.Timeout);
        }

        /// <summary>
        /// A null or empty input fails, a blank pattern accepts any other input, and otherwise
        /// Regex.IsMatch decides. It matches anywhere in the input unless the pattern is anchored,
        /// so the pattern \d{4} accepts ab1234cd.
        /// </summary>
        private bool ValidateChannelInfo(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(channelInfoPattern))
            {
                return true;
            }

            string pattern = channelInfoPattern;
            return Regex.IsMatch(input, pattern);
        }
    }

}
