// Stand-in for Microsoft.Owin.StaticFiles (Katana): content types by file extension, with an editable Mappings table.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public interface IContentTypeProvider
    {
        bool TryGetContentType(string subpath, out string contentType);
    }

    public class FileExtensionContentTypeProvider : IContentTypeProvider
    {
        /// <summary>
        /// This stub maps only these 31 extensions, while Katana's default table is far larger, so
        /// a file type absent here gets no content type from this stub even where Katana would give
        /// one.
        /// </summary>
        public FileExtensionContentTypeProvider()
            : this(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".htm", "text/html" },
                { ".html", "text/html" },
                { ".css", "text/css" },
                { ".js", "application/javascript" },
                { ".txt", "text/plain" },
                { ".log", "text/plain" },
                { ".csv", "text/csv" },
                { ".xml", "text/xml" },
                { ".png", "image/png" },
                { ".jpg", "image/jpeg" },
                { ".jpeg", "image/jpeg" },
                { ".gif", "image/gif" },
                { ".bmp", "image/bmp" },
                { ".ico", "image/x-icon" },
                { ".svg", "image/svg+xml" },
                { ".tif", "image/tiff" },
                { ".tiff", "image/tiff" },
                { ".pdf", "application/pdf" },
                { ".zip", "application/x-zip-compressed" },
                { ".doc", "application/msword" },
                { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                { ".xls", "application/vnd.ms-excel" },
                { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                { ".woff", "application/font-woff" },
                { ".woff2", "font/woff2" },
                { ".ttf", "application/octet-stream" },
                { ".eot", "application/vnd.ms-fontobject" },
                { ".mp4", "video/mp4" },
                { ".mp3", "audio/mpeg" },
                { ".wav", "audio/wav" },
                { ".dcm", "application/dicom" },
            })
        {
        }

        public FileExtensionContentTypeProvider(IDictionary<string, string> mapping)
        {
            Mappings = mapping ?? throw new ArgumentNullException(nameof(mapping));
        }

        public IDictionary<string, string> Mappings { get; private set; }

        public bool TryGetContentType(string subpath, out string contentType)
        {
            var extension = Path.GetExtension(subpath ?? string.Empty);
            if (string.IsNullOrEmpty(extension))
            {
                contentType = null;
                return false;
            }
            return Mappings.TryGetValue(extension, out contentType);
        }
    }
}
