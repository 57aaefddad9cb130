/*
 * Declares institution business operations. It queries institutions, their users and devices, and
 * pages InstitutionViewModel rows with a filter. It also edits, adds, deletes and updates
 * institutions and imports a license validation result. Add and ImportLicense take an optional
 * connectInfo pair of Core.Data.DbType and string, defaulting to null.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.Core.Pagination;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Telvevan.Business.Service
{
    public interface IInstitutionBIService
    {
        Task<IEnumerable<Institution>> Query();
        Task<IEnumerable<InstitutionUser>> QueryByUserID(string userID);
        Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter);
        Task<IEnumerable<LicDevice>> GetLicDevices();
        Task<KeyValue<bool, string>> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel);
        Task<IEnumerable<Institution>> QueryByInstitutionId(string institutionId);
        /// <summary>
        /// devices defaults to an empty string and connectInfo to null. The institutions arrive as
        /// a collection.
        /// </summary>
        Task<int> Add(IEnumerable<Institution> institution,string devices = "", KeyValue<Core.Data.DbType, string> connectInfo = null);
        Task<bool> Delete(Institution institution);
        Task<bool> Update(IEnumerable<Institution> institution);
        /// <summary>
        /// isInit defaults to true.
        /// </summary>
        Task ImportLicense(LicenseValidationResult licResult, bool isInit = true, KeyValue<Core.Data.DbType, string> connectInfo = null);
        Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id);
        Task<IEnumerable<Core.Data.User>> GetUserQueryByInstitution();

        Task<IEnumerable<InstitutionDevice>> GetInstitutionsByDeviceNumber(string SerialNumber);
        Task<IEnumerable<InstitutionDevice>> GetUserInstitutionInfo(int userID);
    }
}
