// Stand-in for Telerik.Reporting (not served by any registry): ReportProcessor renders a report source into a
// plain document that lists the report's name, its parameters and its data source's fields: a PDF for "PDF",
// page images (System.Drawing) for "IMAGE" in the deviceInfo OutputFormat (jpeg, TIF, png, bmp, gif); PrintReport
// prints those pages through System.Drawing.Printing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telerik.Reporting.Processing
{
    /// <summary>Called by the renderer for each document (or page image) it writes.</summary>
    public delegate Stream CreateStream(string name, string extension, Encoding encoding, string mimeType);

    public class RenderingResult
    {
        public bool HasErrors => Errors != null && Errors.Length > 0;

        public Exception[] Errors { get; internal set; } = new Exception[0];

        public byte[] DocumentBytes { get; internal set; }

        public string DocumentName { get; internal set; }

        public string Extension { get; internal set; }

        public string MimeType { get; internal set; }

        public Encoding Encoding { get; internal set; }
    }

    public class ReportProcessor
    {
        /// <summary>Renders the whole document into memory.</summary>
        public RenderingResult RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo)
        {
            var result = new RenderingResult();
            try
            {
                var document = ReportDocumentText.From(reportSource);
                var pages = Render(format, document, deviceInfo, out var extension, out var mimeType);
                result.DocumentName = document.Title;
                result.Extension = extension;
                result.MimeType = mimeType;
                result.DocumentBytes = pages.Count == 1 || !IsImage(format) ? pages[0] : ImageRenderer.Combine(pages, deviceInfo);
            }
            catch (Exception ex)
            {
                result.Errors = new[] { ex };
            }
            return result;
        }

        /// <summary>Renders into streams from the callback: one for a PDF, one per page for images
        /// (one multi-page file for TIFF). Returns false when rendering fails.</summary>
        public bool RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo, CreateStream createStreamCallback, out string documentName)
        {
            documentName = null;
            if (createStreamCallback == null)
                throw new ArgumentNullException(nameof(createStreamCallback));
            try
            {
                var document = ReportDocumentText.From(reportSource);
                documentName = document.Title;
                var pages = Render(format, document, deviceInfo, out var extension, out var mimeType);
                if (IsImage(format) && ImageRenderer.IsTiff(deviceInfo))
                    pages = new List<byte[]> { ImageRenderer.Combine(pages, deviceInfo) };
                for (int i = 0; i < pages.Count; i++)
                {
                    var name = pages.Count == 1 ? documentName : documentName + "_" + (i + 1);
                    var stream = createStreamCallback(name, extension, null, mimeType);
                    stream.Write(pages[i], 0, pages[i].Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The print controller PrintReport uses (the System.Drawing default when null).</summary>
        public System.Drawing.Printing.PrintController PrintController { get; set; }

        /// <summary>Prints the rendered pages (as IMAGE renders them) on the printer of the settings.</summary>
        public void PrintReport(ReportSource reportSource, System.Drawing.Printing.PrinterSettings printerSettings)
        {
            var document = ReportDocumentText.From(reportSource);
            var deviceInfo = new Hashtable { ["OutputFormat"] = "png" };
            var pages = ImageRenderer.Render(document, deviceInfo, out _, out _);
            int next = 0;
            using (var print = new System.Drawing.Printing.PrintDocument { DocumentName = document.Title })
            {
                if (printerSettings != null)
                    print.PrinterSettings = printerSettings;
                if (PrintController != null)
                    print.PrintController = PrintController;
                print.PrintPage += (sender, e) =>
                {
                    using (var image = System.Drawing.Image.FromStream(new MemoryStream(pages[next])))
                        e.Graphics.DrawImage(image, e.PageBounds);
                    e.HasMorePages = ++next < pages.Count;
                };
                print.Print();
            }
        }

        static bool IsImage(string format) => string.Equals(format, "IMAGE", StringComparison.OrdinalIgnoreCase);

        static List<byte[]> Render(string format, ReportDocumentText document, Hashtable deviceInfo, out string extension, out string mimeType)
        {
            if (string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
            {
                extension = "pdf";
                mimeType = "application/pdf";
                return new List<byte[]> { PdfRenderer.Render(document) };
            }
            if (IsImage(format))
                return ImageRenderer.Render(document, deviceInfo ?? new Hashtable(), out extension, out mimeType);
            // Only PDF and IMAGE are rendered here. Telerik Reporting also renders formats such as
            // XLSX, DOCX and CSV. In this stub those throw, so the first RenderReport records the
            // exception in Errors and the callback RenderReport returns false.
            throw new NotSupportedException("Rendering format not supported by this renderer: " + format);
        }
    }

    /// <summary>The text the renderers lay out: title, parameters and the data source's fields.</summary>
    internal class ReportDocumentText
    {
        public string Title { get; private set; }

        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// The stub renders only this listing: the source's name, its parameter values and the
        /// public properties of an instance report's DataSource. Telerik's ReportProcessor
        /// processes the report definition and renders its laid-out items.
        /// </summary>
        public static ReportDocumentText From(ReportSource source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            var doc = new ReportDocumentText();
            object data = null;
            if (source is UriReportSource uri)
            {
                if (string.IsNullOrWhiteSpace(uri.Uri))
                    throw new ArgumentException("UriReportSource.Uri is empty");
                doc.Title = Path.GetFileNameWithoutExtension(uri.Uri);
                doc.Lines.Add("Report: " + doc.Title);
                doc.Lines.Add("Template: " + uri.Uri + (File.Exists(uri.Uri) ? $" ({new FileInfo(uri.Uri).Length} bytes)" : " (not found)"));
            }
            else if (source is InstanceReportSource instance)
            {
                var report = instance.ReportDocument ?? throw new ArgumentException("InstanceReportSource.ReportDocument is null");
                doc.Title = report.GetType().Name;
                doc.Lines.Add("Report: " + doc.Title);
                data = report.GetType().GetProperty("DataSource")?.GetValue(report);
            }
            else
            {
                doc.Title = source.GetType().Name;
                doc.Lines.Add("Report: " + doc.Title);
            }
            doc.Lines.Add("Rendered: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            doc.Lines.Add("");
            doc.Lines.Add("Parameters:");
            foreach (var p in source.Parameters)
                doc.Lines.Add("  " + p.Name + " = " + Format(p.Value));
            if (data != null)
            {
                doc.Lines.Add("");
                doc.Lines.Add("Data:");
                if (data is IEnumerable items && !(data is string))
                {
                    int n = 0;
                    foreach (var item in items)
                    {
                        doc.Lines.Add($"  [{++n}]");
                        AddFields(doc.Lines, item, "    ");
                    }
                }
                else
                {
                    AddFields(doc.Lines, data, "  ");
                }
            }
            return doc;
        }

        static void AddFields(List<string> lines, object item, string indent)
        {
            if (item == null || item.GetType().IsPrimitive || item is string || item is DateTime)
            {
                lines.Add(indent + Format(item));
                return;
            }
            foreach (var prop in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                object value;
                try { value = prop.GetValue(item); }
                catch (Exception ex) { value = "<" + ex.GetBaseException().Message + ">"; }
                lines.Add(indent + prop.Name + " = " + Format(value));
            }
        }

        static string Format(object value)
        {
            if (value == null)
                return "";
            if (value is IFormattable f)
                return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is IEnumerable e && !(value is string))
                return string.Join(", ", e.Cast<object>().Select(Format));
            return value.ToString();
        }
    }
}
