/*
 * Declares async operations on the link between an institution and a user. It binds the two string
 * ids, queries links by either id or by both, and deletes by user id.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase.Interface
{
    public interface IInstitutionUserService
    {
        Task<int> BindAsync(string institutionId, string userId);
        Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAsync(string institutionId);
        Task<IEnumerable<InstitutionUser>> GetByUserIdAsync(string userId);
        Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAndUserIdAsync(string institutionId, string userId);
        Task<bool> DeleteAsync(string userId);
    }

}
