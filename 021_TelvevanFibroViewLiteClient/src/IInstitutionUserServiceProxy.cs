/*
 * Declares async binding of a user to an institution by string ids, and queries of
 * institution-user links by institution, by user or by both.
 */
using Telvevan.Core;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Client
{
    public interface IInstitutionUserServiceProxy
    {
        Task<int> BindAsync(string institutionId, string userId);
        Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAsync(string institutionId);
        Task<IEnumerable<InstitutionUser>> GetByUserIdAsync(string userId);
        /// <summary>
        /// Takes both ids yet still returns a sequence, so a caller must handle zero or several
        /// matches.
        /// </summary>
        Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAndUserIdAsync(string institutionId, string userId);

        /// <summary>
        /// 客户端添加指定用户获取其关联机构下关联的所有设备
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        Task<IEnumerable<InstitutionDevice>> GetUserInstitutionInfo(int userID);
    }
}
