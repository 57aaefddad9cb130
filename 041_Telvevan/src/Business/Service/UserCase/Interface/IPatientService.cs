/*
 * Extends IDataService<Patient> with creating and updating a patient. It looks patients up by
 * string id or DsPatientUid, and returns a PatientExam result for a patient code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Telvevan.Core.Data;
using Telvevan.Business.Interface.UserCase;

namespace Telvevan.Business.Service.UserCase.Interface
{
    public interface IPatientService : IDataService<Patient>
    {
        Task<Patient> Create(Patient patient);
        Task<bool> Update(Patient patient);
        Task<IEnumerable<Patient>> QueryById(string id);
        Task<IEnumerable<Patient>> QueryByDsPatientUid(string dsPatientUid);
        Task<PatientExam> GetPatientExamCount(string code);
    }
}
