// Stand-in for Telerik.Reporting (not served by any registry): writes the report text as a plain PDF 1.4
// document (A4 pages, Helvetica, one text line per row).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Telerik.Reporting.Processing
{
    internal static class PdfRenderer
    {
        internal const int LinesPerPage = 54;
        internal const int CharsPerLine = 100;

        /// <summary>
        /// This writes only the listed text lines, wrapped at 100 characters and 54 lines to an A4
        /// page, in unembedded Helvetica. Characters outside Latin-1 become '?' here. Telerik's PDF
        /// rendering lays out the report's items by its page settings and embeds the fonts it uses.
        /// </summary>
        public static byte[] Render(ReportDocumentText document)
        {
            var pages = Paginate(document.Lines);
            var objects = new List<string>();
            // 1 catalog, 2 pages, 3 font, then one page object and one content stream per page.
            int firstPage = 4;
            var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{firstPage + 2 * i} 0 R"));
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < pages.Count; i++)
            {
                var content = new StringBuilder("BT /F1 10 Tf 14 TL 50 792 Td\n");
                foreach (var line in pages[i])
                    content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {firstPage + 2 * i + 1} 0 R >>");
                objects.Add($"<< /Length {Latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream");
            }

            using (var ms = new MemoryStream())
            {
                void Write(string s) { var b = Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
                Write("%PDF-1.4\n");
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(ms.Position);
                    Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
                }
                var xref = ms.Position;
                Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
                foreach (var o in offsets)
                    Write(o.ToString("D10") + " 00000 n \n");
                Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                return ms.ToArray();
            }
        }

        internal static List<List<string>> Paginate(IEnumerable<string> lines)
        {
            var wrapped = new List<string>();
            foreach (var line in lines)
            {
                var rest = line ?? "";
                do
                {
                    wrapped.Add(rest.Length > CharsPerLine ? rest.Substring(0, CharsPerLine) : rest);
                    rest = rest.Length > CharsPerLine ? "    " + rest.Substring(CharsPerLine) : "";
                } while (rest.Length > 0);
            }
            var pages = new List<List<string>>();
            for (int i = 0; i < wrapped.Count; i += LinesPerPage)
                pages.Add(wrapped.Skip(i).Take(LinesPerPage).ToList());
            if (pages.Count == 0)
                pages.Add(new List<string>());
            return pages;
        }

        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c == '\\' || c == '(' || c == ')')
                    sb.Append('\\').Append(c);
                else if (c < 32 || c > 255)
                    sb.Append('?');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
