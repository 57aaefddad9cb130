// Stand-in for Microsoft.Owin.StaticFiles (Katana): IDirectoryFormatter and the default HTML folder listing
// (rows "directory"/"file" with cells "name", "length", "modified", as the desktop client parses them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.FileSystems;

namespace Microsoft.Owin.StaticFiles.DirectoryFormatters
{
    public interface IDirectoryFormatter
    {
        Task GenerateContentAsync(IOwinContext context, IEnumerable<IFileInfo> contents);
    }

    public class HtmlDirectoryFormatter : IDirectoryFormatter
    {
        public virtual Task GenerateContentAsync(IOwinContext context, IEnumerable<IFileInfo> contents)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (contents == null)
            {
                throw new ArgumentNullException(nameof(contents));
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            if (string.Equals(context.Request.Method, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(0);
            }

            var requestPath = context.Request.PathBase + context.Request.Path;
            var builder = new StringBuilder();
            // This stub writes bare HTML, while Katana's formatter also puts an inline style sheet
            // in the page.
            builder.AppendLine("<!DOCTYPE html>");
            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            builder.AppendLine("<html lang=\"" + (language == "iv" ? "en" : language) + "\">");
            builder.AppendLine("<head><meta charset=\"utf-8\" /><title>Index of " + Encode(requestPath.Value) + "</title></head>");
            builder.AppendLine("<body><section id=\"main\">");
            builder.Append("<header><h1>Index of <a href=\"/\">/</a>");
            var cumulative = "/";
            foreach (var segment in (requestPath.Value ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                cumulative += segment + "/";
                builder.Append("<a href=\"" + Encode(new PathString(cumulative).ToUriComponent()) + "\">" + Encode(segment + "/") + "</a>");
            }
            builder.AppendLine("</h1></header>");
            builder.AppendLine("<table id=\"index\"><thead><tr><th abbr=\"Name\">Name</th><th abbr=\"Size\">Size</th><th abbr=\"Modified\">Last Modified</th></tr></thead><tbody>");
            foreach (var directory in contents.Where(c => c.IsDirectory))
            {
                builder.AppendLine("<tr class=\"directory\"><td class=\"name\"><a href=\"./" + Encode(Uri.EscapeDataString(directory.Name)) + "/\">" + Encode(directory.Name) + "/</a></td>"
                    + "<td></td><td class=\"modified\">" + Encode(directory.LastModified.ToString(CultureInfo.CurrentCulture)) + "</td></tr>");
            }
            foreach (var file in contents.Where(c => !c.IsDirectory))
            {
                builder.AppendLine("<tr class=\"file\"><td class=\"name\"><a href=\"./" + Encode(Uri.EscapeDataString(file.Name)) + "\">" + Encode(file.Name) + "</a></td>"
                    + "<td class=\"length\">" + file.Length.ToString("n0", CultureInfo.InvariantCulture) + "</td>"
                    + "<td class=\"modified\">" + Encode(file.LastModified.ToString(CultureInfo.CurrentCulture)) + "</td></tr>");
            }
            builder.AppendLine("</tbody></table></section></body></html>");
            var data = Encoding.UTF8.GetBytes(builder.ToString());
            context.Response.ContentLength = data.Length;
            return context.Response.WriteAsync(data);
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }
    }
}
