/*
 * Holds one report template entry: its names, file, language, optional usage flags and license
 * mode. Equality and hashing use only File, so two entries naming the same file count as one in
 * sets and lookups.
 */
using System;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    [Flags]
    public enum Usage
    {
        /// <summary>
        /// All = 15 sets all four flags at once (1 | 2 | 4 | 8).
        /// </summary>
        None = 0, Liver = 1, Spleen = 2, Clinical = 4, Score = 8, All = 15
    }

    public class ReportTemplateModel : IEquatable<ReportTemplateModel>
    {
        public string DisplayName { get; set; }
        public string SelectionName { get; set; }
        public string File { get; set; }
        public string Language { get; set; }
        public Usage? Usage { get; set; }
        public LicenseModeEnum LicenseModel { get; set; }

        public override bool Equals(object obj)
        {
            if (obj != null && obj is ReportTemplateModel)
                return this.Equals(((ReportTemplateModel)obj));
            else
                return base.Equals(obj);
        }

        public bool Equals(ReportTemplateModel other)
        {
            // Names, language, usage and license mode play no part in equality.
            return (this.File == other.File);
        }

        public override int GetHashCode()
        {
            return this.File.GetHashCode();
        }
    }
}
