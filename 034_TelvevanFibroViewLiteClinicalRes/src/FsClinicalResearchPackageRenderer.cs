/*
 * Exports a ClinicalStudy as a zip archive holding one JPEG per exam, filed in a folder named
 * after its subject's code. Each image is rendered by Telerik Reporting from the configured
 * "ReportTemplate" with the exam's UID as parameter. Render never throws: failures are stored in
 * context.Error, and progress is reported per subject.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using System;
using System.Threading.Tasks;



namespace Telvevan.FibroViewLite.ClinicalResearch
{
    /// <summary>
    /// velmetec clinical detail report renderer
    /// </summary>
    public class FsClinicalResearchPackageRenderer : IReportRenderer
    {
        private const string id= "FsClinicalResearchPackage";
        private IServiceContainer _container;
        public FsClinicalResearchPackageRenderer(IServiceContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Export all subject's exam to zip package
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Render(RendererContext context)
        {
            try
            {
                if (context.Data != null && context.Data is Core.Data.ClinicalStudy)
                {
                    Core.Data.ClinicalStudy study = (Core.Data.ClinicalStudy)context.Data;
                    // ExportInternal is synchronous and Render awaits nothing, so the whole export
                    // runs on the caller's thread before the task returns.
                    ExportInternal(context.Output, study, context);
                }
                else
                    context.Error = new Exception("ClinicalStudy not found!");
            }
            catch(Exception ex)
            {
                context.Error = ex;
            }
        }

        internal static void ExportInternal(System.IO.Stream output, Core.Data.ClinicalStudy study, RendererContext context)
        {
            // The count is of subjects, not exams, and progress below is scaled by it. With no
            // subjects the loop never runs, so no division by zero occurs.
            int examCount = study.Subjects.Count;
            int currentIdx = 1;
            // leaveOpen is true, so the caller's output stream stays usable after the archive is
            // disposed and its directory written.
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                foreach (var subject in study.Subjects)
                {
                    foreach (var exam in subject.Exams)
                    {
                        var zipArchiveEntry = archive.CreateEntry($"{subject.Code}/{exam.Code}.jpg", System.IO.Compression.CompressionLevel.Optimal);
                        using (var fileStream = zipArchiveEntry.Open())
                        {
                            using (var w = new System.IO.BinaryWriter(fileStream))
                            {
                                var reportSource = new Telerik.Reporting.UriReportSource()
                                {
                                    Uri = context.Configuration.GetStringValue(KeyPath.Parse("ReportTemplate")),
                                };
                                reportSource.Parameters.Add("ExamUid", exam.ExamUID);
                                Telerik.Reporting.Processing.ReportProcessor reportProcessor = new Telerik.Reporting.Processing.ReportProcessor();
                                System.Collections.Hashtable deviceInfo = new System.Collections.Hashtable();
                                deviceInfo["OutputFormat"] = "JPEG";
                                Telerik.Reporting.Processing.RenderingResult result = reportProcessor.RenderReport("IMAGE", reportSource, deviceInfo);
                                // A failed render stores its first error and skips the write,
                                // which leaves that entry empty; later exams still render, and
                                // context.Error keeps the most recent failure.
                                if (result.HasErrors)
                                {
                                    context.Error = result.Errors[0];
                                    continue;
                                }
                                w.Write(result.DocumentBytes);
                            }
                        }
                    }
                    // The post-increment tests the old index, so this fires after subjects 1, 6,
                    // 11 and so on, with the index already one ahead. With 10 subjects, subject 1
                    // gives 2*100/10=20. Integer division runs before Math.Ceiling, and one
                    // subject gives 200, which is capped to 100.
                    if (currentIdx++ % 5 == 1)
                    {
                        int progress = (int)(Math.Ceiling((double)((currentIdx * 100) / examCount)));
                        context.ReportProgress(progress >= 100 ? 100 : progress);
                    }
                }
            }
            context.ReportProgress(100);
        }
        public bool IsSupport(Type type)
        {
            // Only the type name is compared, so any type named ClinicalStudy matches, whatever
            // its namespace.
            if (type.Name == typeof(Core.Data.ClinicalStudy).Name)
                return true;
            return false;
        }
    }
}
