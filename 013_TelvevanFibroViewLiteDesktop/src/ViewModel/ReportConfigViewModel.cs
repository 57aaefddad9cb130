/*
 * Defines small binding items for report settings. TargetDevice carries only a name, and
 * ItemViewModel pairs a setting Name with a Value, turning the name into its display label through
 * ToString. WPF item controls that show an item without a template display that ToString text.
 */
namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class TargetDevice
    {
        public string Name
        {
            get;
            set;
        }
    }

    public class ItemViewModel
    {
        public string Name
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }
        public override string ToString()
        {
            // Most known names map to a localized resource string, while ASTVisibility and
            // CheckUpNoVisibility return fixed literal text instead.
            switch (Name)
            {
                case "OutPatientCodeVisibility":
                    return FSConnect.Localization.Resources.Watermark_OutPatientCode;
                case "InPatientCodeVisibility":
                    return FSConnect.Localization.Resources.Watermark_InPatientCode;
                case "BedCodeVisibility":
                    return FSConnect.Localization.Resources.Watermark_BedCode;
                case "IndicationVisibility":
                    return FSConnect.Localization.Resources.Label_Indication;
                case "ApplyDeptVisibility":
                    return FSConnect.Localization.Resources.Watermark_ApplyDept;
                case "ExamDeptVisibility":
                    return FSConnect.Localization.Resources.Watermark_ExamDept;
                case "ReferringPhysicianVisibility":
                    return FSConnect.Localization.Resources.Watermark_ApplyPhysician;
                case "OperatorVisibility":
                    return FSConnect.Localization.Resources.Watermark_Operator;
                case "ASTVisibility":
                    return "AST(U/L)";
                case "CheckUpNoVisibility":
                    return "检查单号";
                // Any unlisted name, and a null Name, falls to this case and shows as empty text.
                default:
                    return "";
            }
        }
    }
}
