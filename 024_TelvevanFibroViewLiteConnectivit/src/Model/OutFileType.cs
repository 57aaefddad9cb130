/*
 * Lists the output file kinds: unspecified, PDF or JPEG.
 */
using Telvevan.Core;
using Telvevan.Core.Properties;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public enum OutFileType
    {
        /// <summary>
        /// Unspecified comes first, so it equals zero and is any unset field's default.
        /// </summary>
        [Telvevan.FSConnect.Localization.LocalizedDescription("Connectivity_Field_Unspecified", typeof(Resources))]
        Unspecified,
        Pdf,
        Jpeg
    }
}
