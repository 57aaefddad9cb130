/*
 * Builds the report model for one exam: it loads the exam and patient, merges client config values
 * over server config, turns stored file names into server content URLs that carry the API token,
 * resolves indication images and literature references, picks the institution name and logos, and
 * encodes a QR code whose payload format depends on the protocol version. GetModel blocks on
 * GetReportModelAsync, which forwards to NewGetReportModelAsync; that method takes nearly all
 * inputs from one report-render-data response, while OldGetReportModelAsync asks each service
 * separately. Both model methods set the instance state apiToken, bindInstitutionId,
 * AllIndications and the two indication flags before they call the GetMessageV7/GetMessageV9
 * builders, which read that state, so the builders must not run before it is set. Four of the QR
 * services are static fields, so every new instance replaces them for all instances.
 */
using DotLiquid;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Enums;
using Telvevan.Core.Messaging;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Reporting.Desktop.Properties;
using Telvevan.FibroViewLite.Reporting.Desktop.ReportModel;
using Telvevan.QRCode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Reporting.Desktop
{
    /// <summary>
    /// Members used here without a declaration, such as _serverUrl, _log, _DicSvc, mapper and the
    /// service clients, come from BaseReport.
    /// </summary>
    public class ExamDataSource : Telvevan.FibroViewLite.Reporting.Desktop.ReportModel.BaseReport
    {



        /// <summary>
        /// Dictionary ids for dictionary service queries; GetESpass searches the dictionary with
        /// UserDicId for a person's display name, while indication queries pass id 1 directly.
        /// </summary>
        private const int DeptDicId = 2, UserDicId = 4;






        /// <summary>
        /// One QR service per message protocol; GetQRCodeContent picks one by version and casts the
        /// message to that service's type, so a message built for one version must be encoded by
        /// the matching service.
        /// </summary>
        private static IQRCodeClientService<MessageEx> _qrcodeServiceEx;
        private static IQRCodeClientService<MessageExEx> _qrcodeServiceExEx;
        private static IQRCodeClientService<MessageV7> _qrcodeServiceV7;
        private static IQRCodeClientService<MessageV8> _qrcodeServiceV8;
        /// <summary>
        /// Unlike the other protocol services this one is per instance, created in the constructor
        /// along with the static ones.
        /// </summary>
        private IQRCodeClientService<MessageV9> _qrcodeServiceV9;

        ILogger _logger;

        /// <summary>
        /// Indication dictionary items that each model build refreshes; the GetMessageV7 overload
        /// that takes no services also searches it for physician and operator display values, so it
        /// must be filled before that overload runs.
        /// </summary>
        public IEnumerable<DictionaryItem> AllIndications;

        /// <summary>
        /// 是否启用新解释值，用于判断是否上传QR码
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            // Refreshed from the client key OtherSetting.IsEnableNewIndicationValue on every model
            // build; new-indication handling, including the V9 IsNewIndication flag, is on only
            // when this and IsEnableIndicationReport are both true.
            get;
            set;
        }

        /// <summary>
        /// 是否启用新解释值，用于报告生成中
        /// </summary>
        public bool IsEnableIndicationReport
        {
            // Refreshed from the client key Plugin.IsEnableIndicationReport on every model build;
            // it also decides whether per-indication report images replace the defaults on the old
            // path.
            get;
            set;
        }

        /// <summary>
        /// 绑定机构的ID
        /// </summary>
        public string bindInstitutionId = string.Empty;

        /// <summary>
        /// 用于调用需要token验证的URL
        /// </summary>
        public string apiToken = string.Empty;

        /// <summary>
        /// Creates the QR services with one shared data provider; the P300 service encodes bytes as
        /// Base64 and all protocol versions from V3 on encode them as bits.
        /// </summary>
        public ExamDataSource()
        {
            // The same provider instance backs every service; for V7, V8 and V9 it is passed
            // through an as-cast to the typed provider interface that each factory call expects.
            ExamMessageDataProvider provider = new ExamMessageDataProvider();
            // keep P300 compatibility
            _qrcodeService = QRCodeServiceFactory.Create<Message>(provider
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Base64);
            // V3 protocol
            _qrcodeServiceEx = QRCodeServiceFactory.Create<MessageEx>(provider
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Bits);

            // V4 protocol
            _qrcodeServiceExEx = QRCodeServiceFactory.Create<MessageExEx>(provider
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Bits);

            // V7 protocol
            _qrcodeServiceV7 = QRCodeServiceFactory.Create<MessageV7>(provider as IDataProvider<MessageV7>
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Bits);

            // V8 protocol 添加epbe处理
            _qrcodeServiceV8 = QRCodeServiceFactory.Create<MessageV8>(provider as IDataProvider<MessageV8>
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Bits);

            // V9 protocol 添加是否同账号多设备检查项
            _qrcodeServiceV9 = QRCodeServiceFactory.Create<MessageV9>(provider as IDataProvider<MessageV9>
                , "<QRCODE_KEY>"
                , "<QRCODE_IV>"
                , BytesToStringEncoding.Bits);
        }

        /// <summary>
        /// Synchronous entry point; it returns null both when the exam does not exist and when any
        /// step throws, so callers cannot tell those cases apart by the result.
        /// </summary>
        public ExamReport GetModel(string examUid)
        {
            try
            {
                // GetAwaiter().GetResult() blocks until the async build finishes and rethrows the
                // first inner exception itself rather than wrapping it in an AggregateException,
                // so the log gets the original error.
                return GetReportModelAsync(examUid).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _log.Error(e);
                return null;
            }
        }

        private string GetIP(string url)
        {
            var reg = new System.Text.RegularExpressions.Regex("(http|https)://(?<domain>[^(:|/]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var m = reg.Match(url);
            return m.Groups["domain"].Value;
        }

        /// <summary>
        /// Public async entry; it always uses the new single-request path.
        /// </summary>
        public async Task<ExamReport> GetReportModelAsync(string examUid)
        {
            return await NewGetReportModelAsync(examUid);
        }

        /// <summary>
        /// Builds the report by calling each service in turn: exam, patient, server config, token,
        /// dictionaries, device property and institution. It returns null when the exam is unknown
        /// and throws when the server config request fails.
        /// </summary>
        public async Task<ExamReport> OldGetReportModelAsync(string examUid)
        {
            var exam = await _examService.GetById(examUid);

            if (exam == null)
            {
                return null;
            }

            // Load patient info also
            Patient patient;
            // With a PatientId the stored patient is loaded; otherwise a patient is made from the
            // identity fields on the exam itself.
            if (!string.IsNullOrEmpty(exam.PatientId))
            {
                patient = await _patientService.GetById(exam.PatientId);
            }
            else
            {
                patient = new Patient { Code = exam.Code, FirstName = exam.FirstName, LastName = exam.LastName, DateOfBirth = exam.DateOfBirth, Contact = exam.ContactNumber, Gender = exam.Gender };
            }


            // Server-side reporting settings; client config values read later take precedence over
            // these wherever CoalesceString joins the two.
            var serverResp = await _webClient.Get<IDictionary<string, object>>(_serverUrl + "/api/config/Reporting.Standard");

            if (serverResp.HasError)
            {
                _log.Error(serverResp.Error);
                throw new Exception(serverResp.Error);
            }

            var serverConfigs = serverResp.Value;

            var clientConfigs = LoadClientConfigs();

            // The token is cached for three hours under "APIToken" and copied to the apiToken
            // field, which every content URL below appends as its token query value.
            var token = await FSCache.GetOrAddAsync("APIToken", () =>
            {
                return _configService.Get<string>("APIToken");
            }, TimeSpan.FromHours(3));
            apiToken = token;

            // Indication dictionary (id 1), kept in AllIndications for later lookups.
            var indications = await Telvevan.FibroViewLite.Reporting.Desktop.ReportModel.BaseReport._DicSvc
                .Query((i) => i.DictionaryID == 1, false);
            AllIndications = indications;
            //获取报告机构名称
            var title = CoalesceString(clientConfigs.GetStringValue("ReportTitle"), serverConfigs.GetStringValue("Title"));
            var institutionName = CoalesceString(clientConfigs.GetStringValue("Institution"), serverConfigs.GetStringValue("InstitutionName"));
            // The logo comes from the client image path or, failing that, from a server content
            // URL; BuildContentUrl gives an empty string when the server has no entry.
            var institutionLogo = CoalesceString(clientConfigs.GetStringValue("InstitutionImagePath"), BuildContentUrl(serverConfigs, "InstitutionLogo"));
            var useImageSignature = clientConfigs.GetValue<bool>("UseImageSignature");
            var showSignature = clientConfigs.GetValue<bool>("ShowSignature");
            // These flags are fields rather than locals because GetMessageV9 reads them later in
            // this same build.
            IsEnableIndicationReport = clientConfigs.GetValue<bool>("Plugin.IsEnableIndicationReport");
            var licenseModel = serverConfigs.GetEnumValue<LicenseModeEnum>("LicenseModel");
            var newIndicationBroundary = await _configService.Get<List<NewIndicationBroundary>>("NewIndicationBroundary");
            var productLogo = BuildContentUrl(serverConfigs, "ProductLogo");
            var interpretaionImg = BuildContentUrl(serverConfigs, "InterpretaionImg");
            var reportInstitutionFontSize = clientConfigs.GetValue<string>("OtherSetting.ReportInstitutionFontSize");
            IsEnableNewIndicationValue = clientConfigs.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");
            var reportTitleFontSize = clientConfigs.GetValue<string>("OtherSetting.ReportTitleFontSize");
            // The config holds a bare number that gets "pt" appended, e.g. "18" becomes "18pt"; an
            // empty value gives 26pt for the institution and 16pt for the title.
            reportInstitutionFontSize = string.IsNullOrEmpty(reportInstitutionFontSize) ? "26pt" : (reportInstitutionFontSize + "pt");
            reportTitleFontSize = string.IsNullOrEmpty(reportTitleFontSize) ? "16pt" : (reportTitleFontSize + "pt");
            var includeComments = clientConfigs.GetValue<bool>("IncludePhysicianCommentInQRCode");

            // Per-exam images live in a server folder named after the exam source file without its
            // extension; for a source of "A123.fvl" the measures image is at
            // /content/A123/mesures.png.
            string fileName = Path.GetFileNameWithoutExtension(exam.Source);
            var legalMentionImg = _serverUrl + "/content/" + fileName + "/LegalMention.png" + "?token=" + apiToken;
            var mesuresImg = _serverUrl + "/content/" + fileName + "/mesures.png" + "?token=" + apiToken;
            var reportImg = _serverUrl + "/content/" + fileName + "/ImageReport.png" + "?token=" + apiToken;

            // The B-mode capture URL is set only when the exam says a capture exists; otherwise it
            // stays null.
            var bmode = exam.HasBModeCaptured ? _serverUrl + "/content/" + fileName + "/capture.png" + "?token=" + apiToken : null;

            var elastopng = _serverUrl + "/content/" + fileName + "/elasto.png" + "?token=" + apiToken;
            var elastojpg = _serverUrl + "/content/" + fileName + "/elasto.jpg" + "?token=" + apiToken;

            // The protocol version comes from server config but can still be forced to V7 further
            // down when the institution has an address.
            QRCodeCreationOptions qrcodeVersion = serverConfigs.GetEnumValue<QRCodeCreationOptions>("QRCodeVersion");
            var qrcodeUrl = CoalesceString(clientConfigs.GetStringValue("QRCodeUrl"), serverConfigs.GetStringValue("QRCodeUrl"));
            var nameStyle = clientConfigs.GetEnumValue<PersonNameStyle>("PersonNameStyle");
            // The device's BindInstitutionID property links it to an institution; a missing
            // property or value leaves bindInstitutionId null.
            var instution = await _devicePropertyService.GetByDeviceAndProperty(exam.DeviceSerialNumber, "BindInstitutionID");
            bindInstitutionId = instution?.Value?.ToString();
            string institutionNameNew = string.Empty;
            string institutionSignImageStr = string.Empty;
            string institutionLogoPath = string.Empty;
            // The institution is queried even when no institution id is bound, so institutionModel
            // may hold data or be null in both branches below.
            var institutionModel = await _institutionService.QueryByInstitutionIdAsync(bindInstitutionId, apiToken);
            var indicationDic = await Telvevan.FibroViewLite.Reporting.Desktop.ReportModel.BaseReport._DicSvc?.Query((i) => i.DictionaryID == 1, false);

            var indicationsDisplayValue = string.Empty;
            List<string> indicationPath = new List<string>();
            List<string> indicationDisplayValuePath = new List<string>();
            var literatureString = new System.Text.StringBuilder();
            // Fixed CAP image for the new-indication layout, given to the report whether or not
            // the feature is on.
            string newCAPIndicationsImagePath = _serverUrl + "/content/resources/riImage/Default/CAP - New.png" + "?token=" + apiToken;

            // The CAP literature entry is added first, so when present it leads both the reference
            // text and the display value list.
            var capLiterature = newIndicationBroundary?.Where(n => n.ExternalID == "CAP").FirstOrDefault();
            if (capLiterature != null)
            {
                var reference = capLiterature.Reference;
                literatureString.AppendLine(reference);
                indicationDisplayValuePath.Add(capLiterature.DisplayValue);
            }
            // When the client wants a single elastic image, a stored per-exam image replaces the
            // elasto.png URL; an empty result keeps the default.
            if (clientConfigs.GetValue<bool>("IsSingleElasticImage"))
            {
                var singleElasticImage = await _reportElasticImageService.GetReportElasticImageAsync(examUid);

                if (!string.IsNullOrEmpty(singleElasticImage))
                {
                    elastopng = _serverUrl + "/content/" + singleElasticImage + "?token=" + apiToken;
                }
            }

            // Indication codes are turned into dictionary items. The display text is the
            // comma-joined ToString of the items, but a code string containing "new" is shown only
            // when both new-indication flags are on; with the flags off such a string is wiped
            // from the exam instead. For example "DI008new" with the flags off leaves
            // exam.Indication empty and no display text.
            if (!string.IsNullOrEmpty(exam.Indication))
            {
                IEnumerable<DictionaryItem> items = await Telvevan.FibroViewLite.Reporting.Desktop.ReportModel.BaseReport._DicSvc.CodeToIndicationNameConvert(exam.Indication);

                if (items != null && items.Any())
                {
                    if (IsEnableNewIndicationValue && IsEnableIndicationReport && exam.Indication.Contains("new"))
                    {
                        indicationsDisplayValue = string.Join(",", items);
                    }
                    else if (!exam.Indication.Contains("new"))
                    {
                        indicationsDisplayValue = string.Join(",", items);
                    }
                    else if (exam.Indication.Contains("new"))
                    {
                        exam.Indication = string.Empty;
                    }
                }

                // With both flags on, each item that has an ExternalID adds an image URL named
                // after that id under riImage/Default, plus the reference and display value of the
                // boundary entry with the same ExternalID if one exists. Items without an
                // ExternalID add nothing.
                if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    if (items != null && items.Any())
                    {
                        foreach (var item in items)
                        {
                            if (!string.IsNullOrEmpty(item.ExternalID))
                            {
                                var indicationPathNew = _serverUrl + "/content/resources/riImage/Default/" + item.ExternalID + "" + ".png" + "?token=" + apiToken;

                                var referenceNew = newIndicationBroundary?.Where(n => n.ExternalID == item.ExternalID).FirstOrDefault();
                                if (referenceNew != null)
                                {
                                    var reference = referenceNew?.Reference;
                                    literatureString.AppendLine(reference);
                                    indicationDisplayValuePath.Add(referenceNew.DisplayValue);
                                }
                                indicationPath.Add(indicationPathNew);
                            }
                        }
                    }
                }
                else
                {
                    // With new-indication handling off, a successful conversion clears the raw
                    // indication, so the report uses IndicationsDisplayValue and the later
                    // dictionary lookup by exam.Indication finds nothing.
                    if (!string.IsNullOrEmpty(indicationsDisplayValue))
                        exam.Indication = string.Empty;
                }
            }
            else if (IsEnableNewIndicationValue && IsEnableIndicationReport)
            {
                var indicationPathNew = _serverUrl + "/content/resources/riImage/Default/DI008new.png" + "?token=" + apiToken;
                indicationPath.Add(indicationPathNew);
                var otherLiterature = newIndicationBroundary?.Where(n => n.Key == "OTHER").FirstOrDefault();
                if (otherLiterature != null)
                {
                    var reference = otherLiterature.Reference;
                    literatureString.AppendLine(reference);
                    indicationDisplayValuePath.Add(otherLiterature.DisplayValue);
                }
            }

            // For a bound institution the name is the institution Title, then IssueTo, then the
            // configured name; the logo is its own image or the server's default image.
            if (!string.IsNullOrEmpty(bindInstitutionId))
            {
                var instutionTitle = string.IsNullOrEmpty(institutionModel?.Title) ? institutionModel?.IssueTo : institutionModel?.Title;
                institutionNameNew = string.IsNullOrEmpty(instutionTitle) ? institutionName : instutionTitle;
                institutionSignImageStr = await _institutionImageClientService.GetImageStrByInstitutionId(bindInstitutionId);

                if (!string.IsNullOrEmpty(institutionModel?.ImagePath))
                {
                    institutionLogoPath = _serverUrl + "/content/" + institutionModel?.ImagePath + "?token=" + apiToken;
                }
                else
                {
                    // 跳转到默认图片
                    institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                }

                // 检查机构商标图片是否存在，如果不存在跳转配置文件中的图片 by 2022-12-07
                bool IsURLExists = await CheckIfImageExists(institutionLogoPath);
                if (IsURLExists == false)
                {
                    institutionLogoPath = institutionLogo;
                }
            }
            else
            {
                // Without a bound institution the configured name is used, and the logo path is
                // set to the default image only when the institution model has no image path;
                // otherwise it stays empty.
                institutionNameNew = institutionName;
                if (string.IsNullOrEmpty(institutionModel?.ImagePath))
                {
                    institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                }
            }

            // An institution with an Address forces protocol V7 and makes that address the QR URL
            // template, whatever the server configured.
            if (institutionModel != null && !string.IsNullOrEmpty(institutionModel?.Address))
            {
                qrcodeVersion = QRCodeCreationOptions.V7;
                qrcodeUrl = institutionModel?.Address ?? qrcodeUrl;
            }

            //省级临床站点报告图片展示
            var reportInfos = await _configService.Get<List<ReportIndicationsInfo>>("ReportInfos");

            Message msg = null;

            // Only V9 messages carry new-style indication codes; for every other version an
            // indication containing "new" is cleared before the message is built, which also hides
            // it from the rest of the report.
            if ((qrcodeVersion != QRCodeCreationOptions.V9) &&
                !string.IsNullOrEmpty(exam.Indication) &&
                exam.Indication.Contains("new"))
            {
                exam.Indication = string.Empty;
            }

            // The message type must match the version that GetQRCodeContent checks next: V2 builds
            // MessageEx, V3 MessageExEx, V7 and V7WHOSTMsg a V7 message, V9 a V9 message, and any
            // other value the base Message.
            if (qrcodeVersion == QRCodeCreationOptions.V2)
            {
                msg = exam.ToMessageEx();
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V3)
            {
                var msgExEx = exam.ToMessageExEx();

                // V3 messages carry numeric ESPass codes resolved by GetESpass; an operator or
                // physician with no numeric code in the user dictionary gets null.
                if (!string.IsNullOrEmpty(exam.Operator))
                    msgExEx.OperatorESPass = await GetESpass(exam.Operator);

                // The worklist's applying doctor takes precedence over the referring physician,
                // and the lookup is skipped if ToMessageExEx already set a physician code.
                string physician = exam.Worklist?.ApplyDocName ?? exam.ReferringPhysician;

                if (!msgExEx.PhysicianESPass.HasValue && !string.IsNullOrEmpty(physician))
                    msgExEx.PhysicianESPass = await GetESpass(physician);

                msg = msgExEx;
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V7 || qrcodeVersion == QRCodeCreationOptions.V7WHOSTMsg)
            {
                msg = await GetMessageV7(exam);
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V9)
            {
                msg = await GetMessageV9(exam);
            }
            else
            {
                msg = exam.ToMessage();
            }

            // Physician comments leave the QR payload unless IncludePhysicianCommentInQRCode is
            // true.
            if (!includeComments)
            {
                msg.Comments = null;
            }

            // A bound institution id overrides whatever institution id the message conversion set.
            if (!string.IsNullOrEmpty(bindInstitutionId))
            {
                msg.InstitutionId = bindInstitutionId;
            }

            // The QR URL is a Liquid template: its tags are filled from the institution model's
            // properties, and a URL without tags renders unchanged.
            string content = Template.Parse(qrcodeUrl).Render(Hash.FromAnonymousObject(institutionModel));
            string imageSignature = null;
            string qrcodeContent = GetQRCodeContent(qrcodeVersion, content, msg);

            // A signature image is used only when both settings are true; the non-short-circuit &
            // gives the same result as && here because both operands are plain bools.
            if (useImageSignature & showSignature)
            {
                //签名图片
                var userInfo = _userManager?.CurrentUser;

                if (userInfo != null)
                {
                    // The current user record is reloaded by id to get its signature image path; a
                    // missing user or path only logs a warning and leaves no image.
                    var user = await _userManagementService.GetUserById(userInfo.ID);
                    if (user != null && !string.IsNullOrWhiteSpace(user.ImagePath))
                    {
                        imageSignature = _serverUrl + "/content/" + user.ImagePath + "?token=" + apiToken;
                    }
                    else
                    {
                        _log.Warn($"用户【{user?.Account}】的签名图片路径为空。");
                    }
                }
                else
                {
                    _log.Warn("当前用户为Null，无法获取用户签名图像。");

                    //user当前为空，但解析报告时，指定了协管医生！在此要把协管医生的签名带出去！！！
                    if (!string.IsNullOrWhiteSpace(exam.OperatingUser))
                    {
                        var user = await _userManagementService.GetUserByAccount(exam.OperatingUser);
                        if (!string.IsNullOrWhiteSpace(user?.ImagePath))
                        {
                            imageSignature = _serverUrl + "/content/" + user.ImagePath + "?token=" + apiToken;
                            _log.Info(_serverUrl + "/content/" + user.ImagePath);
                        }
                    }

                }
            }

            // Raw device model codes found in the model table are swapped for their mapped display
            // names; unknown models pass through unchanged.
            if (_deviceModelDic.TryGetValue(exam.DeviceModel, out string model))
            {
                exam.DeviceModel = model;
            }

            // The indication is matched by display value, which works only if the earlier steps
            // left a display value rather than clearing the field; the matched key then selects
            // the ReportInfos entry.
            var examindications = indicationDic?.FirstOrDefault(i => i.DisplayValue == exam.Indication);

            ReportIndicationsInfo indInfo = null;
            var reportInfo = reportInfos;
            if (examindications != null && reportInfo != null)
            {
                indInfo = reportInfo?.Where(r => r.Key == examindications.Key).FirstOrDefault();
            }
            if (indInfo != null)
            {
                // The entry taken from ReportInfos is changed in place: its own image paths are
                // overwritten with URLs built from its key, or with the defaults when it has no E
                // image or the report plugin is off.
                if (!string.IsNullOrEmpty(indInfo.EImagePath) && IsEnableIndicationReport)
                {
                    indInfo.CAPImagePath = _serverUrl + "/content/resources/riImage/" + indInfo.Key + "/CAPReport.PNG" + "?token=" + apiToken;
                    indInfo.EImagePath = _serverUrl + "/content/resources/riImage/" + indInfo.Key + "/EReport.PNG" + "?token=" + apiToken;
                }
                else
                {
                    indInfo.CAPImagePath = _serverUrl + "/content/resources/riImage/Default/CAPReport.PNG" + "?token=" + apiToken;
                    indInfo.EImagePath = _serverUrl + "/content/resources/riImage/Default/EReport.PNG" + "?token=" + apiToken;
                }
            }
            else
            {
                // Without a matching indication, a default entry with fixed E and CAP ranges and
                // the default images is used.
                indInfo = new ReportIndicationsInfo
                {
                    Key = "Default",
                    IndicationsName = "Default",
                    IsEnableDefaultEImage = true,
                    ReportEInfo = new ReportEInfo
                    {
                        RangeValue1 = "7.3",
                        RangeValue2 = "9.7",
                        RangeValue3 = "12.4",
                        RangeValue4 = "17.5",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F2F3",
                        RangeDescription4 = "F3F4",
                        RangeDescription5 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo
                    {
                        RangeValue1 = "238",
                        RangeValue2 = "259",
                        RangeValue3 = "292",
                        RangeDescription1 = "脂肪变 ≤ 10%",
                        RangeDescription2 = "脂肪变 ≥ 11%",
                        RangeDescription3 = "脂肪变 ≥ 34%",
                        RangeDescription4 = "脂肪变 ≥ 67%",
                        Unit = "CAP[db/m]"
                    }
                };
                indInfo.CAPImagePath = _serverUrl + "/content/resources/riImage/Default/CAPReport.PNG" + "?token=" + apiToken;
                indInfo.EImagePath = _serverUrl + "/content/resources/riImage/Default/EReport.PNG" + "?token=" + apiToken;
            }

            // ProductLogo and InterpretaionImg get the token added here because BuildContentUrl
            // does not add it; if the server has no entry they end up as just the token query.
            // InstitutionLogo keeps the configured logo, while InsititutionLogoPath carries the
            // one resolved above.
            return new ExamReport(exam, patient)
            {
                IsPublicWelfare = LicenseModeEnum.PublicWelfare == licenseModel,
                Title = title,
                InstitutionName = institutionNameNew,
                InstitutionLogo = institutionLogo,
                ProductLogo = productLogo + "?token=" + apiToken,
                InterpretaionImg = interpretaionImg + "?token=" + apiToken,
                LegalMentionImg = legalMentionImg,
                ExamReportImg = reportImg,
                MesuresImg = mesuresImg,
                QRCodeContent = qrcodeContent,
                Signature = !showSignature ? "" : showSignature.ToString(),
                ImageSignature = imageSignature,
                ShowSignature = showSignature,
                LegalMentionBmp = Resources.legalmention,
                BModeCapture = bmode,
                Elasto = elastopng,
                ElastoJpg = elastojpg,
                HasBModeCaptured = exam.HasBModeCaptured,
                CAPIndicationsImagePath = indInfo?.CAPImagePath,
                EIndicationsImagePath = indInfo?.EImagePath,
                InsititutionLogoPath = institutionLogoPath,
                ReportTitleFontSize = reportTitleFontSize,
                ReportInstitutionFontSize = reportInstitutionFontSize,
                IndicationsDisplayValue = indicationsDisplayValue,
                NewIndicationEImageList = indicationPath,
                NewIndicationCAPImagePath = newCAPIndicationsImagePath,
                Reference = literatureString.ToString(),
                NewIndicationDisplayValueList = indicationDisplayValuePath,
                InstitutionSignImage=string.IsNullOrEmpty(institutionSignImageStr)?whiteImg: institutionSignImageStr
            }.SetPersonNameStyle(nameStyle);
        }

        /// <summary>
        /// Builds the report from one report-render-data response, which brings the exam with its
        /// patient, server config, token, indication dictionary, boundaries, device property,
        /// institution, images and operating user's image path. It returns null when the response
        /// has no exam and throws when server config is missing.
        /// </summary>
        public async Task<ExamReport> NewGetReportModelAsync(string examUid)
        {
            // 调用服务的一个新接口反倒需要的数据
            var request = new ReportRenderDataRequest(examUid, string.Empty);
            // An empty second argument asks for the render data of this exam uid only.
            var reportRenderDataRespone = await _reportApiService.GetReportRenderData(request);

            var exam = reportRenderDataRespone.exam;

            if (exam == null)
            {
                return null;
            }


            Patient patient = exam.Patient;
            // The patient comes embedded in the exam; without one it is built from the exam's
            // identity fields, as on the old path.
            if (patient == null)
                patient = new Patient { Code = exam.Code, FirstName = exam.FirstName, LastName = exam.LastName, DateOfBirth = exam.DateOfBirth, Contact = exam.ContactNumber, Gender = exam.Gender };
            // A missing config set throws, and GetModel turns that into a null report after
            // logging it.
            if (reportRenderDataRespone.keyValuePairs == null)
            { throw new Exception("service config 适应症配置错误！"); }
            // No score data is fetched on this path; this new, unfilled model is what the V9
            // builder receives as score input.
            var scoreModel = new PatientScoreViewModel();



            var serverConfigs = reportRenderDataRespone.keyValuePairs;

            var clientConfigs = LoadClientConfigs();

            // The token and the indication dictionary come from the response rather than from
            // cache or service calls, and are stored on the instance for the message builders.
            apiToken = reportRenderDataRespone.apiToken;
            AllIndications = reportRenderDataRespone.dictionaryItems;
            //获取报告机构名称
            var title = CoalesceString(clientConfigs.GetStringValue("ReportTitle"), serverConfigs.GetStringValue("Title"));
            var institutionName = CoalesceString(clientConfigs.GetStringValue("Institution"), serverConfigs.GetStringValue("InstitutionName"));
            var institutionLogo = CoalesceString(clientConfigs.GetStringValue("InstitutionImagePath"), BuildContentUrl(serverConfigs, "InstitutionLogo"));
            var useImageSignature = clientConfigs.GetValue<bool>("UseImageSignature");
            var showSignature = clientConfigs.GetValue<bool>("ShowSignature");
            IsEnableIndicationReport = clientConfigs.GetValue<bool>("Plugin.IsEnableIndicationReport");
            var licenseModel = serverConfigs.GetEnumValue<LicenseModeEnum>("LicenseModel");
            var newIndicationBroundary = reportRenderDataRespone.newIndicationBroundaries;
            var productLogo = BuildContentUrl(serverConfigs, "ProductLogo");
            var interpretaionImg = BuildContentUrl(serverConfigs, "InterpretaionImg");
            var reportInstitutionFontSize = clientConfigs.GetValue<string>("OtherSetting.ReportInstitutionFontSize");
            IsEnableNewIndicationValue = clientConfigs.GetValue<bool>("OtherSetting.IsEnableNewIndicationValue");
            var reportTitleFontSize = clientConfigs.GetValue<string>("OtherSetting.ReportTitleFontSize");
            reportInstitutionFontSize = string.IsNullOrEmpty(reportInstitutionFontSize) ? "26pt" : (reportInstitutionFontSize + "pt");
            reportTitleFontSize = string.IsNullOrEmpty(reportTitleFontSize) ? "16pt" : (reportTitleFontSize + "pt");
            var includeComments = clientConfigs.GetValue<bool>("IncludePhysicianCommentInQRCode");

            string fileName = Path.GetFileNameWithoutExtension(exam.Source);
            var legalMentionImg = _serverUrl + "/content/" + fileName + "/LegalMention.png" + "?token=" + apiToken;
            var mesuresImg = _serverUrl + "/content/" + fileName + "/mesures.png" + "?token=" + apiToken;
            var reportImg = _serverUrl + "/content/" + fileName + "/ImageReport.png" + "?token=" + apiToken;

            // B-mode capture here depends on the response's HasUsImages flag, not the exam's own
            // capture flag.
            var bmode = reportRenderDataRespone.HasUsImages ? _serverUrl + "/content/" + fileName + "/capture.png" + "?token=" + apiToken : null;

            var elastopng = _serverUrl + "/content/" + fileName + "/elasto.png" + "?token=" + apiToken;
            var elastojpg = _serverUrl + "/content/" + fileName + "/elasto.jpg" + "?token=" + apiToken;

            QRCodeCreationOptions qrcodeVersion = serverConfigs.GetEnumValue<QRCodeCreationOptions>("QRCodeVersion");
            var qrcodeUrl = CoalesceString(clientConfigs.GetStringValue("QRCodeUrl"), serverConfigs.GetStringValue("QRCodeUrl"));
            var nameStyle = clientConfigs.GetEnumValue<PersonNameStyle>("PersonNameStyle");

            var instution = reportRenderDataRespone.deviceProperty;
            bindInstitutionId = instution?.Value?.ToString();
            string institutionNameNew = string.Empty;
            string institutionSignImageStr = string.Empty;
            string institutionLogoPath = string.Empty;
            var institutionModel = reportRenderDataRespone.institution;


            var indicationsDisplayValue = string.Empty;
            List<string> indicationPath = new List<string>();
            List<string> indicationDisplayValuePath = new List<string>();
            System.Text.StringBuilder literatureString = new System.Text.StringBuilder();

            // Filled from the exam's indication string and later passed to the V9 builder, which
            // joins the same items into the QR message.
            List<DictionaryItem> items = new List<DictionaryItem>();

            string newCAPIndicationsImagePath = _serverUrl + "/content/resources/riImage/Default/CAP - New.png" + "?token=" + apiToken;

            var capLiterature = newIndicationBroundary?.Where(n => n.ExternalID == "CAP").FirstOrDefault();
            if (capLiterature != null)
            {
                var reference = capLiterature.Reference;
                literatureString.AppendLine(reference);
                indicationDisplayValuePath.Add(capLiterature.DisplayValue);
            }
            if (clientConfigs.GetValue<bool>("IsSingleElasticImage"))
            {
                var singleElasticImage = reportRenderDataRespone.elasticImage;

                if (!string.IsNullOrEmpty(singleElasticImage))
                {
                    elastopng = _serverUrl + "/content/" + singleElasticImage + "?token=" + apiToken;
                }
            }

            if (!string.IsNullOrEmpty(exam.Indication))
            {
                // Each comma-separated part is matched against AllIndications by Key or
                // DisplayValue, and a part with no match still adds a null entry. For "A,B" where
                // only A is known, items holds [A, null], Any() is true and the join prints the
                // null as an empty string, giving "A-text,".
                var parts = exam.Indication.Split(',');
                foreach (var item in parts)
                {
                    var id = AllIndications.Where(data => data.Key == item || data.DisplayValue == item).FirstOrDefault();
                    items.Add(id);
                }

                if (items != null && items.Any())
                {
                    if (IsEnableNewIndicationValue && IsEnableIndicationReport && exam.Indication.Contains("new"))
                    {
                        indicationsDisplayValue = string.Join(",", items);
                    }
                    else if (!exam.Indication.Contains("new"))
                    {
                        indicationsDisplayValue = string.Join(",", items);
                    }
                    else if (exam.Indication.Contains("new"))
                    {
                        exam.Indication = string.Empty;
                    }
                }

                if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    if (items != null && items.Any())
                    {
                        foreach (var item in items)
                        {
                            // The null check skips the entries added for unmatched codes.
                            if (item != null && !string.IsNullOrEmpty(item.ExternalID))
                            {
                                var indicationPathNew = _serverUrl + "/content/resources/riImage/Default/" + item.ExternalID + "" + ".png" + "?token=" + apiToken;

                                var referenceNew = newIndicationBroundary?.Where(n => n.ExternalID == item.ExternalID).FirstOrDefault();
                                if (referenceNew != null)
                                {
                                    var reference = referenceNew?.Reference;
                                    literatureString.AppendLine(reference);
                                    indicationDisplayValuePath.Add(referenceNew.DisplayValue);
                                }
                                indicationPath.Add(indicationPathNew);
                            }
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(indicationsDisplayValue))
                        exam.Indication = string.Empty;
                }
            }
            else if (IsEnableNewIndicationValue && IsEnableIndicationReport)
            {
                var indicationPathNew = _serverUrl + "/content/resources/riImage/Default/DI008new.png" + "?token=" + apiToken;
                indicationPath.Add(indicationPathNew);
                var otherLiterature = newIndicationBroundary?.Where(n => n.Key == "OTHER").FirstOrDefault();
                if (otherLiterature != null)
                {
                    var reference = otherLiterature.Reference;
                    literatureString.AppendLine(reference);
                    indicationDisplayValuePath.Add(otherLiterature.DisplayValue);
                }
            }

            // Same naming rule as the old path, but the sign image comes from the response and the
            // logo URL is not checked over HTTP before use.
            if (!string.IsNullOrEmpty(bindInstitutionId))
            {
                var instutionTitle = string.IsNullOrEmpty(institutionModel?.Title) ? institutionModel?.IssueTo : institutionModel?.Title;
                institutionNameNew = string.IsNullOrEmpty(instutionTitle) ? institutionName : instutionTitle;
                var url = reportRenderDataRespone.institutionimage;
                institutionSignImageStr = url;
                if (!string.IsNullOrEmpty(institutionModel?.ImagePath))
                {
                    institutionLogoPath = _serverUrl + "/content/" + institutionModel?.ImagePath + "?token=" + apiToken;
                }
                else
                {
                    // 跳转到默认图片
                    institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                }
            }
            else
            {
                institutionNameNew = institutionName;
                if (string.IsNullOrEmpty(institutionModel?.ImagePath))
                {
                    institutionLogoPath = _serverUrl + "/webcontent/img/telvevan.png" + "?token=" + apiToken;
                }
            }

            // As on the old path, an institution address forces V7 and becomes the QR URL
            // template.
            if (institutionModel != null && !string.IsNullOrEmpty(institutionModel?.Address))
            {
                qrcodeVersion = QRCodeCreationOptions.V7;
                qrcodeUrl = institutionModel?.Address ?? qrcodeUrl;
            }

            Message msg = null;

            if ((qrcodeVersion != QRCodeCreationOptions.V9) &&
                     !string.IsNullOrEmpty(exam.Indication) &&
                     exam.Indication.Contains("new"))
            {
                exam.Indication = string.Empty;
            }

            if (qrcodeVersion == QRCodeCreationOptions.V2)
            {
                msg = exam.ToMessageEx();
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V3)
            {
                var msgExEx = exam.ToMessageExEx();

                if (!string.IsNullOrEmpty(exam.Operator))
                    msgExEx.OperatorESPass = await GetESpass(exam.Operator);

                string physician = exam.Worklist?.ApplyDocName ?? exam.ReferringPhysician;

                if (!msgExEx.PhysicianESPass.HasValue && !string.IsNullOrEmpty(physician))
                    msgExEx.PhysicianESPass = await GetESpass(physician);

                msg = msgExEx;
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V7 || qrcodeVersion == QRCodeCreationOptions.V7WHOSTMsg)
            {
                msg = await GetMessageV7(exam);
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V9)
            {
                // V9 uses the overload that takes the resolved items, institution and empty score
                // model, while V7 still uses the async overload that queries scores, dictionaries
                // and institution from services.
                msg = GetMessageV9(exam, items, institutionModel, scoreModel);
            }
            else
            {
                msg = exam.ToMessage();
            }

            if (!includeComments)
            {
                msg.Comments = null;
            }

            if (!string.IsNullOrEmpty(bindInstitutionId))
            {
                msg.InstitutionId = bindInstitutionId;
            }

            string content = Template.Parse(qrcodeUrl).Render(Hash.FromAnonymousObject(institutionModel));
            string imageSignature = null;
            string qrcodeContent = GetQRCodeContent(qrcodeVersion, content, msg);

            if (useImageSignature & showSignature)
            {
                //签名图片
                var userInfo = _userManager?.CurrentUser;

                if (userInfo != null)
                {
                    // The current user object already holds the signature path, so no user lookup
                    // is made on this path.
                    if (!string.IsNullOrWhiteSpace(userInfo.ImagePath))
                    {
                        imageSignature = _serverUrl + "/content/" + userInfo.ImagePath + "?token=" + apiToken;
                    }
                    else
                    {
                        _log.Warn($"用户【{userInfo?.UserName}】的签名图片路径为空。");
                    }
                }
                else
                {
                    _log.Warn("当前用户为Null，无法获取用户签名图像。");

                    //user当前为空，但解析报告时，指定了协管医生！在此要把协管医生的签名带出去！！！
                    if (!string.IsNullOrWhiteSpace(exam.OperatingUser))
                    {
                        // The operating user's signature path is supplied by the response instead
                        // of a lookup by account.
                        var user = reportRenderDataRespone.operatingUserImagePath;
                        if (!string.IsNullOrWhiteSpace(user))
                        {
                            imageSignature = _serverUrl + "/content/" + user + "?token=" + apiToken;
                            _log.Info(_serverUrl + "/content/" + user);
                        }
                    }

                }
            }
            string model;
            // A known model code causes a device lookup by serial number; the device's own Model
            // wins, and the table's value is used when the device or its model is missing.
            if (_deviceModelDic.TryGetValue(exam.DeviceModel, out model))
            {
                var device = await _deviceServiceProxy.GetBySerialNumber(exam.DeviceSerialNumber);
                exam.DeviceModel = device?.Model ?? model;
            }

            // This path always uses the default indication info and images; ReportInfos is not
            // consulted.
            ReportIndicationsInfo indInfo = new ReportIndicationsInfo
            {
                Key = "Default",
                IndicationsName = "Default",
                IsEnableDefaultEImage = true,
                ReportEInfo = new ReportEInfo
                {
                    RangeValue1 = "7.3",
                    RangeValue2 = "9.7",
                    RangeValue3 = "12.4",
                    RangeValue4 = "17.5",
                    RangeDescription1 = "F0F1",
                    RangeDescription2 = "F2",
                    RangeDescription3 = "F2F3",
                    RangeDescription4 = "F3F4",
                    RangeDescription5 = "F4",
                    Unit = "E[kPa]"
                },
                ReportCAPInfo = new ReportCAPInfo
                {
                    RangeValue1 = "238",
                    RangeValue2 = "259",
                    RangeValue3 = "292",
                    RangeDescription1 = "脂肪变 ≤ 10%",
                    RangeDescription2 = "脂肪变 ≥ 11%",
                    RangeDescription3 = "脂肪变 ≥ 34%",
                    RangeDescription4 = "脂肪变 ≥ 67%",
                    Unit = "CAP[db/m]"
                }
            };
            indInfo.CAPImagePath = _serverUrl + "/content/resources/riImage/Default/CAPReport.PNG" + "?token=" + apiToken;
            indInfo.EImagePath = _serverUrl + "/content/resources/riImage/Default/EReport.PNG" + "?token=" + apiToken;

            // Signature is always empty on this path, whatever ShowSignature holds; the other
            // fields follow the same rules as on the old path.
            return new ExamReport(exam, patient)
            {
                IsPublicWelfare = LicenseModeEnum.PublicWelfare == licenseModel,
                Title = title,
                InstitutionName = institutionNameNew,
                InstitutionLogo = institutionLogo,
                ProductLogo = productLogo + "?token=" + apiToken,
                InterpretaionImg = interpretaionImg + "?token=" + apiToken,
                LegalMentionImg = legalMentionImg,
                ExamReportImg = reportImg,
                MesuresImg = mesuresImg,
                QRCodeContent = qrcodeContent,
                Signature = "",
                ImageSignature = imageSignature,
                ShowSignature = showSignature,
                LegalMentionBmp = Resources.legalmention,
                BModeCapture = bmode,
                Elasto = elastopng,
                ElastoJpg = elastojpg,
                HasBModeCaptured = reportRenderDataRespone.HasUsImages,
                CAPIndicationsImagePath = indInfo?.CAPImagePath,
                EIndicationsImagePath = indInfo?.EImagePath,
                InsititutionLogoPath = institutionLogoPath,
                ReportTitleFontSize = reportTitleFontSize,
                ReportInstitutionFontSize = reportInstitutionFontSize,
                IndicationsDisplayValue = indicationsDisplayValue,
                NewIndicationEImageList = indicationPath,
                NewIndicationCAPImagePath = newCAPIndicationsImagePath,
                Reference = literatureString.ToString(),
                NewIndicationDisplayValueList = indicationDisplayValuePath,
                InstitutionSignImage = string.IsNullOrEmpty(institutionSignImageStr) ? whiteImg : institutionSignImageStr
            }.SetPersonNameStyle(nameStyle);
        }

        /// <summary>
        /// Resolves a person's numeric ESPass code: the first user-dictionary item whose display
        /// value equals the name supplies its ExternalID, parsed as Int32. An ExternalID of "1024"
        /// gives 1024; a non-numeric one, a missing item or an empty name gives null.
        /// </summary>
        private static async Task<Int32?> GetESpass(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var user = (await _DicSvc.Query((di) => di.DictionaryID == UserDicId && di.DisplayValue == name, false)).FirstOrDefault();

                if (user != null && !string.IsNullOrEmpty(user.ExternalID) && Int32.TryParse(user.ExternalID, out int espass))
                {
                    return espass;
                }
                else
                {
                    return null;
                }
            }

            return null;
        }


        /// <summary>
        /// Builds the V7 message without service calls: score results come from scoreData,
        /// physician and operator codes from AllIndications, and the institution code from
        /// institutionInfo. The indications argument is not read here.
        /// </summary>
        private Message GetMessageV7(Exam exam, IEnumerable<DictionaryItem> indications, Institution institutionInfo, PatientScoreViewModel scoreData)
        {
            var msgV7 = exam.ToMessageV7();

            // Scores are copied only when the exam has a patient object and a PatientId; each
            // known score kind goes to its own string field, and other kinds are ignored.
            if (exam.Patient != null && !string.IsNullOrEmpty(exam.PatientId) && scoreData != null)
            {
                if (scoreData != null && scoreData.ScoreResult != null && scoreData.ScoreResult.Any())
                {
                    foreach (var item in scoreData.ScoreResult)
                    {
                        switch (item.Key)
                        {
                            case ScoreIllustrateEnum.FIB4:
                                msgV7.FIB4 = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.FAST:
                                msgV7.Fast = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AMAP:
                                msgV7.AMAP = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AGILE3:
                                msgV7.Agile3 = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AGILE4:
                                msgV7.Agile4 = item.Value.ToString();
                                break;
                        }
                    }
                }
            }

            var physician = new List<DictionaryItem>();

            // The worklist's applying doctor is preferred; without it the referring physician's
            // display value is searched, and the first match's ExternalID becomes the message's
            // external code.
            if (exam.Worklist != null && !string.IsNullOrEmpty(exam.Worklist.ApplyDocName))
            {
                physician = AllIndications.Where(d => d.DisplayValue == exam.Worklist.ApplyDocName).ToList();
            }
            else
            {
                physician = AllIndications.Where(d => d.DisplayValue == exam.ReferringPhysician).ToList();
            }


            if (physician != null && physician.Any())
            {
                msgV7.ExternalCode = physician?.FirstOrDefault()?.ExternalID;
            }

            // The operator is found by display value the same way; no match leaves OperatorECode
            // as set by ToMessageV7.
            var @operator = AllIndications.Where(d => d.DisplayValue == exam.Operator).ToList();
            if (@operator != null && @operator.Any())
            {
                msgV7.OperatorECode = @operator?.FirstOrDefault()?.ExternalID;
            }

            // A missing institution gives an empty code rather than null.
            msgV7.InstitutionECode = institutionInfo == null ? "" : institutionInfo.ExternalCode;

            _log.Info($"QRCOde V7 Message: {msgV7}");

            return msgV7;
        }


        /// <summary>
        /// Builds the V7 message from services. It relies on bindInstitutionId and apiToken having
        /// been set by the calling model method, because it queries the institution with them.
        /// </summary>
        private async Task<Message> GetMessageV7(Exam exam)
        {
            var msgV7 = exam.ToMessageV7();

            if (exam.Patient != null && !string.IsNullOrEmpty(exam.PatientId))
            {
                // PatientId must be numeric text; Convert.ToInt32 throws a FormatException
                // otherwise, which GetModel turns into a null report.
                var patientScoreInfo = await _scoreDataService.GetPatientScore(Convert.ToInt32(exam.PatientId), exam.ExamUID);
                // Only the newest score record by DateTime is copied into the message.
                var lastScore = patientScoreInfo?.OrderByDescending(s => s.DateTime)?.FirstOrDefault();

                if (lastScore != null && lastScore.ScoreResult != null && lastScore.ScoreResult.Any())
                {
                    foreach (var item in lastScore.ScoreResult)
                    {
                        switch (item.Key)
                        {
                            case ScoreIllustrateEnum.FIB4:
                                msgV7.FIB4 = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.FAST:
                                msgV7.Fast = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AMAP:
                                msgV7.AMAP = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AGILE3:
                                msgV7.Agile3 = item.Value.ToString();
                                break;
                            case ScoreIllustrateEnum.AGILE4:
                                msgV7.Agile4 = item.Value.ToString();
                                break;
                        }
                    }
                }
            }

            IEnumerable<DictionaryItem> physician;
            if (exam.Worklist != null && !string.IsNullOrEmpty(exam.Worklist.ApplyDocName))
            {
                // This query has no dictionary id filter, so the first item with that display
                // value in any dictionary supplies the physician code.
                physician = await _DicSvc.Query((d) => d.DisplayValue == exam.Worklist.ApplyDocName, false);
            }
            else
            {
                physician = await _DicSvc.Query((d) => d.DisplayValue == exam.ReferringPhysician, false);
            }


            if (physician != null && physician.Any())
            {
                msgV7.ExternalCode = physician?.FirstOrDefault()?.ExternalID;
            }

            var @operator = await _DicSvc.Query((d) => d.DisplayValue == exam.Operator, false);
            if (@operator != null && @operator.Any())
            {
                msgV7.OperatorECode = @operator?.FirstOrDefault()?.ExternalID;
            }

            // The institution is queried again with the shared fields; a missing one gives an
            // empty institution code.
            var institutionInfo = await _institutionService.QueryByInstitutionIdAsync(bindInstitutionId, apiToken);
            msgV7.InstitutionECode = institutionInfo == null ? "" : institutionInfo.ExternalCode;

            _log.Info($"QRCOde V7 Message: {msgV7}");

            return msgV7;
        }

        /// <summary>
        /// Builds the V9 message on top of the offline V7 message and returns null for a null exam.
        /// It also rewrites exam.Indication to the joined item text, and the report later built
        /// from the same exam shows that text.
        /// </summary>
        private Message GetMessageV9(Exam exam, IEnumerable<DictionaryItem> indications, Institution institutionInfo, PatientScoreViewModel scoreData)
        {
            if (exam != null)
            {
                var msgV7 = GetMessageV7(exam, indications, institutionInfo, scoreData);
                // The mapper copies the V7 fields into a new MessageV9, and the V9-only fields are
                // set afterwards.
                var msg = mapper.Map<MessageV9>(msgV7);
                // The original code string is saved before exam.Indication is overwritten, because
                // IndicationExternalId must carry the raw codes.
                var changeExamIndication = exam.Indication;

                if (!string.IsNullOrEmpty(exam.Indication) && indications != null && indications.Any())
                {
                    exam.Indication = string.Join(",", indications);
                    msg.Indication = exam.Indication;
                }
                msg.ExamPPEKeyUID = exam.ExamPPEUID;
                msg.IsNewIndication = IsEnableNewIndicationValue && IsEnableIndicationReport;
                if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    // With new indications on, IndicationExternalId holds the raw codes and
                    // IndicationKey the items' Values joined by commas; unmatched null items
                    // contribute empty entries. Without items, both fields fall back to the
                    // unchanged indication string.
                    if (!string.IsNullOrEmpty(changeExamIndication) && indications?.Any() == true)
                    {
                        msg.IndicationExternalId = changeExamIndication;
                        msg.IndicationKey = string.Join(",", indications.Select(i => i?.Value));
                    }
                    else
                    {
                        msg.IndicationExternalId = changeExamIndication;
                        msg.IndicationKey = exam.Indication;
                    }
                }
                // Worklist-linked EDC ids and uid stay null when the exam has no worklist.
                msg.EDCProjectID = exam.Worklist?.EDCProjectID;
                msg.EDCSubjectID = exam.Worklist?.EDCSubjectID;
                msg.EDCFollowUpID = exam.Worklist?.EDCFollowUpID;
                msg.WorklistUID = exam.Worklist?.Uid;

                // The patient's ESPass takes precedence; without a patient object the worklist
                // patient's value is used, and null when neither exists.
                msg.PatientESPass = exam.Patient != null ? exam.Patient.ESPass?.ToInt() : exam.Worklist?.Patient?.ESPass?.ToInt();
                return msg;
            }
            return null;

        }

        /// <summary>
        /// Builds the V9 message from services: it converts the indication codes through the
        /// dictionary service, looks up the exam's PPE key, and otherwise follows the same field
        /// rules as the other overload.
        /// </summary>
        private async Task<Message> GetMessageV9(Exam exam)
        {
            if (exam != null)
            {
                var msgV7 = await GetMessageV7(exam);
                var msg = mapper.Map<MessageV9>(msgV7);

                IEnumerable<DictionaryItem> items = new List<DictionaryItem>();
                var changeExamIndication = exam.Indication;
                if (!string.IsNullOrEmpty(exam.Indication))
                {
                    // When conversion yields items, both the exam and the message get the joined
                    // item text; otherwise the exam keeps its raw codes.
                    items = await _DicSvc.CodeToIndicationNameConvert(changeExamIndication);
                    if (items != null && items.Any())
                    {
                        exam.Indication = string.Join(",", items);
                        msg.Indication = exam.Indication;
                    }
                }

                msg.ExamPPEKeyUID = exam.ExamPPEUID;
                msg.IsNewIndication = IsEnableNewIndicationValue && IsEnableIndicationReport;
                if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                {
                    if (!string.IsNullOrEmpty(changeExamIndication) && items != null && items.Any())
                    {
                        msg.IndicationExternalId = changeExamIndication;
                        msg.IndicationKey = string.Join(",", items.Select(i => i.Value));
                    }
                    else
                    {
                        msg.IndicationExternalId = changeExamIndication;
                        msg.IndicationKey = exam.Indication;
                    }
                }

                // A PPE exam record for this exam uid adds its PPE key; without one the key keeps
                // the mapped value.
                var ppeExam = await _ppeExamService.GetPPEExamByExamUidAsync(exam?.ExamUID);
                if (ppeExam != null)
                {
                    msg.PPEKey = ppeExam.PpekeyUId;
                }

                msg.EDCProjectID = exam.Worklist?.EDCProjectID;
                msg.EDCSubjectID = exam.Worklist?.EDCSubjectID;
                msg.EDCFollowUpID = exam.Worklist?.EDCFollowUpID;
                msg.WorklistUID = exam.Worklist?.Uid;

                msg.PatientESPass = exam.Patient != null ? exam.Patient.ESPass?.ToInt() : exam.Worklist?.Patient?.ESPass?.ToInt();
                return msg;
            }
            return null;

        }

        /// <summary>
        /// Builds a V8 message by mapping the service-built V7 message onto MessageV8 and logging
        /// the result.
        /// </summary>
        private async Task<Message> GetMessageV8(Exam exam)
        {
            var v7Msg = await GetMessageV7(exam);
            var msg = mapper.Map<MessageV8>(v7Msg);
            _log.Info($"QRCOde V8 Message: {msg}");
            return msg;
        }


        /// <summary>
        /// Encodes the message with the service matching the version and prefixes the rendered URL
        /// with a version marker: "/4" for V2, "/5" for V3, "/7" for V7 and V7WHOSTMsg, "/9" for
        /// V9, and '?' for all others. A V7 payload "XYZ" for URL u becomes u + "/7XYZ". Each
        /// branch first clears the V3 flag bits from the options passed to the service.
        /// </summary>
        private string GetQRCodeContent(QRCodeCreationOptions qrcodeVersion, string qrcodeUrl, Message msg)
        {
            Telvevan.Core.Data.QRCode qrcode = null;
            if (qrcodeVersion == QRCodeCreationOptions.V2)
            {
                // & 按位去反，QRCodeCreationOptions.V3值等于 256 ，采用 & 按位去反操作，会去除QRCodeCreationOptions.V3值
                qrcodeVersion = qrcodeVersion & ~QRCodeCreationOptions.V3;
                // The as-cast yields null when msg is not the expected type, so the caller's
                // message construction must use the same version check.
                qrcode = _qrcodeServiceEx.CreateQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg as MessageEx);
                return qrcodeUrl + "/4" + qrcode.Content;
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V3)
            {
                qrcodeVersion = qrcodeVersion & ~QRCodeCreationOptions.V3;
                qrcode = _qrcodeServiceExEx.CreateQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg as MessageExEx);
                return qrcodeUrl + "/5" + qrcode.Content;
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V7 || qrcodeVersion == QRCodeCreationOptions.V7WHOSTMsg)
            {
                qrcodeVersion = qrcodeVersion & ~QRCodeCreationOptions.V3;
                qrcode = _qrcodeServiceV7.CreateQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg as MessageV7);
                return qrcodeUrl + "/7" + qrcode.Content;
            }
            else if (qrcodeVersion == QRCodeCreationOptions.V9)
            {
                qrcodeVersion = qrcodeVersion & ~QRCodeCreationOptions.V3;
                qrcode = _qrcodeServiceV9.CreateQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg as MessageV9);
                return qrcodeUrl + "/9" + qrcode.Content;
            }
            else
            {
                qrcodeVersion = qrcodeVersion & ~QRCodeCreationOptions.V3;
                qrcode = _qrcodeService.CreateQRCode(qrcodeVersion, new ParameterCollection { { "url", qrcodeUrl } }, msg);
                return qrcodeUrl + '?' + qrcode.Content; // The P300 does not handle '/' char well
            }
        }

        /// <summary>
        /// Joins the server URL and a server-config value with '/', e.g. "img/logo.png" becomes
        /// _serverUrl + "/img/logo.png"; a missing or empty value gives an empty string, not a URL.
        /// </summary>
        private string BuildContentUrl(IDictionary<string, object> dic, string key)
        {
            var value = dic.GetStringValue(key);
            if (!string.IsNullOrEmpty(value))
                return _serverUrl + '/' + value;

            return string.Empty;
        }

        /// <summary>
        /// Cuts a string to at most length characters, e.g. ("abcdef", 3) gives "abc"; null, empty
        /// and shorter strings come back unchanged.
        /// </summary>
        private string TruncateString(string value, int length)
        {
            if (!string.IsNullOrEmpty(value) && value.Length > length)
                return value.Substring(0, length);

            return value;
        }

        /// <summary>
        /// Returns strA unless it is null or empty, and then strB as is, which may itself be null
        /// or empty.
        /// </summary>
        private string CoalesceString(string strA, string strB)
        {
            if (!string.IsNullOrEmpty(strA))
                return strA;

            return strB;
        }

        /// <summary>
        /// The client config file path comes from the Desktop.ConfigFile app setting, with a fixed
        /// local path as default; a new HybridConfiguration is created on every model build, so
        /// edits to the file apply to the next report.
        /// </summary>
        private static IConfiguration LoadClientConfigs()
        {
            string clientConfig = System.Configuration.ConfigurationManager.AppSettings["Desktop.ConfigFile"] ?? @"C:\telvevan\velmetecconnect\desktop\conf\config.json";
            return new HybridConfiguration(clientConfig);
        }
        /// <summary>
        /// GETs the URL with a new HttpClient and returns true only for a success status; any
        /// exception gives false.
        /// </summary>
        private static async Task<bool> CheckImageExists(string imageUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await httpClient.GetAsync(imageUrl);
                    return response.IsSuccessStatusCode;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Used by the old path to confirm the institution logo URL. It returns false for a
        /// non-success status or an HttpRequestException, which it writes to the console; other
        /// exceptions from GetAsync, such as a timeout's TaskCanceledException, propagate to the
        /// caller.
        /// </summary>
        private static async Task<bool> CheckIfImageExists(string url)
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        // 检查响应状态码是否为成功
                        return response.IsSuccessStatusCode;
                    }
                }
                catch (HttpRequestException e)
                {
                    Console.WriteLine("请求失败：" + e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Base64 image text placed in InstitutionSignImage when no institution sign image is
        /// available.
        /// </summary>
        readonly static string whiteImg = "/9j/4AAQSkZJRgABAQEAYABgAAD/2wBDAAIBAQIBAQICAgICAgICAwUDAwMDAwYEBAMFBwYHBwcGBwcICQsJCAgKCAcHCg0KCgsMDAwMBwkODw0MDgsMDAz/2wBDAQICAgMDAwYDAwYMCAcIDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAwMDAz/wAARCAAeAGQDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD9/KKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigAooooAKKKKACiiigD/9k=";
    }

}
