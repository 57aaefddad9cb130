/*
 * Pairs a patient score view model with error message text, with no logic.
 */
namespace Telvevan.Core.Data
{
    public class PatientScoreMessage
    {
        public PatientScoreViewModel PatientScoreViewModel { get; set; }
        public string ErrorMessage { get; set; }
    }

    
}
