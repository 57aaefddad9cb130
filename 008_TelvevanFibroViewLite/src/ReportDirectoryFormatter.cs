/*
 * Renders an OWIN static-files directory listing as an HTML page built from a template file. The
 * constructor loads the template once. Each request then fills three placeholders: the UI
 * language, a breadcrumb list derived from the request path, and a table of entries sorted newest
 * first. HEAD requests receive only the content type, with no body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles.DirectoryFormatters;

namespace Telvevan.FibroViewLite
{
    /// <summary>
    /// Provide report directory content interface
    /// Modified from <see cref="DefaultDirectoryFormatter"/>
    /// </summary>
    internal class ReportDirectoryFormatter : IDirectoryFormatter
    {
        /// <summary>
        /// Template text read once and shared by every request. Placeholders are substituted into a
        /// new string each time, so this field is never modified.
        /// </summary>
        private readonly string _template;

        public ReportDirectoryFormatter()
        {
            // The path is relative to the process working directory, so construction throws if the
            // file is not found there.
            _template = File.ReadAllText("WebContents/report/index.html");
        }

        /// <summary>
        /// Write the directory contents to the response as an HTML page
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="contents">The directory contents to be written.</param>
        /// <returns></returns>
        public async Task GenerateContentAsync(IOwinContext context, IEnumerable<IFileInfo> contents)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (contents == null)
            {
                throw new ArgumentNullException("contents");
            }

            context.Response.ContentType = "text/html;charset=UTF-8";

            if (string.Equals(context.Request.Method, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var breadCrumbs = BuildBreadCrumbs(context.Request.Path);
            // Sorting by LastModified descending puts the most recent reports at the top of the
            // table.
            var reports = BuildReportsTable(contents?.OrderByDescending(c=>c.LastModified));

            // An empty directory makes BuildReportsTable return null. string.Replace with a null
            // replacement simply removes the %Reports% placeholder, which leaves an empty table
            // body.
            var parsedReport = _template
                .Replace("%Language%", language)
                .Replace("%BreadCrumbs%", breadCrumbs)
                .Replace("%Reports%", reports);

            await context.Response.WriteAsync(parsedReport);
        }

        /// <summary>
        /// Parse request path to GUID based link
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string BuildBreadCrumbs(PathString path)
        {
            // ToUriComponent yields the escaped path. Splitting on '/' and dropping empty entries
            // turns "/reports/123/" into ["reports", "123"].
            var components = path.ToUriComponent().Split(new[]{'/'}, StringSplitOptions.RemoveEmptyEntries);
            var builder = new StringBuilder();

            for (var i = 0; i< components.Length; i++)
            {
                var item = components[i];

                if (i == components.Length - 1)
                {
                    builder.AppendLine("<li class='breadcrumb-item active'>" + HtmlEncode(item) + "</li>");
                }
                else
                {
                    // Every segment except the last becomes a link to that single segment at the
                    // site root. For ["reports", "123"], "reports" links to "/reports", and "123"
                    // is shown as the active crumb.
                    builder.AppendLine("<li class='breadcrumb-item'><a href='/" + HtmlEncode(item) + "'>" + HtmlEncode(item) + "</a></li>");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Parse content to HTML formatted link
        /// </summary>
        /// <param name="contents"></param>
        /// <returns></returns>
        private string BuildReportsTable(IEnumerable<IFileInfo> contents)
        {
            // Count() runs the deferred sort once to test for emptiness, and the foreach below
            // enumerates it again.
            if (contents == null || contents.Count() <= 0)
            {
                return null;
            }
            var builder = new StringBuilder();

            foreach (var file in contents)
            {
                // Directories get a trailing slash in both the href and the text, and use a header
                // cell. Files get a data cell whose data-url attribute carries the name.
                if (file.IsDirectory)
                {
                    builder.AppendLine("<tr class='dir'>");
                    builder.AppendLine("<th scope='row'><a href='" + HtmlEncode(file.Name) + "/'>" + file.Name + "/</a></th>");
                }
                else
                {
                    builder.AppendLine("<tr class='file'>");
                    builder.AppendLine("<td scope='row'><a href='" + HtmlEncode(file.Name) + "' data-url='" + HtmlEncode(file.Name) + "'>" + file.Name + "</a></td>");
                }
                // string.Format renders the timestamp with the current culture's date format.
                builder.AppendLine(string.Format("<td>{0}</td>", file.LastModified));
                builder.AppendLine("</tr>");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Encodes the specified content with the <see cref="WebUtility.HtmlEncode(string)" />.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <returns></returns>
        private static string HtmlEncode(string content)
        {
            return WebUtility.HtmlEncode(content);
        }
    }
}
