/*
 * Builds the data model for a score report from one score-calculation record. GetScoreReportAsync
 * reads the server and client configuration, the score data, the exam, the patient and the bound
 * institution. It then picks the institution name and logo URL, builds a QR-code message and its
 * content, and sets chart paddings from the FAST and AMAP values. GetMessageV8 adds lab results to
 * the message from GetMessageV7, and GetQRCodeContent turns that message into QR text. The fields
 * scoreMedial and scoreTime carry state between these steps, so their order matters. GetModel is
 * the blocking entry point, and any failure ends in a logged null.
 */
using AutoMapper;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Messaging;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Reporting.Desktop.ReportModel;
using Telvevan.QRCode;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Reporting.Desktop
{
    public class ScoreDataSource : BaseReport
    {
        #region Fields

        /// <summary>
        /// QR-code services, one per message type. Each constructor call reassigns the static ones,
        /// so all instances share the services made last.
        /// </summary>
        private static IQRCodeClientService<MessageEx> _qrcodeServiceEx;
        private static IQRCodeClientService<MessageExEx> _qrcodeServiceExEx;
        private IQRCodeClientService<MessageExExEx> _qrcodeServiceExExEx;
        private static IQRCodeClientService<ScoreMessageV1> _qrcodeServiceV8;
        private static IQRCodeClientService<MessageV7> _rqCodeV7Message;
        public bool IsEnableNewIndicationValue { get; set; }
        public bool IsEnableIndicationReport { get; set; }
        public string bindInstitutionId = string.Empty;
        public string apiToken = string.Empty;
        /// <summary>
        /// Dictionary ID that GetESpass filters on when it looks up a name.
        /// </summary>
        private const int UserDicId = 4;
        /// <summary>
        /// Score record that GetScoreReportAsync loads before it builds the message. GetMessageV7
        /// and GetMessageV8 read it, so they must run after it is set.
        /// </summary>
        private ScoreCaculatorRecordModel scoreMedial;
        /// <summary>
        /// GetMessageV7 sets this from the record's score time, or the current time if there is
        /// none. The report then copies it into ScoreTime.
        /// </summary>
        private DateTime scoreTime;
        #endregion

        #region Cstor

        public ScoreDataSource()
        {
            // GetMessageV8 uses the mapper built from AutoMapperProfile to turn the V7 message
            // into a ScoreMessageV1.
            var mapperConfig = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<AutoMapperProfile>();
            });
            mapper = mapperConfig.CreateMapper();

            // Client configuration is read here for the server endpoint. GetScoreReportAsync reads
            // it again on each call.
            _config = LoadClientConfigs();
            _serverUrl = _config.GetStringValue("Server.EndPoint");
            _webClient = new SessionedWebClient(_config);
            var provider = new ExamMessageDataProvider();
            // All services share one data provider. The base Message service turns bytes into a
            // string with Latin1, and the others use Base64.
            _qrcodeService = QRCodeServiceFactory.Create<Message>(provider, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Latin1);
            _qrcodeServiceEx = QRCodeServiceFactory.Create<MessageEx>(provider, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Base64);
            _qrcodeServiceExEx = QRCodeServiceFactory.Create<MessageExEx>(provider, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Base64);
            _qrcodeServiceExExEx = QRCodeServiceFactory.Create<MessageExExEx>(provider as IDataProvider<MessageExExEx>, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Base64);
            _rqCodeV7Message = QRCodeServiceFactory.Create<MessageV7>(provider as IDataProvider<MessageV7>, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Base64);
            _qrcodeServiceV8 = QRCodeServiceFactory.Create<ScoreMessageV1>(provider as IDataProvider<ScoreMessageV1>, "<QRCODE_KEY_PLACEHOLDER>", "<QRCODE_IV_PLACEHOLDER>", BytesToStringEncoding.Base64);
            _configService = new ConfigurationServiceProxy(_webClient, ism);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Blocks the caller until GetScoreReportAsync finishes. The result is null whenever that
        /// method returns null, which includes every caught error.
        /// </summary>
        public ScoreReport GetModel(string RecordID)
        {
            var task = GetScoreReportAsync(RecordID);
            if (task == null) { return null; }
            return task.GetAwaiter().GetResult();
        }

        public async Task<ScoreReport> GetScoreReportAsync(string RecordID)
        {
            try
            {
                _log.Info("----------");
                // A failed config request is only logged, and processing goes on with
                // configsResult.Value.
                var configsResult = await _webClient.Get<IDictionary<string, object>>(_serverUrl + "/api/config/Reporting.Standard");
                Message msg = null;
                if (configsResult.HasError) { _log.Error(configsResult.Error); }
                var serverConfigs = configsResult.Value;
                // The API token is cached for three hours and appended to the logo URLs below.
                apiToken = await FSCache.GetOrAddAsync<string>("APIToken", () =>
                 {
                     return _configService.Get<string>("APIToken");
                 },
                 TimeSpan.FromHours(3));
                var clientConfigs = LoadClientConfigs();
                // The client's Institution setting wins when it is non-empty; otherwise the
                // server's InstitutionName is used.
                string institutionName =
                   CoalesceString(clientConfigs.GetStringValue((KeyPath)"Institution"), serverConfigs.GetStringValue((KeyPath)"InstitutionName"));
                bool includeComments = clientConfigs.GetValue<bool>("IncludePhysicianCommentInQRCode");
                var institutionId = serverConfigs.GetStringValue("InstitutionId");
                ScoreCalculationRecord score;
                // Both lookups must succeed, and either missing result gives null. A lookup error
                // is rethrown with the RecordID attached, then caught by the outer handler, logged
                // and turned into null.
                try
                {
                    score = await _scoreIllustrateService.GetScoreCaculatorDataByRecordID(RecordID.ToInt());
                  scoreMedial = await _scoreIllustrateService.GetScoreCaculatorRecord(RecordID.ToInt());
                    if (score == null || scoreMedial == null) { return null; }
                }
                catch(Exception ex)
                {
                    throw new Exception($"RecordID:{RecordID}-{ex}");
                }


                var exam = await _examService.GetById(score.ExamUID);
                if (exam == null) { return null; }
                var licenseModel = serverConfigs.GetEnumValue<LicenseModeEnum>("LicenseModel");
                var patient = await _patientService.GetById(score.PatientID.ToString());
                var qrcodeVersion = serverConfigs.GetEnumValue<ScoreQRCOdeCreationOptions>("ScoreQRCodeVersion");
                var qrcodeUrl = CoalesceString(clientConfigs.GetStringValue("QRCodeUrl"), serverConfigs.GetStringValue("QRCodeUrl"));
                var scoreReportInstitutionFontSize = clientConfigs.GetValue<string>("OtherSetting.ScoreReportInstitutionFontSize");
                var scoreReportTitleFontSize = clientConfigs.GetValue<string>("OtherSetting.ScoreReportTitleFontSize");
                // Configured sizes are bare numbers, so "14" becomes "14pt". Empty values default
                // to 24pt for the institution and 12pt for the title.
                scoreReportInstitutionFontSize = string.IsNullOrEmpty(scoreReportInstitutionFontSize) ? "24pt" : scoreReportInstitutionFontSize + "pt";
                scoreReportTitleFontSize = string.IsNullOrEmpty(scoreReportTitleFontSize) ? "12pt" : scoreReportTitleFontSize + "pt";
                IsEnableIndicationReport = clientConfigs.GetValue<bool>("Plugin.IsEnableIndicationReport");
                IsEnableNewIndicationValue = clientConfigs.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");
                
                var boundInstitutionIDProperty =  await _devicePropertyService.GetByDeviceAndProperty(exam.DeviceSerialNumber, "BindInstitutionID");
                bindInstitutionId = boundInstitutionIDProperty?.Value?.ToString();
                string institutionNameNew = string.Empty;
                string institutionLogoPath = string.Empty;
                // The institution is queried even when bindInstitutionId is null or empty.
                var institution = await _institutionService.QueryByInstitutionIdAsync(bindInstitutionId);
                // With a bound ID, the name is Title, else IssueTo, else the configured name. The
                // logo is the institution image under /content/ or the default image. Without a
                // bound ID, the configured name is used, and the default logo is set only when the
                // queried institution has no image path; otherwise the logo path stays empty.
                if (!string.IsNullOrEmpty(bindInstitutionId))
                {
                    var name = !string.IsNullOrEmpty(institution?.Title)? institution?.Title:institution?.IssueTo;
                    institutionNameNew = name;
                    if (!string.IsNullOrEmpty(institutionName) && string.IsNullOrEmpty(name))
                    {
                        institutionNameNew = institutionName;
                    }
                    if (!string.IsNullOrEmpty(institution?.ImagePath))
                    {
                        institutionLogoPath = _serverUrl + "/content/" + institution?.ImagePath+"?token="+ apiToken;
                    }
                    else 
                    {
                        institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                    }
                }
                else
                {
                    institutionNameNew = institutionName;
                    if (string.IsNullOrEmpty(institution?.ImagePath))
                    {
                        institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                    }
                }
                // Only the Version8 flag builds a message. Without it msg stays null and the
                // method returns null at the check below.
                if ((qrcodeVersion & ScoreQRCOdeCreationOptions.Version8) == ScoreQRCOdeCreationOptions.Version8)
                {
                    msg = await GetMessageV8(exam);
                }

                // Swaps in the mapped device model when _deviceModelDic has an entry; unknown
                // models are kept as they are.
                if (_deviceModelDic.TryGetValue(exam.DeviceModel, out var deviceModel))
                {
                    exam.DeviceModel = deviceModel;
                }
                if (msg == null) { return null;  }
                // Physician comments go into the QR code only when IncludePhysicianCommentInQRCode
                // is true.
                if (!includeComments)
                {
                    msg.Comments = null;
                }
                // A non-empty server InstitutionId overrides whatever the message carried.
                if (!string.IsNullOrEmpty(institutionId))
                {
                    msg.InstitutionId = institutionId;
                }
                // The message must be fully set before this call, because the QR content is made
                // from it here.
                var qrcodeContent = GetQRCodeContent(qrcodeVersion, qrcodeUrl, msg);
                // IsPublicWelfare is true only for the Normal license model. ScoreTime reads the
                // field that GetMessageV7 set during the message build above.
                var model = new ScoreReport(exam, scoreMedial)
                {
                    Patient =patient,
                    ScoreCaculatorRecordModel = scoreMedial,
                    QRCodeContent = qrcodeContent,
                    InstitutionName = institutionNameNew,
                    InsititutionLogoPath = institutionLogoPath,
                    IsPublicWelfare = LicenseModeEnum.Normal.Equals(licenseModel),
                    ScoreReportTitleFontSize = scoreReportTitleFontSize,
                    ScoreReportInstitutionFontSize = scoreReportInstitutionFontSize,
                    ScoreTime = scoreTime.ToDateTime(),
                };

                model.GetData(scoreMedial);
                // A null FAST compares false and takes the default paddings. Otherwise padding
                // shrinks linearly from 3.25in and 0.3in at FAST 0. For example, FAST 0.4 gives
                // 3.25 - 1.3 = 1.95in right and 0.3 - 0.12 = 0.18in top.
                if (scoreMedial.FAST >= 0)
                {
                    var pr = Math.Round(3.25 - 3.25 * scoreMedial.FAST.Value, 2);
                    var pt = Math.Round(0.3 - 0.3 * scoreMedial.FAST.Value, 2);
                    model.PaddingRightFAST = $"{pr}in";
                    model.PaddingTopFAST = $"{pt}in";
                }
                else
                {
                    model.PaddingRightFAST = $"{3.25}in";
                    model.PaddingTopFAST = $"{0.3}in";
                }
                // AMAP uses the same layout but is divided by 100 first. For example, AMAP 40
                // gives 1.95in right and 0.18in top, and a null AMAP takes the defaults.
                if (scoreMedial.AMAP >= 0)
                {
                    var pr = Math.Round(3.25 - 3.25 * scoreMedial.AMAP.Value / 100, 2);
                    var pt = Math.Round(0.3 - 0.3 * scoreMedial.AMAP.Value / 100, 2);
                    model.PaddingRightAMAP = $"{pr}in";
                    model.PaddingTopAMAP = $"{pt}in";
                }
                else
                {
                    model.PaddingRightAMAP = $"{3.25}in";
                    model.PaddingTopAMAP = $"{0.3}in";
                }
                return model;

            }
            catch (Exception e)
            {
                _log.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Builds the base QR message from the exam and the score values already in scoreMedial. It
        /// also sets the scoreTime field and fills external codes from dictionary lookups on
        /// physician and operator names.
        /// </summary>
        private async Task<Message> GetMessageV7(Exam exam)
        {
            var msgV7 = exam.ToMessageV7();
            if (scoreMedial!=null)
            {
                // Scores are stored as strings; a null score stays null.
                msgV7.Fast= scoreMedial.FAST?.ToString();
                msgV7.AMAP= scoreMedial.AMAP?.ToString();
                msgV7.FIB4= scoreMedial.FIB4?.ToString();
                msgV7.Agile3= scoreMedial.AGILE3?.ToString();
                msgV7.Agile4= scoreMedial.AGILE4?.ToString();
            }
            // The report's ScoreTime comes from this value, so this line must run before the model
            // is built.
            scoreTime = scoreMedial.ScoreTime == null ? DateTime.Now:scoreMedial.ScoreTime.ToDateTime();
            msgV7.AuditECode = _userManager.CurrentUser?.ExtendID;
            IEnumerable<DictionaryItem> img = new List<DictionaryItem>();

            IEnumerable<DictionaryItem> img1;
            // The worklist's requesting doctor is preferred. The referring physician is used only
            // when there is no worklist or its name is empty.
            if (exam.Worklist != null && !string.IsNullOrEmpty(exam.Worklist.ApplyDocName))
            {
                img = await _DicSvc.Query(d => d.DisplayValue == exam.Worklist.ApplyDocName);
            }
            else
            {
                img = await _DicSvc.Query(d => d.DisplayValue == exam.ReferringPhysician);
            }
            if (img != null && img.Any())
            {
                // Only the first matching dictionary item supplies the code; with no match,
                // ExternalCode is left unchanged.
                msgV7.ExternalCode = img?.FirstOrDefault()?.ExternalID;
            }
            // The operator's code comes from a separate dictionary lookup on the operator name.
            img1 = await _DicSvc.Query(d => d.DisplayValue == exam.Operator);
            if (img1 != null && img1.Any())
            {
                msgV7.OperatorECode = img1?.FirstOrDefault()?.ExternalID;
            }
            var institution = await _institutionService.QueryByInstitutionIdAsync(bindInstitutionId);
            // With no bound institution found, the code is an empty string rather than null.
            msgV7.InstitutionECode = institution == null ? "" : institution.ExternalCode;
            _log.Info($"QRCOde V7 Message: {msgV7}");
            return msgV7;
        }

        /// <summary>
        /// Extends the V7 message into a ScoreMessageV1 and marks it as a score report.
        /// </summary>
        private async Task<Message> GetMessageV8(Exam exam)
        {
            var msgV7 = await GetMessageV7(exam);
            var msg = mapper.Map<ScoreMessageV1>(msgV7);
            msg.IsScoreReport = true;
            if (scoreMedial.ScoreDetail != null)
            {
                // Each lab value is the Result of the first detail of that type. If there is none,
                // the value is null.
                msg.ALB =scoreMedial.ScoreDetail.Where(s => s.MedicalType == MedicalIndexIllustrateEnum.ALB)?.FirstOrDefault()?.Result.ToString();
                msg.ALT=scoreMedial.ScoreDetail.Where(s => s.MedicalType == MedicalIndexIllustrateEnum.ALT)?.FirstOrDefault()?.Result.ToString();
                msg.AST=scoreMedial.ScoreDetail.Where(s => s.MedicalType == MedicalIndexIllustrateEnum.AST)?.FirstOrDefault()?.Result.ToString();
                msg.TBIL=scoreMedial.ScoreDetail.Where(s => s.MedicalType == MedicalIndexIllustrateEnum.TBIL)?.FirstOrDefault()?.Result.ToString();
                msg.PLT=scoreMedial.ScoreDetail.Where(s => s.MedicalType == MedicalIndexIllustrateEnum.PLT)?.FirstOrDefault()?.Result.ToString();
            }
            // Falls back to the current time when the record has no score time, as GetMessageV7
            // does for the scoreTime field.
            msg.ScoreTime =$"{scoreMedial.ScoreTime?.ToString()??DateTime.Now.ToString()}";
            // The new-indication flag is set only when both client settings are enabled.
            msg.IsNewIndication = IsEnableNewIndicationValue && IsEnableIndicationReport;
            // An indication containing "new" is cleared on both the exam and the message. The exam
            // is the same object later passed to ScoreReport, so the report also shows an empty
            // indication.
            if(!string.IsNullOrEmpty(exam.Indication) && exam.Indication.Contains("new"))
            {
                exam.Indication = string.Empty;
                msg.Indication = string.Empty;
            }
            await _ppeExamService.GetPPEExamByExamUidAsync(exam?.ExamUID);
            _log.Info($"QRCOde V8 Message: {msg}");
            return msg;
        }
        #endregion

        static IConfiguration LoadClientConfigs()
        {
            // The app setting Desktop.ConfigFile takes priority. When it is absent, a fixed
            // default path is used.
            var clientConfigPath = System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"] ?? "C:\\telvevan\\fibroscanconnect\\desktop\\conf\\config.json";
            return new HybridConfiguration(clientConfigPath);
        }

        /// <summary>
        /// Returns strA when it is non-empty, else strB as is, which may itself be null or empty.
        /// </summary>
        private string CoalesceString(string strA, string strB)
        {
            if (!string.IsNullOrEmpty(strA))
            {
                return strA;
            }
            return strB;
        }

        /// <summary>
        /// Sends a GET but reads only the headers, and returns true for any success status. An
        /// HttpRequestException is written to the console and gives false; other exceptions
        /// propagate. Each call creates its own HttpClient.
        /// </summary>
        private static async Task<bool> CheckIfImageExists(string url)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // 发送GET请求，仅读取响应头
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // 图片存在返回200，不存在返回404
                        return response.IsSuccessStatusCode;
                    }
                }
                catch (HttpRequestException ex)
                {
                    Console.WriteLine("请求失败：" + ex.Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// 获取二维码内容
        /// </summary>
        /// <param name="qrcodeVersion">二维码版本</param>
        /// <param name="qrcodeUrl">二维码链接</param>
        /// <param name="msg">二维码实体</param>
        /// <returns></returns>
        string GetQRCodeContent(ScoreQRCOdeCreationOptions qrcodeVersion, string qrcodeUrl, Message msg)
        {
            // The Version8 bit is cleared before the flags reach the service, so only the
            // remaining options shape the code. For example, Version8 plus one other flag passes
            // just that other flag.
            Telvevan.Core.Data.QRCode qrcode = null;
            if ((qrcodeVersion & ScoreQRCOdeCreationOptions.Version8) == ScoreQRCOdeCreationOptions.Version8)
            {
                qrcodeVersion &= ~ScoreQRCOdeCreationOptions.Version8;
                qrcode = _qrcodeServiceV8.CreateScoreQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg as ScoreMessageV1);

                // V8 content follows the URL after "/8"; other versions follow it after "?" as a
                // query string.
                return qrcodeUrl + "/8" + qrcode.Content;
            }
            qrcodeVersion &= ~ScoreQRCOdeCreationOptions.Version8;
            qrcode = _qrcodeService.CreateScoreQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg);
            return qrcodeUrl + "?" + qrcode.Content;
        }

        /// <summary>
        /// Looks up a name in dictionary UserDicId and parses the first match's ExternalID as an
        /// int. An empty name, no match, an empty ID or a non-numeric ID gives null.
        /// </summary>
        private static async Task<int?> GetESpass(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var dicItem = (await _DicSvc.Query(di => di.DictionaryID == UserDicId && di.DisplayValue == name)).FirstOrDefault();
                if (dicItem != null && !string.IsNullOrEmpty(dicItem.ExternalID))
                {
                    if (int.TryParse(dicItem.ExternalID, out var ret))
                    {
                        return ret;
                    }
                }
            }
            return null;
        }
    }
}
