/*
 * Manages the institution_user link rows that bind a user to institutions. BindAsync replaces a
 * user's links with a new set parsed from a comma-separated id list and keeps only ids found in
 * the institution repository. When a non-empty list is given, it then raises an
 * InstitutionUsersChanged server event. The query methods read the link table directly with
 * Dapper. Dependencies are resolved from the service container at construction, and each method
 * logs errors and returns -1, null or false instead of throwing.
 */
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Telvevan.Business.Service
{
    public class InstitutionUserService : IInstitutionUserService
    {
        private Telvevan.FibroViewLite.Service.IUserService _userService;
        private ILogger _log;
        private IDbContext _dbContext;
        private readonly INotificationService _notification;
        /// <summary>
        /// BindAsync calls _notification with the ?. operator, so a null value there skips the
        /// event instead of failing.
        /// </summary>
        public InstitutionUserService(IServiceContainer container)
        {
            _userService = container.Resolve<Telvevan.FibroViewLite.Service.IUserService>();
            _log = container.Resolve<ILogger>();
            _dbContext = container.Resolve<IDbContext>();
            _notification = container.Resolve<INotificationService>();
        }

        /// <summary>
        /// Returns the bound user's ID, or -1 when userId is empty, no user is found, or an error
        /// occurs. An empty institutionIds or the literal "none" only removes the user's links.
        /// </summary>
        public async Task<int> BindAsync(string institutionIds, string userId)
        {
            try
            {
                if (string.IsNullOrEmpty(userId))
                {
                    _log.Error("Bind institution and user error , userId is null");
                    return -1;
                }
                var u = await _userService.GetUserById(userId);
                if(u==null)
                {
                    return -1;
                }
                if (!string.IsNullOrEmpty(institutionIds) && institutionIds != "none")
                {
                    var institutionsIds = institutionIds.Split(',').ToList();
                    // Existing links for the user are deleted first; the new set is inserted by a
                    // separate call afterwards, not within one transaction.
                    await _dbContext.InstitutionUserRepo.DeleteAsync(p => p.UserID == userId.ToInt(), null);
                    // Requested ids are matched against existing institutions. For "A,B,X" where
                    // only A and B exist, links are created for A and B and X is dropped. A
                    // repeated id such as "A,A" yields two links, because the loop walks the raw
                    // split list.
                    var results = await _dbContext.InstitutionRepo.FindAllAsync(p => institutionsIds.Contains(p.InstitutionId), null);
                    List<InstitutionUser> institutionUsers = new List<InstitutionUser>();
                    foreach (var institutionId in institutionsIds)
                    {
                        if (results.FirstOrDefault(p => p.InstitutionId == institutionId) != null)
                        {
                            if (u != null)
                                institutionUsers.Add(new InstitutionUser()
                                {
                                    InstitutionId = institutionId,
                                    CreateTime = DateTime.UtcNow,
                                    UpdateTime = DateTime.UtcNow,
                                    UserID = u.ID,
                                });
                        }
                    }
                    if (institutionUsers != null && institutionUsers.Count > 0)
                    {
                        // Given a list, Dapper.Contrib inserts one row for each element.
                        await _dbContext.InstitutionUserRepo.Connection.InsertAsync(institutionUsers);
                    }
                    // The event fires whenever a non-empty list was given, even if no link was
                    // inserted; the removal-only branch below raises no event.
                    _notification?.NotifyServerEvent(ServerEventType.InstitutionUsersChanged);
                }
                else
                {
                    await _dbContext.InstitutionUserRepo.DeleteAsync(p => p.UserID == userId.ToInt(), null);
                }
                return u.ID;
            }
            catch (Exception ex)
            {
                _log.Error($"InstitutionUser bind error : {ex}");
                return -1;
            }
        }

        /// <summary>
        /// Returns null for an empty id or an error; otherwise it returns the matching rows, which
        /// may be an empty set.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAsync(string institutionId)
        {
            try
            {
                _log.Info($"GetByInstitutionIdAsync -  InstitutionId: {institutionId}");
                if (!string.IsNullOrEmpty(institutionId))
                {
                    var sql = "select * from institution_user where InstitutionId = @institutionId";
                    return await _dbContext.InstitutionUserRepo.Connection.QueryAsync<InstitutionUser>(sql, new { institutionId });
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error($" GetByInstitutionIdAsync error: {ex.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// Returns null for an empty userId or an error; otherwise it returns every link row for
        /// that user.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByUserIdAsync(string userId)
        {
            try
            {
                _log.Info($"GetByUserIdAsync - UserId : {userId}");
                if (!string.IsNullOrEmpty(userId))
                {
                    var sql = "select * from institution_user where UserId = @userId";
                    return await _dbContext.InstitutionUserRepo.Connection.QueryAsync<InstitutionUser>(sql, new { userId });
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error($"GetByUserIdAsync error : {ex}");
                return null;
            }
        }

        /// <summary>
        /// Only userId is checked for emptiness; institutionId is bound into the query as given.
        /// </summary>
        public async Task<IEnumerable<InstitutionUser>> GetByInstitutionIdAndUserIdAsync(string institutionId, string userId)
        {
            try
            {
                _log.Info($"GetByInstitutionIdAndUserIdAsync - UserId : {userId}  - InstitutionId : {institutionId}");
                if (!string.IsNullOrEmpty(userId))
                {
                    var sql = "select * from institution_user where institutionId = @institutionId and UserId = @userId";
                    return await _dbContext.InstitutionUserRepo.Connection.QueryAsync<InstitutionUser>(sql, new { institutionId, userId });
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.Error($"GetByInstitutionIdAndUserIdAsync error : {ex}");
                return null;
            }

        }

        /// <summary>
        /// No input check is made: the repository delete compares UserID with userId converted by
        /// ToInt, and its result is returned as is.
        /// </summary>
        public async Task<bool> DeleteAsync(string userId)
        {
            try
            {
                _log.Info($"DeleteAsync - delete user id is :{userId}");
                return await _dbContext.InstitutionUserRepo.DeleteAsync(p => p.UserID == userId.ToInt(), null);
            }
            catch (Exception ex)
            {
                _log.Error($"DeleteAsync error is :  {ex}");
                return false;
            }
        }
    }
}
