/*
 * Manages institutions, their device serial numbers and licensed devices in the database through
 * Dapper and the repositories of the injected context, and fills them from an imported license.
 * Records are mostly retired by clearing IsActive or IsValid flags rather than deleted. The
 * writers switch off a whole set of rows, switch back on the rows whose InstitutionId or serial
 * number matches the input, and insert the rest. ImportLicense ties this together: it reads a JSON
 * payload carried in the license and stores feature flags in configuration. On initial import it
 * then hands the institutions to Add, or to Update when there are none. Timestamps are written as
 * UTC and turned into local time on the read paths that return users and institution view models.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.Core.Pagination;
using Telvevan.FibroViewLite.Controllers;
using Telvevan.FibroViewLite.Plugin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Derives from the licensed API controller, so SetLicense and _log, used below but not
    /// declared here, come from the base class.
    /// </summary>
    public class InstitutionBIService : LicensedApiController, IInstitutionBIService
    {
        /// <summary>
        /// Supplies the repositories, connections and transactions used by every query and write in
        /// this service.
        /// </summary>
        private readonly IDbContext dbCxt;
        private IPluginManager _pluginManager;
        private IConfiguration _config;
        private ILogger _logger;

        /// <summary>
        /// Configuration is resolved from the service container rather than injected; ImportLicense
        /// writes feature flags into it.
        /// </summary>
        public InstitutionBIService(IServiceContainer serviceContainer, IDbContext dbCxt, IPluginManager pluginManager, ILogger logger) : base(serviceContainer)
        {
            this.dbCxt = dbCxt;
            _pluginManager = pluginManager;
            _config = serviceContainer.Resolve<IConfiguration>();
            _logger = logger;
        }

        /// <summary>
        /// Returns only institutions whose IsActive is exactly 1, while GetUserQueryByInstitution
        /// and the view models treat any positive value as active.
        /// </summary>
        public async Task<IEnumerable<Institution>> Query()
        {
            return await dbCxt.InstitutionRepo.FindAllAsync(p => p.IsActive == 1);
        }

        /// <summary>
        /// Lists licensed devices still marked valid; Add resets and reactivates these on each
        /// license import.
        /// </summary>
        public async Task<IEnumerable<LicDevice>> GetLicDevices()
        {
            return await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);
        }

        /// <summary>
        /// Loads every user, then attaches to each the active institutions linked through
        /// institution_user rows. Links to inactive institutions are dropped before matching. A
        /// user with no remaining link keeps the Institution value it was loaded with. Create and
        /// update times are converted to local time before returning.
        /// </summary>
        public async Task<IEnumerable<User>> GetUserQueryByInstitution()
        {
            var userList = await dbCxt.UserRepo.Connection.GetAllAsync<User>();
            if (userList != null && userList.Count() > 0)
            {
                var institutionUserList = await dbCxt.InstitutionUserRepo.FindAllAsync();
                if (institutionUserList != null && institutionUserList.Count() > 0)
                {
                    var institutionList = await dbCxt.InstitutionRepo.FindAllAsync(p => p.IsActive > 0);
                    // Keeps only link rows that point at an institution with IsActive greater than
                    // zero. The query is lazy and is evaluated again for every user below.
                    var newInstitutionUserList = institutionUserList.Where(p => institutionList.Select(i => i.InstitutionId).Contains(p.InstitutionId));
                    foreach (var user in userList)
                    {
                        var currentInstitutionIds = newInstitutionUserList.Where(p => p.UserID == user.ID).Select(p => p.InstitutionId)?.ToList();
                        if (currentInstitutionIds != null && currentInstitutionIds.Count() > 0)
                        {
                            // Example: links (u1,A), (u1,B) and (u2,C), with A and C active, give
                            // u1 the list [A] and u2 the list [C].
                            user.Institution = institutionList.Where(p => currentInstitutionIds.Contains(p.InstitutionId)).ToList();
                        }
                    }
                }
            }
            // Runs even when no links exist, so every returned user has its times in local time.
            foreach (var item in userList)
            {
                item.CreateTime = item.CreateTime.ToLocalTime();
                item.UpdateTime = item.UpdateTime.ToLocalTime();
            }
            return userList;
        }

        /// <summary>
        /// Updates one institution's address, external code and active flag, and replaces its
        /// device list, all in one transaction. Existing institution_device rows for the
        /// institution are first all marked invalid. Rows whose serial number appears in Devices
        /// are then marked valid again, and the remaining serials are inserted as new valid rows.
        /// Returns Key true on success. On bad input, or after rolling back on any exception, it
        /// returns Key false with a message.
        /// </summary>
        public async Task<KeyValue<bool, string>> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel)
        {
            // A null model or an ID of zero or less is rejected before any database access.
            if (institutionEditModel == null || institutionEditModel.ID <= 0)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "参数不正确" };
            }
            // Looked up by the numeric key ID; the devices below are linked through the separate
            // InstitutionId value.
            var institutionEntity = await dbCxt.InstitutionRepo.FindAsync(p => p.ID == institutionEditModel.ID);
            if (institutionEntity == null)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "入参ID不正确,未找到该条记录" };
            }

            using (var trans = dbCxt.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    institutionEntity.Address = institutionEditModel.Address;
                    institutionEntity.ExternalCode = institutionEditModel.ExternalCode;
                    institutionEntity.IsActive = institutionEditModel.IsActive ? 1 : 0;
                    institutionEntity.UpdateTime = DateTime.UtcNow;
                    // A CreateTime read back with an unspecified kind is labelled UTC without
                    // shifting, while a local value is converted. For example, 08:00 Unspecified
                    // stays 08:00 UTC, and 08:00 Local at UTC+8 becomes 00:00 UTC.
                    institutionEntity.CreateTime = institutionEntity.CreateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(institutionEntity.CreateTime, DateTimeKind.Utc) : institutionEntity.CreateTime.ToUniversalTime();
                    await trans.Connection.UpdateAsync(institutionEntity, trans);

                    // Snapshot of every device row of the institution, valid or not, used both for
                    // the reset and for the matching below.
                    var institutionDeviceList = await trans.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device WHERE InstitutionId=@InstitutionId", new { institutionEntity.InstitutionId }, trans);
                    if (institutionDeviceList != null && institutionDeviceList.Count() > 0)
                    {
                        // Reset step: every existing device is marked invalid, so serials left out
                        // of the request end up disabled.
                        institutionDeviceList.ToList().ForEach(c =>
                        {
                            c.IsValid = false;
                            c.CreateTime = c.CreateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(c.CreateTime, DateTimeKind.Utc) : c.CreateTime.ToUniversalTime();
                            c.UpdateTime = DateTime.UtcNow;
                        });
                        await trans.Connection.UpdateAsync(institutionDeviceList, trans);
                    }

                    // This is the caller's own Devices list, so matched serials are removed from
                    // the model that was passed in.
                    var newInstitutionDeviceData = institutionEditModel.Devices;
                    List<InstitutionDevice> updateInstitutionDeviceData = new List<InstitutionDevice>();
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        var allInstitution = institutionDeviceList.ToList();
                        for (int i = 0; i < allInstitution.Count; i++)
                        {
                            for (int j = 0; j < newInstitutionDeviceData.Count; j++)
                            {
                                // A match revives the existing row instead of inserting a
                                // duplicate. These are the same objects reset above, so the second
                                // update writes IsValid back to true.
                                if (allInstitution[i].SerialNumber == newInstitutionDeviceData[j])
                                {
                                    allInstitution[i].IsValid = true;
                                    allInstitution[i].UpdateTime = DateTime.UtcNow;
                                    updateInstitutionDeviceData.Add(allInstitution[i]);
                                    newInstitutionDeviceData.Remove(newInstitutionDeviceData[j]);
                                }
                            }
                        }
                    }
                    if (updateInstitutionDeviceData != null && updateInstitutionDeviceData.Count > 0)
                    {
                        await trans.Connection.UpdateAsync(updateInstitutionDeviceData, trans);
                    }
                    // Serials still in the list have no existing row and are inserted as new valid
                    // rows for this institution.
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        var data = newInstitutionDeviceData.Select(p => new InstitutionDevice() { InstitutionId = institutionEntity.InstitutionId, SerialNumber = p, IsValid = true, CreateTime = DateTime.UtcNow });
                        await trans.Connection.InsertAsync(data, trans);
                    }
                    // Commits only after every update and insert has succeeded; the catch rolls
                    // back everything, including the institution fields.
                    trans.Commit();
                    return new KeyValue<bool, string>() { Key = true };
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    _logger.Error("InstitutionBIService.UpdateInstitutionInfo error", ex);
                    return new KeyValue<bool, string>() { Key = false, Value = "更新机构信息发生错误,错误消息:" + ex.Message };
                }
            }
        }

        /// <summary>
        /// Builds one shared FROM/WHERE clause so the count and the page query filter the same
        /// rows. Name is a prefix match on IssueTo. DeviceSerialNumber keeps institutions that have
        /// any institution_device row with that serial, valid or not. Each returned model gets a
        /// comma-joined list of its serials that are both valid institution devices and valid
        /// licensed devices.
        /// </summary>
        public async Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter)
        {
            var selectSql = "select * ";
            var countSql = "select count(1) ";
            // The constant 1=1 lets every optional condition start with AND.
            StringBuilder sbSql = new StringBuilder("from institutions where 1=1 ");
            var parameters = new DynamicParameters();
            if (filter != null)
            {
                if (!string.IsNullOrEmpty(filter.Name))
                {
                    sbSql.Append("AND IssueTo LIKE @Name ");
                    // Only a trailing wildcard is added, so "Cit" matches "City Hospital" but not
                    // "Old City".
                    parameters.Add("Name", filter.Name + "%");
                }
                if (!string.IsNullOrEmpty(filter.DeviceSerialNumber))
                {
                    sbSql.Append("AND InstitutionId IN (SELECT InstitutionId FROM institution_device WHERE serialNumber=@DeviceSerialNumber) ");
                    parameters.Add("DeviceSerialNumber", filter.DeviceSerialNumber);
                }
            }
            string tempSql = sbSql.ToString();
            using (var conn = dbCxt.InstitutionRepo.Connection)
            {
                // The total counts all matching rows before paging and is handed to GetPagedSql.
                int total = Convert.ToInt32(conn.ExecuteScalar(countSql + tempSql, parameters));
                string pageSql = null;
                // GetPagedSql returns the response shell and writes the paged statement into
                // pageSql through the ref parameter. Without a filter the statement is left unpaged.
                var data = (selectSql + tempSql + " order by CreateTime desc").GetPagedSql<InstitutionViewModel>(total, filter?.PageSize ?? 0, filter?.PageIndex ?? 0, ref pageSql, paging: filter != null);
                // Runs the statement produced by GetPagedSql with the same parameters as the
                // count.
                var institutionData = await conn.QueryAsync<Institution>(pageSql, parameters);
                
                List<InstitutionViewModel> institutionViewModel = new List<InstitutionViewModel>();
                if (institutionData  != null && institutionData.Count() > 0)
                {
                    institutionViewModel = institutionData.Select(p => new InstitutionViewModel
                    {
                        ID = p.ID,
                        IssueTo=p.IssueTo,
                        Address = p.Address,
                        ExternalCode = p.ExternalCode,
                        InstitutionId = p.InstitutionId,
                        IsActive = p.IsActive > 0,
                        CreateTime = p.CreateTime,
                        UpdateTime = p.UpdateTime
                    }).ToList();
                    var  institutionIds = institutionViewModel.Select(p => p.InstitutionId).Distinct().ToList();
                    // Loads only the valid device rows of the institutions on this page, in a
                    // single query.
                    var deveices = await dbCxt.InstitutionDeviceRepo.FindAllAsync(p => (institutionIds.Contains(p.InstitutionId) && p.IsValid == true));
                    var dbLicDevice = await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);
                    // Serial numbers of all valid licensed devices, used to keep only licensed
                    // serials for each institution.
                    var allLicDevice = dbLicDevice.Select(p => p.SerialNumber).Distinct();
                    if (deveices !=null && deveices.Count()>0)
                    {
                        foreach (var model in institutionViewModel)
                        {
                            var serialNumbers = deveices.Where(p => p.InstitutionId == model.InstitutionId).Select(p => p.SerialNumber).Distinct();
                            // Example: institution serials {S1, S2} and licensed serials {S2, S3}
                            // give Devices "S2"; with no overlap, Devices is left unset.
                            var intersectSerialNumber = serialNumbers.Intersect(allLicDevice);
                            if (intersectSerialNumber != null && intersectSerialNumber.Count() > 0)
                            {
                                model.Devices = string.Join(",", intersectSerialNumber);
                            }
                        }
                    }
                }
                foreach (var item in institutionViewModel)
                {
                    item.CreateTime = item.CreateTime.ToLocalTime();
                    // A missing UpdateTime is filled with the current local time rather than left
                    // empty.
                    item.UpdateTime = item.UpdateTime.HasValue ? item.UpdateTime.Value.ToLocalTime() : DateTime.Now;
                }
                // Fills the response shell returned by GetPagedSql with the mapped rows.
                data.Data = institutionViewModel;
                return data;
            }
        }

        /// <summary>
        /// Matches on the InstitutionId column, not the numeric ID, and returns every row that
        /// carries that value.
        /// </summary>
        public async Task<IEnumerable<Institution>> QueryByInstitutionId(string institutionId)
        {
            return await dbCxt.InstitutionRepo.Connection.QueryAsync<Institution>("select * from Institutions where institutionid = @institutionId", new { institutionId });
        }

        /// <summary>
        /// Takes the institutions from a license and a comma-separated string of licensed serial
        /// numbers. With an empty institutions table it inserts everything as active. Otherwise, in
        /// one transaction, it deactivates every institution, institution device and licensed
        /// device, then reactivates rows that match the input and inserts the rest. Returns 0 after
        /// rolling back if any step throws.
        /// </summary>
        public async Task<int> Add(IEnumerable<Institution> institution, string devices = "")
        {
            // Stays 1 on the path for a non-empty table; only the first-import path replaces it
            // with the value InsertAsync returns.
            int result = 1;
            var allInstitutionList = await dbCxt.InstitutionRepo.Connection.GetAllAsync<Institution>();
            List<LicDevice> newLicDeviceList = new List<LicDevice>();
            if (!string.IsNullOrEmpty(devices))
            {
                // Entries are not trimmed, so "A, B" yields the serials "A" and " B".
                var serisalNumberArr = devices.Split(',');
                if (serisalNumberArr != null && serisalNumberArr.Length > 0)
                {
                    var result1 = serisalNumberArr.Select(p => new LicDevice()
                    {
                        SerialNumber = p,
                        IsValid = true,
                        CreateTime = DateTime.UtcNow
                    });
                    newLicDeviceList.AddRange(result1);
                }
            }
            // First import: nothing exists yet to match against, so no reset is done.
            if (!allInstitutionList.Any())
            {
                using (var trans = dbCxt.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Every incoming institution is set active regardless of its IsActive
                        // value.
                        institution.ToList().ForEach(c =>
                        {
                            c.IsActive = 1;
                        });
                        result = await trans.Connection.InsertAsync(institution, trans);
                        if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                        {
                            await trans.Connection.InsertAsync(newLicDeviceList, trans);
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        _logger.Error("InstitutionBIService.Add error", ex);
                        return 0;
                    }
                }
            }
            else
            {
                // This path reads and rewrites whole tables within a single serializable
                // transaction.
                using (var trans = dbCxt.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        allInstitutionList.ToList().ForEach(c =>
                        {
                            c.IsActive = 0;
                            c.CreateTime = c.CreateTime.ToUniversalTime();
                            c.UpdateTime = DateTime.UtcNow;
                        });
                        await trans.Connection.UpdateAsync(allInstitutionList, trans);
                        var allInstitutionDeviceList = await trans.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device", trans);
                        // Read before the reset below, so it records which device rows were valid
                        // before this import.
                        var activeInstitutionDevice = await trans.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device WHERE IsValid=1", trans);
                        if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                        {
                            allInstitutionDeviceList.ToList().ForEach(c =>
                            {
                                c.IsValid = false;
                                c.CreateTime = c.CreateTime.ToUniversalTime();
                                c.UpdateTime = DateTime.UtcNow;
                            });
                            await trans.Connection.UpdateAsync(allInstitutionDeviceList, trans);
                        }
                        var newInstitutionData = institution.ToList();
                        List<Institution> updateInstitutionData = new List<Institution>();
                        var allInstitution = allInstitutionList.ToList();
                        var institutionList = institution.ToList();
                        // Institutions are matched by InstitutionId. Example: with stored {A, B}
                        // and incoming {B, C}, A stays inactive, B is reactivated and C is
                        // inserted.
                        for (int i = 0; i < allInstitution.Count; i++)
                        {
                            for (int j = 0; j < institutionList.Count; j++)
                            {
                                if (allInstitution[i].InstitutionId == institutionList[j].InstitutionId)
                                {
                                    allInstitution[i].IsActive = 1;
                                    allInstitution[i].UpdateTime = DateTime.UtcNow;
                                    updateInstitutionData.Add(allInstitution[i]);
                                    // Removal is from the separate copy newInstitutionData, so the
                                    // indices of institutionList used by the loop do not shift.
                                    newInstitutionData.Remove(institutionList[j]);
                                }
                            }
                        }

                        if (updateInstitutionData != null && updateInstitutionData.Count() > 0)
                        {
                            await trans.Connection.UpdateAsync(updateInstitutionData, trans);
                            if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                            {
                                var updateInstitutionIds = updateInstitutionData.Select(p => p.InstitutionId).Distinct().ToList();
                                var activeInstitutionDeviceIds = activeInstitutionDevice.Select(p => p.ID);
                                if (activeInstitutionDeviceIds != null && activeInstitutionDeviceIds.Count()>0)
                                {
                                    // Devices of reactivated institutions that were valid before
                                    // the reset become valid again. Devices of institutions left
                                    // inactive stay invalid.
                                    var modifyDevice = allInstitutionDeviceList.Where(p => updateInstitutionIds.Contains(p.InstitutionId) && activeInstitutionDeviceIds.Contains(p.ID));
                                    if (modifyDevice != null && modifyDevice.Count() > 0)
                                    {
                                        modifyDevice.ToList().ForEach(p =>
                                        {
                                            p.IsValid = true;
                                            p.CreateTime = p.CreateTime.ToUniversalTime();
                                            p.UpdateTime = DateTime.UtcNow;
                                        });
                                        await trans.Connection.UpdateAsync(modifyDevice, trans);
                                    }
                                }
                              
                            }
                        }
                        if (newInstitutionData != null && newInstitutionData.Count() > 0)
                        {
                            newInstitutionData.ForEach(c =>
                            {
                                c.IsActive = 1;
                                // New institutions get a UTC CreateTime, and IsActive is set to 1
                                // as on first import.
                                c.CreateTime = DateTime.UtcNow;
                            });
                            await trans.Connection.InsertAsync(newInstitutionData, trans);
                        }

                        // Licensed devices are reset the same way. All are marked invalid, then
                        // each stored row whose serial appears in the devices string is made valid
                        // again. The entries left in the list are inserted.
                        var allLicDeviceList = await trans.Connection.QueryAsync<LicDevice>("SELECT *FROM lic_device", trans);
                        if (allLicDeviceList != null && allLicDeviceList.Count() > 0)
                        {
                            allLicDeviceList.ToList().ForEach(p =>
                            {
                                p.IsValid = false;
                                p.CreateTime = p.CreateTime.ToUniversalTime();
                                p.UpdateTime = DateTime.UtcNow;
                            });
                            await trans.Connection.UpdateAsync(allLicDeviceList, trans);
                            if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                            {
                                List<LicDevice> updateLicDeviceData = new List<LicDevice>();
                                var removeLicDeviceData = newLicDeviceList;
                                var allLicDevice = allLicDeviceList.ToList();
                                for (int i = 0; i < allLicDevice.Count; i++)
                                {
                                    for (int j = 0; j < newLicDeviceList.Count; j++)
                                    {
                                        if (allLicDevice[i].SerialNumber == newLicDeviceList[j].SerialNumber)
                                        {
                                            allLicDevice[i].IsValid = true;
                                            allLicDevice[i].UpdateTime = DateTime.UtcNow;
                                            updateLicDeviceData.Add(allLicDevice[i]);
                                            removeLicDeviceData.Remove(newLicDeviceList[j]);
                                        }
                                    }
                                }
                                if (updateLicDeviceData != null && updateLicDeviceData.Count > 0)
                                {
                                    await trans.Connection.UpdateAsync(updateLicDeviceData, trans);
                                }
                                if (removeLicDeviceData != null && removeLicDeviceData.Count > 0)
                                {
                                    await trans.Connection.InsertAsync(removeLicDeviceData, trans);
                                }
                            }
                        }
                        else if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                        {
                            // With an empty lic_device table, every supplied serial is inserted.
                            await trans.Connection.InsertAsync(newLicDeviceList, trans);
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        _logger.Error("InstitutionBIService.Add error", ex);
                        return 0;
                    }
                }
            }
            // Either the first-import insert result or 1; failures have already returned 0.
            return result;
        }

        /// <summary>
        /// Removes the row by its key through Dapper.Contrib, unlike the flag-based deactivation
        /// used by Add and Update.
        /// </summary>
        public async Task<bool> Delete(Institution institution)
        {
            return await dbCxt.InstitutionRepo.Connection.DeleteAsync(institution);
        }

        /// <summary>
        /// With a list, saves the given institutions as they are. With null, it marks every
        /// institution inactive and every licensed device invalid, then saves the institutions.
        /// ImportLicense takes the null path when the license carries no institutions.
        /// </summary>
        public async Task<bool> Update(IEnumerable<Institution> institution)
        {
            if (institution == null)
            {
                var allInstitution = await dbCxt.InstitutionRepo.Connection.GetAllAsync<Institution>();
                if (allInstitution != null)
                {
                    allInstitution.ToList().ForEach(c =>
                    {
                        c.IsActive = 0;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    institution = allInstitution;
                }
                var allLicDevice = await dbCxt.LicDeviceRepo.Connection.GetAllAsync<LicDevice>();
                if (allLicDevice != null && allLicDevice.Count() > 0)
                {
                    allLicDevice.ToList().ForEach(c =>
                    {
                        c.IsValid = false;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    // Licensed devices are saved here, outside any transaction and before the
                    // institutions.
                    await dbCxt.LicDeviceRepo.Connection.UpdateAsync(allLicDevice);
                }
            }
            return await dbCxt.InstitutionRepo.Connection.UpdateAsync(institution);
        }

        /// <summary>
        /// Acts only on a valid license result whose Version field carries a JSON payload. The
        /// score and US view flags are each written to configuration twice, as the allowed flag and
        /// as the current setting. When isInit is true, the payload's institutions then go to Add,
        /// or Update clears everything when there are none. Any exception during this is logged and
        /// swallowed.
        /// </summary>
        public async Task ImportLicense(LicenseValidationResult licResult, bool isInit = true)
        {
            if (licResult?.Status != LicenseStatus.Valid) return;

            // The plugin event is started without awaiting, so it runs alongside the rest of the
            // import.
            _pluginManager.ExecuteEventType(PluginEventType.ImportLicense).Forget();

            var license = licResult.License as Core.Licensing.License.FibroViewLiteLicense;
            // A Version that is empty or does not start with "{" is treated as carrying no
            // payload.
            if (license == null || string.IsNullOrEmpty(license.Version) || !license.Version.StartsWith("{")) return;

            try
            {
                LicensePayload payload = JsonConvert.DeserializeObject<LicensePayload>(license.Version);
                if (payload == null) return;

                _config.SetValue("CanEnableScores", payload.EnableScores);
                _config.SetValue("EnableScores", payload.EnableScores);
                _config.SetValue("CanEnableUSView", payload.EnableUSView);
                _config.SetValue("EnableUSView", payload.EnableUSView);

                // Without isInit, only the configuration flags are refreshed; institutions and
                // devices are left untouched.
                if (!isInit) return;

                if (payload.InstitutionInfos != null)
                {
                    payload.InstitutionInfos.ForEach(p =>
                    {
                        if(p.InstitutionType == null)
                        {
                            // Institutions with no type in the payload default to DAS.
                            p.InstitutionType = InstitutionType.DAS;
                        }
                    });
                    // VelmeTecDevices is passed as the comma-separated serial number string that
                    // Add expects.
                    await Add(payload.InstitutionInfos, license.VelmeTecDevices);
                }
                else
                {
                    await Update(payload.InstitutionInfos);
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        /// <summary>
        /// Delegates to the inherited SetLicense and passes isInit through, which defaults to false
        /// here.
        /// </summary>
        public LicenseValidationResult SetLicenseByRoc(string rawLicense, bool isInit = false)
        {
            return SetLicense(rawLicense, isInit);
        }

        /// <summary>
        /// 根据机构ID查询相关设备
        /// </summary>
        /// <param name="id">机构ID</param>
        /// <returns></returns>
        public async Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id)
        {
            // Accepts one or more institution IDs separated by commas and returns all
            // institution_device rows for any of them, valid or not. Returns null when the input
            // is empty or the query throws.
            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    _logger.Error("GetDevicesByInstitutionId id is null");
                    return null;
                }
                var sb = new StringBuilder();
                var parameters = new DynamicParameters();
                var index = 0;
                // Each ID gets its own parameter. Example: "A,B" builds " InstitutionId = @id0 or
                // InstitutionId = @id1 or", and the trailing "or" is cut below.
                var idStrArry = id.Split(',');
                if (idStrArry.Length > 0)
                {
                    foreach (var key in idStrArry)
                    {
                        var parameterName = "id" + index++;
                        sb.Append(" InstitutionId = @" + parameterName);
                        sb.Append(" or");
                        parameters.Add(parameterName, key);
                    }
                }
                // Removes the last two characters, the trailing "or", so the WHERE clause ends on
                // a condition.
                if (sb.Length > 2)
                {
                    sb.Remove(sb.Length - 2, 2);
                }
                // The IDs are passed as parameters; only the generated parameter names enter the
                // SQL text.
                var institutiondevicelist = await dbCxt.InstitutionDeviceRepo.Connection.QueryAsync<InstitutionDevice>($"select * from institution_device where {sb}", parameters);
                return institutiondevicelist;
            }
            catch (Exception ex)
            {
                _logger.Error($"GetDevicesByInstitutionId method has some error: {ex}");
                return null;
            }
        }
    }
}
