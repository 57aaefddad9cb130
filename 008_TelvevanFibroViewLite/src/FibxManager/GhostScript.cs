/*
 * Renders the first page of a PDF to a PNG with the Ghostscript library loaded from a ghostscript
 * folder under the current directory. The stream overload writes its input to a temporary file,
 * converts it while holding a lock shared across the process, copies the PNG back into memory and
 * deletes both temporary files.
 */
using Ghostscript.NET;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace FibxManager
{
    class GhostScript
    {

        public static void Pdf2Png(string input, string output)
        {
            var version = GetGhostscriptVersionInfo();
            var startPage = 1;
            // 100 dpi in both directions, with 2-bit anti-aliasing on text and graphics over a
            // white background.
            var resolution = 100;

            var pngDevice = new GhostscriptPngDevice(GhostscriptPngDeviceType.Png16)
            {
                GraphicsAlphaBits = GhostscriptImageDeviceAlphaBits.V_2,
                TextAlphaBits = GhostscriptImageDeviceAlphaBits.V_2,
                BackgroundColor = Color.White,
                ResolutionXY = new GhostscriptImageDeviceResolution(resolution, resolution)
            };

            pngDevice.InputFiles.Add(input);
            // First and last page are both 1, so only page one is rendered, however long the PDF
            // is.
            pngDevice.Pdf.FirstPage = startPage;
            pngDevice.Pdf.LastPage = startPage;
            pngDevice.CustomSwitches.Add("-dDOINTERPOLATE");

            pngDevice.OutputPath = output;

            pngDevice.Process(version, false, null);
        }

        /// <summary>
        /// Shared by every call to the stream overload, so those conversions run one at a time.
        /// </summary>
        static object _lock = new object();

        internal static Stream Pdf2Png(Stream input)
        {
            var inPath = Path.GetTempFileName();
            var outPath = Path.GetTempFileName();
            try
            {
                lock (_lock)
                {
                    using (var ms = File.Create(inPath))
                    {
                        input.CopyTo(ms);
                    }
                    Pdf2Png(inPath, outPath);

                    var res = new MemoryStream();
                    using (var fs = File.OpenRead(outPath))
                    {
                        fs.CopyTo(res);
                    }
                    // The copy leaves the stream's Position at its end; callers must seek to 0
                    // before reading the PNG.
                    return res;
                }

            }
            finally
            {
                // Runs on success and failure alike; TryDeleteFile swallows any delete error.
                TryDeleteFile(inPath);
                TryDeleteFile(outPath);
            }
        }

        static GhostscriptVersionInfo GetGhostscriptVersionInfo()
        {
            var dllFile = Environment.Is64BitProcess ? "gsdll64.dll" : "gsdll32.dll";
            return new GhostscriptVersionInfo(Environment.CurrentDirectory + @"\ghostscript\" + dllFile);
        }

        static void TryDeleteFile(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {

            }
        }
    }
}
