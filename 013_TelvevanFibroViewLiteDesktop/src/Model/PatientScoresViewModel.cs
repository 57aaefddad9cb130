/*
 * Holds one patient's identity, lab values and score-creation flags as plain properties without
 * change notification. The lab values are nullable doubles, so a missing result stays null instead
 * of reading as zero.
 */
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Desktop.Model
{
    public class PatientScoresViewModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Gender { get; set; }
        public string DateOfBirthday { get; set; }
        public string DM { get; set; }
        public double? ALT { get; set; }
        public double? TBIL { get; set; }
        public double? PLT { get; set; }
        public double? ALB { get; set; }
        public double? AST { get; set; }
        public string Message { get; set; }
        public bool IsCreatedAMAP { get; set; }
        public bool IsCreatedFAST { get; set; }
        public PatientScoreMessage PatientScoreMessage { get; set; }
    }
}
