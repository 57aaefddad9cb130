/*
 * Declares the async operations behind patient scoring. It reads the score and medical index
 * illustrate lists, and creates, lists, updates and deletes a patient's medical index values. It
 * also calculates, fetches, updates and deletes score calculation records. Most results are a
 * KeyValue whose key is an inner KeyValue<bool, string> placed ahead of the payload.
 * UpdateMedicalIndexValue, DeleteScoreRecordData, UpdateScoreRecordIdData and
 * DeleteMedicalIndexValue return only that bool and string pair.
 */
using System.Threading.Tasks;
using Telvevan.Business.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.Model;
using System.Collections.Generic;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IPatientScoreService 
    {
        Task<KeyValue<KeyValue<bool, string>, ScoreMedicalIndexValue>> CreateScoreMedicalIndexValue(ScoreMedicalIndexValueReq reqModel);
        Task<IEnumerable<ScoreMedicalIndexIllustrate>> GetIndexIllustrateList();
        Task<IEnumerable<ScoreIllustrate>> GetScoreIllustrateList();
        /// <summary>
        /// Values are selected by an illustrate id and a patient id together.
        /// </summary>
        Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>> GetMedicalIndexValueList(int illustrateID, int patientID);
        Task<KeyValue<bool, string>> UpdateMedicalIndexValue(ScoreMedicalIndexValueEditReq model);
        Task<KeyValue<KeyValue<bool, string>, ScoreCalculationRecord>> GetScoreCaculatorDataByRecordID(int recordId);
        Task<KeyValue<bool, string>> DeleteScoreRecordData(int recordId);
        Task<KeyValue<bool, string>> UpdateScoreRecordIdData(PatientScoreViewModel scoreCalculationRecord);
        Task<KeyValue<bool, string>> DeleteMedicalIndexValue(int id);
        /// <summary>
        /// Takes the same ScoreCaculatorReq and returns the same PatientScoreViewModel wrapper as
        /// CreatScoreMedicalIndexValueData.
        /// </summary>
        Task<KeyValue<KeyValue<bool, string>, PatientScoreViewModel>> ScoreCaculatorNewest(ScoreCaculatorReq req);
        /// <summary>
        /// Returns a List for one patient, narrowed by an exam uid string.
        /// </summary>
        Task<KeyValue<KeyValue<bool, string>, List<PatientScoreViewModel>>> GetPatientScore(int patientID, string examUID);
        Task<KeyValue<KeyValue<bool, string>, ScoreCaculatorRecordModel>> GetScoreCaculatorRecord(int recordID);
        Task<KeyValue<KeyValue<bool, string>, List<MedicalIndexIllustrateEnum>>> GetMedicTypeByScoreType(MedicTypeByScoreTypeReq req);
        Task<KeyValue<KeyValue<bool, string>, PatientScoreViewModel>> CreatScoreMedicalIndexValueData(ScoreCaculatorReq req);
        Task<KeyValue<KeyValue<bool, string>, IEnumerable<ScoreMedicalIndexValue>>> GetScoreParameter(int patientId);
    }
}
