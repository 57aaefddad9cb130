/*
 * Declares the institution operations: plain and paged queries, adding, updating and deleting
 * institutions, editing institution info, reading licensed and per-institution devices, listing
 * users, and importing or applying licenses.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.Core.Pagination;
using System.Collections.Generic;
using System.Threading.Tasks;
using User = Telvevan.Core.Data.User;

namespace Telvevan.FibroViewLite.Service
{
    public interface IInstitutionBIService
    {
        Task<IEnumerable<Institution>> Query();

        Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter);

        Task<IEnumerable<LicDevice>> GetLicDevices();
        Task<KeyValue<bool, string>> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel);
        Task<IEnumerable<Institution>> QueryByInstitutionId(string institutionId);
        /// <summary>
        /// The devices argument defaults to an empty string, so callers that add institutions
        /// without devices may leave it out.
        /// </summary>
        Task<int> Add(IEnumerable<Institution> institution, string devices = "");
        Task<bool> Delete(Institution institution);
        Task<bool> Update(IEnumerable<Institution> institution);
        /// <summary>
        /// ImportLicense defaults isInit to true, while SetLicenseByRoc defaults it to false, so
        /// calls that omit it run in opposite modes.
        /// </summary>
        Task ImportLicense(LicenseValidationResult licResult, bool isInit = true);
        LicenseValidationResult SetLicenseByRoc(string rawLicense, bool isInit = false);
        Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id);
        Task<IEnumerable<User>> GetUserQueryByInstitution();
    }
}
