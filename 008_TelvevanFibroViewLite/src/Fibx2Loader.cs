/*
 * Turns a fibx archive into an Exam record, stores it, and writes its report images to the server
 * workspace. Load first reads the ZIP entries into a Fibx2Assets: decoded QR text, cropped report
 * and legal-mention images, elasto and B-mode captures, and an optional exam.json. Exam data then
 * comes from a Python script's JSON through ModelToExam, or failing that from the QR payload,
 * parsed according to its QR version. When exam.json is present its fields override that result,
 * the worklist it names is set in progress and bound, and the patient is matched by DS uid or
 * created. PersistExam then runs unawaited to create or update the exam by ExamUID, while
 * SaveReportAssets writes the images; the isBox field carries the exam.json case from Load into
 * PersistExam.
 */
using Telvevan.FibroViewLite.Client;
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FibxManager;
using FibxManager.Data;
using Telvevan.Common.QRCoder;
using Telvevan.Core.Connectivity;
using Newtonsoft.Json;
using Telvevan.Business.Service.UserCase.Interface;
using ICSharpCode.SharpZipLib.Zip;

using Spire.Barcode;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.FibroViewLite.DS.Repository;
using Telvevan.FibroViewLite.DS.Services;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.Service;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// Exam loader for fibx archives. Public entry points are Load, which returns the built Exam;
    /// TrimZeroEnd; and the static ModelToExam, which maps a parsed ExamModel without touching
    /// storage.
    /// </summary>
    public class Fibx2Loader : IExamLoader
    {
        /// <summary>
        /// Supplies ContentRoot, under which SaveReportAssets creates one folder per loaded
        /// archive.
        /// </summary>
        private readonly IServerWorkspace _workspace;
        /// <summary>
        /// Used by PersistExam to look up, create or update exams, send change notifications and
        /// check report publishing.
        /// </summary>
        private readonly IExamService _examService;
        private readonly IServiceManager _serviceManager;
        private readonly IConfiguration _config;
        /// <summary>
        /// Returns the QR version string that selects both the script folder and the payload type;
        /// it also parses the normalized QR text into payload objects.
        /// </summary>
        private readonly IQRCodeService _qrcoderService;
        /// <summary>
        /// Receives the operator-message command that PersistExam queues after updating an existing
        /// exam from a listed box device.
        /// </summary>
        private readonly IChannelMessageProcessor _processor;
        /// <summary>
        /// Queried in Load for dictionary 1; its items map exam.json indications and worklist
        /// indications to stored codes.
        /// </summary>
        private readonly Business.Interface.UserCase.Interface.IDictionaryItemService _dictionaryItemService;
        private readonly Business.Service.UserCase.Interface.IPatientService _patientService;
        private readonly ILogger _log;
        private readonly IServiceContainer _serviceContainer;
        /// <summary>
        /// Resolved only on first use, which happens only when exam.json names a WorklistUid.
        /// </summary>
        private readonly Lazy<Business.Interface.UserCase.Interface.IWorklistService> _worklistService;
        /// <summary>
        /// Set to true by Load when the archive carries exam.json. PersistExam reads it to choose
        /// the Box device type for the change notification, then clears it. The field lives on the
        /// instance and PersistExam is not awaited, so PersistExam sees whatever value the field
        /// holds at the moment it reads it.
        /// </summary>
        bool isBox;

        /// <summary>
        /// Only workspace, config and qrCodeService are null-checked. The patient, processor,
        /// dictionary, exam and service-manager services are resolved from the container at
        /// construction, so a missing registration fails here rather than during a load.
        /// </summary>
        public Fibx2Loader(IServiceContainer serviceContainer, ILogger logger, IServerWorkspace workspace, IQRCodeService qrCodeService, IConfiguration config, Lazy<Business.Interface.UserCase.Interface.IWorklistService> worklistService)
        {
            this._log = logger;
            this._serviceContainer = serviceContainer;
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _patientService = serviceContainer.Resolve<Business.Service.UserCase.Interface.IPatientService>();
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _qrcoderService = qrCodeService ?? throw new ArgumentNullException(nameof(qrCodeService));
            _processor = serviceContainer.Resolve<IChannelMessageProcessor>();
            _dictionaryItemService = serviceContainer.Resolve<Business.Interface.UserCase.Interface.IDictionaryItemService>();
            _examService = serviceContainer.Resolve<IExamService>();
            _worklistService = worklistService;
            _serviceManager = serviceContainer.Resolve<IServiceManager>();
        }

        /// <summary>
        /// A null activation info yields false, so the result is never null even though the type
        /// allows it.
        /// </summary>
        private static bool? IsActive(ActivationInfo ai, string sn)
        {
            return ai?.IsDeviceLicensed(sn) ?? false;
        }

        /// <summary>
        /// Registers the device reported by the Python output as a box device. It runs in a
        /// Task.Run started by TryGetExamUsingPyWrapper, so its failures never reach Load.
        /// </summary>
        private async Task SiginBoxDevice(FibxManager.Data.Device d)
        {
            this._log.Info("[Box]: SiginBoxDevice");
            var ai = await _serviceManager.GetActivationInfoAsync();
            // The device Uid doubles as the sign-in token. Every field tolerates a null source
            // device and becomes null in that case.
            var device = new Telvevan.FibroViewLite.DS.Dtos.Device();
            device.Uid = d?.Uid;
            device.Active = IsActive(ai, d?.SerialNumber);
            device.Model = d?.Model;
            device.SerialNumber = d?.SerialNumber;
            device.SigninToken = d?.Uid;
            device.SigninTime = DateTime.UtcNow.ToUniversalTime();
            // With serial "123" the display name is "PSBox(123)". A null serial gives "PSBox()".
            device.DisplayName = "PSBox(" + d?.SerialNumber + ")";
            var dataContextProvider = _serviceContainer.Resolve<IDataContextProvider>();
            // Built directly over the container's data context provider rather than resolved as a
            // service. Success is logged only when AddBoxDevice returns a positive count.
            var deviceService = new DeviceService(_log, dataContextProvider);
            var res = await deviceService.AddBoxDevice(device);
            if (res > 0)
            {
                this._log.Info("[Box]:SiginBoxDevice Successfully");
            }
        }

        /// <summary>
        /// Matched exactly against a device name that has been lowercased and stripped of spaces,
        /// so a name with mixed case and inner spaces still matches its joined lowercase form. Both
        /// TryGetExamUsingPyWrapper and PersistExam also treat any serial number containing "F8" as
        /// a box device.
        /// </summary>
        private static string[] BOX_DeviceName = { "velmetec230", "velmetecbox", "velmetec" };

        /// <summary>
        /// 加载FIbx文件
        /// </summary>
        /// <param name="fibxFile"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task<Exam> Load(string fibxFile, string password = null)
        {
            // Stays null unless the Python path or the QR fallback produces an exam. In that case
            // an InvalidDataException is thrown, then logged and rethrown by the catch at the end.
            Exam exam = null;
            try
            {
                // Throws FileNotFoundException for an absent or zero-length file. A failing image
                // decode or exam.json parse inside the archive also escapes from here.
                var assets = LoadFibx2Assets(fibxFile);
                var qrCodeVersion = string.Empty;
                var normalizedUrl = string.Empty;
                if (assets == null)
                {
                    throw new Exception("no fibx assets found for " + fibxFile);
                }

                // The version lookup and both QR paths use the normalized text, not the raw QR
                // content.
                if (!string.IsNullOrEmpty(assets?.QRCodeContent))
                {
                    // Turns a slash-delimited all-digit segment into a doubled slash plus "FSQR"
                    // and the digits, so "a/3/b" becomes "a//FSQR3/b". Matches cannot share a
                    // slash, so in "a/3/4/b" only "/3/" is rewritten.
                    normalizedUrl = Regex.Replace(assets?.QRCodeContent, @"\/(\d+)\/", @"//FSQR$1/");
                    qrCodeVersion = _qrcoderService.GetVersion(normalizedUrl);
                }

                // The script output is preferred. The QR payload is used here only to fill a
                // missing ExamType, and any error while doing so is logged and ignored.
                if (TryGetExamUsingPyWrapper(fibxFile, qrCodeVersion, out exam))
                {
                    _log.Info($"Exreacted information from PyWrapper " + fibxFile + " success.");

                    // ModelToExam never sets ExamType, so every exam from the script reaches this
                    // branch whenever a QR code was read.
                    if (!exam.ExamType.HasValue)
                    {
                        _log.Info($"Try get exam type from qrcode. " + fibxFile);
                        try
                        {
                            if (!string.IsNullOrEmpty(assets.QRCodeContent))
                            {
                                var examFromQrCode = QRCodeToExam(assets.QRCodeContent, qrCodeVersion, normalizedUrl);

                                if (examFromQrCode != null)
                                {
                                    if (examFromQrCode.ExamType.HasValue)
                                    {
                                        exam.ExamType = examFromQrCode.ExamType.Value;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            _log.Info($"Error getting exam type from " + fibxFile);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(assets.QRCodeContent))
                {
                    exam = QRCodeToExam(assets.QRCodeContent, qrCodeVersion, normalizedUrl);
                    _log.Info($"Exreacted information from QRCodeContent " + assets.QRCodeContent + " " + fibxFile);
                }

                // Also reached when the QR parse returns a null payload, since the EsQRCode
                // mappers return null for it.
                if (exam == null)
                {
                    _log.Warning($"Fibx文件解析错误!Path:{fibxFile}");
                    throw new InvalidDataException($"Error Parsing Fibx file!Path:{fibxFile}");
                }
                // Replaces the model id plus ".fibx2" name set by ModelToExam with the real
                // archive file name.
                exam.Source = Path.GetFileName(fibxFile);
                // 测量图片
                if (assets?.BModeCapture != null || assets?.BModeCaptures?.Count > 0)
                {
                    // LoadFibx2Assets always creates BModeCaptures, so the flag is set as soon as
                    // at least one capture.png entry was read.
                    exam.HasBModeCaptured = true;
                }

                // The exam.json block overrides fields from the script or QR. The indication
                // dictionary is loaded once up front because the token mapping and the worklist
                // lookup below both need it.
                if (assets.BOXExam != null)
                {
                    var indications = await _dictionaryItemService.Query(a => a.DictionaryID == 1, false);
                    isBox = true;
                    exam.ExamUID = assets.BOXExam.ExamUid;
                    exam.Date = assets.BOXExam.ExamDate?.ToUniversalTime() ?? DateTime.Now.ToUniversalTime();
                    // With no operator object the two null parts concatenate to an empty string.
                    // With one, the user name assigned further down replaces this value.
                    exam.Operator = assets.BOXExam.Operator?.LastName + assets.BOXExam.Operator?.FirstName;
                    exam.ReferringPhysician = assets.BOXExam.ReferringPhysician;
                    exam.Height = (double?)assets.BOXExam.Height;
                    // Names are replaced only when exam.json has a patient; otherwise the names
                    // from the script or QR stay.
                    exam.LastName = assets.BOXExam.Patient == null ? exam.LastName : assets.BOXExam.Patient.LastName;
                    exam.FirstName = assets.BOXExam.Patient == null ? exam.FirstName : assets.BOXExam.Patient.FirstName;
                    exam.Weight = (double?)assets.BOXExam.Weight;
                    exam.ESUID = assets.BOXExam.ExamUid.ToString();
                    exam.Comments = assets.BOXExam.Comment;
                    exam.ReportIndication = assets.BOXExam.Indications;
                    exam.Indication = assets.BOXExam.Indications;
                    exam.WorklistUid = assets.BOXExam.WorklistUid;
                    exam.ExamPPEUID = assets.BOXExam.ExamPPEUID;
                    // Overrides any ExamType found earlier, including one copied from the QR code.
                    exam.ExamType = ExamMapping.GetExamType(assets.BOXExam.ExamType);
                    // Maps comma-separated tokens to dictionary ExternalIDs. Each dictionary
                    // item's Value is split on commas too, and an item is kept when any part
                    // equals a token exactly: case-sensitive, with no trimming, so "A, B" yields
                    // the token " B". When the tokens contain "OTHER", only the first matching
                    // item is kept. For example, "A,OTHER" with item X valued "A" and item Y
                    // valued "OTHER" gives "X". With no match at all, the code "DI008new" is used.
                    if (!string.IsNullOrEmpty(assets.BOXExam.Indications))
                    {
                        string[] arrayIndication = assets.BOXExam.Indications.Split(',');
                        List<string> indication = new List<string>();
                        if (indications != null)
                        {
                            foreach (var item in indications)
                            {
                                var arr = item?.Value?.Split(',');
                                if (arr != null && arr.Any())
                                {
                                    var inters = arr.Where(a => arrayIndication.Any(s => a.Equals(s)));
                                    if (inters != null && inters.Any())
                                    {
                                        if (!indication.Any() || (!arrayIndication.Contains("OTHER")))
                                        {
                                            indication.Add(item.ExternalID);
                                        }
                                    }
                                }
                            }
                        }

                        if (indication != null && indication.Any())
                        {
                            exam.Indication = string.Join(",", indication);
                        }
                        else
                        {
                            // 如果没有解析出Indication数据，那么设置为NOTES
                            exam.Indication = "DI008new";
                        }
                    }
                    // Falls back to the current time, as Date does above, when exam.json has no
                    // exam date.
                    exam.Timestamp = assets.BOXExam.ExamDate?.ToUniversalTime() ?? DateTime.Now.ToUniversalTime();
                    // Replaces the LastName+FirstName value set earlier with the account user
                    // name.
                    if (assets.BOXExam.Operator != null)
                    {
                        exam.Operator = assets.BOXExam.Operator.UserName;
                    }
                    // 查询数据库里面的worklist表，如果能查询到worklistUid,更新状态并且绑定exam信息
                    this._log.Info("[BOX] box call back worklistUid is " + assets.BOXExam.WorklistUid);
                    // A bound worklist takes precedence over exam.json for indication, referring
                    // physician and department fields. The worklist row itself is saved as
                    // InProgress with this ExamUid before the exam is stored.
                    if (!string.IsNullOrEmpty(assets.BOXExam.WorklistUid))
                    {
                        this._log.Info("[BOX] - start binding worklist");
                        exam.WorklistUid = assets.BOXExam.WorklistUid;
                        // A null result leaves the exam unbound, apart from the WorklistUid
                        // already copied onto it.
                        var worklist = await this._worklistService.Value.GetById(assets.BOXExam.WorklistUid);
                        if (worklist != null)
                        {
                            worklist.Status = WorklistStatus.InProgress;
                            // 绑定检查单uid
                            worklist.ExamUid = assets.BOXExam.ExamUid;
                            await this._worklistService.Value.Update(worklist);
                            // 解析exam数据
                            exam.Worklist = worklist;
                            exam.OutPatientCode = worklist.OutPatientNo;
                            exam.InPatientCode = worklist.InPatientNo;
                            exam.BedCode = worklist.BedNo;
                            exam.ApplyDept = worklist.ApplyDeptName;
                            exam.ExamDept = worklist.OpDeptName;
                            // The worklist indication text is matched against DisplayValue and
                            // replaced by the item's Key. With no matching item the value is null,
                            // and an empty worklist indication gives an empty string. Both
                            // overwrite the token mapping above.
                            exam.Indication = string.IsNullOrEmpty(worklist.Indication) ? string.Empty : indications?.Where(i => i.DisplayValue == worklist.Indication)?.FirstOrDefault()?.Key;
                            exam.ReportIndication = string.IsNullOrEmpty(worklist.Indication) ? string.Empty : indications?.Where(i => i.DisplayValue == worklist.Indication)?.FirstOrDefault()?.Key; ;
                            exam.ReferringPhysician = worklist.ApplyDocName;
                            this._log.Info("[BOX]: box exam bind worklist successfully.");
                        }
                        else
                        {
                            this._log.Info("[BOX]: box exam bind worklist filed.  worklist is not found in the database.");
                        }
                    }
                    else
                    {
                        _log.Info("[BOX] Bind Worklist failed . ");
                    }
                    // 判断patient数据在数据库是否存在
                    if (assets.BOXExam.Patient != null)
                    {
                        // 如果存在更新
                        _log.Info(" [Box]:box patient  existed.");
                        // The lookup uses the DS patient uid from exam.json. When several rows
                        // match, the first one wins and its demographics replace those from the
                        // archive.
                        var patients = await _patientService.QueryByDsPatientUid(assets.BOXExam.Patient.UID);
                        if (patients != null && patients.Any())
                        {
                            _log.Info("[BOX]Patient table already exist in the database");
                            var p = patients.FirstOrDefault();
                            exam.Patient = p;
                            exam.LastName = p.LastName;
                            exam.FirstName = p.FirstName;
                            exam.PatientId = p.ID.ToString();
                            exam.Height = p.Height;
                            exam.Weight = p.Weight;
                            exam.Code = p.Code;
                        }
                        else
                        {
                            // 如果不存在，创建新的patient
                            _log.Info("[BOX]Patient table does not exist in the database， begin to create patient");
                            // Builds a new patient from exam.json. Height and weight come from the
                            // exam record rather than from the patient object.
                            var patient = assets.BOXExam.Patient;
                            var p = new Telvevan.Core.Data.Patient();
                            // Treats exactly 1 as active and any other value as inactive.
                            p.Active = 1 == patient.Active;
                            p.DsPatientUid = patient.UID;
                            // The update time wins, falling back to the creation time.
                            p.Ts = patient.UpdateTime ?? patient.CreateTime;
                            p.FirstName = patient.FirstName;
                            p.LastName = patient.LastName;
                            p.Code = patient.Code;
                            p.DateOfBirth = patient.BirthDate;
                            p.Gender = patient.Gender;
                            p.Height = assets.BOXExam.Height;
                            p.Weight = assets.BOXExam.Weight;
                            // When Create returns null the exam keeps no Patient link, and a later
                            // PersistExam creates it without the publish check.
                            var newPatient = await _patientService.Create(p);
                            if (newPatient != null)
                            {
                                exam.Patient = newPatient;
                                exam.Code = newPatient.Code;
                                exam.Height = newPatient.Height;
                                exam.Weight = newPatient.Weight;
                                exam.Gender = newPatient.Gender;
                                exam.PatientId = newPatient.ID.ToString();
                                _log.Info("[BOX] patient created successfuly");
                            }
                        }
                    }
                }
                // Not awaited: Load returns before the exam is stored, and failures from
                // PersistExam go to Forget with the logger, not to the catch below.
                PersistExam(exam).Forget(_log);

                // Runs while PersistExam may still be in progress, so image files and the database
                // row are written independently of each other.
                SaveReportAssets(fibxFile, assets);
            }
            catch (Exception ex)
            {
                // Logs and rethrows unchanged, so callers see the original exception type,
                // including FileNotFoundException and InvalidDataException.
                _log.Error(ex);
                throw;
            }
            return exam;
        }

        /// <summary>
        /// Existing exams split by device. For a listed box device or an "F8" serial,
        /// database-owned fields are kept, the full exam is written back, clients are notified and
        /// an operator message is queued. For any other device only ExamType is updated on the
        /// stored row. A new ExamUID is created, and runs the publish check when a patient or
        /// worklist is attached.
        /// </summary>
        private async Task PersistExam(Exam exam)
        {
            // ExamUID is the only key. Re-importing the same archive, or another archive with the
            // same uid, takes the existing-exam path.
            var dbExam = await _examService.GetById(exam.ExamUID);

            if (dbExam != null)
            {
                _log.Warning($"Duplicated exam found [{exam.ExamUID}]");

                // A soft-deleted exam is restored by setting IsDeleted to null, not false. This
                // happens before either update below, whatever the device.
                if (dbExam.IsDeleted == true)
                {
                    _log.Warning($"Original exam was deleted, bring it back. [{exam.ExamUID}]");
                    dbExam.IsDeleted = null;
                    var result = await _examService.Update(Tuple.Create(dbExam, UserInfo.SessionID));
                }
                // FSDevice is set only by ModelToExam, so an exam built from the QR code can
                // qualify here only through a serial containing "F8".
                if (Fibx2Loader.BOX_DeviceName.Any(key => key == exam.FSDevice?.ToLower().Replace(" ", "")) || exam.DeviceSerialNumber?.Contains("F8") == true)
                {
                    // Box exams are always stored with Organ set to Liver, whatever organ the file
                    // reported.
                    exam.Organ = Organ.Liver;
                    this._log.Info(" Fibx -dbExam.PatientId:" + dbExam.PatientId);
                    // Name and birth date are taken from the stored patient when the stored exam
                    // has a PatientId. Otherwise the values from the file stay.
                    if (!string.IsNullOrEmpty(dbExam.PatientId))
                    {
                        var patient = await _patientService?.QueryById(dbExam.PatientId);
                        if (patient != null && patient.Any())
                        {
                            var p = patient.FirstOrDefault();
                            exam.FirstName = p.FirstName;
                            exam.LastName = p.LastName;
                            exam.DateOfBirthValue = p.DateOfBirth.HasValue ? p.DateOfBirth.Value.ToInt() : (int?)null;
                        }
                    }
                    exam.Code = dbExam.Code; //根据需求LoadFibx方法不能改变code这个字段，所以这里用db的exam中的Code。
                    exam.Comments = dbExam.Comments; //根据需求LoadFibx方法不能改变Comments这个字段，所以这里用db的exam中的Comments。
                    // Measurements, date, patient, operator, worklist and institution all come
                    // from the stored row, so a re-import replaces only the measurement results
                    // and the other values from the file.
                    exam.Height = dbExam.Height;
                    exam.Weight = dbExam.Weight;
                    exam.Date = dbExam.Date?.ToUniversalTime() ?? DateTime.Now.ToUniversalTime();
                    exam.PatientId = dbExam.PatientId;
                    exam.Patient = dbExam.Patient;
                    exam.Operator = dbExam.Operator;
                    exam.Timestamp = dbExam.Timestamp;
                    exam.Worklist = dbExam.Worklist;
                    exam.WorklistUid = dbExam.WorklistUid;
                    exam.InstitutionId = dbExam.InstitutionId;
                    // Worklist order fields are copied only when the stored exam still holds its
                    // worklist object, not when it has only a WorklistUid.
                    if (dbExam.Worklist != null)
                    {
                        exam.OutPatientCode = dbExam.Worklist?.OutPatientNo;
                        exam.InPatientCode = dbExam.Worklist?.InPatientNo;
                        exam.BedCode = dbExam.Worklist?.BedNo;
                        exam.ApplyDept = dbExam.Worklist?.ApplyDeptName;
                        exam.ExamDept = dbExam.Worklist?.OpDeptName;
                        exam.Indication = dbExam.Worklist.Indication;  //20210311  原因：从其他设备导入 fibx 文件覆盖掉之前工作列表请求的信息，造成报告单上Indication为空
                        exam.ReferringPhysician = dbExam.Worklist.ApplyDocName;  //20211118  原因：从其他设备导入 fibx 文件覆盖掉之前工作列表请求的信息，造成报告单上ReferringPhysician为空
                    }
                    // The entire exam, patient data included, is serialized into the info log.
                    var str = JsonConvert.SerializeObject(exam);
                    this._log.Info("fibx begin creating exam - " + str);
                    // The update result affects only logging. Notification and the queued command
                    // follow even when it returns false.
                    var result = await _examService.Update(Tuple.Create(exam, UserInfo.SessionID));//更新
                    if (result)
                    {
                        this._log.Info("update box exam successfully.");
                    }
                    this._log.Info("PersistExam. successfully  update exam");
                    // Both notifications report a Created change; only the Box DeviceType differs.
                    // isBox is cleared only on this path.
                    if (isBox)
                    {
                        this._log.Info("[Box]: box exam change request.");
                        // 发送给客户端
                        await _examService.BoxExamNotification(new ExamChange()
                        {
                            Exam = exam,
                            Type = ExamChange.ExamChangeType.Created,
                            DeviceType = ExamChange.DeviceTypeEnum.Box
                        });
                        this._log.Info("[Box]: box exam change request end");
                    }
                    else
                    {
                        this._log.Info("[Box]: exam change request.");
                        // 发送给客户端
                        await _examService.BoxExamNotification(new ExamChange()
                        {
                            Exam = exam,
                            Type = ExamChange.ExamChangeType.Created
                        });
                        this._log.Info("[Box]: box exam change request end");
                    }
                    isBox = false;
                    // The processor receives the command type name as its channel key and the JSON
                    // form of the command, which carries only the ExamUID.
                    var command = new Telvevan.Core.FsConnectCommand()
                    {
                        CommandName = Telvevan.Core.CommandType.SendExamMsgToOper.ToString(),
                        ExamUid = exam.ExamUID,
                        Type = Telvevan.Core.CommandType.SendExamMsgToOper
                    };
                    // 发送消息队列
                    // 当检查文件为PS230设备导入时,发送消息给检查员用户
                    await _processor.Process(command.Type.ToString(), JsonHelper.SerializeObject(command));

                }
                else
                {
                    // 当检查文件为常规设备导入时 更新数据库 为了更新ExamType（问题：常规设备导入的fibx包中的exam类型与异步返回的不统一）
                    dbExam.ExamType = exam.ExamType;
                    this._log.Info($"更新检查文件：{exam.ExamUID}，ExamType：{exam.ExamType ?? 0}");
                    // Writes the stored row, not the loaded exam, so every other stored field
                    // stays as it was.
                    var upResult = await _examService.Update(Tuple.Create(dbExam, UserInfo.SessionID));//更新
                    this._log.Info(upResult ? $"更新检查文件：{exam.ExamUID}，ExamType成功" : $"更新检查文件：{exam.ExamUID}，ExamType失败");
                }
            }
            else
            {
                // Create's returned exam gets the patient and worklist attached only to feed
                // CanPublishReport. It is not written back through Update here.
                var newExam = await _examService.Create(Tuple.Create(exam, UserInfo.SessionID));

                // Only the exam.json path in Load sets Patient or Worklist, so exams from other
                // devices skip the publish check.
                if (exam.Patient != null || exam.Worklist != null)
                {
                    newExam.Patient = exam.Patient;
                    newExam.Worklist = exam.Worklist;
                    newExam.PatientId = exam.PatientId;
                    newExam.WorklistUid = exam.WorklistUid;
                    await _examService.CanPublishReport(Tuple.Create(newExam, UserInfo.SessionID));
                }
            }
        }

        /// <summary>
        /// Chooses the payload type by the version string. "FSQR3" and "FSQR4" get their own types,
        /// and any other value, including an empty one, uses the base EsQRCode layout.
        /// </summary>
        private Exam QRCodeToExam(string qrcodeContent, string version, string normalizedUrl)
        {
            if (version == "FSQR3")
            {
                var esQRCodeV3 = _qrcoderService.Parse<EsQRCodeV3>(normalizedUrl);
                return EsQRCodeV3ToExam(esQRCodeV3);
            }
            if (version == "FSQR4")
            {
                var esQRCodeV4 = _qrcoderService.Parse<EsQRCodeV4>(normalizedUrl);
                return EsQRCodeV4ToExam(esQRCodeV4);
            }
            // Parses the normalized text, like the two versioned branches.
            var esQRCode = _qrcoderService.Parse<EsQRCode>(normalizedUrl);
            return EsQRCodeToExam(esQRCode);
        }

        /// <summary>
        /// Maps a base-layout payload. Text fields lose trailing NUL padding through TrimZeroEnd,
        /// and a null payload returns null, which Load then reports as a parse failure.
        /// </summary>
        private Exam EsQRCodeToExam(EsQRCode esQRCode)
        {
            if (esQRCode == null)
            {
                return null;
            }
            // The gender byte is compared as a character. Anything other than 'F' or 'M',
            // including null, gives Undefined.
            var gender = Gender.Undefined;
            if ((esQRCode.Gender ?? 0) == 'F')
            {
                gender = Gender.Female;
            }
            else if ((esQRCode.Gender ?? 0) == 'M')
            {
                gender = Gender.Male;
            }
            else if ((esQRCode.Gender ?? 0) == 'U')
            {
                gender = Gender.Undefined;
            }
            // The exam type is upper-cased before parsing. On failure examType holds the default
            // ExamType value, so the exam still gets a non-null ExamType. Enum.TryParse also
            // accepts numeric strings.
            Enum.TryParse<ExamType>(TrimZeroEnd(esQRCode.ExamType).ToUpper(), out var examType);
            // TrimZeroEnd never returns null, so uid is at least an empty string.
            var uid = TrimZeroEnd(esQRCode.ExamUID) ?? string.Empty;
            // ESUID drops hyphens first and then turns underscores into hyphens, so
            // "X123_20200101_10-20-30" becomes "X123-20200101-102030".
            var esuid = uid?.Replace("-", string.Empty)?.Replace("_", "-");
            string deviceSerialNumber = null;
            // When the first uid character equals the model character, the text up to the first
            // underscore after it is the serial. Example: "X123_20200101_10-20-30" with model 'X'
            // gives "123".
            if (uid?.Length > 1 && uid[0] == esQRCode.DeviceModel)
            {
                var splitted = uid.Substring(1).Split('_');
                deviceSerialNumber = splitted.FirstOrDefault();
            }

            // The out argument replaces this value whether or not parsing succeeds. A failed parse
            // leaves the default DateTimeOffset, so Date becomes the minimum UTC date.
            var examDate = new DateTimeOffset();
            // The first "yyyyMMdd_HH-mm-ss" run in the uid is read as local time and converted to
            // UTC. On a UTC+2 machine, "20200101_10-20-30" becomes 08:20:30 UTC.
            DateTimeOffset.TryParseExact(Regex.Match(uid, @"(\d{8}_\d{2}-\d{2}-\d{2})").Value,
                "yyyyMMdd_HH-mm-ss", CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal| DateTimeStyles.AdjustToUniversal, out examDate);

            // Three states: null when the payload does not say, otherwise "OK" or "NOT OK".
            var probeCalibrationStatus = esQRCode.IsProbleCalibrated.HasValue ? (true == esQRCode.IsProbleCalibrated.GetValueOrDefault() ? "OK" : "NOT OK") : null;

            // CAP values are kept only when IsCapEnabled is true; stiffness and shear-wave values
            // are copied as they are.
            var exam = new Exam()
            {
                Code = TrimZeroEnd(esQRCode.Code),
                FirstName = TrimZeroEnd(esQRCode.FirstName),
                LastName = TrimZeroEnd(esQRCode.LastName),
                Gender = gender,
                Height = esQRCode.Height.HasValue ? esQRCode.Height.GetValueOrDefault(0) : (double?)null,
                Weight = esQRCode.Weight.HasValue ? esQRCode.Weight.GetValueOrDefault(0) : (double?)null,
                DateOfBirthValue = TryParseDaysSince2000(esQRCode.BirthDate),
                ExamUID = uid,
                ESUID = esuid,
                Date = examDate.UtcDateTime,
                ExamType = examType,
                DeviceSerialNumber = deviceSerialNumber,
                DeviceModel = esQRCode.DeviceModel.ToString(),
                InstitutionName = TrimZeroEnd(esQRCode.Inistitution),
                NumberOfMeasureTotal = esQRCode.TotalMeasureNum,
                NumberOfMeasureValid = esQRCode.ValidMeasureNum,
                ProbeCalibrationStatus = probeCalibrationStatus,
                Operator = TrimZeroEnd(esQRCode.Operator),
                ReferringPhysician = TrimZeroEnd(esQRCode.RefPhysician),
                CAPIQR = true == esQRCode.IsCapEnabled ? esQRCode.CapIQR : null,
                CAPMedian = true == esQRCode.IsCapEnabled ? esQRCode.CapMedian : null,
                StiffnessIQRValue = esQRCode.StiffIQR,
                StiffnessMedianValue = esQRCode.StiffMedian,
                ShearWaveSpeedMedian = esQRCode.SwSpeedMedian.HasValue ? esQRCode.SwSpeedMedian.GetValueOrDefault() : (double?)null,
                Indication = esQRCode.Indication
            };
            return exam;
        }

        /// <summary>
        /// Same mapping as EsQRCodeToExam, plus the enhanced-CAP fields. The exam date is parsed as
        /// a DateTime rather than a DateTimeOffset.
        /// </summary>
        private Exam EsQRCodeV3ToExam(EsQRCodeV3 esQRCode)
        {
            if (esQRCode == null)
            {
                return null;
            }
            var gender = Gender.Undefined;
            if ((esQRCode.Gender ?? 0) == 'F')
            {
                gender = Gender.Female;
            }
            else if ((esQRCode.Gender ?? 0) == 'M')
            {
                gender = Gender.Male;
            }
            else if ((esQRCode.Gender ?? 0) == 'U')
            {
                gender = Gender.Undefined;
            }
            Enum.TryParse<ExamType>(TrimZeroEnd(esQRCode.ExamType).ToUpper(), out var examType);
            var uid = TrimZeroEnd(esQRCode.ExamUID) ?? string.Empty;
            var esuid = uid?.Replace("-", string.Empty)?.Replace("_", "-");
            string deviceSerialNumber = null;
            if (uid?.Length > 1 && uid[0] == esQRCode.DeviceModel)
            {
                var splitted = uid.Substring(1).Split('_');
                deviceSerialNumber = splitted.FirstOrDefault();
            }

            // Overwritten by the out argument either way. A failed parse leaves DateTime.MinValue.
            var examDate = new DateTime().ToUniversalTime();
            DateTime.TryParseExact(Regex.Match(uid, @"(\d{8}_\d{2}-\d{2}-\d{2})").Value,
                "yyyyMMdd_HH-mm-ss", CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out examDate);

            var probeCalibrationStatus = esQRCode.IsProbleCalibrated.HasValue ? (true == esQRCode.IsProbleCalibrated.GetValueOrDefault() ? "OK" : "NOT OK") : null;

            // The enhanced CAP values are copied whether or not IsEnhancedAlgorithm is set.
            var exam = new Exam()
            {
                Code = TrimZeroEnd(esQRCode.Code),
                FirstName = TrimZeroEnd(esQRCode.FirstName),
                LastName = TrimZeroEnd(esQRCode.LastName),
                Gender = gender,
                Height = esQRCode.Height.HasValue ? esQRCode.Height.GetValueOrDefault(0) : (double?)null,
                Weight = esQRCode.Weight.HasValue ? esQRCode.Weight.GetValueOrDefault(0) : (double?)null,
                DateOfBirthValue = TryParseDaysSince2000(esQRCode.BirthDate),
                ExamUID = uid,
                ESUID = esuid,
                Date =  examDate,
                ExamType = examType,
                DeviceSerialNumber = deviceSerialNumber,
                DeviceModel = esQRCode.DeviceModel.ToString(),
                InstitutionName = TrimZeroEnd(esQRCode.Inistitution),
                NumberOfMeasureTotal = esQRCode.TotalMeasureNum,
                NumberOfMeasureValid = esQRCode.ValidMeasureNum,
                ProbeCalibrationStatus = probeCalibrationStatus,
                Operator = TrimZeroEnd(esQRCode.Operator),
                ReferringPhysician = TrimZeroEnd(esQRCode.RefPhysician),
                CAPIQR = true == esQRCode.IsCapEnabled ? esQRCode.CapIQR : null,
                CAPMedian = true == esQRCode.IsCapEnabled ? esQRCode.CapMedian : null,
                StiffnessIQRValue = esQRCode.StiffIQR,
                StiffnessMedianValue = esQRCode.StiffMedian,
                ShearWaveSpeedMedian = esQRCode.SwSpeedMedian.HasValue ? esQRCode.SwSpeedMedian.GetValueOrDefault() : (double?)null,
                Indication = esQRCode.Indication,
                IsEnhancedAlgorithm = esQRCode.IsEnhancedAlgorithm,
                EnhancedCapMean = esQRCode.EnhancedCapMean,
                EnhancedCapSD = esQRCode.EnhancedCapSD,
                EnhancedCapProgress = esQRCode.EnhancedCapProgress
            };
            return exam;
        }

        /// <summary>
        /// Field for field the same as EsQRCodeV3ToExam, applied to the version-4 payload type.
        /// </summary>
        private Exam EsQRCodeV4ToExam(EsQRCodeV4 esQRCode)
        {
            if (esQRCode == null)
            {
                return null;
            }
            var gender = Gender.Undefined;
            if ((esQRCode.Gender ?? 0) == 'F')
            {
                gender = Gender.Female;
            }
            else if ((esQRCode.Gender ?? 0) == 'M')
            {
                gender = Gender.Male;
            }
            else if ((esQRCode.Gender ?? 0) == 'U')
            {
                gender = Gender.Undefined;
            }
            Enum.TryParse<ExamType>(TrimZeroEnd(esQRCode.ExamType).ToUpper(), out var examType);
            var uid = TrimZeroEnd(esQRCode.ExamUID) ?? string.Empty;
            var esuid = uid?.Replace("-", string.Empty)?.Replace("_", "-");
            string deviceSerialNumber = null;
            if (uid?.Length > 1 && uid[0] == esQRCode.DeviceModel)
            {
                var splitted = uid.Substring(1).Split('_');
                deviceSerialNumber = splitted.FirstOrDefault();
            }

            var examDate = new DateTime().ToUniversalTime();
            DateTime.TryParseExact(Regex.Match(uid, @"(\d{8}_\d{2}-\d{2}-\d{2})").Value,
                "yyyyMMdd_HH-mm-ss", CultureInfo.CurrentCulture,
                DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out examDate);

            var probeCalibrationStatus = esQRCode.IsProbleCalibrated.HasValue ? (true == esQRCode.IsProbleCalibrated.GetValueOrDefault() ? "OK" : "NOT OK") : null;

            var exam = new Exam()
            {
                Code = TrimZeroEnd(esQRCode.Code),
                FirstName = TrimZeroEnd(esQRCode.FirstName),
                LastName = TrimZeroEnd(esQRCode.LastName),
                Gender = gender,
                Height = esQRCode.Height.HasValue ? esQRCode.Height.GetValueOrDefault(0) : (double?)null,
                Weight = esQRCode.Weight.HasValue ? esQRCode.Weight.GetValueOrDefault(0) : (double?)null,
                DateOfBirthValue = TryParseDaysSince2000(esQRCode.BirthDate),
                ExamUID = uid,
                ESUID = esuid,
                Date = examDate,
                ExamType = examType,
                DeviceSerialNumber = deviceSerialNumber,
                DeviceModel = esQRCode.DeviceModel.ToString(),
                InstitutionName = TrimZeroEnd(esQRCode.Inistitution),
                NumberOfMeasureTotal = esQRCode.TotalMeasureNum,
                NumberOfMeasureValid = esQRCode.ValidMeasureNum,
                ProbeCalibrationStatus = probeCalibrationStatus,
                Operator = TrimZeroEnd(esQRCode.Operator),
                ReferringPhysician = TrimZeroEnd(esQRCode.RefPhysician),
                CAPIQR = true == esQRCode.IsCapEnabled ? esQRCode.CapIQR : null,
                CAPMedian = true == esQRCode.IsCapEnabled ? esQRCode.CapMedian : null,
                StiffnessIQRValue = esQRCode.StiffIQR,
                StiffnessMedianValue = esQRCode.StiffMedian,
                ShearWaveSpeedMedian = esQRCode.SwSpeedMedian.HasValue ? esQRCode.SwSpeedMedian.GetValueOrDefault() : (double?)null,
                Indication = esQRCode.Indication,
                IsEnhancedAlgorithm = esQRCode.IsEnhancedAlgorithm,
                EnhancedCapMean = esQRCode.EnhancedCapMean,
                EnhancedCapSD = esQRCode.EnhancedCapSD,
                EnhancedCapProgress = esQRCode.EnhancedCapProgress
            };
            return exam;
        }

        /// <summary>
        /// Writes into a folder under the workspace content root named after the archive, so
        /// "C:\in\abc.fibx" goes to "&lt;root&gt;\abc". Files with fixed names from an earlier load
        /// of the same name are overwritten.
        /// </summary>
        private void SaveReportAssets(string fibxFile, Fibx2Assets assets)
        {
            // ContentRoot is resolved on every call, not cached.
            var baseDir = _workspace.ContentRoot.FullName;
            var folderName = Path.GetFileNameWithoutExtension(fibxFile);
            var workDir = Path.Combine(baseDir, folderName);
            _workspace.EnsureDirectory(workDir);
            assets.SaveTo(workDir);
        }

        /// <summary>
        /// Re-encodes any image GDI+ can read as PNG. Non-image data makes the Bitmap constructor
        /// throw, and nothing here catches it.
        /// </summary>
        private byte[] StreamToBytes(Stream input)
        {
            using (Bitmap target = new Bitmap(input))
            {
                using (MemoryStream tmp = new MemoryStream())
                {
                    target.Save(tmp, ImageFormat.Png);
                    return tmp.ToArray();
                }
            }
        }

        /// <summary>
        /// Cuts the legal-mention strip out of a report image by width band. Wider than 2360 takes
        /// 2330x200 at (30,2170); 1600 to 2360 takes 1598x140 at (1,1455); 840 to 1599 takes
        /// 848x140 at (1,900). The result is JPEG.
        /// </summary>
        private static byte[] CropImageAsLegalMention(Stream input)
        {
            using (Bitmap target = new Bitmap(input))
            {
                var targetSize = target.Size;
                Bitmap res = null;
                // Clone throws when the rectangle extends past the image. A 1600-wide image
                // therefore needs at least 1595 rows, since 1455+140=1595.
                if (targetSize.Width > 2360)
                {
                    res = target.Clone(new System.Drawing.Rectangle(30, 2170, 2330, 200), target.PixelFormat);
                }
                else if (targetSize.Width >= 1600)
                {
                    res = target.Clone(new System.Drawing.Rectangle(1, 1455, 1598, 140), target.PixelFormat);
                }
                else if (targetSize.Width >= 840)
                {
                    res = target.Clone(new System.Drawing.Rectangle(1, 900, 848, 140), target.PixelFormat);
                }

                // Below 840 pixels of width res stays null and Save throws a
                // NullReferenceException. For the PNG report entries this is caught and logged;
                // for the PDF entries it escapes the load.
                using (MemoryStream tmp = new MemoryStream())
                {
                    res.Save(tmp, ImageFormat.Jpeg);
                    return tmp.ToArray();
                }
            }
        }

        /// <summary>
        /// Crops the report body by width band and returns it as JPEG. The bands are wider than
        /// 2360, then at least 1600, 840, 831 and 800 pixels, each with its own rectangle. Narrower
        /// images leave res null, so Save throws.
        /// </summary>
        private static byte[] CropImageAsReport(Stream input)
        {
            using (Bitmap target = new Bitmap(input))
            {
                var targetSize = target.Size;
                Bitmap res = null;
                if (targetSize.Width > 2360)
                {
                    // The crop keeps the source pixel format. Graphics.FromImage throws for
                    // indexed formats, so this band needs a non-indexed source.
                    res = target.Clone(new System.Drawing.Rectangle(10, 950, 2350, 1200), target.PixelFormat);
                    using (var grph = Graphics.FromImage(res))
                    {
                        // The rectangle is in crop coordinates. With the crop origin at (10,950),
                        // it whitens source pixels from x 1210 to 2209 and y 1770 to 2119.
                        grph.SetClip(new System.Drawing.Rectangle(1200, 820, 1000, 350));
                        grph.Clear(Color.White);
                    }
                }
                else if (targetSize.Width >= 1600)
                {
                    // For 1600 to 2360 pixels of width the image needs at least 1366 rows
                    // (550+816).
                    res = target.Clone(new System.Drawing.Rectangle(1, 550, 1598, 816), target.PixelFormat);
                }
                else if (targetSize.Width >= 840)
                {
                    res = target.Clone(new System.Drawing.Rectangle(1, 545, 848, 470), target.PixelFormat);
                }
                else if (targetSize.Width >= 831)
                {
                    res = target.Clone(new System.Drawing.Rectangle(1, 1, 831, 290), target.PixelFormat);
                }
                else if (targetSize.Width >= 800)
                {
                    res = target.Clone(new System.Drawing.Rectangle(1, 280, 798, 400), target.PixelFormat);
                }

                // Shared by the report, mesures and PDF-page paths. All of them store JPEG bytes.
                using (MemoryStream tmp = new MemoryStream())
                {
                    res.Save(tmp, ImageFormat.Jpeg);
                    return tmp.ToArray();
                }
            }
        }
        /// <summary>
        /// Strips only trailing NUL characters and keeps any in the middle, so "AB\0C\0\0" becomes
        /// "AB\0C". A null input gives an empty string, never null.
        /// </summary>
        public string TrimZeroEnd(string str)
        {
            return Regex.Replace(str ?? string.Empty, @"(\0)+$", string.Empty);
        }
        
        /// <summary>
        /// Turns a yyyyMMdd integer into days since 2000-01-01. 20000131 gives 30, 19991231 gives
        /// -1, and null or an invalid date gives null.
        /// </summary>
        private int? TryParseDaysSince2000(int? date)
        {
            var success = DateTime.TryParseExact(date.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);
            // The day count is truncated to an int; with midnight on both sides it is always
            // whole.
            return success ? (int)(dt - new DateTime(2000, 1, 1)).TotalDays : (int?)null;
        }

        /// <summary>
        /// The ZIP entry stream is read to its end here and then left to the caller. Only the
        /// buffered copy is disposed.
        /// </summary>
        private string ReadQRCodeContent(Stream input, string @file)
        {
            // ZXing is tried first and Spire only when ZXing returns null. Both construct a Bitmap
            // from the same buffered copy of the entry, which is rewound before each attempt.
            using (var buffer = new MemoryStream())
            {
                input.CopyTo(buffer);
                buffer.Position = 0;
                var content = ReadQRCodeWithZXing(buffer, file);
                buffer.Position = 0;
                return content ?? ReadQRCodeWithSpire(buffer, file);
            }
        }

        /// <summary>
        /// Any exception, for example when the data is not an image, is logged and yields null, so
        /// ReadQRCodeContent still tries Spire.
        /// </summary>
        private string ReadQRCodeWithZXing(Stream input, string @file)
        {
            string content = null;
            try
            {
                using (Bitmap target = new Bitmap(input))
                {
                    // Decode returns null when no barcode is found, which is logged as a warning
                    // rather than an error.
                    content = new ZXing.BarcodeReader().Decode(target)?.Text;
                }

                if (content != null)
                {
                    _log.Info($"Fibx2Loader: QRCode read successfully with ZXing for " + @file + ".");
                }
                else
                {
                    _log.Warning($"Fibx2Loader: cannot read QRCode (null content) with ZXing for " + @file + ".");
                }
            }
            catch (Exception ex)
            {
                // Returns null after logging, so the caller cannot tell a decode failure from an
                // image without a QR code.
                _log.Error($"Fibx2Loader: error read QRCode with ZXing for " + @file + ".", ex);
            }

            return content;
        }

        /// <summary>
        /// Same contract as the ZXing reader: text on success, null on no code or any exception.
        /// </summary>
        private string ReadQRCodeWithSpire(Stream input, string @file)
        {
            string content = null;
            try
            {
                using (Bitmap target = new Bitmap(input))
                {
                    // When Scan finds several codes, only the first one is kept; an empty result
                    // gives null.
                    content = BarcodeScanner.Scan(target, BarCodeType.QRCode)?.FirstOrDefault();
                }

                if (content != null)
                {
                    _log.Info($"Fibx2Loader: QRCode read successfully with Spire.Barcode for " + @file + ".");
                }
                else
                {
                    _log.Warning($"Fibx2Loader: cannot read QRCode (null content) with Spire.Barcode for " + @file + ".");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Fibx2Loader: error read QRCode with Spire.Barcode for " + @file + ".", ex);
            }

            return content;
        }

        /// <summary>
        /// Reads exam.json as text. A parse failure is logged and rethrown, which aborts
        /// LoadFibx2Assets and therefore the whole Load.
        /// </summary>
        private BOXExam GetBOXExam(Stream input)
        {
            try
            {
                using (var reader = new StreamReader(input))
                {
                    // Disposing the reader also closes the ZIP entry stream.
                    var text = reader.ReadToEnd();
                    JsonSerializerSettings settings = new JsonSerializerSettings();
                    return JsonConvert.DeserializeObject<BOXExam>(text, settings);
                }
            }
            catch (Exception ex)
            {
                this._log.Error(ex);
                throw;
            }
        }

        private Fibx2Assets LoadFibx2Assets(string fibx2File)
        {
            if (!File.Exists(fibx2File))
            {
                throw new FileNotFoundException("fibx file not found: " + fibx2File);
            }
            // The key is read as spelled. When true, the first elasto image is also kept on its
            // own as Elasto.
            var saveMeasurementElasto = _config.GetValue<bool>("Server.FibxLoader.SaveMesurementElasto");
            var assets = new Fibx2Assets();
            // FileShare.ReadWrite lets the archive be opened while another process still holds it
            // open for writing.
            using (var fs = new FileStream(fibx2File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length <= 0)
                {
                    throw new FileNotFoundException("fibx file  " + fibx2File + " is Empty !");
                }
                // The marker is looked up before any entry is read, so it applies whether it comes
                // before or after the anonymous entries in the archive.
                var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fs);
                // The anonymous QR and PDF entries are used only when the archive carries the
                // anonymization marker entry. FindEntry returns an index, or -1 when the entry is
                // missing.
                var anonymized = zipFile.FindEntry(Fibx2Assets.File_AnonymousForm, true) >= 0;
                // The assets object is fresh, so both lists are always created here. Later code
                // can add to them and count them without null checks.
                assets.Elastos = assets.Elastos ?? new List<byte[]>();
                assets.BModeCaptures = assets.BModeCaptures ?? new List<byte[]>();
                // Entries are processed in archive order. For single-valued assets a later entry
                // overwrites an earlier one, so with both qrcode.png and anonymousqrcode.png
                // present, the one stored later wins.
                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (zipEntry.IsFile)
                    {
                        var input = zipFile.GetInputStream(zipEntry);
                        // Matching uses the bare file name, so an entry in a subfolder is treated
                        // like one at the root.
                        var entryName = Path.GetFileName(zipEntry.Name);
                        switch (entryName)
                        {
                            case Fibx2Assets.File_Patient:
                                // ignore and read from exam.json
                                break;
                            case Fibx2Assets.File_Exam:
                                // ignore and read from exam.json
                                break;
                            case Fibx2Assets.File_Elasto:
                                var elasto = StreamToBytes(input);
                                // Keeps only the first ten elasto images. With twelve entries, the
                                // last two are decoded and dropped.
                                if (assets.Elastos.Count < 10)
                                {
                                    assets.Elastos.Add(elasto);
                                }
                                // Elasto is only ever set to the first elasto image, even if that
                                // image is not among those kept.
                                if (saveMeasurementElasto && assets.Elasto == null)
                                {
                                    assets.Elasto = elasto;
                                }
                                break;
                            case Fibx2Assets.File_QRCode:
                                // Null when neither reader decodes the image. Load then skips
                                // every QR step.
                                assets.QRCodeContent = ReadQRCodeContent(input, fibx2File);
                                break;
                            // Without the anonymization marker this entry is ignored, and the
                            // regular QR code stays in effect.
                            case Fibx2Assets.File_AnonymousQRCode:
                                if (!anonymized)
                                {
                                    break;
                                }
                                assets.QRCodeContent = ReadQRCodeContent(input, fibx2File);
                                break;
                            // Both report image names are cropped the same way. Crop errors are
                            // logged and swallowed here, so ImageReport can end up set while
                            // LegalMention is not.
                            case Fibx2Assets.File_ImageReportFile:
                            case Fibx2Assets.File_ImageReport:
                                try
                                {
                                    assets.ImageReport = CropImageAsReport(input);
                                    // The Bitmap consumed the first stream, so a fresh stream for
                                    // the same entry is opened to read the image again from the
                                    // start.
                                    input = zipFile.GetInputStream(zipEntry);
                                    assets.LegalMention = CropImageAsLegalMention(input);

                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex);
                                }
                                break;
                            case Fibx2Assets.File_Mesures:
                                // The mesures image is cropped with the report geometry, so its
                                // width must fall in one of those bands.
                                assets.Mesures = CropImageAsReport(input);
                                break;
                            case Fibx2Assets.File_ReportPdf:
                                // Unlike the PNG report, both crops read one Pdf2Png output,
                                // rewound before each, and the errors are not caught here.
                                var output = FibxManager.GhostScript.Pdf2Png(input);
                                output.Position = 0;
                                assets.ImageReport = CropImageAsReport(output);
                                output.Position = 0;
                                assets.LegalMention = CropImageAsLegalMention(output);
                                break;
                            case Fibx2Assets.File_AnonymousReportPdf:
                                // Like the anonymous QR code, this entry is used only when the
                                // marker is present. It then overwrites any report image already
                                // taken from Report.pdf.
                                if (!anonymized)
                                {
                                    break;
                                }
                                var anonymousOutput = FibxManager.GhostScript.Pdf2Png(input);
                                anonymousOutput.Position = 0;
                                assets.ImageReport = CropImageAsReport(anonymousOutput);
                                anonymousOutput.Position = 0;
                                assets.LegalMention = CropImageAsLegalMention(anonymousOutput);
                                break;
                            // A non-null result is what switches Load into its exam.json branch.
                            case Fibx2Assets.File_BOX_Exam:
                                assets.BOXExam = GetBOXExam(input);
                                break;
                            // Every capture is kept, with no limit unlike elasto images. SaveTo
                            // numbers them in archive order.
                            case Fibx2Assets.File_BModeCapture:
                                var capture = StreamToBytes(input);
                                assets.BModeCaptures.Add(capture);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            return assets;
        }

        /// <summary>
        /// Maps the Python script output to an Exam. Summary, Probe, Device and Options are
        /// dereferenced without null checks, so the model must carry them. A missing one, or a
        /// missing exam duration, throws; when called from TryGetExamUsingPyWrapper that counts as
        /// a failed script result.
        /// </summary>
        public static Exam ModelToExam(ExamModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }
            // Date falls back to the current time when the summary has no end time. Height and
            // weight pass through unit conversion, and Source is the model id plus ".fibx2".
            var exam = new Exam()
            {
                ExamUID = model.Id,
                ESUID = model.Patient?.ESUID ?? model.Id,
                FirstName = model.Patient?.FirstName,
                LastName = model.Patient?.LastName,
                DateOfBirthValue = ToDateOfBirthValue(model.Patient?.BirthDate),
                Gender = ToGender(model.Patient?.Gender),
                Code = model.Patient?.Code,
                Height = ParseHeight(model.Context?.Conditions),
                Weight = ParseWeight(model.Context?.Conditions),
                ReferringPhysician = model.Context?.ReferringPhysician,
                Date = ParseDate(model.Summary.EndDateTime ?? (Date)DateTime.Now),
                ShearWaveSpeedMedian = model.Summary?.ShearWaveSpeed?.Median,
                NumberOfMeasureTotal = model.Summary?.TotalCount,
                NumberOfMeasureValid = model.Summary?.ValidCount,
                DeviceSerialNumber = model.Device?.SerialNumber,
                DeviceModel = model.Device?.Model,
                InstitutionName = model.Institution?.Name,
                Source = model.Id + ".fibx2",
                Comments = model.Comment,
                Operator = model.Context?.OperatorName,
                ProbeModel = ((int)model.Probe.Model).ToString(),
                ProbeSerialNumber = model.Probe.Serial,
                ProbeCalibrationStatus = model.Probe.IsCalibrated ? "OK" : "NOT OK",
                ProbeCalibrationDate = ParseDate(model.Probe.LastCalibartionDate),
                Indication = model.Context?.AdmittingDiagnosis,
                Organ = ParseOrgan(model.Context?.Organ),
                FSDevice = model.Device.Name,
                ExamDuration = (int)model.Summary?.ExamDuration,
            };
            // Probe models outside these groups leave ProbeName unset.
            switch (model.Probe.Model)
            {
                case ProbeModel.M_XL_200:
                case ProbeModel.M_XL_900:
                    exam.ProbeName = "XL";
                    break;
                case ProbeModel.M_2_200:
                case ProbeModel.M_3_200:
                case ProbeModel.M_7_220:
                case ProbeModel.M_M_100:
                case ProbeModel.M_M_200:
                    exam.ProbeName = "M";
                    break;
                case ProbeModel.S_2_200:
                case ProbeModel.S_3_200:
                case ProbeModel.S_M_100:
                case ProbeModel.S_M_200:
                    exam.ProbeName = "S";
                    break;
                default:
                    break;
            }

            // Stiffness is stored as tenths, truncated: a median of 5.67 becomes 56. IQRMedian is
            // stored unscaled. With a zero or missing median all three stay unset.
            if ((model.Summary?.Stiffness?.Median ?? 0d) > 0)
            {
                exam.StiffnessIQRValue = (int?)(model.Summary.Stiffness?.IQR * 10);
                exam.StiffnessMedianValue = (int?)(model.Summary.Stiffness?.Median * 10);
                exam.IQRMedian = (int?)(model.Summary.Stiffness?.IQRMedian);
            }

            // Only the first pharma code is used, and only when the "pharma" option is present.
            if (model.Options.Any(o => o == "pharma") && (model.Features?.Pharma?.PharmaCodes?.Length ?? 0) > 0)
            {
                var pharmaCode = model.Features.Pharma.PharmaCodes[0];
                exam.StudyCode = pharmaCode.StudyCode;
                exam.SubjectId = pharmaCode.PatientCode;
            }

            // The enhanced result takes priority over "cap". In that branch the plain CAP fields
            // are not assigned at all.
            if (model.Options.Any(o => o == "enhanced" || o == "enhanced_cap") && model.EnhancedCapResult != null)
            {
                exam.IsEnhancedAlgorithm = true;
                exam.EnhancedCapProgress = model.EnhancedCapResult.CapProgress;
                exam.EnhancedCapMean = model.EnhancedCapResult.Value;
                exam.EnhancedCapSD = model.EnhancedCapResult.StdDev;
            }
            else if (model.Options.Any(o => o == "cap"))
            {
                // CAP values are truncated to whole numbers, so 245.8 becomes 245.
                exam.IsEnhancedAlgorithm = false;
                exam.CAPIQR = (int?)model.Summary.Cap?.IQR;
                exam.CAPMedian = (int?)model.Summary.Cap?.Median;
            }
            else
            {
                exam.IsEnhancedAlgorithm = false;
                exam.CAPIQR = null;
                exam.CAPMedian = null;
            }

            // Each condition is parsed on its own, so a missing or unrecognised value leaves only
            // that field null.
            if (model.Context?.Conditions != null)
            {
                exam.AppropriateFastingConditions = ParseConditions(model.Context.Conditions?.AppropriateFastingConditions);
                exam.NarrowIntercostalSpace = ParseConditions(model.Context.Conditions?.NarrowIntercostalSpace);
                exam.PatientPositioning = TryParseEnum<PatientPositioning>(model.Context.Conditions?.PatientPositioning);
                exam.OptimalPositionFinding = TryParseEnum<OptimalPositionFinding>(model.Context.Conditions?.OptimalPositionFinding);
                exam.ThickPanniculus = ParseConditions(model.Context.Conditions?.ThickPanniculus);
                exam.IntercostaleSpace = TryParseEnum<IntercostaleSpace>(model.Context.Conditions?.IntercostaleSpace);
                exam.AxillaryLine = TryParseEnum<AxillaryLine>(model.Context.Conditions?.AxillaryLine);
            }

            return exam;
        }

        /// <summary>
        /// A null or unrecognised organ, including other spellings such as "LIVER", maps to Liver.
        /// </summary>
        private static Organ ParseOrgan(string organ)
        {
            switch (organ)
            {
                case "l":
                case "L":
                case "Liver":
                case "liver":
                    return Organ.Liver;
                case "s":
                case "S":
                case "Spleen":
                case "spleen":
                    return Organ.Spleen;
                default:
                    return Organ.Liver;
            }
        }
        /// <summary>
        /// Parsing is case-sensitive. Numeric strings parse even when the number is not a defined
        /// member.
        /// </summary>
        private static T? TryParseEnum<T>(string value) where T : struct
        {
            if (value != null && Enum.TryParse<T>(value, out var result))
            {
                return result;
            }
            return null;
        }
        /// <summary>
        /// Only the four exact spellings are recognised, so "TRUE" or "yes" gives null.
        /// </summary>
        private static bool? ParseConditions(string appropriateFastingConditions)
        {
            switch (appropriateFastingConditions)
            {
                case "True":
                case "true":
                    return true;
                case "False":
                case "false":
                    return false;
                default:
                    return null;
            }
        }
        /// <summary>
        /// A component out of range, such as month 0, makes the constructor throw.
        /// </summary>
        private static DateTime? ParseDate(Date date)
        {
            // The offset is irrelevant to the result because DateTime drops it below. It only has
            // to be a valid offset.
            var result = new DateTimeOffset(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, DateTimeOffset.Now.Offset);

            // DateTime has Kind Unspecified, so ToUniversalTime treats the wall-clock time as
            // local. On a UTC+8 machine 10:00 becomes 02:00 UTC.
            return result.DateTime.ToUniversalTime();
        }
        /// <summary>
        /// Returns null when there are no conditions or the unit is "None". KG in any case is
        /// multiplied by 1000, so 72.5 becomes 72500, and any other unit keeps the raw number
        /// truncated. A null unit string throws on ToUpper.
        /// </summary>
        private static int? ParseWeight(MeasurementConditions conditions)
        {
            if (conditions == null || conditions.WeightUnit == "None")
            {
                return null;
            }
            // The comparison upper-cases the unit, so "kg" and "Kg" also match.
            if (conditions.WeightUnit.ToUpper() == "KG")
            {
                return (int?)(conditions.PatientWeight * 1000);
            }
            return (int?)conditions.PatientWeight;
        }
        /// <summary>
        /// Only centimetres yield a height, truncated so 172.6 becomes 172. Any other unit gives
        /// null.
        /// </summary>
        private static int? ParseHeight(MeasurementConditions conditions)
        {
            if (conditions == null || conditions.HeightUnit == "None")
            {
                return null;
            }
            if (conditions.HeightUnit.ToUpper() == "CM")
            {
                return (int?)conditions.PatientHeight;
            }
            return null;
        }
        /// <summary>
        /// Accepts one- and full-word forms in two casings. Anything else, including an empty
        /// string, gives null instead of Undefined.
        /// </summary>
        private static Gender? ToGender(string gender)
        {
            if (string.IsNullOrEmpty(gender))
            {
                return null;
            }

            switch (gender)
            {
                case "F":
                case "f":
                case "Female":
                case "female":
                    return Gender.Female;
                case "m":
                case "M":
                case "Male":
                case "male":
                    return Gender.Male;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Counts days from 2000-01-01: 2000-03-01 gives 60, because 2000 is a leap year, and
        /// 1999-12-31 gives -1. Years before 1900 give null.
        /// </summary>
        private static int? ToDateOfBirthValue(Date? birthDate)
        {
            if (birthDate == null || birthDate.Value.Year < 1900)
            {
                return null;
            }
            // 2000-01-01
            var dt = new DateTime(birthDate.Value.Year, birthDate.Value.Month, birthDate.Value.Day) - new DateTime(2000, 1, 1);
            // The difference is between two midnights, so the cast loses nothing.
            return (int?)dt.TotalDays;
        }

        /// <summary>
        /// Runs main.py with Python on the archive and maps its JSON output through ModelToExam.
        /// Any exception, including a failed start, unreadable JSON or a model missing a required
        /// part, is logged and returns false. Load then falls back to the QR code.
        /// </summary>
        private bool TryGetExamUsingPyWrapper(string fibxFile, string version, out Exam exam)
        {
            exam = null;

            try
            {
                // The script folder is resolved from the process's current directory. FSQR4 codes
                // select the 630 folder and every other version the 600 folder.
                var directory = Path.Combine(Environment.CurrentDirectory, @"EsArchiveManager\600\");
                if (version == "FSQR4")
                {
                    directory = Path.Combine(Environment.CurrentDirectory, @"EsArchiveManager\630\");
                }
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
                // "python" has to be resolvable from the process environment; it is started
                // without a shell.
                start.FileName = "python";
                start.Arguments = "main.py \"" + fibxFile + "\"";
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.WorkingDirectory = directory;
                using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
                {
                    using (StreamReader reader = process.StandardOutput)
                    {
                        // Reads standard output to its end, which returns once the script closes
                        // its output. Standard error is not redirected, so it is not captured
                        // here.
                        string result = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(result))
                        {
                            _log.Info(result);
                            // The whole output has already been logged at info level before it is
                            // parsed.
                            var model = Newtonsoft.Json.JsonConvert.DeserializeObject<FibxManager.Data.ExamModel>(result);
                            if (model != null)
                            {
                                this._log.Info("[Box]:box DeviceName is :" + model.Device.Name);
                                this._log.Info("[Box]:box filter device name is :velmetec230 , velmetecbox , velmetec");
                                // A null device name or serial throws here, and the catch turns
                                // that into a failed parse, so the QR path is used instead.
                                if (Fibx2Loader.BOX_DeviceName.Any(key => key == model.Device.Name.ToLower().Replace(" ", "")) || model.Device.SerialNumber.Contains("F8"))
                                {
                                    // The sign-in is started without being awaited, so the exam
                                    // mapping and Load continue whether or not the device
                                    // registration succeeds.
                                    _ = Task.Run(async () =>
                                      {
                                          await this.SiginBoxDevice(model.Device);
                                      });
                                }
                                exam = ModelToExam(model);
                                return true;
                            }
                            _log.Warning("Can't map exam model from fibx " + fibxFile);
                            return false;
                        }
                        // An empty output is not treated as an error. The start settings are
                        // logged to help locate the script folder and command line.
                        _log.Warning($"Python 解析fibx文件返回结果为空!");

                        _log.Info(string.Format("ProcessStartInfo FileName: {0}, Arguments: {1}, UseShellExecute: {2}, "+
                            "RedirectStandardOutput: {3}, WorkingDirectory: {4}", start.FileName, start.Arguments, start.UseShellExecute, start.RedirectStandardOutput, start.WorkingDirectory));

                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Returning false instead of rethrowing leaves the decision to Load, which then
                // tries the QR code.
                this._log.Error("Error ocurred extracting infor from fibx by using PyWrapper", ex);
                return false;
            }
        }

        /// <summary>
        /// Holds what LoadFibx2Assets extracted from one archive. The constants name both the ZIP
        /// entries it matches and the files SaveTo writes.
        /// </summary>
        class Fibx2Assets
        {
            /// <summary>
            /// Both report image names are accepted as input, but SaveTo always writes
            /// ImageReport.png.
            /// </summary>
            internal const string File_ImageReportFile = "ImageReportFile.png";
            internal const string File_ImageReport = "ImageReport.png";
            internal const string File_LegalMention = "LegalMention.png";
            internal const string File_Mesures = "mesures.png";
            internal const string File_ReportPdf = "Report.pdf";
            internal const string File_BModeCapture = "capture.png";
            internal const string File_AnonymousReportPdf = "AnonymousReport.pdf";
            internal const string File_QRCode = "qrcode.png";
            internal const string File_AnonymousQRCode = "anonymousqrcode.png";
            /// <summary>
            /// Marker entry checked by name only; its content is never read. LegalMention.png above
            /// is only an output name, produced by cropping the report.
            /// </summary>
            internal const string File_AnonymousForm = "ANONYMIZED_FROM";
            internal const string File_Elasto = "elasto.png";
            internal const string File_Patient = "patient.json";
            internal const string File_Exam = "examData.json";
            internal const string File_BOX_Exam = "exam.json";
            internal const string ElasticImageFolder = "ElasticImages";
            internal const string BModeCaptureImageFolder = "CaptureImages";

            /// <summary>
            /// Setters are internal, so only this assembly fills these values; the two lists and
            /// QRCodeContent have public setters.
            /// </summary>
            public byte[] ImageReport { get; internal set; }
            public byte[] BModeCapture { get; internal set; }
            public List<byte[]> BModeCaptures { get; internal set; }
            public byte[] Elasto { get; internal set; }
            public byte[] LegalMention { get; internal set; }

            public byte[] Mesures { get; internal set; }

            public List<byte[]> Elastos { get; set; }

            /// <summary>
            /// Decoded QR text from the regular or the anonymous image, whichever was stored last.
            /// </summary>
            public string QRCodeContent { get; set; }

            /// <summary>
            /// Writes each non-null asset under its fixed name, and the lists into numbered files
            /// inside subfolders. Existing files with the same names are overwritten, and nothing
            /// is deleted.
            /// </summary>
            public void SaveTo(string baseDir)
            {
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }
                if (ImageReport != null)
                {
                    File.WriteAllBytes(Path.Combine(baseDir, File_ImageReport), ImageReport);
                }
                if (LegalMention != null)
                {
                    File.WriteAllBytes(Path.Combine(baseDir, File_LegalMention), LegalMention);
                }
                if (Mesures != null)
                {
                    File.WriteAllBytes(Path.Combine(baseDir, File_Mesures), Mesures);
                }
                if (BModeCapture != null)
                {
                    File.WriteAllBytes(Path.Combine(baseDir, File_BModeCapture), BModeCapture);
                }
                if (BModeCaptures != null && BModeCaptures.Any())
                {
                    var dir = Path.Combine(baseDir, BModeCaptureImageFolder);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // Names start at 01 with two-digit padding, so the 100th capture becomes
                    // capture100.png. Higher-numbered files left from an earlier load remain.
                    for (int i = 0; i < BModeCaptures.Count; i++)
                    {
                        File.WriteAllBytes(Path.Combine(dir, $"capture{(i + 1):D2}.png"), BModeCaptures[i]);
                    }
                }
                if (Elasto != null)
                {
                    File.WriteAllBytes(Path.Combine(baseDir, File_Elasto), Elasto);
                }
                if (Elastos != null && Elastos.Any())
                {
                    var dir = Path.Combine(baseDir, ElasticImageFolder);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // At most ten files, since LoadFibx2Assets caps the list at ten.
                    for (int i = 0; i < Elastos.Count; i++)
                    {
                        File.WriteAllBytes(Path.Combine(dir, $"elasto{(i + 1):D2}.png"), Elastos[i]);
                    }
                }
            }

            /// <summary>
            /// Parsed from exam.json. SaveTo never writes it; Load uses it only to fill the exam.
            /// </summary>
            public BOXExam BOXExam { get; set; }
        }
    }

}
