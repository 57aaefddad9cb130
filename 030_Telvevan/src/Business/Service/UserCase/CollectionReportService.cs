/*
 * Renders a report from a template URI with a single worklistUid parameter and returns its bytes
 * as PDF, JPEG or TIF. PDF is rendered in memory. The image formats are rendered to temporary
 * files through the CreateStream callback, which records each file in the instance's stream list
 * and last-path field. GetReportFormat then closes those streams, keeps the first page's bytes and
 * deletes the files. A static lock serializes rendering across all instances, while the stream
 * list and path field belong to each instance.
 */
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using RenderingResult = Telerik.Reporting.Processing.RenderingResult;

namespace Telvevan.Business.Service.UserCase
{
    public class CollectionReportService : ICollectionReportService
    {
        private List<Stream> _streams = new List<Stream>();

        /// <summary>
        /// 获取集合报告
        /// </summary>
        /// <returns>报告字节</returns>
        public byte[] GetReport(string worklistUid, string reportTemplate, double DPI, out string format, ReportPublishFormat reportPublishFormat)
        {
            // Format is reset first and then set by each case to the extension with its dot, such
            // as ".jpeg". On an exception the method returns null, and format keeps whatever value
            // the case had already set.
            format = string.Empty;
            try
            {
                UriReportSource source = this.GetScoreMedicalReportSource(worklistUid, reportTemplate);

                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();

                RenderingResult result = null;

                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        // The same DPI is used on both axes, so a DPI of 96 renders the image at
                        // 96 dots per inch horizontally and vertically.
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        string imageFile_jpeg = string.Empty;
                        return this.GetReportFormat(reportProcessor, source, deviceInfo, out imageFile_jpeg);

                    case ReportPublishFormat.TIF:
                        format = ".TIF";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        deviceInfo["OutputFormat"] = "TIF";
                        string imageFile_TIF = string.Empty;
                        return this.GetReportFormat(reportProcessor, source, deviceInfo, out imageFile_TIF);

                    case ReportPublishFormat.PDF:
                    // Any format not listed falls through to PDF. Errors reported by the renderer
                    // give null rather than partial bytes.
                    default:
                        lock (_lockObj)
                        {
                            format = ".pdf";
                            result = reportProcessor.RenderReport("PDF", source, deviceInfo);
                        }

                        if (result.HasErrors)
                        {
                            return null;
                        }
                        return result.DocumentBytes;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// 获取集合报告模板
        /// </summary>
        private UriReportSource GetScoreMedicalReportSource(string worklistUid, string reportTemplate)
        {
            UriReportSource scoreMedicalReportSource = new UriReportSource();            
            scoreMedicalReportSource.Uri = reportTemplate;
            scoreMedicalReportSource.Parameters.Add(new Telerik.Reporting.Parameter("worklistUid", worklistUid));
            return scoreMedicalReportSource;
        }
        /// <summary>
        /// 转换报告字节
        /// </summary>
        private byte[] GetReportFormat(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                // The renderer calls CreateStream for each output it writes, one file per page.
                bool ret = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStream, out docName);
                // A multi-page image gives its first page, as the JPEG publish takes page 0; the
                // other page files are deleted.
                var pagePaths = _streams.OfType<FileStream>().Select(s => s.Name).ToList();

                // Streams are closed before reading so each page file is flushed and no longer
                // held open when it is read or deleted.
                CloseStreams();
                _filePath = pagePaths.FirstOrDefault() ?? _filePath;
                pagePaths.Skip(1).Where(File.Exists).ToList().ForEach(File.Delete);

                // Bytes are returned only when the renderer reported success and the kept page
                // file exists. In every other case that file, if present, is deleted and null is
                // returned.
                if (ret && File.Exists(_filePath))
                {
                    byte[] bytes = File.ReadAllBytes(_filePath);

                    File.Delete(_filePath);

                    return bytes;
                }
                else
                {
                    if (File.Exists(_filePath))
                    {
                        File.Delete(_filePath);
                    }
                    return null;
                }
            }

        }
        string _filePath;
        /// <summary>
        /// Called by the renderer for each output. It places the file in the temp folder, named
        /// from the renderer's name, a timestamp to the second and the extension. The path becomes
        /// the current _filePath, and the stream is tracked so CloseStreams can close it.
        /// </summary>
        private Stream CreateStream(string name, string extension, System.Text.Encoding encoding, string mimeType)
        {
            string filePath = Path.GetTempPath();

            _filePath = Path.Combine(filePath, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);

            FileStream fs = new FileStream(_filePath, FileMode.Create);
            this._streams.Add(fs);
            return fs;
        }

        private void CloseStreams()
        {
            foreach (Stream stream in this._streams)
            {
                stream.Close();
            }
            // Clearing the list keeps closed streams from one render out of the next render's page
            // list.
            this._streams.Clear();
        }

        /// <summary>
        /// Static, so every instance in the process renders one report at a time.
        /// </summary>
        private static readonly object _lockObj = new object();

    }
}
