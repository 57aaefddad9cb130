/*
 * Declares async institution management: querying all institutions or by user id, bulk add and
 * update, delete, lookup by institution id with an optional token, paged view-model queries,
 * licensed devices, and device lookups by institution or serial number.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.ExpertInstitution.Client
{
    public interface IInstitutionService
    {
        Task<IEnumerable<Institution>> QueryAsync();
        Task<IEnumerable<InstitutionUser>> QueryAsyncByUserID(string userID);
        Task<string> AddAsync(IEnumerable<Institution> institution);

        Task<bool> DeleteAsync(Institution institution);

        /// <summary>
        /// Returns bool?, so callers must handle null as well as true and false.
        /// </summary>
        Task<bool?> UpdateAsync(IEnumerable<Institution> institution);

        /// <summary>
        /// token defaults to null, so callers may omit it.
        /// </summary>
        Task<Institution> QueryByInstitutionIdAsync(string institutionId, string token = null);

        /// <summary>
        /// Takes only the filter, with no separate pageSize or pageIndex arguments, unlike the
        /// other paged queries.
        /// </summary>
        Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter);

        Task<IEnumerable<LicDevice>> GetLicDevices();

        /// <summary>
        /// 修改机构信息
        /// </summary>
        /// <param name="institutionEditModel"></param>
        /// <returns></returns>
        Task<bool> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel);

        /// <summary>
        /// 根据机构ID 查找该机构关联的设备
        /// </summary>
        /// <param name="id">机构ID</param>
        /// <returns></returns>
        Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id);

        /// <summary>
        /// 根据设备序列号查询机构列表
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        Task<IEnumerable<InstitutionDevice>> GetInstitutionsByDeviceNumber(string SerialNumber);
    }
}
