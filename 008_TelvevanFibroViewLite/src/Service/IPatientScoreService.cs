/*
 * Declares the patient score operations: creating, listing, editing and deleting medical index
 * values, reading index and score illustrations, running a score calculation, and reading scores
 * and calculation records.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    public interface IPatientScoreService
    {
        /// <summary>
        /// Several results nest one KeyValue inside another: the key is itself a bool-and-string
        /// pair, and the value carries the payload, here the created index value.
        /// </summary>
        Task<KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel);
        Task<IEnumerable<ScoreMedicalIndexIllustrate>> GetIndexIllustrateList();
        Task<IEnumerable<ScoreIllustrate>> GetScoreIllustrateList();
        Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>> GetMedicalIndexValueList(int illustrateID, int patientID);
        Task<KeyValue<bool, string>> UpdateMedicalIndexValue(ScoreMedicalIndexValueEditReq model);
        Task<KeyValue<bool, string>> DeleteMedicalIndexValue(int id);
        Task<KeyValue<bool, string>> ScoreCaculatorNewest(ScoreCaculatorReq req);
        Task<KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>> GetPatientScore(int patientID, string examUID);
        Task<KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>> GetScoreCaculatorRecord(int recordID);
    }
}
