/*
 * Declares two async contracts: one for index illustrations, newest score calculation, and patient
 * scores and parameters; the other for creating, reading, updating and deleting a patient's
 * medical index values.
 */
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IScoreMedicalService
    {
        Task<IEnumerable<ScoreMedicalIndexIllustrate>> GetIndexIllustrateList();
        Task<PatientScoreMessage> ScoreCaculatorNewest(Core.Data.Model.ScoreCaculatorReq req);
        Task<IEnumerable<PatientScoreViewModel>> GetPatientScore(int patientID,string examUID);
        Task<IEnumerable<ScoreMedicalIndexValue>> GetScoreParameter(int patientId);
    }

    public interface IScoreMedicalValueService
    {
        Task<ScoreMedicalIndexValue> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel);
        /// <summary>
        /// Needs both the illustration id and the patient id to list values.
        /// </summary>
        Task<IEnumerable<ScoreMedicalIndexValue>> GetMedicalIndexValueList(int illustrateID,int patientID);
        Task<bool> UpdateMedicalIndexValue(ScoreMedicalIndexValueEditReq model);
        Task<bool> DeleteMedicalIndexValue(int id);
    }
}
