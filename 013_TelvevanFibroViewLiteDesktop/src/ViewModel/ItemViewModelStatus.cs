/*
 * Enumerates nine patient and examination fields, each tagged with a LocalizedDescription
 * attribute that names a key in the Resources type.
 */
using Telvevan.FSConnect.Localization;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Values are explicit, 0 to 8, so reordering members keeps each one's integer value; giving
    /// two members the same number would make their names share one value.
    /// </summary>
    public enum ItemViewModelStatus
    {
        [LocalizedDescription("Watermark_OutPatientCode", typeof(Telvevan.FSConnect.Localization.Resources))]
        OutPatientCode = 0,
        [LocalizedDescription("Watermark_InPatientCode", typeof(Telvevan.FSConnect.Localization.Resources))]

        InPatientCode = 1,
        [LocalizedDescription("Watermark_BedCode", typeof(Telvevan.FSConnect.Localization.Resources))]

        BedCode = 2,
        /// <summary>
        /// Indication and CheckupPatientNo use Label_ keys, while the other seven use Watermark_
        /// keys.
        /// </summary>
        [LocalizedDescription("Label_Indication", typeof(Telvevan.FSConnect.Localization.Resources))]

        Indication = 3,
        [LocalizedDescription("Watermark_ApplyDept", typeof(Telvevan.FSConnect.Localization.Resources))]

        ApplyDept = 4,
        [LocalizedDescription("Watermark_ExamDept", typeof(Telvevan.FSConnect.Localization.Resources))]

        ExamDept = 5,
        [LocalizedDescription("Watermark_Patient_ReferenceCode", typeof(Telvevan.FSConnect.Localization.Resources))]

        Patient_ReferenceCode = 6,
        [LocalizedDescription("Watermark_Operator", typeof(Telvevan.FSConnect.Localization.Resources))]

        Operator = 7,
        [LocalizedDescription("Label_CheckupPatientNo", typeof(Telvevan.FSConnect.Localization.Resources))]

        CheckupPatientNo = 8
    }
}
