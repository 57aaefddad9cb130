/*
 * Declares async access to score illustrations, medical index types per score type, and score
 * calculation records by record id, including their deletion and update.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IScoreIllustrateService
    {
        Task<IEnumerable<ScoreIllustrate>> GetAllScoreIllustrates();
        Task<IEnumerable<MedicalIndexIllustrateEnum>> GetMedicTypeByScoreType(MedicTypeByScoreTypeReq req);
        /// <summary>
        /// recordId is nullable here, unlike the other record-id methods in this interface.
        /// </summary>
        Task<ScoreCaculatorRecordModel> GetScoreCaculatorRecord(int? recordId);
        Task<ScoreCalculationRecord> GetScoreCaculatorDataByRecordID(int recordId);
        Task<KeyValue<bool,string>> DeleteScoreRecordData(int recordId);

        Task<KeyValue<bool, string>> UpdateScoreData(PatientScoreViewModel patientScoreViewModel);
    }

   
}
