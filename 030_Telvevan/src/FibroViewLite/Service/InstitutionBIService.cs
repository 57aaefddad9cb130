/*
 * Manages institutions, their device links and the licence device list in the institutions,
 * institution_device and lic_device tables, and applies imported licences to them. ImportLicense
 * parses the licence payload, writes feature switches to configuration, and then calls either Add
 * or Update. Add uses one serializable transaction to deactivate every institution and device,
 * then reactivates or inserts the ones the licence names; Update with null deactivates everything.
 * UpdateInstitutionInfo edits one institution and its device links in a transaction and writes its
 * logo image to disk only after commit. Apart from Delete, the code does not remove rows: IsActive
 * and IsValid flags mark what is current, and the read methods filter on those flags and turn
 * stored UTC times into local times.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.Core.Pagination;
using Telvevan.FibroViewLite.Plugin;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Threading.Tasks;
using DbType = Telvevan.Core.Data.DbType;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// Most methods work through the repositories and connections of dbCxt. Add can instead run on
    /// a connection it opens itself from a supplied connection string.
    /// </summary>
    public class InstitutionBIService : IInstitutionBIService
    {
        /// <summary>
        /// Backs every query here. It also supplies the transaction for UpdateInstitutionInfo, and
        /// for Add when no connection info is given.
        /// </summary>
        private readonly IDbContext dbCxt;
        private IPluginManager _pluginManager;
        private IConfiguration _config;
        private ILogger _logger;
        /// <summary>
        /// Called with the null-conditional operator, so a null here only skips the server event
        /// after an institution update.
        /// </summary>
        private INotificationService _notification;
        /// <summary>
        /// Supplies ContentRoot, the folder under which institution logo images are saved.
        /// </summary>
        private IServerWorkspace _serviceWorkspace;
        /// <summary>
        /// The notification and workspace services are resolved from the container once, here; the
        /// other dependencies are injected directly.
        /// </summary>
        public InstitutionBIService(IServiceContainer serviceContainer, IDbContext dbCxt, IPluginManager pluginManager, IConfiguration config, ILogger logger)
        {
            this.dbCxt = dbCxt;
            _pluginManager = pluginManager;
            _config = config;
            _logger = logger;
            _notification = serviceContainer.Resolve<INotificationService>();
            _serviceWorkspace = serviceContainer.Resolve<IServerWorkspace>();
        }

        /// <summary>
        /// 查询机构信息
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<Institution>> Query()
        {
            // Only rows with IsActive exactly 1 count. Other queries here test IsActive > 0, which
            // gives the same result only while the column holds 0 or 1.
            return await dbCxt.InstitutionRepo.FindAllAsync(p => p.IsActive == 1);
        }

        /// <summary>
        /// 获取激活的设备
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<LicDevice>> GetLicDevices()
        {
            // Add and Update clear IsValid on the whole lic_device table before revalidating what
            // a licence lists, so this returns the current licence's device set.
            var result = await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);
            return result;
        }

        /// <summary>
        /// 查询用户信息(按机构查询)
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<User>> GetUserQueryByInstitution()
        {
            // Users come back with their times converted to local and with Institution filled from
            // the active institutions they are linked to. Both steps are skipped when there are no
            // users or no institution-user links at all.
            var userList = await dbCxt.UserRepo.Connection.GetAllAsync<User>();
            if (userList != null && userList.Count() > 0)
            {
                var institutionUserList = await dbCxt.InstitutionUserRepo.FindAllAsync();
                if (institutionUserList != null && institutionUserList.Count() > 0)
                {
                    var institutionList = await dbCxt.InstitutionRepo.FindAllAsync(p => p.IsActive > 0);
                    // Links to inactive institutions are dropped here. The query is deferred, so
                    // it is evaluated again for each user in the loop below.
                    var activeInstitutionIdUserList = institutionUserList.Where(p => institutionList.Select(i => i.InstitutionId).Contains(p.InstitutionId));
                    foreach (var user in userList)
                    {
                        var currentInstitutionIds = activeInstitutionIdUserList.Where(p => p.UserID == user.ID).Select(p => p.InstitutionId).ToList();
                        // A user with no active link keeps whatever Institution value the loaded
                        // entity had; it is not set here.
                        if (currentInstitutionIds != null && currentInstitutionIds.Count() > 0)
                        {
                            user.Institution = institutionList.Where(p => currentInstitutionIds.Contains(p.InstitutionId)).ToList();
                        }
                        // Stored times are UTC, and ToLocalTime converts them for the caller.
                        user.CreateTime = user.CreateTime.ToLocalTime();
                        user.UpdateTime = user.UpdateTime.ToLocalTime();
                    }
                }
            }
            return userList;
        }

        /// <summary>
        /// 修改机构信息
        /// </summary>
        /// <param name="institutionEditModel"></param>
        /// <returns></returns>
        public async Task<KeyValue<bool, string>> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel)
        {
            // A missing model or a non-positive ID fails before anything is read or written.
            if (institutionEditModel == null || institutionEditModel.ID <= 0)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "参数不正确" };
            }
            var folder = _serviceWorkspace.ContentRoot.FullName;
            // The name combines the row ID with the local time to the second, so ID 7 gives
            // resources/institutionImages/7_<yyyyMMddHHmmss>.jpeg and each save gets a new file
            // name. The relative path is stored on the row when a logo is sent.
            institutionEditModel.ImagePath = $"resources/institutionImages/{institutionEditModel.ID}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.jpeg";
            // Absolute target for the JPEG, built by joining the content root and the relative
            // path with a forward slash.
            var path = folder + "/" + institutionEditModel.ImagePath;
            var institutionEntity = await dbCxt.InstitutionRepo.FindAsync(p => p.ID == institutionEditModel.ID);
            if (institutionEntity == null)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "入参ID不正确,未找到该条记录" };
            }

            // The row update and the device-link changes commit or roll back together. The image
            // file is written only after commit.
            using (var transaction = dbCxt.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // Set right after Commit, so the catch block does not roll back a committed
                // transaction when the later image step throws.
                bool committed = false;
                try
                {
                    institutionEntity.Address = institutionEditModel.Address;
                    institutionEntity.ExternalCode = institutionEditModel.ExternalCode;
                    institutionEntity.IsActive = institutionEditModel.IsActive ? 1 : 0;
                    institutionEntity.UpdateTime = DateTime.UtcNow;
                    // A CreateTime of kind Local is turned back into UTC so the write keeps UTC in
                    // the database. A Utc or Unspecified value is written as it is.
                    institutionEntity.CreateTime = institutionEntity.CreateTime.Kind == DateTimeKind.Local ? institutionEntity.CreateTime.ToUniversalTime() : institutionEntity.CreateTime;
                    institutionEntity.Logo = institutionEditModel.Logo;
                    // Without a logo the stored ImagePath is cleared to an empty string, even
                    // though a path was built above.
                    institutionEntity.ImagePath = !string.IsNullOrEmpty(institutionEditModel.Logo) ? institutionEditModel.ImagePath : "";
                    await transaction.Connection.UpdateAsync(institutionEntity, transaction);

                    // Links are looked up by the institution's InstitutionId code, not by the
                    // numeric ID the caller passed.
                    var institutionDeviceList = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device WHERE InstitutionId=@InstitutionId", new { InstitutionId = institutionEntity.InstitutionId }, transaction);
                    //更新设备列表
                    if (institutionDeviceList != null && institutionDeviceList.Count() > 0)
                    {
                        // Every existing link is first marked invalid. The loop below revalidates
                        // only the links whose serial the caller sent again.
                        institutionDeviceList.ToList().ForEach(c =>
                        {
                            c.IsValid = false;
                            c.CreateTime = c.CreateTime.Kind == DateTimeKind.Local ? c.CreateTime.ToUniversalTime() : c.CreateTime;
                            c.UpdateTime = DateTime.UtcNow;
                        });
                        await transaction.Connection.UpdateAsync(institutionDeviceList, transaction);
                    }
                    var newInstitutionDeviceData = institutionEditModel.Devices;
                    List<InstitutionDevice> updateInstitutionDeviceData = new List<InstitutionDevice>();
                    // Example: existing links A, B, C and requested serials [B, D]. All three
                    // links are invalidated; B matches, is set valid again and is removed from the
                    // request, leaving [D]. B is then saved as an update and D is inserted as a
                    // new link, so A and C stay invalid.
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        var updateInstitutionList = institutionDeviceList.ToList();
                        for (int i = 0; i < updateInstitutionList.Count; i++)
                        {
                            for (int j = 0; j < newInstitutionDeviceData.Count; j++)
                            {
                                if (updateInstitutionList[i].SerialNumber == newInstitutionDeviceData[j])
                                {
                                    updateInstitutionList[i].IsValid = true;
                                    updateInstitutionList[i].UpdateTime = DateTime.UtcNow;
                                    updateInstitutionDeviceData.Add(updateInstitutionList[i]);
                                    // Removing the matched serial from the caller's Devices list
                                    // leaves only unmatched serials for the insert step.
                                    newInstitutionDeviceData.Remove(newInstitutionDeviceData[j]);
                                }
                            }
                        }
                    }
                    if (updateInstitutionDeviceData != null && updateInstitutionDeviceData.Count > 0)
                    {
                        await transaction.Connection.UpdateAsync(updateInstitutionDeviceData, transaction);
                    }
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        // New links are valid from the start and get a UTC CreateTime; UpdateTime
                        // is not set on them.
                        var result = newInstitutionDeviceData.Select(p => new InstitutionDevice() { InstitutionId = institutionEntity.InstitutionId, SerialNumber = p, IsValid = true, CreateTime = DateTime.UtcNow });
                        await transaction.Connection.InsertAsync(result.ToList(), transaction);
                    }
                    transaction.Commit();
                    committed = true;
                    // Listeners hear of the licence change only after the commit has succeeded.
                    _notification?.NotifyServerEvent(ServerEventType.LicenseUpdated);
                    //更新图片文件
                    if (!string.IsNullOrEmpty(institutionEditModel.ImagePath))
                    {
                        //文件夹目录不存在则创建目录
                        if (string.IsNullOrEmpty(folder))
                        {
                            // The database changes are already committed by this point, so this
                            // error result does not undo them.
                            return new KeyValue<bool, string>() { Key = false, Value = $"更新机构信息发生错误,错误消息:目录为空" };
                        }
                        var directoryPath = Path.Combine(folder, "resources/institutionImages");
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }
                        if (!string.IsNullOrEmpty(institutionEditModel.Logo))
                        {
                            // Logo is read as base64 image data. A decoding or image-format error
                            // is caught below and reported, but because committed is set, no
                            // rollback happens.
                            using (var stream = new MemoryStream(Convert.FromBase64String(institutionEditModel.Logo)))
                            {
                                // Copying into a new Bitmap and saving with ImageFormat.Jpeg
                                // writes a JPEG whatever format was uploaded.
                                var result = new Bitmap(Image.FromStream(stream));
                                result.Save(path, ImageFormat.Jpeg);
                                stream.Close();
                            }
                        }
                    }
                    return new KeyValue<bool, string>() { Key = true };
                }
                catch (Exception ex)
                {
                    if (!committed)
                    {
                        transaction.Rollback();
                    }
                    _logger.Error("InstitutionBIService.UpdateInstitutionInfo error", ex);
                    // The exception message is returned to the caller in the result's Value.
                    return new KeyValue<bool, string>() { Key = false, Value = $"更新机构信息发生错误,错误消息:{ex.Message}" };
                }
            }
        }


        /// <summary>
        /// 机构分页查询
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter)
        {
            string sqlSelect = "select * ";
            string sqlSelectCount = "select count(1) ";
            // Starting the WHERE clause with 1=1 lets every optional filter be appended with a
            // leading AND. The count query and the row query share this text and the same
            // parameters.
            var s = new StringBuilder("from institutions where 1=1 ");
            var parameters = new DynamicParameters();
            if (filter != null)
            {
                if (!string.IsNullOrEmpty(filter.Name))
                {
                    s.Append("AND IssueTo LIKE @Name ");
                    // Prefix match: a Name of "Cen" becomes the parameter "Cen%", which matches
                    // IssueTo values that start with it.
                    parameters.Add("Name", filter.Name + "%");
                }
                if (!string.IsNullOrEmpty(filter.DeviceSerialNumber))
                {
                    // Keeps institutions linked to the serial whether or not the link is currently
                    // valid, since the subquery has no IsValid condition.
                    s.Append("AND InstitutionId IN (SELECT InstitutionId FROM institution_device WHERE serialNumber=@DeviceSerialNumber) ");
                    parameters.Add("DeviceSerialNumber", filter.DeviceSerialNumber);
                }
            }
            string sql = s.ToString();
            using (var conn = dbCxt.InstitutionRepo.Connection)
            {
                // The total is counted before paging, so the response can report it next to one
                // page of rows.
                var count = Convert.ToInt32(conn.ExecuteScalar(sqlSelectCount + sql, parameters));
                // Newest clinics come first. Paging uses filter.PageSize and filter.PageIndex; without a
                // filter the statement is left unpaged.
                var response = (sqlSelect + sql + " order by CreateTime desc").GetPagedSql<InstitutionViewModel>(count, filter?.PageSize ?? 0, filter?.PageIndex ?? 0, out var pagedSql, paging: filter != null);
                var dataList = await conn.QueryAsync<Institution>(pagedSql, parameters);
                var userInsList = new List<InstitutionViewModel>();
                if (dataList != null && dataList.Count() > 0)
                {
                    // IsActive becomes a bool that is true for any positive value.
                    userInsList = dataList.Select(p => new InstitutionViewModel()
                    {
                        ID = p.ID,
                        IssueTo = p.IssueTo,
                        Address = p.Address,
                        ExternalCode = p.ExternalCode,
                        InstitutionId = p.InstitutionId,
                        IsActive = p.IsActive > 0 ? true : false,
                        CreateTime = p.CreateTime,
                        UpdateTime = p.UpdateTime,
                        Logo = p.Logo,
                        ImagePath = p.ImagePath
                    }).ToList();
                    var institutionIds = userInsList.Select(p => p.InstitutionId).Distinct().ToList();
                    // Only valid links are loaded, in one query for all institutions on the page
                    // rather than one query per row.
                    var institutionDeviceList = await dbCxt.InstitutionDeviceRepo.FindAllAsync(p => institutionIds.Contains(p.InstitutionId) && p.IsValid == true);
                    var licDevices = await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);
                    var effectiveDevices = licDevices.Select(p => p.SerialNumber).Distinct();
                    if (institutionDeviceList != null && institutionDeviceList.Count() > 0)
                    {
                        foreach (var model in userInsList)
                        {
                            var devices = institutionDeviceList.Where(p => p.InstitutionId == model.InstitutionId).Select(p => p.SerialNumber).Distinct();
                            // A serial is listed only if its link is valid and it is also a valid
                            // licence device. For example, links S1 and S2 against licensed S1 and
                            // S3 give Devices = "S1".
                            var effectiveDevicesList = devices.Intersect(effectiveDevices);
                            if (effectiveDevicesList != null && effectiveDevicesList.Count() > 0)
                            {
                                // Devices stays unset when nothing is left after the intersection.
                                model.Devices = string.Join(",", effectiveDevicesList);
                            }
                            model.CreateTime = model.CreateTime.ToLocalTime();
                            // A missing UpdateTime is reported as the current local time. These
                            // conversions run only when the page has at least one valid device
                            // link; otherwise times are returned as stored.
                            model.UpdateTime = model.UpdateTime.HasValue ? model.UpdateTime.Value.ToLocalTime() : DateTime.Now;
                        }
                    }
                }
                response.Data = userInsList;
                return response;
            }
        }

        /// <summary>
        /// 根据机构编号查询机构信息
        /// </summary>
        /// <param name="institutionId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<Institution>> QueryByInstitutionId(string institutionId)
        {
            // The query runs inside FSCache.GetOrAdd, keyed by the raw institution id, with
            // DateTime.Now plus five seconds as its time argument.
            return await FSCache.GetOrAdd("QueryByInstitutionId/" + institutionId, async () =>
            {
                return await dbCxt.InstitutionRepo.Connection.QueryAsync<Institution>("select * from Institutions where institutionid = @institutionId", new { institutionId });
            }
             , null, DateTime.Now.AddSeconds(5), false, false);
        }

        /// <summary>
        /// 机构/许可证设备 创建事务
        /// </summary>
        /// <param name="institution"></param>
        /// <param name="devices"></param>
        /// <returns></returns>
        public async Task<int> Add(IEnumerable<Institution> institution, string devices = "", KeyValue<DbType, string> connectInfo = null)
        {
            // The transaction comes from dbCxt when connectInfo is null. Otherwise it comes from a
            // new MySQL or SQLite connection opened from connectInfo.Value, and all work below
            // runs on transaction.Connection.
            IDbTransaction transaction;
            if (connectInfo == null)
            {
                transaction = dbCxt.BeginTransaction(IsolationLevel.Serializable);
            }
            else if (connectInfo.Key == DbType.MySql)
            {
                var transactionConnection = new MySqlConnection(connectInfo.Value);
                transactionConnection.Open();
                transaction = transactionConnection.BeginTransaction(IsolationLevel.Serializable);
            }
            else
            {
                // Any DbType other than MySql is treated as SQLite. This connection's timeouts are
                // raised to 120.
                var transactionConnection = new SQLiteConnection(connectInfo.Value)
                {
                    DefaultTimeout = 120,
                    WaitTimeout = 120
                };
                transactionConnection.Open();
                transaction = transactionConnection.BeginTransaction(IsolationLevel.Serializable);
            }
            // result stays 1 when institutions already exist. On an empty table it takes the value
            // InsertAsync returns, and any failure returns 0.
            int result = 1;
            List<Institution> allInstitutionList = new List<Institution>();
            // This read decides the branch: an empty institutions table means a first import, and
            // anything else is a reimport.
            var allInstitutions = await transaction.Connection.QueryAsync<Institution>("SELECT *FROM institutions");
            if (allInstitutions != null && allInstitutions.Count() > 0)
            {
                allInstitutionList = allInstitutions.ToList();
            }
            List<LicDevice> newLicDeviceList = new List<LicDevice>();
            // 存储许可证设备
            if (!string.IsNullOrEmpty(devices))
            {
                // "S1,S2" yields two valid LicDevice rows. Split keeps empty entries, so "S1,,S2"
                // also yields a row with an empty serial.
                var deviceArray = devices.Split(',');
                if (deviceArray != null && deviceArray.Length > 0)
                {
                    var result1 = deviceArray.Select(p => new LicDevice() { SerialNumber = p, IsValid = true, CreateTime = DateTime.UtcNow });
                    newLicDeviceList.AddRange(result1);
                }
            }
            // First import: the incoming institutions and licence devices are inserted as they
            // are, with every institution marked active.
            if (!allInstitutionList.Any())
            {
                using (transaction)
                {
                    try
                    {
                        institution.ToList().ForEach(c =>
                        {
                            c.IsActive = 1;
                        });
                        result = await transaction.Connection.InsertAsync(institution, transaction);
                        if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                        {
                            await transaction.Connection.InsertAsync(newLicDeviceList, transaction);
                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        _logger.Error("InstitutionBIService.Add error", ex);
                        return 0;
                    }
                }
            }
            else
            {
                using (transaction)
                {
                    try
                    {
                        // Reimport: every existing institution is deactivated first. Those the
                        // licence names are reactivated below, and the rest stay inactive.
                        allInstitutionList.ToList().ForEach(c =>
                        {
                            c.IsActive = 0;
                            // ToUniversalTime treats a Local or Unspecified time as local; a value
                            // already of kind Utc is left unchanged.
                            c.CreateTime = c.CreateTime.ToUniversalTime();
                            c.UpdateTime = DateTime.UtcNow;
                        });
                        await transaction.Connection.UpdateAsync(allInstitutionList, transaction);

                        var allInstitutionDeviceList = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device", transaction);
                        // Read before every link is invalidated below, so it records which links
                        // were valid before this import.
                        var activeInstitutionDevice = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device WHERE IsValid=1", transaction);
                        //更新设备列表
                        if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                        {
                            allInstitutionDeviceList.ToList().ForEach(c =>
                            {
                                c.IsValid = false;
                                c.CreateTime = c.CreateTime.ToUniversalTime();
                                c.UpdateTime = DateTime.UtcNow;
                            });
                            await transaction.Connection.UpdateAsync(allInstitutionDeviceList, transaction);
                        }
                        //更新机构
                        var newInstitutionData = institution.ToList();
                        List<Institution> updateInstitutionData = new List<Institution>();
                        var updateInstitutionList = allInstitutionList.ToList();
                        var instList = institution.ToList();
                        // Example: existing X and Y, and the licence lists Y and Z. X and Y are
                        // deactivated; Y matches and is reactivated; Z stays in newInstitutionData
                        // and is inserted; X stays inactive.
                        for (int i = 0; i < updateInstitutionList.Count; i++)
                        {
                            for (int j = 0; j < instList.Count; j++)
                            {
                                if (updateInstitutionList[i].InstitutionId == instList[j].InstitutionId)
                                {
                                    updateInstitutionList[i].IsActive = 1;
                                    updateInstitutionList[i].UpdateTime = DateTime.UtcNow;
                                    updateInstitutionData.Add(updateInstitutionList[i]);
                                    newInstitutionData.Remove(instList[j]);
                                }
                            }
                        }
                        if (updateInstitutionData != null && updateInstitutionData.Count() > 0)
                        {
                            await transaction.Connection.UpdateAsync(updateInstitutionData, transaction);

                            // For reactivated institutions, links that were valid before this
                            // import become valid again. Links that were already invalid, and
                            // links of institutions dropped from the licence, stay invalid.
                            if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                            {
                                var updateInstitutionIds = updateInstitutionData.Select(p => p.InstitutionId).Distinct().ToList();
                                var activeInstitutionDeviceIds = activeInstitutionDevice.Select(p => p.ID);
                                if (activeInstitutionDeviceIds != null && activeInstitutionDeviceIds.Count() > 0)
                                {
                                    var updateInstitutionDeviceList = allInstitutionDeviceList.Where(p => updateInstitutionIds.Contains(p.InstitutionId) && activeInstitutionDeviceIds.Contains(p.ID));
                                    if (updateInstitutionDeviceList != null && updateInstitutionDeviceList.Count() > 0)
                                    {
                                        updateInstitutionDeviceList.ToList().ForEach(p =>
                                        {
                                            p.IsValid = true;
                                            p.CreateTime = p.CreateTime.ToUniversalTime();
                                            p.UpdateTime = DateTime.UtcNow;
                                        });
                                        await transaction.Connection.UpdateAsync(updateInstitutionDeviceList, transaction);
                                    }

                                }
                            }
                        }
                        if (newInstitutionData != null && newInstitutionData.Count() > 0)
                        {
                            newInstitutionData.ForEach(c =>
                            {
                                c.IsActive = 1;
                                // New institutions start active with a UTC creation time.
                                c.CreateTime = DateTime.UtcNow;
                            });
                            await transaction.Connection.InsertAsync(newInstitutionData, transaction);
                        }

                        //更新激活许可证设备
                        var allLicDeviceList = await transaction.Connection.QueryAsync<LicDevice>("SELECT *FROM lic_device", transaction);
                        if (allLicDeviceList != null && allLicDeviceList.Count() > 0)
                        {
                            allLicDeviceList.ToList().ForEach(p =>
                            {
                                p.IsValid = false;
                                p.CreateTime = p.CreateTime.ToUniversalTime();
                                p.UpdateTime = DateTime.UtcNow;
                            });
                            await transaction.Connection.UpdateAsync(allLicDeviceList, transaction);
                            if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                            {
                                List<LicDevice> updateLicDeviceData = new List<LicDevice>();
                                // removeLicDeviceData is the same list object as newLicDeviceList,
                                // so removing a matched entry removes it from both. What remains
                                // are serials with no existing row, and those are inserted.
                                var removeLicDeviceData = newLicDeviceList;
                                var updateLicDeviceList = allLicDeviceList.ToList();
                                for (int i = 0; i < updateLicDeviceList.Count; i++)
                                {
                                    for (int j = 0; j < newLicDeviceList.Count; j++)
                                    {
                                        if (updateLicDeviceList[i].SerialNumber == newLicDeviceList[j].SerialNumber)
                                        {
                                            updateLicDeviceList[i].IsValid = true;
                                            updateLicDeviceList[i].UpdateTime = DateTime.UtcNow;
                                            updateLicDeviceData.Add(updateLicDeviceList[i]);
                                            removeLicDeviceData.Remove(newLicDeviceList[j]);
                                        }
                                    }
                                }
                                if (updateLicDeviceData != null && updateLicDeviceData.Count > 0)
                                {
                                    await transaction.Connection.UpdateAsync(updateLicDeviceData, transaction);
                                }
                                if (removeLicDeviceData != null && removeLicDeviceData.Count > 0)
                                {
                                    await transaction.Connection.InsertAsync(removeLicDeviceData, transaction);
                                }
                            }
                        }
                        else if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                        {
                            await transaction.Connection.InsertAsync(newLicDeviceList, transaction);
                        }
                        // Institutions, links and licence devices commit together. Any exception
                        // rolls all of them back and returns 0.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        _logger.Error("InstitutionBIService.Add error", ex);
                        return 0;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the row through Dapper.Contrib, unlike the licence paths, which only clear
        /// flags.
        /// </summary>
        public async Task<bool> Delete(Institution institution)
        {
            return await dbCxt.InstitutionRepo.Connection.DeleteAsync(institution);
        }

        /// <summary>
        /// With a list, the given institutions are written as they are. With null, every
        /// institution is deactivated and every licence device is invalidated before the write.
        /// </summary>
        public async Task<bool> Update(IEnumerable<Institution> institution)
        {
            if (institution == null)
            {
                var allInstitutions = await dbCxt.InstitutionRepo.Connection.GetAllAsync<Institution>();
                if (allInstitutions != null)
                {
                    allInstitutions.ToList().ForEach(c =>
                    {
                        c.IsActive = 0;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    institution = allInstitutions;
                }
                var allLicDeviceList = await dbCxt.LicDeviceRepo.Connection.GetAllAsync<LicDevice>();
                if (allLicDeviceList != null && allLicDeviceList.Count() > 0)
                {
                    allLicDeviceList.ToList().ForEach(c =>
                    {
                        c.IsValid = false;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    await dbCxt.LicDeviceRepo.Connection.UpdateAsync(allLicDeviceList);
                }
            }
            return await dbCxt.InstitutionRepo.Connection.UpdateAsync(institution);
        }

        /// <summary>
        /// 导入许可证
        /// </summary>
        /// <param name="licResult"></param>
        /// <param name="isInit"></param>
        /// <param name="connectInfo"></param>
        /// <returns></returns>
        public async Task ImportLicense(LicenseValidationResult licResult, bool isInit = true, KeyValue<DbType, string> connectInfo = null)
        {
            // Nothing happens unless the licence validated as Valid. Plugins are notified without
            // awaiting, before the payload is parsed.
            if (licResult?.Status == LicenseStatus.Valid)
            {
                _pluginManager.ExecuteEventType(PluginEventType.LicenseUpdated).Forget();
                // The licence's Version field carries the JSON payload. A value that does not
                // start with '{' is ignored past this point.
                if (licResult?.License is Telvevan.Core.Licensing.License.FibroViewLiteLicense license && !string.IsNullOrEmpty(license.Version) && license.Version.StartsWith("{"))
                {
                    try
                    {
                        var licenseInfo = JsonConvert.DeserializeObject<LicensePayload>(license.Version);
                        if (licenseInfo != null)
                        {
                            // The Can-prefixed key and the plain key both get the payload's value,
                            // so each import overwrites both settings.
                            _config.SetValue("CanEnableScores", licenseInfo.EnableScores);
                            _config.SetValue("EnableScores", licenseInfo.EnableScores);
                            _config.SetValue("CanEnableUSView", licenseInfo.EnableUSView);
                            _config.SetValue("EnableUSView", licenseInfo.EnableUSView);
                            // With isInit false, only configuration changes; institutions and
                            // devices are left alone.
                            if (isInit)
                            {
                                if (licenseInfo.InstitutionInfos != null)
                                {
                                    licenseInfo.InstitutionInfos.ForEach(p =>
                                    {
                                        if (p.InstitutionType == null)
                                        {
                                            // Institutions without a type default to
                                            // InstitutionType.Default before they are stored.
                                            p.InstitutionType = InstitutionType.Default;
                                        }
                                    });
                                    // Add's return value is discarded, so a failed import shows
                                    // only in Add's own log entry.
                                    await Add(licenseInfo.InstitutionInfos, license.VelmeTecDevices, connectInfo);
                                }
                                else
                                {
                                    // A payload with no institution list reaches Update with null,
                                    // which deactivates all institutions and invalidates all
                                    // licence devices.
                                    await Update(licenseInfo.InstitutionInfos);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // JSON and database errors are logged and not rethrown, so callers see a
                        // normal completion.
                        _logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// 查询用户机构设备信息
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public async Task<IEnumerable<InstitutionDevice>> GetUserInstitutionInfo(int userID)
        {
            // Returns null, not an empty list, when there are no valid licence devices or the user
            // has no institution link.
            var licDevices = await GetLicDevices();
            if (licDevices == null || licDevices.Count() <= 0)
            {
                return null;
            }
            //查询用户机构设备
            var InstitutionUser = await dbCxt.InstitutionUserRepo.FindAllAsync(p => p.UserID == userID);
            if (InstitutionUser == null || InstitutionUser.Count() <= 0)
            {
                return null;
            }

            var userInstitutionIds = InstitutionUser.Select(p => p.InstitutionId).Distinct().ToList();
            var effectiveDevices = licDevices.Select(p => p.SerialNumber).Distinct().ToList();
            // Returns the valid links of the user's institutions whose serial is also a valid
            // licence device. For example, a user in I1 and I2, links I1/S1, I2/S2 and I2/S3, and
            // licensed S1 and S3 give the I1/S1 and I2/S3 rows.
            var result = await dbCxt.InstitutionDeviceRepo.FindAllAsync(p => p.IsValid && userInstitutionIds.Contains(p.InstitutionId) && effectiveDevices.Contains(p.SerialNumber));
            return result;
        }


        /// <summary>
        /// 通过机构Id查看机构设备数据-不做分页处理
        /// </summary>
        /// <param name="id">机构Id以逗号分割</param>
        /// <returns></returns>
        public async Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id)
        {
            try
            {
                // An empty id is logged and returns null, as does any exception below, so callers
                // must handle null.
                if(string.IsNullOrEmpty(id))
                {
                    _logger.Error("GetDevicesByInstitutionId id is null");
                    return null;
                }
                // Cached by the raw id string, so "a,b" and "b,a" are separate entries.
                // DateTime.Now plus one minute is passed as the cache time.
                return await FSCache.GetOrAdd("GetByInstitutionId/" + id, async () =>
                {
                    StringBuilder sb = new StringBuilder();
                    var parameters = new DynamicParameters();
                    // Each id gets its own parameter: "a,b" builds " InstitutionId =
                    // @institutionId0 or InstitutionId = @institutionId1 or". Ids are not trimmed,
                    // so "a, b" searches for " b".
                    string[] institutionIds = id.Split(',');
                    if (institutionIds != null && institutionIds.Length > 0)
                    {
                        for (int i = 0; i < institutionIds.Length; i++)
                        {
                            sb.Append($" InstitutionId = @institutionId{i}");
                            sb.Append($" or");
                            parameters.Add($"institutionId{i}", institutionIds[i]);
                        }
                    }
                    // Split on a non-empty string yields at least one element, so the builder
                    // always ends in "or". This removes those two characters.
                    if (sb.Length > 2)
                    {
                        sb.Remove(sb.Length - 2, 2);
                    }
                    // Returns links whether or not they are valid, since no IsValid condition is
                    // added.
                    return await dbCxt.InstitutionDeviceRepo.Connection.QueryAsync<InstitutionDevice>($"select * from institution_device where {sb}", parameters);
                }
             , null, DateTime.Now.AddMinutes(1), false, false);
            }
            catch (Exception ex)
            {
                _logger.Error($"GetDevicesByInstitutionId method has some error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// 通过设备编号查询机构信息
        /// </summary>
        /// <param name="SerialNumber"></param>
        /// <returns></returns>
        public async Task<IEnumerable<InstitutionDevice>> GetInstitutionsByDeviceNumber(string SerialNumber)
        {
            try
            {
                // Only valid links for the serial are returned. An empty result means no current
                // link, while null means the query threw and was logged.
                var sql = "select * from institution_device where SerialNumber = @SerialNumber and isValid = 1";
                var deviceInfo = await dbCxt.InstitutionDeviceRepo.Connection.QueryAsync<InstitutionDevice>(sql, new { SerialNumber });
                return deviceInfo;
            }
            catch (Exception ex)
            {
                _logger.Error($"GetInstitutionsByDeviceNumber method has some error: {ex}");
                return null;
            }
        }
    }
}
