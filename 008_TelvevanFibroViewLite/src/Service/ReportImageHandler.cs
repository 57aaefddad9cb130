/*
 * Pulls images out of an exam zip one entry at a time and saves them under a folder named after
 * the exam file in the workspace content root. The first elasto.jpg entry is saved whole and later
 * ones are skipped through context.CanSaveElasto. Report entries are cropped according to image
 * width, and every path written is added to context.FileCollection.
 */
using Telvevan.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public class ReportImageHandler : ZipExamHandler
    {
        public const string ImageReport2 = "mesures.png";
        public const string ImageReport = "ImageReport.png";
        public const string ImageReport3 = "ImageReportFile.png";
        public const string LegalMentionImage = "LegalMention.png";
        public string[] ImageReports = new[] { ImageReport2, ImageReport, ImageReport3 };
        public override HandlerType Type => HandlerType.ZipEntryLoader;

        public override async Task Handle(LoadContext context)
        {
            if (context.ZipFile == null || context.CurrentZipEntry == null)
            {
                return;
            }
            var entryName = context.CurrentZipEntry.Name;
            // The entry stream is opened before any name check, for every entry, matching or not.
            var fisteam = context.ZipFile.GetInputStream(context.CurrentZipEntry);
            var name = Path.GetFileNameWithoutExtension(context.FileName);
            if (entryName.EndsWith("elasto.jpg") && context.CanSaveElasto)
            {
                var bitmap = new Bitmap(fisteam);
                var dir = Path.Combine(context.Workspace.ContentRoot.FullName, name);
                context.Workspace.EnsureDirectory(dir);
                var path = Path.Combine(dir, "elasto.jpg");
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                context.FileCollection.Add(path);
                // Clearing the flag means only the first elasto.jpg seen in this load context is
                // saved.
                context.CanSaveElasto = false;
                return;
            }

            foreach (var report in ImageReports)
            {
                if (string.Equals(entryName, report, StringComparison.OrdinalIgnoreCase))
                {
                    var bitmap = new Bitmap(fisteam);
                    var size = bitmap.Size;
                    Bitmap imageReport = null;
                    Bitmap legalMention = null;

                    //大图
                    if (size.Width >= 1600) 
                    {
                        imageReport = bitmap.Clone(new Rectangle(1, 550, 1598, 816), bitmap.PixelFormat);
                        legalMention = bitmap.Clone(new Rectangle(1, 1455, 1598, 140), bitmap.PixelFormat);
                    } //中图 832 * 293
                    else if (size.Width >=831) {
                        imageReport = bitmap.Clone(new Rectangle(1, 1, 831, 290), bitmap.PixelFormat);
                    } //小图
                    else if (size.Width >= 800) {
                        imageReport = bitmap.Clone(new Rectangle(1, 280, 798, 400), bitmap.PixelFormat);
                    }      
                    var dir = Path.Combine(context.Workspace.ContentRoot.FullName, name);
                    context.Workspace.EnsureDirectory(dir);

                    // Names starting with ImageReport, checked case-sensitively, are all saved as
                    // ImageReport.png, so ImageReportFile.png writes to the same path, while
                    // mesures.png keeps its own name.
                    if (entryName.StartsWith("ImageReport"))
                    {
                        entryName = ImageReport;
                    }
                    var imagePath = Path.Combine(dir, entryName);
                    if (imageReport != null)
                    {
                        imageReport.Save(imagePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        context.FileCollection.Add(imagePath);
                    }
                    if (legalMention != null)
                    {
                        var legalMentionPath = Path.Combine(dir, LegalMentionImage);
                        legalMention.Save(legalMentionPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        context.FileCollection.Add(legalMentionPath);
                    }
                }
            }
        }
    }
}
