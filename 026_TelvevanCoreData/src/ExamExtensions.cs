/*
 * Builds report and measure image URLs for an exam from a base host and the file name of its
 * Source.
 */
using System.IO;

namespace Telvevan.Core.Data
{
    public static class ExamExtensions
    {
        /// <summary>
        /// A null or empty Source yields an empty string. Otherwise the result joins, with slashes,
        /// the http scheme plus baseUrl, the Source file name without directory or extension, and
        /// ImageReport.png, so baseUrl must not carry its own scheme.
        /// </summary>
        public static string GetReportImage(this Exam exam, string baseUrl)
        {
            if (string.IsNullOrEmpty(exam.Source))
            {
                return string.Empty;
            }
            return string.Format("http://{0}/{1}/ImageReport.png", baseUrl, Path.GetFileNameWithoutExtension(exam.Source));
        }

        /// <summary>
        /// Same rule as GetReportImage, ending in mesures.png instead.
        /// </summary>
        public static string GetMesuresImage(this Exam exam, string baseUrl)
        {
            if (string.IsNullOrEmpty(exam.Source))
            {
                return string.Empty;
            }
            return string.Format("http://{0}/{1}/mesures.png", baseUrl, Path.GetFileNameWithoutExtension(exam.Source));
        }
    }
}
