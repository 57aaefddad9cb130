/*
 * Extends IDataService for Patient with lookup by code, paged filtered queries, deletion by int
 * id, tuple-based detail fetch and update, a patient check and an exam summary by code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// Patient
    /// GetByCode
    /// QueryPatientsWithPagination
    /// DeleteById
    /// UpdatePatientQuery
    /// Update
    /// CheckPatient
    /// </summary>
    public interface IPatientClientService:IDataService<Patient>
    {

        /// <summary>
        /// Returns a sequence even though it looks up by a single code, so callers must handle zero
        /// or several patients.
        /// </summary>
        Task<IEnumerable<Patient>> GetByCode(string code);

        Task<PaginationResponse<Patient>> QueryPatientsWithPagination(int pageSize, int pageIndex, PatientFilter filter);

        Task<bool> DeleteById(int id);

        /// <summary>
        /// 单病人查询详情
        /// </summary>
        /// <param name="tuple"></param>
        /// <returns></returns>
        Task<Patient> UpdatePatientQuery(Tuple<Patient, string> tuple);

        Task<bool> Update(Tuple<Patient, string> tuple);

        Task<bool> CheckPatient(Patient patient);

        Task<PatientExam> GetPatientExamCount(string code);
    }
}
