/*
 * Declares asynchronous operations to create and update patients, look them up by two different
 * keys, and fetch a PatientExam for a code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Service.Interface
{
    public interface IPatientService
    {
        Task<Patient> Create(Patient patient);

        Task<bool> Update(Patient patient);

        /// <summary>
        /// Both lookups return collections rather than one Patient, so callers must handle no match
        /// or several matches.
        /// </summary>
        Task<IEnumerable<Patient>> QueryById(string id);

        Task<IEnumerable<Patient>> QueryByDsPatientUid(string dsPatientUid);

        Task<Core.Data.PatientExam> GetPatientExamCount(string code);
    }
}
