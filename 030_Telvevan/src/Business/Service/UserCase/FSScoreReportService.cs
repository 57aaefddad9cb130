/*
 * Builds report sources from a template URI and one or two named parameters, then renders them to
 * PDF, JPEG or TIF bytes, or to one JPEG per page, logging failures. The public async methods
 * yield once and then render synchronously, and single-document results pass through a wrapper
 * that renders up to three times. Image pages are written by the CreateStreamImages callback to
 * temp files, whose paths gather in _fileImagesPath and whose streams gather in _streams; the
 * caller closes, reads and deletes them. A static lock serializes rendering across instances, and
 * the image helpers depend on it because they share those lists and _filePath.
 */
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using RenderingResult = Telerik.Reporting.Processing.RenderingResult;

namespace Telvevan.Business.Service.UserCase
{
    public class FSScoreReportService : IFSScoreReportService
    {
        private List<Stream> _streams = new List<Stream>();
        private List<string> _fileImagesPath = new List<string>();

        private readonly ILogger _log;

        public FSScoreReportService(IServiceContainer container)
        {
            _log = container.Resolve<ILogger>();
            // Trace.Listeners is a static collection, so this removes every
            // System.Diagnostics.Trace listener in the process, not just this service's, each time
            // an instance is constructed.
            System.Diagnostics.Trace.Listeners.Clear();
        }
        public async Task<KeyValuePair<string, byte[]>> GetFSScoreReport(string worklistUid, string recordID, string reportTemplate, double DPI, ReportPublishFormat reportPublishFormat)
        {
            string format = String.Empty;
            try
            {
                UriReportSource source = this.GetScoreMedicalReportSource(worklistUid, recordID, reportTemplate);

                // The delay completes asynchronously, so with ConfigureAwait(false) the
                // synchronous rendering below continues on a thread-pool thread instead of inside
                // the caller's synchronous part.
                await Task.Delay(1).ConfigureAwait(false);
                var bytes = GetReportByte(source, DPI, out format, reportPublishFormat);
                return new KeyValuePair<string, byte[]>(format, bytes);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // On failure the key still carries any extension already chosen, paired with null
                // bytes, so callers must check the value rather than the key.
                return new KeyValuePair<string, byte[]>(format, null);
            }
        }
        public async Task<KeyValuePair<string, List<byte[]>>> GetFSScoreReportImages(string worklistUid, string recordID, string reportTemplate, double DPI, ReportPublishFormat reportPublishFormat)
        {
            string format = String.Empty;
            try
            {
                UriReportSource source = this.GetScoreMedicalReportSource(worklistUid, recordID, reportTemplate);

                await Task.Delay(1).ConfigureAwait(false);
                var bytes = GetScoreReportImages(source, DPI, out format, reportPublishFormat);
                return new KeyValuePair<string, List<byte[]>>(format, bytes);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValuePair<string, List<byte[]>>(format, null);
            }
        }

        public async Task<KeyValuePair<string, byte[]>> GetFSReport(string examUid, string reportTemplate, double DPI, ReportPublishFormat reportPublishFormat)
        {
            string format = String.Empty;
            try
            {
                // Binds ExamUid instead of worklistUid and recordID. Otherwise it follows the same
                // yield, retry and failure path as GetFSScoreReport.
                UriReportSource source = this.GetFSReportSource(examUid, reportTemplate);

                await Task.Delay(1).ConfigureAwait(false);
                var bytes = GetReportByte(source, DPI, out format, reportPublishFormat);
                return new KeyValuePair<string, byte[]>(format, bytes);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return new KeyValuePair<string, byte[]>(format, null);
            }
        }

        /// <summary>
        /// 获取单次检查报告
        /// </summary>
        /// <returns>报告字节</returns>
        public byte[] GetScoreReport(string recordID, string reportTemplate, double DPI, out string format, ReportPublishFormat reportPublishFormat)
        {
            format = string.Empty;
            try
            {
                UriReportSource source = this.GetScoreReportSource(recordID, reportTemplate);

                // Uses the same retry wrapper, but runs synchronously on the caller's thread and
                // returns the extension through format.
                return GetReportByte(source, DPI, out format, reportPublishFormat);
            }
            catch(Exception ex)
            {
                _log.Error(ex);
                return null;
            }

        }

        byte[] GetReportByte(UriReportSource source, double DPI, out string format, ReportPublishFormat reportPublishFormat)
        {
            // Makes the first render plus up to two retries, and bytes that are null or shorter
            // than 10 count as a failure. For example, if the first attempt returns null and the
            // second returns 4 bytes, a third attempt runs. Its result is returned whatever its
            // length, with retryCount ending at 0.
            int retryCount = 2;
            format = "";
            var bytes = GetReportByteCore(source, DPI, out format, reportPublishFormat);
            while ((bytes == null || bytes.Length < 10) && retryCount > 0)
            {
                bytes = GetReportByteCore(source, DPI, out format, reportPublishFormat);
                retryCount--;
                // The logged count is the number of retries left after this attempt, so the first
                // retry logs 1 and the second logs 0.
                _log.Info(string.Format("Get Report Bytes Retry {0}, Length {1}", retryCount, bytes?.Length));
            }

            return bytes;
        }

        /// <summary>
        /// Only JPEG is handled here. Every other format leaves format empty and returns null, as
        /// does any exception.
        /// </summary>
        private List<byte[]> GetScoreReportImages(UriReportSource source, double DPI, out string format, ReportPublishFormat reportPublishFormat)
        {
            format = string.Empty;
            try
            {
                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();

                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
                        deviceInfo["DpiX"] = DPI;
                        deviceInfo["DpiY"] = DPI;
                        string imageFile_jpeg = string.Empty;
                        return GetReportFormatImages(reportProcessor, source, deviceInfo, out imageFile_jpeg);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return null;
            }
            return null;
        }

        private List<byte[]> GetReportFormatImages(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            lock (_lockObj)
            {
                // Cleared before rendering because CreateStreamImages appends one path per page
                // and GetReportFormat uses the same list.
                _fileImagesPath.Clear();
                bool ret = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStreamImages, out docName);

                CloseStreams();

                var lstBytes = new List<byte[]>();

                // Pages come back in the order the renderer created their files, and each file is
                // deleted once read. The first missing file, or the first file when rendering
                // reported failure, ends the loop with null and discards the pages already read.
                foreach (var filePath in _fileImagesPath)
                {
                    if (ret && File.Exists(filePath))
                    {
                        byte[] bytes = File.ReadAllBytes(filePath);
                        lstBytes.Add(bytes);
                        File.Delete(filePath);
                    }
                    else
                    {
                        _log.Error($"Publish jepg report failed.");
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        return null;
                    }
                }
                return lstBytes;
            }
        }

        private byte[] GetReportByteCore(UriReportSource source, double DPI, out string format, ReportPublishFormat reportPublishFormat)
        {
            RenderingResult result = null;
            // The lock covers the processor setup and both render paths. GetReportFormat takes no
            // lock of its own and relies on being called inside this one.
            lock (_lockObj)
            {
                ReportProcessor reportProcessor = new ReportProcessor();
                Hashtable deviceInfo = new Hashtable();

                switch (reportPublishFormat)
                {
                    case ReportPublishFormat.JPEG:
                        format = ".jpeg";
                        deviceInfo["OutputFormat"] = "jpeg";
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
                    default:
                        format = ".pdf";
                        // PDF is rendered in memory and checked after the lock is released. Any
                        // unlisted format is treated as PDF.
                        result = reportProcessor.RenderReport("PDF", source, deviceInfo);
                        break;
                }
            }
            // Each renderer error is logged and null is returned, which makes GetReportByte try
            // again.
            if (result == null || result.HasErrors)
            {
                foreach (var err in result.Errors)
                {
                    _log.Error("Get Report Bytes Fail", err);
                }
                return null;
            }
            return result.DocumentBytes;
        }
        private byte[] GetReportFormat(ReportProcessor reportProcessor, UriReportSource source, Hashtable deviceInfo, out string docName)
        {
            _fileImagesPath.Clear();
            bool ret = reportProcessor.RenderReport("IMAGE", source, deviceInfo, CreateStreamImages, out docName);

            CloseStreams();

            // A multi-page image gives its first page, as the JPEG publish takes page 0; the other
            // page files are deleted.
            _filePath = _fileImagesPath.Count > 0 ? _fileImagesPath[0] : _filePath;
            foreach (var pagePath in _fileImagesPath)
            {
                if (pagePath != _filePath && File.Exists(pagePath))
                {
                    File.Delete(pagePath);
                }
            }
            // Cleared again after pruning so the list no longer names files that have been
            // deleted.
            _fileImagesPath.Clear();

            // Returns the first page's bytes only when rendering succeeded and its file exists.
            // Otherwise any file left at _filePath is deleted and null is returned, which
            // GetReportByte counts as a failed attempt.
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

        string _filePath;
        /// <summary>
        /// Uses the same temp-folder naming as CreateStreamImages, name_yyyyMMddHHmmss.extension,
        /// but records no page path.
        /// </summary>
        private Stream CreateStream(string name, string extension, System.Text.Encoding encoding, string mimeType)
        {
            string filePath = Path.GetTempPath();

            _filePath = Path.Combine(filePath, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);

            FileStream fs = new FileStream(_filePath, FileMode.Create);
            this._streams.Add(fs);
            return fs;
        }

        private Stream CreateStreamImages(string name, string extension, System.Text.Encoding encoding, string mimeType)
        {
            string filePath = Path.GetTempPath();

            // The timestamp has one-second resolution, and _filePath ends up holding the path of
            // the last page created.
            _filePath = Path.Combine(filePath, name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + extension);
            _fileImagesPath.Add(_filePath);
            FileStream fs = new FileStream(_filePath, FileMode.Create);

            this._streams.Add(fs);
            return fs;
        }

        /// <summary>
        /// Closing flushes each page file to disk. Clearing the list keeps one render's streams out
        /// of the next.
        /// </summary>
        private void CloseStreams()
        {
            foreach (Stream stream in this._streams)
            {
                stream.Close();
            }
            this._streams.Clear();
        }
        
        /// <summary>
        /// Parameters are bound to the report by name, so worklistUid and recordID must match the
        /// names the template declares.
        /// </summary>
        private UriReportSource GetScoreMedicalReportSource(string worklistUid, string recordID, string reportTemplate)
        {
            var scoreMedicalReportSource = new UriReportSource();
            scoreMedicalReportSource.Uri = reportTemplate;
            scoreMedicalReportSource.Parameters.Add(new Telerik.Reporting.Parameter("worklistUid", worklistUid));
            scoreMedicalReportSource.Parameters.Add(new Telerik.Reporting.Parameter("recordID", recordID));
            return scoreMedicalReportSource;
        }

        private UriReportSource GetFSReportSource(string examUid, string reportTemplate)
        {
            var reportSource = new UriReportSource();
            reportSource.Uri = reportTemplate;
            reportSource.Parameters.Add(new Telerik.Reporting.Parameter("ExamUid", examUid));
            return reportSource;
        }

        private UriReportSource GetScoreReportSource(string recordID, string reportTemplate)
        {
            var scoreReportSource = new UriReportSource();
            scoreReportSource.Uri = reportTemplate;
            scoreReportSource.Parameters.Add(new Telerik.Reporting.Parameter("recordID", recordID));
            return scoreReportSource;
        }

        /// <summary>
        /// Static, so rendering is serialized across every instance in the process.
        /// </summary>
        private static readonly object _lockObj = new object();
    }
}
