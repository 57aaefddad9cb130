/*
 * When an exam arrives, this plugin writes that exam's report into a configured folder as a JPEG
 * image, as XML, as JSON, or as any mix of these. OnExecute reads the configuration flags, checks
 * the output path and the exam code, and makes sure the target file stays inside the output
 * folder. It then creates the folder and calls each enabled exporter in turn. The XML and JSON
 * exporters flatten the exam into ExamBasic through ToExamBasic, and the image exporter renders a
 * Telerik report template. Each exporter catches and logs its own failure and returns a bool that
 * OnExecute ignores, so one failing format does not stop the others.
 */
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Plugin;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using System.IO;
using System.Collections;
using System.Globalization;

namespace AutoExportPlugin
{
    public class Plugin : IPlugin, IPluginMetaDataProvider
    {
        /// <summary>
        /// A new metadata object is built on each access. It binds the plugin to the ExamArrived
        /// event with order 200 and places it behind the AutoExport ACL entry.
        /// </summary>
        public static PluginMetaData Meta => new PluginMetaData
        {
            ID = "AutoExport",
            Description = "auto export exam report on exam arrival",
            Enabled = true,
            EventType = PluginEventType.ExamArrived,
            Order = 200,
            Acl = AclEnum.AutoExport
        };

        public PluginMetaData Get()
        {
            return Meta;
        }

        public async Task OnExecute(PluginContext context, Action<object> callback)
        {
            context.Log.Info($"Start execute AutoExportPlugin");
            var ioc = context.Container;
            if (context?.Exam != null)
            {
                var config = ioc.Resolve<IConfiguration>();
                var autoExportConfigImage = config.GetValue<bool>("Plugin.AutoExport.ExportImage");
                var autoExportConfigXml = config.GetValue<bool>("Plugin.AutoExport.ExportXml");
                var autoExportConfigJson = config.GetValue<bool>("Plugin.AutoExport.ExportJson");
                var autoExportConfigOutput = config.GetStringValue("Plugin.AutoExport.Output");
                var autoExportCreateSubFolder = config.GetValue<bool>("Plugin.AutoExport.CreateSubFolder");

                context.Log.Debug($"AutoExportPlugin is configurated as ExportImage={autoExportConfigImage}, ExportXml={autoExportConfigXml}, ExportJson={autoExportConfigJson}");
                // If no format flag is set, the method returns early without invoking the
                // callback.
                var any = autoExportConfigImage || autoExportConfigJson || autoExportConfigXml;
                if (!any)
                {
                    context.Log.Info($"AutoExport, no any format enabled, skip AutoExport.");
                    return;
                }
                // A missing output path is reported to the caller as a message through the
                // callback, and nothing is exported.
                if (string.IsNullOrEmpty(autoExportConfigOutput) && any)
                {
                    callback?.Invoke("未设置导出路径, 跳过自动导出报告.");
                    return;
                }
                var exam = context.Exam;
                // With CreateSubFolder on, files go into a yyyyMMdd-named subfolder of the output
                // path. The name comes from the exam date, or from the current local time when the
                // exam has no date.
                var output = autoExportCreateSubFolder 
                    ? Path.Combine(autoExportConfigOutput, $"{exam.Date ?? DateTime.Now:yyyyMMdd}") 
                    : autoExportConfigOutput;

                // The trimmed exam code is the base filename shared by all formats, so one exam
                // yields files such as code.jpg, code.xml and code.json.
                var examFilename = exam.Code?.Trim();
                if (string.IsNullOrEmpty(examFilename))
                {
                    context.Log.Info($"AutoExport, exam Code (as filename) is null or empty, skip AutoExport.");
                    return;
                }

                {
                    var aeOutput = Path.Combine(output, examFilename);
                    // The exam code could hold separators, "..", or a rooted path that makes
                    // Path.Combine resolve outside the output folder. Export goes ahead only when
                    // the combined path lands strictly inside that folder.
                    if (!IsInsideFolder(output, aeOutput))
                    {
                        context.Log.Info($"AutoExport, exam Code (as filename) does not resolve to a file in the output folder, skip AutoExport.");
                        return;
                    }
                    //ensure the output directory exist
                    context.Workspace.EnsureDirectory(output);
                    // The three formats are written one after another. Each call overwrites any
                    // existing file with the same name.
                    if (autoExportConfigImage)
                    {
                        var reportOutput = aeOutput + ".jpg";
                        var reportTemplate = config.GetStringValue("ReportTemplate");
                        TryExportReportAsImage(context, reportOutput, reportTemplate);
                    }
                    if (autoExportConfigXml)
                    {
                        var reportOutput = aeOutput + ".xml";
                        TryExportReportAsXml(context, reportOutput);
                    }
                    if (autoExportConfigJson)
                    {
                        var reportOutput = aeOutput + ".json";
                        TryExportReportAsJson(context, reportOutput);
                    }
                }
                // Null is sent to the callback once every enabled format has been attempted,
                // whether or not each export succeeded.
                callback?.Invoke(null);
            }
            else
            {
                context.Log.Info($"AutoExport, context.Exam is null, skip AutoExport.");
            }
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and a trailing separator is added to the
        /// root so a sibling folder cannot match by prefix. For example, root "/data/out/" accepts
        /// "/data/out/A1" but rejects "/data/out2/A1". The length check rejects a path that
        /// resolves to the folder itself, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Last name and first name are joined with no separator, Gender becomes its ToString text
        /// or null, and the remaining fields are copied as they are.
        /// </summary>
        private ExamBasic ToExamBasic(Exam exam)
        {
            return new ExamBasic
            {
                UID = exam.ExamUID,
                Name = exam.LastName + exam.FirstName,
                BirthDate = exam.DateOfBirth,
                Gender = exam.Gender?.ToString(),
                Code = exam.Code,
                ReferringPhysician = exam.ReferringPhysician,
                Date = exam.Date,
                StiffnessMedian = exam.StiffnessMedian,
                StiffnessIQR = exam.StiffnessIQR,
                CAPMedian = exam.CAPMedian,
                CAPIQR = exam.CAPIQR,
                NumberOfMeasureTotal = exam.NumberOfMeasureTotal,
                NumberOfMeasureValid = exam.NumberOfMeasureValid,
                Comments = exam.Comments,
                Operator = exam.Operator,
                Indication = exam.Indication,
                Institution = exam.InstitutionName
            };
        }

        private bool TryExportReportAsJson(PluginContext context, string reportOutput)
        {
            try
            {
                context.Log.Info("AutoExport: start to build and export report as JSON.");
                var basicExam = ToExamBasic(context.Exam);
                // Date is written once as a DateTimeOffset, because DateXml is marked JsonIgnore.
                var json = JsonConvert.SerializeObject(basicExam, Formatting.Indented);
                // WriteAllText replaces any existing file at this path.
                File.WriteAllText(reportOutput, json);
                context.Log.Info($"AutoExport: export JSON report successfully to {reportOutput}");
                return true;
            }
            catch (Exception ex)
            {
                context.Log.Error($"AutoExport: error export JSON report", ex);
            }
            return false;
        }

        private bool TryExportReportAsXml(PluginContext context, string reportOutput)
        {
            try
            {
                context.Log.Info("AutoExport: start to build and export report as XML.");
                var basicExam = ToExamBasic(context.Exam);
                // With append set to false, the StreamWriter truncates any existing file and
                // writes UTF-8. The using block closes the file before the success log.
                using (System.IO.TextWriter writer = new System.IO.StreamWriter(reportOutput, false, System.Text.Encoding.UTF8))
                {
                    var xs = new System.Xml.Serialization.XmlSerializer(typeof(ExamBasic));
                    xs.Serialize(writer, basicExam);
                }
                context.Log.Info($"AutoExport: export XML report successfully to {reportOutput}");
                return true;
            }
            catch (Exception ex)
            {
                context.Log.Error($"AutoExport: error export XML report", ex);
            }
            return false;
        }

        private static bool TryExportReportAsImage(PluginContext context, string reportOutput, string reportTemplate)
        {
            try
            {
                context.Log.Info("AutoExport: start to build exam report and export as IMAGE.");
                UriReportSource uriReportSource = new UriReportSource();
                uriReportSource.Uri = reportTemplate;
                // The template receives only the exam UID, passed through its ExamUid parameter,
                // so it must load the exam data from that value itself.
                uriReportSource.Parameters.Add(new Parameter("ExamUid", context.Exam.ExamUID));
                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();
                // The IMAGE rendering extension is asked for JPEG output, which matches the .jpg
                // extension chosen in OnExecute.
                deviceInfo["OutputFormat"] = "JPEG";

                RenderingResult result = reportProcessor.RenderReport("IMAGE", uriReportSource, deviceInfo);
                // When rendering reports errors, they are logged, false is returned, and no file
                // is written.
                if (result.HasErrors)
                {
                    context.Log.Error(result.Errors);
                    return false;
                }
                File.WriteAllBytes(reportOutput, result.DocumentBytes);
                context.Log.Info($"AutoExport: export IMAGE report successfully to {reportOutput}");
                return true;
            }
            catch (Exception ex)
            {
                context.Log.Error($"AutoExport: error export IMAGE report", ex);
            }
            return false;
        }
    }

    /// <summary>
    /// A flat exam record serialized by both XmlSerializer and Json.NET. XmlSerializer needs a
    /// public parameterless constructor and public read-write properties.
    /// </summary>
    public class ExamBasic
    {
        public string UID { get; set; }
        public string Name { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Gender { get; set; }
        public string Code { get; set; } // 导出文件名应该使用这个
        public string ReferringPhysician { get; set; }
        /// <summary>
        /// In XML, the DateTimeOffset Date is left out and the string DateXml is written in its
        /// place under the element name Date. JSON does the reverse, so each format carries exactly
        /// one Date field.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DateTimeOffset? Date { get; set; }
        [JsonIgnore]
        [System.Xml.Serialization.XmlElement("Date", IsNullable = true)]
        public string DateXml
        {
            // The round-trip "o" format keeps the offset, for example "…T10:15:00.0000000+08:00".
            // A null Date gives null, which is written as a nil element because IsNullable is
            // true. The setter parses the string back with the invariant culture and maps an empty
            // or null string to a null Date.
            get => Date?.ToString("o", CultureInfo.InvariantCulture);
            set => Date = string.IsNullOrEmpty(value) ? (DateTimeOffset?)null : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        }
        public double? StiffnessMedian { get; set; }
        public double? StiffnessIQR { get; set; }
        public double? CAPMedian { get; set; }
        public double? CAPIQR { get; set; }
        public int? NumberOfMeasureTotal { get; set; }
        public int? NumberOfMeasureValid { get; set; }
        public string Institution { get; set; }

        public string Comments { get; set; }
        public string Operator { get; set; }
        public string Indication { get; set; }
    }
}
