/*
 * Turns a job message's exam into a cloud exam record and posts it, then posts a Completed event
 * status, both through an HTTP client that carries a bearer token. Process reads the exam plus
 * EventId and PPEKeyUID from the message data and maps the exam with ToESCloudExam, which also
 * builds the patient, probe, device and institution parts. It then hands the result to
 * PostToESCloud. GetHttpClient holds the shared state: a cached discovery document and a cached
 * client-credentials token with its computed expiry, reused across calls on the same instance
 * until the token counts as expired. Posting errors are logged and rethrown, and Process turns
 * them into a failed message.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Model;
using IdentityModel.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    public class ESCloudExamPublisher : IOutBoundProcessor
    {
        private ESCloudExamPublisherSettings _settings;
        /// <summary>
        /// Cached discovery result, fetched again only when it is missing or in error; its token
        /// endpoint is used for each token request.
        /// </summary>
        private DiscoveryDocumentResponse _disco;
        /// <summary>
        /// Last token response, reused while it is not in error and TokenExpired is false.
        /// </summary>
        private TokenResponse _tokenResponse;
        /// <summary>
        /// UTC stamp set to the issue time plus ExpiresIn minus 600 seconds; TokenExpired compares
        /// against it.
        /// </summary>
        private DateTime _tokenExpired;

        private Core.ILogger _logger;
        /// <summary>
        /// Replaced with a fresh instance on every ToESCloudExam call, so it holds only the last
        /// exam's institution.
        /// </summary>
        private Model.Institution institution;
        private Core.IConfiguration _configService;

        /// <summary>
        /// Shared by both posts: camelCase property names on the wire, no type names, and dates
        /// read as DateTimeOffset when parsing.
        /// </summary>
        public JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };

        public ESCloudExamPublisher(
            ESCloudExamPublisherSettings settings,
            Core.ILogger logger, Core.IConfiguration container)
        {
            _logger = logger;
            _settings = settings;
            _configService = container;
        }

        public string Name => "ESCloudExamPublisher";

        public OutBoundMethod Type => OutBoundMethod.HttpClient;

        /// <summary>
        /// Messages without an exam are skipped without posting but are still logged as processed.
        /// Any failure marks the message unsuccessful, while success never sets IsSuccess, so it
        /// keeps its prior value. The channel log is committed in finally on both paths.
        /// </summary>
        public async Task Process(ChannelContext context, JobMessage message)
        {
            try
            {
                var log = context.NewChannelLog(message.ID, Name);
                context.Info($"{Name}: channel#{context.ChannelId} message#{message.ID} start to process.");

                if (message.TryGetExam(out var exam))
                {
                    // EventId stays empty when the key is absent and becomes null when the key is
                    // present with a null value.
                    var EventId = string.Empty;

                    if (message.Data.ContainsKey("EventId"))
                    {
                        EventId = message.Data["EventId"]?.ToString();
                    }

                    var escexam = ToESCloudExam(exam);
                    escexam.PPEKey = message.Data.GetStringValue("PPEKeyUID");
                    escexam.EventId = EventId;

                    await PostToESCloud(escexam, message, log);
                }

                context.Info($"{Name}: message#{message.ID} end of process.");
            }
            catch (Exception ex)
            {
                message.IsSuccess = false;
                context.Error(ex.ToString());

                _logger.Error(ex);
            }
            finally
            {
                await context.CommitLog();
            }
        }

        /// <summary>
        /// The token is obtained before either URL is checked, so a token request can happen and
        /// fail even when both URLs are empty. The exam is posted first, and a non-success status
        /// throws at EnsureSuccessStatusCode, so the event is then not posted. Errors go to the
        /// optional channel log and the logger and are rethrown to the caller.
        /// </summary>
        public async Task PostToESCloud(ESCloudExam escexam, Core.Connectivity.JobMessage msg, Core.Connectivity.IClog contextLog = null)
        {
            try
            {
                using (var http = await GetHttpClient())
                {
                    if (!string.IsNullOrEmpty(_settings.ExamPostUrl))
                    {
                        var content = new StringContent(JsonConvert.SerializeObject(escexam, JsonSerializerSettings), Encoding.UTF8, "application/json");

                        // The configured URL is passed through the message's Compile before
                        // posting.
                        var res = await http.PostAsync(msg.Compile(_settings.ExamPostUrl), content);
                        res.EnsureSuccessStatusCode();

                        var result = await res.Content.ReadAsStringAsync();

                        contextLog?.Info($"post exam result:{result}");
                    }

                    if (!string.IsNullOrEmpty(_settings.EventPostUrl))
                    {
                        // The event payload is the fixed status Completed, sent after the exam
                        // post has succeeded or been skipped.
                        var eventStatus = new EventStatusPayload<string>("Completed");
                        var json = JsonConvert.SerializeObject(eventStatus, JsonSerializerSettings);
                        var eventContent = new StringContent(json, Encoding.UTF8, "application/json");

                        var eventResponse = await http.PostAsync(msg.Compile(_settings.EventPostUrl), eventContent);
                        eventResponse.EnsureSuccessStatusCode();

                        var eventResult = await eventResponse.Content.ReadAsStringAsync();

                        contextLog?.Info($"post event result:{eventResult}");
                    }
                }
            }
            catch (Exception ex)
            {
                contextLog?.Error(ex);
                _logger.Error(ex);

                throw;

            }
        }

        /// <summary>
        /// Returns a new HttpClient with the bearer token set, and the caller owns and disposes it.
        /// A usable cached token means no network call at all. Otherwise a temporary client with a
        /// 60-second timeout, disposed on return, fetches discovery when needed and then a new
        /// token. The returned client keeps the default timeout, not the 60-second one.
        /// </summary>
        private async Task<HttpClient> GetHttpClient()
        {
            if (_tokenResponse != null && !_tokenResponse.IsError && !TokenExpired()) {

                var http = new HttpClient();
                http.SetBearerToken(_tokenResponse.AccessToken);
                return http;

            }

            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) }) {
                if (_disco == null || _disco.IsError) {
                    _disco = await client.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest {
                        Address = _settings.ESCloudAuthority,
                        Policy = new DiscoveryPolicy {
                            Authority = _settings.ESCloudAuthority,
                            RequireHttps = true,
                            RequireKeySet = true,
                        },
                    });

                    // A failed discovery is thrown, and because _disco keeps the error result, the
                    // next call tries discovery again.
                    if (_disco?.IsError ?? false) {

                        throw _disco.Exception;
                    }
                }

                if (_tokenResponse == null || _tokenResponse.IsError || TokenExpired()) {
                    var request = new ClientCredentialsTokenRequest {
                        Address = _disco.TokenEndpoint,
                        ClientId = _settings.ClientId,
                        ClientSecret = _settings.ClientSecret,
                        GrantType = "client_credentials",

                        Scope = _settings.Scope,
                    };

                    _tokenResponse = await client.RequestClientCredentialsTokenAsync(request);

                    // An error response is thrown, preferring its own exception and otherwise
                    // building one from Error and ErrorDescription.
                    if (_tokenResponse?.IsError ?? false) {
                        throw _tokenResponse.Exception ?? new InvalidOperationException($"{_tokenResponse.Error}: {_tokenResponse.ErrorDescription}");
                    }

                    // Example: ExpiresIn 3600 gives a stamp 3000 seconds after now.
                    _tokenExpired = DateTime.UtcNow.AddSeconds(_tokenResponse.ExpiresIn - 600);

                }

                var http = new HttpClient();
                http.SetBearerToken(_tokenResponse.AccessToken);
                return http;
            }
        }

        /// <summary>
        /// True when a bearer-token client could be built, meaning discovery and the token
        /// succeeded or a cached token was still usable; nothing is sent to the post URLs. Failures
        /// are logged and reported as false.
        /// </summary>
        public async Task<bool> TestConnection() {
            try {
                using (var http = await GetHttpClient()) {
                    return true;
                }
            }
            catch (Exception ex) {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// True once the stamp is at least 10 minutes in the past. With ExpiresIn 3600 the stamp is
        /// issue time plus 3000 s, so this turns true at issue time plus 3600 s. Before any token
        /// exists the stamp is DateTime.MinValue, so this is true.
        /// </summary>
        private bool TokenExpired() {
            return _tokenExpired <= DateTime.UtcNow.AddMinutes(-10);
        }

        /// <summary>
        /// Copies the exam's measurements and identifiers onto a new cloud exam. Optional parts are
        /// attached only when their source value is present: the probe by probe serial number, the
        /// referring physician by name and the device by device serial number. The institution is
        /// read from configuration on every call.
        /// </summary>
        public Model.ESCloudExam ToESCloudExam(Exam exam)
        {

            var eSCpatient = ToESCloudPatient(exam);

            var les = new ESCloudExam
            {
                FsExamUid = exam.ExamUID,
                PatientPositioning = exam.PatientPositioning,
                OptimalPositionFinding = exam.OptimalPositionFinding,
                NarrowIntercostalSpace = exam.NarrowIntercostalSpace,

                ThickPanniculus = exam.ThickPanniculus,
                SuboptimalUltrasound = exam.SuboptimalUltrasound,
                MajorVascularStructures = exam.MajorVascularStructures,
                AppropriateFastingConditions = exam.AppropriateFastingConditions,

                Patient = eSCpatient,
            };

            les.Date = exam.Date;
            les.ExamType = exam.ExamType;
            // Any exam type other than Spleen, including an unset one, is reported as Liver.
            les.Organ = exam.ExamType == ExamType.Spleen ? Model.Organ.Spleen : Model.Organ.Liver;
            les.StiffnessMedian = exam.StiffnessMedian;
            les.StiffnessIQR = exam.StiffnessIQR;
            les.CAPMedian = exam.CAPMedian;
            les.CAPIQR = exam.CAPIQR;
            // A null enhanced-algorithm flag counts as not advanced CAP.
            les.IsAdvancedCAP = exam.IsEnhancedAlgorithm ?? false;
            les.EnhancedCapProgress = exam.EnhancedCapProgress == null ? null : (double?)exam.EnhancedCapProgress.Value;
            les.EnhancedCapMean = exam.EnhancedCapMean == null ? null : (double?)exam.EnhancedCapMean.Value;
            les.EnhancedCapSD = exam.EnhancedCapSD == null ? null : (double?)exam.EnhancedCapSD.Value;
            les.ShearWaveSpeedMedian = exam.ShearWaveSpeedMedian;
            les.NumberOfMeasureTotal = exam.NumberOfMeasureTotal;
            les.NumberOfMeasureValid = exam.NumberOfMeasureValid;

            les.Source = "FSC";
            les.Comments = exam.Comments;
            les.ApointmentId = exam.WorklistUid;

            // Null when the exam has no patient, because ToESCloudPatient then returns null.
            les.ESPass = eSCpatient?.ESPass;
            les.ExamPPEUID = exam?.ExamPPEUID;

            if (!string.IsNullOrEmpty(exam.ProbeSerialNumber))
            {
                les.Probe = new Probe()
                {
                    CalibrationDate = exam.ProbeCalibrationDate,
                    CalibrationStatus = exam.ProbeCalibrationStatus,
                    Model = exam.ProbeModel,
                    SerialNumber = exam.ProbeSerialNumber,
                    Name = exam.ProbeName,
                };
            }

            institution = new Model.Institution();
            institution.ESInstituionId = _configService.GetValue<string>("Reporting.Standard.InstitutionId");
            institution.Name = _configService.GetValue<string>("Reporting.Standard.LicInstitutionName");
            les.Institution = institution;

            if (!string.IsNullOrEmpty(exam.ReferringPhysician))
            {
                les.ReferringPhysician = new Model.Physician()
                {
                    Name = exam.ReferringPhysician
                };
            }

            if (!string.IsNullOrEmpty(exam.DeviceSerialNumber))
            {
                // The model lookup wins, and only an unrecognised model falls back to the serial
                // prefix. Example: model 530COMPACT gives FS530Compact, model X with serial fq123
                // gives FSQ, and serial Z9 gives Unknown.
                les.Device = new EsCloudDevice()
                {
                    SerialNumber = exam.DeviceSerialNumber,
                    DeviceType = GetDeviceTypeFromModel(exam.DeviceModel) ?? GetDeviceTypeFromSN(exam.DeviceSerialNumber),
                };
            }

            return les;
        }



        /// <summary>
        /// Matches the first two characters case-insensitively; a null, empty or one-character
        /// serial gives Unknown, so the result is never null.
        /// </summary>
        private static Model.DeviceType GetDeviceTypeFromSN(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length < 2)
                return Model.DeviceType.Unknown;

            switch (serialNumber.Substring(0, 2).ToUpper())
            {
                case "FP":
                    return Model.DeviceType.FSPro;

                case "FH":
                    return Model.DeviceType.FSHandy;

                case "FQ":
                    return Model.DeviceType.FSQ;

                default:
                    return Model.DeviceType.Unknown;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; anything else, including null, returns null so the caller
        /// falls back to the serial number.
        /// </summary>
        private static Model.DeviceType? GetDeviceTypeFromModel(string deviceModel)
        {
            switch (deviceModel)
            {
                case "502TOUCH":
                    return Model.DeviceType.FS502Touch;
                case "530COMPACT":
                    return Model.DeviceType.FS530Compact;
                case "J":
                    return Model.DeviceType.FSPro;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the exam has no patient, which leaves Patient and ESPass null on the
        /// cloud exam. The birth date is converted to local time.
        /// </summary>
        private EsCloudPatient ToESCloudPatient(Exam exam)
        {
            var p = exam.Patient;
            if (p != null)
            {
                var patient = new EsCloudPatient
                {
                    DSPatientUid = p.DsPatientUid,
                    Name = p.FullName,
                    Birth = p.DateOfBirth?.ToLocalTime(),
                    Code = p.Code,
                    Contact = p.Contact,
                    WeChatOpenId = p.ESCloudID,
                    ESPass = p.ESPass,
                    Gender = p.Gender,
                    Height = p.Height,
                    Weight = p.Weight,
                };

                return patient;
            }

            return null;
        }

        public object GetSetting()
        {
            return _settings;
        }

        /// <summary>
        /// Takes the same path as Process, including its error handling and log commit.
        /// </summary>
        public async Task RunOnce(ChannelContext context, JobMessage message)
        {
            await Process(context, message);
        }
    }
}
