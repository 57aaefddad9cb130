/*
 * Declares patient operations on top of the generic data service: lookup by code, filtered paged
 * queries, deletion by id, and two updates that take a patient paired with a string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;


namespace Telvevan.FibroViewLite.Client
{
    public interface IPatientService : IDataService<Patient>
    {
        /// <summary>
        /// Returns a sequence rather than one patient, so a code can yield several matches or none.
        /// </summary>
        Task<IEnumerable<Patient>> GetByCode(string code);
        Task<PaginationResponse<Patient>> QueryPatientsWithPagination(int pageSize, int pageIndex, PatientFilter filter);
        Task<bool> DeleteById(int id);
        Task<Patient> UpdatePatientQuery(Tuple<Patient, string> tuple);
        Task<bool> Update(Tuple<Patient, string> tuple);

    }
}
