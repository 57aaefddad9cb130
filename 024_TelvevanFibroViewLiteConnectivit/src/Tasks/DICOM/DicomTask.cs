/*
 * Connects this application to a DICOM server in three ways: a verification echo that tests the
 * configured host, port and AE titles; a modality worklist C-FIND whose matching datasets are
 * flattened into JSON strings; and a C-STORE that wraps a base64 report image in a new DICOM file.
 * That file's patient, study and series tags are built from an exam and a worklist. Each public
 * method creates a TaskResult, blocks on the async network work, and records success or the caught
 * exception on that result. Connection values come from the DicomSetting passed in, while query
 * filters, UIDs, encodings and output options are read from IConfiguration under "DICOM." keys.
 */
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using Dicom.Network;
using Dicom.Network.Client;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity.Tasks.DICOM
{
    /// <summary>
    /// Each instance is bound to one DicomSetting, and every network call opens a new DicomClient
    /// from that setting's host, port and AE titles, so no connection is kept between calls.
    /// </summary>
    public class DicomTask
    {
        /// <summary>
        /// Routes fo-dicom logging to the console; the log manager is static, so this applies
        /// process-wide and is set again each time a task is constructed.
        /// </summary>
        public DicomTask(DicomSetting setting, IConfiguration configuration, IServerWorkspace workspace)
        {
            _workspace = workspace;
            _configuration = configuration;
            Setting = setting;
            Dicom.Log.LogManager.SetImplementation(Dicom.Log.ConsoleLogManager.Instance);
        }

        /// <summary>
        /// Supplies the "DICOM." options used by the worklist query and the report send, read
        /// inside those methods on every call.
        /// </summary>
        private IConfiguration _configuration;
        /// <summary>
        /// Used only to find the backup folder for dumped outbound files; when it is null the dump
        /// step is skipped.
        /// </summary>
        private IServerWorkspace _workspace;

        public DicomSetting Setting { get; }

        /// <summary>
        /// Checks the setting first and sends a C-ECHO only if no error was recorded, blocking
        /// until it finishes; a failed association surfaces from Wait as an exception that the
        /// catch records as an error.
        /// </summary>
        public ITaskResult CanExecute()
        {
            var result = new TaskResult();

            try
            {
                result.Info("start to connect to Dicom server");
                CheckDicomSetting(Setting, ref result);
                if (result.IsSuccess)
                    Pooling(Setting.Host, Setting.Port, Setting.ServerAET, Setting.ClientAET).Wait();
                result.Info("Dicom server is connected");
            }
            catch (Exception e)
            {
                result.Error("error occours to connect to Dicom server", e);
            }

            return result;
        }

        /// <summary>
        /// Records one error per invalid field rather than stopping at the first, so a caller sees
        /// every problem at once; result.IsSuccess afterwards tells CanExecute whether to ping. The
        /// port must fall in 1 to 65535, so both 0 and 70000 are reported.
        /// </summary>
        private void CheckDicomSetting(DicomSetting setting, ref TaskResult result)
        {
            if (setting == null)
                result.Error("DICOM Setting is null or empty.", null);

            if (string.IsNullOrWhiteSpace(Setting.Host))
                result.Error("DICOM setting.Host is null or empty.", null);

            if (Setting.Port < 1 || Setting.Port > 65535)
                result.Error("DICOM setting.Port is out of range (1~65535).", null);

            if (string.IsNullOrWhiteSpace(Setting.ServerAET))
                result.Error("DICOM setting.ServerAET is null or empty.", null);

            if (string.IsNullOrWhiteSpace(Setting.ClientAET))
                result.Error("DICOM setting.ClientAET is null or empty.", null);
        }

        /// <summary>
        /// Queries the worklist, then turns each returned dataset into a dynamic object holding a
        /// tag-name dictionary, selected patient and request fields, and a list of scheduled
        /// procedure steps. Each object is serialised to one JSON string in result.Data, and any
        /// exception from the query or the mapping fails the whole call.
        /// </summary>
        public ITaskResult GetWorkLists()
        {
            var result = new TaskResult().Info("start to getting worklists.");
            try
            {
                var sourceDatasets = GetAllItemsFromWorklistAsync(Setting.Host, Setting.Port, Setting.ServerAET, Setting.ClientAET).GetAwaiter().GetResult();
                var strs = new List<string>();

                // Text decoding of raw byte values follows Setting.EncodingName; an unrecognised
                // or null name keeps the default encoding, and the GB18030 case needs that code
                // page to be available from Encoding.GetEncoding.
                Encoding encoding = Encoding.Default;
                switch (Setting.EncodingName)
                {
                    case "Default":
                        encoding = Encoding.Default;
                        break;
                    case "UTF8":
                        encoding = Encoding.UTF8;
                        break;
                    case "Unicode":
                        encoding = Encoding.Unicode;
                        break;
                    case "GB18030":  //中文GB18030
                        encoding = Encoding.GetEncoding("GB18030");
                        break;
                }

                foreach (var ds in sourceDatasets)
                {
                    dynamic workitem = new ExpandoObject();
                    Dictionary<string, object> DicomDictionary = new Dictionary<string, object>();
                    //FieldInfo;tag输出标签说明,取标签的值
                    Type DicomTagType = typeof(DicomTag);
                    // Reflects over every public field of DicomTag and reads each as a static
                    // field, so the argument given to GetValue is ignored. For tags present in
                    // this dataset, it stores the raw value bytes, decoded with the chosen
                    // encoding, under the field's name.
                    foreach (var DicomTagField in typeof(DicomTag).GetFields())
                    {
                        DicomTag DicomTagItem = (DicomTag)DicomTagField.GetValue(DicomTagType);
                        if (ds.Contains(DicomTagItem))
                        {
                            // Values that cannot be read as a byte array are dropped silently so
                            // one odd element does not abort the item; field names are unique, so
                            // Add never meets a duplicate key.
                            try
                            {
                                DicomDictionary.Add(DicomTagField.Name, encoding.GetString(ds.GetValues<byte>(DicomTagItem)));//tagName
                            }
                            catch { }
                        }
                    }
                    workitem.DicomDictionary = DicomDictionary;

                    // The person name is decoded from the element's raw buffer with the chosen
                    // encoding instead of being read as a string, so the configured encoding
                    // decides how non-ASCII names appear.
                    workitem.PatientName = encoding.GetString(ds.GetDicomItem<DicomPersonName>(DicomTag.PatientName).Buffer.Data);

                    // Missing single-valued tags become empty strings, so each of these properties
                    // exists on the JSON object even when the server sent nothing for it.
                    workitem.AccessionNumber = ds.GetSingleValueOrDefault<string>(DicomTag.AccessionNumber, string.Empty);
                    // The accession number doubles as the external identifier.
                    workitem.ExternalId = workitem.AccessionNumber;
                    workitem.PatientID = ds.GetSingleValueOrDefault<string>(DicomTag.PatientID, string.Empty);
                    workitem.PatientBirthDate = ds.GetSingleValueOrDefault<string>(DicomTag.PatientBirthDate, string.Empty);
                    // ParseGender turns the DICOM code into a Gender name, e.g. "f" or "F" gives
                    // Female's name and an empty value gives Unknown's.
                    workitem.PatientSex = ParseGender(ds.GetSingleValueOrDefault<string>(DicomTag.PatientSex, string.Empty));
                    workitem.MedicalAlerts = ds.GetSingleValueOrDefault<string>(DicomTag.MedicalAlerts, string.Empty);
                    workitem.Allergies = ds.GetSingleValueOrDefault<string>(DicomTag.Allergies, string.Empty);
                    workitem.StudyInstanceUID = ds.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, string.Empty);
                    // These two fields are decoded from raw bytes with the chosen encoding, like
                    // the patient name.
                    workitem.RequestingPhysician = encoding.GetString(ds.GetValues<byte>(DicomTag.RequestingPhysician));
                    workitem.RequestedProcedureDescription = encoding.GetString(ds.GetValues<byte>(DicomTag.RequestedProcedureDescription));
                    workitem.RequestedProcedureID = ds.GetSingleValueOrDefault<string>(DicomTag.RequestedProcedureID, string.Empty);
                    workitem.RequestedProcedurePriority = ds.GetSingleValueOrDefault<string>(DicomTag.RequestedProcedurePriority, string.Empty);
                    workitem.AdmissionID = ds.GetSingleValueOrDefault<string>(DicomTag.AdmissionID, string.Empty);
                    workitem.CurrentPatientLocation = ds.GetSingleValueOrDefault<string>(DicomTag.CurrentPatientLocation, string.Empty);
                    workitem.PatientWeight = ds.GetSingleValueOrDefault<string>(DicomTag.PatientWeight, string.Empty);
                    workitem.PatientSize = ds.GetSingleValueOrDefault<string>(DicomTag.PatientSize, string.Empty);

                    var sequences = new List<ExpandoObject>();
                    foreach (var sqds in ds.GetSequence(DicomTag.ScheduledProcedureStepSequence))
                    {
                        dynamic item = new ExpandoObject();
                        item.Modality = sqds.GetSingleValueOrDefault<string>(DicomTag.Modality, string.Empty);
                        item.RequestedContrastAgent = sqds.GetSingleValueOrDefault<string>(DicomTag.RequestedContrastAgent, string.Empty);
                        item.ScheduledStationAETitle = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledStationAETitle, string.Empty);
                        item.ScheduledProcedureStepStartDate = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledProcedureStepStartDate, string.Empty);
                        item.ScheduledProcedureStepStartTime = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledProcedureStepStartTime, string.Empty);
                        item.ScheduledPerformingPhysicianName = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledPerformingPhysicianName, string.Empty);
                        item.ScheduledProcedureStepDescription = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledProcedureStepDescription, string.Empty);
                        item.ScheduledProcedureStepID = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledProcedureStepID, string.Empty);
                        item.ScheduledStationName = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledStationName, string.Empty);
                        item.ScheduledProcedureStepLocation = sqds.GetSingleValueOrDefault<string>(DicomTag.ScheduledProcedureStepLocation, string.Empty);
                        item.PreMedication = sqds.GetSingleValueOrDefault<string>(DicomTag.PreMedication, string.Empty);

                        sequences.Add(item);

                        // Overwritten on each step, so after the loop it holds the last step's
                        // start date followed directly by its start time, e.g. date "D" and time
                        // "T" give "DT". With no steps the property is never set and is absent
                        // from the JSON.
                        workitem.LastStepTime = item.ScheduledProcedureStepStartDate + item.ScheduledProcedureStepStartTime;
                    }

                    workitem.ProcedureStepSequences = sequences;

                    // An ExpandoObject serialises as a plain JSON object whose keys are the
                    // property names assigned above, including the nested DicomDictionary and the
                    // step list.
                    strs.Add(JsonConvert.SerializeObject(workitem));
                }

                result.Data = strs;
                result.Info("successfully GET worklists.");
            }
            catch (Exception exception)
            {
                result.Error("failed to GET worklists.", exception);
            }

            return result;
        }

        /// <summary>
        /// Public wrapper that blocks on the async send; the async method records its own error and
        /// rethrows, so a failure is also recorded here as "Failed to SEND report."
        /// </summary>
        public ITaskResult SendReport(IDictionary<string, object> args, Exam exam, Worklist worklist)
        {
            var result = new TaskResult().Info($"Start to SEND report to {Setting.Host}:{Setting.Port}.");
            try
            {
                SendReport(args, exam, worklist, result, Setting.Host, Setting.Port, Setting.ServerAET, Setting.ClientAET).GetAwaiter().GetResult();
                result.Info("Successfully SEND report.");
            }
            catch (Exception e)
            {
                result.Error("Failed to SEND report.", e);
            }

            return result;
        }

        /// <summary>
        /// Sends one C-ECHO verification request over a fresh association; completion means the
        /// server accepted the association and answered, and any failure propagates to CanExecute.
        /// </summary>
        private static async Task Pooling(string serverIP, int serverPort, string serverAET, string clientAET)
        {
            var client = new DicomClient(serverIP, serverPort, false, clientAET, serverAET);
            client.NegotiateAsyncOps();
            await client.AddRequestAsync(new DicomCEchoRequest());
            await client.SendAsync();
        }


        /// <summary>
        /// Builds a modality worklist C-FIND filtered by station AE, station name, modality and an
        /// optional scheduled date range. It collects every response dataset through the callback
        /// and returns the list once SendAsync completes.
        /// </summary>
        private async Task<List<DicomDataset>> GetAllItemsFromWorklistAsync(string serverIP, int serverPort, string serverAET, string clientAET)
        {
            var sourceDatasets = new List<DicomDataset>();
            var modality = GetModality();
            var stationAE = _configuration.GetStringValue("DICOM.StationAE");
            var stationName = _configuration.GetStringValue("DICOM.StationName");
            var applyDateRange = _configuration.GetValue<bool>("DICOM.ApplyDateRange");

            // The upper bound is the last second of today; the lower bound starts at year 1 and is
            // moved by the filter below.
            DateTime minDT = new DateTime(1, 1, 1, 0, 0, 0);
            DateTime maxDT = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);
            DicomDateRange dicomDate = null;

            // Each recognised filter value moves the lower bound back from the start of today by a
            // fixed span: 0, 3, 7 or 30 days, one year, or to 1 January of this year. Any other
            // value leaves the lower bound at year 1.
            switch (Setting.TimeFilter)
            {
                case "今日":
                    minDT = DateTime.Today;
                    break;
                case "近三天":
                    minDT = DateTime.Today.AddDays(-3);
                    break;
                case "近七天":
                    minDT = DateTime.Today.AddDays(-7);
                    break;
                case "近一月":
                    minDT = DateTime.Today.AddDays(-30);
                    break;
                case "近一年":
                    minDT = DateTime.Today.AddYears(-1);
                    break;
                case "今年以来":
                    minDT = new DateTime(DateTime.Today.Year, 1, 1);
                    break;
                default:
                    break;
            }

            // An empty filter, or the literal compared here, sends no date range at all. Any other
            // value, recognised or not, sends minDT..maxDT, so an unknown value queries from year
            // 1 through today.
            if (string.IsNullOrEmpty(Setting.TimeFilter) || Setting.TimeFilter == "全部")
            {   
                dicomDate = null;
            }
            else
            {
                dicomDate = new DicomDateRange(minDT, maxDT);
            }

            // The two leading nulls leave the first two match keys of the query unset; the added
            // tags with empty values are return keys, asking the server to include those
            // attributes in each response.
            var worklistCFindRequest = DicomCFindRequest.CreateWorklistQuery(null, null, stationAE, stationName, modality,dicomDate);
            worklistCFindRequest.Dataset.Add(DicomTag.PatientSize, string.Empty);
            worklistCFindRequest.Dataset.Add(DicomTag.RequestingService, string.Empty);
            worklistCFindRequest.Dataset.Add(DicomTag.OtherPatientIDsRETIRED, string.Empty);
            // Pending responses carry a matching dataset and are collected; the final status
            // response has none, so only its status is written to the console.
            worklistCFindRequest.OnResponseReceived = (rq, rp) =>
            {
                if (rp.HasDataset)
                {
                    Console.WriteLine("Study UID: {0}", rp.Dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty));
                    Console.WriteLine("TransferSyntax UID: {0}", rp.Dataset.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, string.Empty));
                    sourceDatasets.Add(rp.Dataset);
                }
                else
                    Console.WriteLine(rp.Status.ToString());
            };
            var client = new DicomClient(serverIP, serverPort, false, clientAET, serverAET);
            await client.AddRequestAsync(worklistCFindRequest);
            await client.SendAsync();
            return sourceDatasets;
        }

        /// <summary>
        /// Returns the part of Setting.Modality before the first colon, trimmed, e.g. "OT: other"
        /// gives "OT"; a null or empty value gives null so callers can fall back. A value made only
        /// of colons leaves no entries, and the indexing throws.
        /// </summary>
        private string GetModality()
        {
            if (Setting == null || string.IsNullOrEmpty(Setting.Modality)) return null;
            return Setting.Modality.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        /// <summary>
        /// Reads output options, validates the exam and file type, decodes the report image into
        /// RGB pixel data and fills patient, study, series and SOP tags. It then stores the file on
        /// the server with C-STORE and optionally saves a copy under the workspace backup folder;
        /// any exception is recorded on result and rethrown to the caller.
        /// </summary>
        private async Task SendReport(IDictionary<string, object> dic, Exam exam, Worklist wl, ITaskResult result, string serverIP, int serverPort, string serverAET, string clientAET)
        {
            try
            {
                var useUTC = _configuration.GetValue<bool>("DICOM.UseUtcDateTime");
                var orgRootId = _configuration.GetStringValue("DICOM.OrgRootId");
                var transferSyntaxUID = _configuration.GetStringValue("DICOM.TransferSyntaxUID");
                var manufacturerModelName = _configuration.GetStringValue("DICOM.ManufacturerModelName");
                var encodingName = _configuration.GetStringValue("DICOM.Encoding");
                var conversionType = _configuration.GetStringValue("DICOM.ConversionType");
                var manufacturer = _configuration.GetStringValue("DICOM.Manufacturer");
                // Both keys must be present in dic: REPORTURL is treated as the file extension and
                // REPORT as the base64 image, and a missing key throws into the catch below.
                var reportUrlExtension = dic["REPORTURL"].ToString().ToLower();
                var reportBase64 = dic["REPORT"].ToString();
                var modality = GetModality();
                // With no modality configured, a "jpeg" extension gives "OT" and any other
                // extension gives "DOC".
                modality = modality ?? (reportUrlExtension == "jpeg" ? "OT" : "DOC");
                // The SOP class UID is looked up per extension, e.g. "DICOM.SOPClassId_JPEG", and
                // the literal is used when that key is unset.
                var sopClassUID = _configuration.GetStringValue("DICOM.SOPClassId_" + reportUrlExtension.ToUpper()) ?? "1.2.840.10008.5.1.4.1.1.7";//1.2.840.10008.5.1.4.1.1.7

                // These checks record errors on result but do not return, so the steps below still
                // run.
                if (exam == null)
                    result.Error($"EXAM not exists or is null in parameter dictionary.", new ArgumentNullException(nameof(Exam)));

                if (!string.Equals("jpeg", reportUrlExtension, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals("tif", reportUrlExtension, StringComparison.OrdinalIgnoreCase))
                    result.Error($"Incorrect report file format,only JPG/JPEG file format supported.", new NotSupportedException($"extension not supported."));

                // By default the stored birth date and exam date are used as they are, and "now"
                // is UTC. With DICOM.UseUtcDateTime false all three switch to local time, so
                // dates, times and the computed age share one zone.
                var patientBirthDate = (DateTimeOffset?)exam.Patient?.DateOfBirth;
                var examTime = (DateTimeOffset?)exam.Date;
                var dtNow = DateTime.UtcNow;
                // convert time zones
                if (!useUTC)
                {
                    result.Info("Use local datetime");
                    patientBirthDate = (DateTimeOffset?)exam.Patient?.DateOfBirth?.ToLocalTime();
                    examTime = (DateTimeOffset?)exam.Date?.ToLocalTime();
                    dtNow = DateTime.Now;
                }

                var dicomFile = new DicomFile();
                var dcmDicomDataSet = dicomFile.Dataset;
                // The bitmap is disposed once its pixels are copied. The dataset gets 8-bit
                // unsigned RGB, interleaved, with rows and columns taken from the bitmap, and
                // NumberOfFrames is reset to zero before the single frame is added.
                using (var bitmap = GetBitmap(reportBase64))
                {
                    var buffer = new MemoryByteBuffer(GetPixels(bitmap));

                    dcmDicomDataSet.AddOrUpdate(DicomTag.PhotometricInterpretation, PhotometricInterpretation.Rgb.Value);
                    dcmDicomDataSet.AddOrUpdate(DicomTag.Rows, (ushort)bitmap.Height);
                    dcmDicomDataSet.AddOrUpdate(DicomTag.Columns, (ushort)bitmap.Width);
                    dcmDicomDataSet.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
                    var pixelData = DicomPixelData.Create(dcmDicomDataSet, true);
                    pixelData.BitsStored = 8;
                    pixelData.SamplesPerPixel = 3;
                    pixelData.HighBit = 7;
                    pixelData.PixelRepresentation = PixelRepresentation.Unsigned;
                    pixelData.PlanarConfiguration = PlanarConfiguration.Interleaved;
                    pixelData.NumberOfFrames = 0;
                    pixelData.AddFrame(buffer);
                }

                // An empty accession number on the worklist is filled from the exam's own worklist
                // when one exists.
                if (wl != null && string.IsNullOrEmpty(wl.DICOMAccessionNumber))
                {
                    wl.DICOMAccessionNumber = exam?.Worklist?.DICOMAccessionNumber;
                }

                //Accession Number 必需要有,否则RIS无法获取CT工作列表
                dicomFile.Dataset.AddOrUpdate(DicomTag.AccessionNumber, wl?.DICOMAccessionNumber ?? dtNow.ToString(@"yyyyMMddHHmmss"));
                // Joins last and first name with "^" and trims stray carets, so a last name L with
                // no first name gives "L" rather than "L^".
                dicomFile.Dataset.AddOrUpdate(DicomTag.PatientName, Encoding.Default, string.Concat(exam.Patient?.LastName, "^", exam.Patient?.FirstName).Trim('^'));
                dicomFile.Dataset.AddOrUpdate(DicomTag.PatientBirthDate, patientBirthDate?.ToString(@"yyyyMMdd"));
                dicomFile.Dataset.AddOrUpdate(DicomTag.PatientSex, GetGender(exam.Patient?.Gender.ToString()));
                // The patient's DICOM UID is preferred, and the patient code is used when it is
                // null.
                dicomFile.Dataset.AddOrUpdate(DicomTag.PatientID, exam.Patient?.DicomPatientUid ?? exam.Patient?.Code);
                dicomFile.Dataset.AddOrUpdate(DicomTag.InstanceNumber, 1);
                if (exam.Patient?.Height != null)
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientSize, exam.Patient?.Height?.ToString());
                if (exam.Patient?.Weight != null)
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientWeight, exam.Patient?.Weight?.ToString());

                // Counts whole years by stepping the birth date forward one year at a time and
                // counting each anniversary not after now. A birth date ten years and one day back
                // gives 10, and one day short of ten years gives 9. The count is padded to the
                // DICOM age form, e.g. 10 becomes "010Y".
                if (patientBirthDate != null)
                {
                    int numYears = 0;
                    var tempDateTimeOffset = patientBirthDate.Value;
                    while (dtNow > tempDateTimeOffset)
                    {
                        tempDateTimeOffset = tempDateTimeOffset.AddYears(1);
                        if (dtNow >= tempDateTimeOffset)
                            numYears++;
                    }
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientAge, numYears.ToString().PadLeft(3, '0') + "Y");
                }

                if (!string.IsNullOrEmpty(modality))
                    dicomFile.Dataset.AddOrUpdate(DicomTag.Modality, modality);

                // A worklist study UID is reused; otherwise one is built from the org root, the
                // serial taken from the exam UID, and the exam time. For example, root "R",
                // ExamUID "AB123_x" and exam time T give "R.9123.T". The series UID appends ".1"
                // and the SOP instance UID ".11", so both depend on the study UID being unique.
                var studyInstanceUID = wl?.DICOMStudyInstanceID ?? $"{orgRootId}.{GetExamSerialNumberFromArchiveId(exam.ExamUID)}.{exam.Date?.ToString(@"yyyyMMddHHmmss")}";
                dicomFile.Dataset.AddOrUpdate(DicomTag.StudyDate, examTime?.ToString(@"yyyyMMdd"));
                dicomFile.Dataset.AddOrUpdate(DicomTag.StudyTime, examTime?.ToString(@"HHmmss"));
                dicomFile.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUID);
                dicomFile.Dataset.AddOrUpdate(DicomTag.ModalitiesInStudy, modality);
                dicomFile.Dataset.AddOrUpdate(DicomTag.ReferringPhysicianName, exam.ReferringPhysician ?? string.Empty);
                dicomFile.Dataset.AddOrUpdate(DicomTag.AssertionComments, exam.Comments ?? string.Empty);
                dicomFile.Dataset.AddOrUpdate(DicomTag.OperatorsName, Encoding.Default, exam.Operator ?? string.Empty);
                dicomFile.Dataset.AddOrUpdate(DicomTag.SeriesNumber, "1");
                dicomFile.Dataset.AddOrUpdate(DicomTag.SeriesDate, examTime?.ToString(@"yyyyMMdd"));
                dicomFile.Dataset.AddOrUpdate(DicomTag.SeriesTime, examTime?.ToString(@"HHmmss"));
                dicomFile.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, $"{studyInstanceUID}.1");
                dicomFile.Dataset.AddOrUpdate(DicomTag.Manufacturer, manufacturer ?? "Telvevan");
                dicomFile.Dataset.AddOrUpdate(DicomTag.ManufacturerModelName, manufacturerModelName);
                dicomFile.Dataset.AddOrUpdate(DicomTag.SOPClassUID, sopClassUID);
                dicomFile.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, $"{studyInstanceUID}.11");
                dicomFile.Dataset.AddOrUpdate(DicomTag.ConversionType, conversionType ?? "WSD");
                // The transfer syntax comes from DICOM.TransferSyntaxUID, and the media storage
                // UIDs repeat the SOP class and instance UIDs set in the dataset above.
                dicomFile.FileMetaInfo.TransferSyntax = DicomTransferSyntax.Parse(transferSyntaxUID);
                dicomFile.FileMetaInfo.MediaStorageSOPClassUID = DicomUID.Parse(sopClassUID);
                dicomFile.FileMetaInfo.MediaStorageSOPInstanceUID = DicomUID.Parse($"{studyInstanceUID}.11");

                var client = new DicomClient(serverIP, serverPort, false, clientAET, serverAET);
                client.NegotiateAsyncOps();
                var storeRequest = new DicomCStoreRequest(dicomFile);
                // Each C-STORE response is written to result as info; its status is only logged
                // here, not checked.
                storeRequest.OnResponseReceived += (DicomCStoreRequest rq, DicomCStoreResponse rp) =>
                    result.Info($"{rp.ToString()}");
                await client.AddRequestAsync(storeRequest);
                await client.SendAsync();
                // The dump is written only after the send completes, into a "dicom_outbound"
                // subfolder of the backup root, and is named by study UID plus a local timestamp.
                if (_workspace != null && _configuration.GetValue<bool>("DICOM.DumpOutput"))
                {
                    var dicomOutDir = _workspace.BackupRoot.CreateSubdirectory("dicom_outbound");
                    await dicomFile.SaveAsync(Path.Combine(dicomOutDir.FullName, studyInstanceUID + "_" + DateTime.Now.ToString(@"yyyyMMddHHmmss") + ".dcm"));
                }
            }
            catch (Exception exception)
            {
                result.Error("Error sending report to dicom server", exception);
                throw;
            }
        }

        /// <summary>
        /// Maps a culture name, compared case-insensitively, to a DICOM character set term; any
        /// culture not listed gets the default return.
        /// </summary>
        private static string GetDicomCultureFromApplicationCulture(CultureInfo cultureInfo)
        {
            // -----------------------------------
            // Character string encoding
            // https://dicom.nema.org/dicom/2013/output/chtml/part05/sect_6.1.html
            // http://dicomlibrary.com/dicom/character-set/
            // -----------------------------------
            switch (cultureInfo.Name.ToLower())
            {
                case "ru-ru":
                    {
                        return "ISO_IR 144";
                    }
                case "ja-jp":
                    {
                        return "ISO-2022-JP";
                     }
                case "zh-cn":
                    {
                        return "GB18030";
                    }
                default:
                    {
                        return "ISO_IR 100"; //"US_ASCII"/"ISO_IR 6";
                    }
            }
        }

        /// <summary>
        /// Takes the part of archiveId before the first underscore, finds its first run of digits
        /// and prefixes "9" by string concatenation: "AB123_x" gives "9123", and a part with no
        /// digits gives just "9". A null archiveId throws.
        /// </summary>
        public static string GetExamSerialNumberFromArchiveId(string archiveId)
        {
            Match match = Regex.Match(archiveId.Split('_')[0], @"([0-9]+)", RegexOptions.None);
            return 9 + match.Value;

        }
        /// <summary>
        /// Maps the exam's gender name to a DICOM sex code; matching is case-sensitive, so only
        /// "Male" and "Female" map to "M" and "F", and null or anything else gives "O".
        /// </summary>
        private static string GetGender(string gender)
        {
            gender = gender ?? string.Empty;
            switch (gender)
            {
                case "Male":
                    return "M";
                case "Female":
                    return "F";
                default:
                    return "O";
            }
        }
        /// <summary>
        /// The reverse of GetGender for worklist values: case is ignored, and anything but M or F
        /// becomes the Unknown name.
        /// </summary>
        private static string ParseGender(string gender)
        {
            gender = gender ?? string.Empty;
            switch (gender.ToUpper())
            {
                case "M":
                    return Gender.Male.ToString();
                case "F":
                    return Gender.Female.ToString();
                default:
                    return Gender.Unknown.ToString();
            }
        }

        /// <summary>
        /// Decodes base64 into a memory stream rewound to the start and opens it as a bitmap. The
        /// stream is left open because a bitmap read from a stream needs that stream for its
        /// lifetime. Invalid base64 throws FormatException.
        /// </summary>
        private static Bitmap GetBitmap(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            var ms = new MemoryStream();
            ms.Write(bytes, 0, bytes.Length);
            ms.Position = 0;
            return new Bitmap(ms);
        }

        /// <summary>
        /// Copies pixels row by row, left to right, as R, G, B bytes with alpha dropped, matching
        /// the interleaved 8-bit RGB layout set in SendReport. A 2 by 1 image gives 6 bytes: the
        /// first pixel's R, G, B, then the second's.
        /// </summary>
        private static byte[] GetPixels(Bitmap bitmap)
        {
            var pixels = new byte[bitmap.Width * bitmap.Height * 3];
            int iPixel = 0;
            int width = bitmap.Width;
            int height = bitmap.Height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    pixels[iPixel++] = pixel.R;
                    pixels[iPixel++] = pixel.G;
                    pixels[iPixel++] = pixel.B;
                }
            }

            return pixels;
        }
    }
}
