/*
 * Maintains institutions, their device bindings and the licensed device list in the database, and
 * applies imported licenses to them and to configuration. ImportLicense reads the JSON payload in
 * a license's Version field, writes feature flags into _config, may store a PPE record and
 * activate a device, then calls Add or Update to rewrite institution and license-device rows. Add
 * may then bind the admin user and, on MySQL, pass a single device to UpdateInstitutionInfo
 * through BindInstitutionDevice. Multi-table writes run in one transaction and mark existing rows
 * inactive or invalid before switching matches back on, instead of deleting them. The read methods
 * return null after logging on most failures and filter device bindings against valid license
 * devices.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Dapper;
using Dapper.Contrib.Extensions;
using MySql.Data.MySqlClient;

using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Business.Service.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Common;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Core.Licensing;
using Telvevan.Core.Licensing.License;
using Telvevan.Core.Pagination;
using Telvevan.Data;
using Telvevan.FibroViewLite.Data;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.FibroViewLite.Service;

using Newtonsoft.Json;

namespace Telvevan.Business.Service
{
    /// <summary>
    /// Implements IInstitutionBIService over the shared IDbContext, using its repositories for
    /// simple reads and Dapper SQL on repository or transaction connections for the rest.
    /// </summary>
    public class InstitutionBIService : IInstitutionBIService
    {
        /// <summary>
        /// Row shape for the institutions-left-join-institution_user query: every institution
        /// column plus the joined UserId, so GetUserQueryByInstitution can split the rows by user.
        /// </summary>
        public class UserAndInstitution
        {
            public int UserId { get; set; }
            public int ID { get; set; }
            public string IssueTo { get; set; }
            public string Title { get; set; }
            public string InstitutionId { get; set; }
            public InstitutionType? InstitutionType { get; set; }
            public int IsActive { get; set; }
            public string Address { get; set; }
            public string ExternalCode { get; set; }
            /// <summary>
            /// The initializer only matters when a row has no CreateTime column; a mapped column
            /// value replaces it.
            /// </summary>
            public DateTime CreateTime { get; set; } = DateTime.UtcNow;
            public DateTime? UpdateTime { get; set; }
            public string Logo { get; set; }
            public string ImagePath { get; set; }

            /// <summary>
            /// Copies every institution column into a new Institution and drops UserId, so each
            /// joined row becomes one Institution for one user.
            /// </summary>
            public Institution ToInstitution()
            {
                return new Institution()
                {
                    ID = ID,
                    Address = Address,
                    ExternalCode = ExternalCode,
                    CreateTime = CreateTime,
                    UpdateTime = UpdateTime,
                    Logo = Logo,
                    ImagePath = ImagePath,
                    InstitutionId = InstitutionId,
                    InstitutionType = InstitutionType,
                    IsActive = IsActive,
                    IssueTo = IssueTo,
                    Title = Title,
                };
            }
        }

        /// <summary>
        /// Source of repositories, their connections and BeginTransaction for all database work
        /// here.
        /// </summary>
        private readonly IDbContext dbCxt;
        private IPluginManager _pluginManager;
        private IConfiguration _config;
        /// <summary>
        /// Clone taken once at construction; ImportLicense applies _config's changes to it and
        /// saves it, so configuration is persisted only through this copy.
        /// </summary>
        private IConfiguration configCopy;
        private ILogger _logger;
        private Core.Data.INotificationService _notification;
        private IServerWorkspace _serviceWorkspace;
        private IUserService _userService;
        private IInstitutionUserService _institutionUserService;
        /// <summary>
        /// Lazy, so the PPE service is only created when SetPPE first reads Value.
        /// </summary>
        private Lazy<IPPEManagementService> _ppeDataService;
        private IDevicePropertyService _devicePropertyService;
        /// <summary>
        /// Some dependencies are injected directly; the rest are resolved from serviceContainer
        /// here, once, so they must be registered before this service is built.
        /// </summary>
        public InstitutionBIService(IServiceContainer serviceContainer, IDbContext dbCxt, IPluginManager pluginManager, IConfiguration config, ILogger logger,
            Lazy<IPPEManagementService> ppeDataService)
        {
            this.dbCxt = dbCxt;
            this._pluginManager = pluginManager;
            this._config = config;
            this.configCopy = this._config.Clone();
            this._logger = logger;
            _notification = serviceContainer.Resolve<Core.Data.INotificationService>();
            _serviceWorkspace = serviceContainer.Resolve<IServerWorkspace>();
            _institutionUserService = serviceContainer.Resolve<IInstitutionUserService>();
            _devicePropertyService = serviceContainer.Resolve<IDevicePropertyService>();
            _ppeDataService = ppeDataService;
            _userService = serviceContainer.Resolve<IUserService>();
        }

        /// <summary>
        /// Returns only institutions whose IsActive is exactly 1.
        /// </summary>
        public async Task<IEnumerable<Institution>> Query()
        {
            return await dbCxt.InstitutionRepo.FindAllAsync(p => p.IsActive == 1);
        }

        public async Task<IEnumerable<InstitutionUser>> QueryByUserID(string userID)
        {
            // int.Parse throws on a null or non-numeric id; nothing here catches it.
            int userSqlID = int.Parse(userID);

            return await dbCxt.InstitutionUserRepo.FindAllAsync(p => p.UserID == userSqlID);
        }

        public async Task<IEnumerable<LicDevice>> GetLicDevices()
        {
            // Only license devices still marked valid.
            return await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);
        }

        /// <summary>
        /// Loads every user, then every active institution joined with its bound users, and gives
        /// each user the institutions whose joined UserId equals the user's ID. Any exception is
        /// logged and null is returned instead of a list.
        /// </summary>
        public async Task<IEnumerable<User>> GetUserQueryByInstitution()
        {
            // Local start time, used only for the elapsed milliseconds logged below.
            DateTime d = DateTime.Now;
            try
            {
                string sql = @" SELECT * 
                        FROM user u 
                        order by u.ID";

                var users = (await dbCxt.UserRepo.Connection.QueryAsync<User>(sql).ConfigureAwait(false)).ToList();
                if (users != null && users.Any())
                {
                    // The left join keeps institutions with no bound user, and an institution
                    // bound to two users yields two rows; IsActive > 0 accepts any positive flag,
                    // unlike Query's == 1.
                    string institutionSql = @"select i.*,iu.UserId UserId  from institutions i 
                                left join institution_user iu  on iu.InstitutionId =i.InstitutionId 
                                where  i.IsActive >0";

                    var userAndInstitutions = (await dbCxt.InstitutionRepo.Connection.QueryAsync<UserAndInstitution>(institutionSql).ConfigureAwait(false)).ToList();
                    if (userAndInstitutions != null && userAndInstitutions.Any())
                    {
                        foreach (var user in users)
                        {
                            // Filtering is done in memory per user, so the work is users times
                            // rows: 10 users and 50 joined rows mean 500 comparisons.
                            var currentUserInstitutions = userAndInstitutions.Where(p => p.UserId == user.ID);

                            // Only reached when joined rows exist; otherwise users keep whatever
                            // Institution value they were loaded with.
                            user.Institution = new List<Institution>();
                            if (currentUserInstitutions != null && currentUserInstitutions.Any())
                            {
                                foreach (var u in currentUserInstitutions)
                                {
                                    user.Institution.Add(u.ToInstitution());
                                }
                            }
                        }
                    }
                }

                _logger.Info($"GetUserQueryByInstitution Method TimeSpan:{(DateTime.Now - d).TotalMilliseconds} ms");
                return users;
            }
            catch (Exception e)
            {
                _logger.Error($"GetUserQueryByInstitution Method Error:", e);
                return null;
            }
        }

        /// <summary>
        /// Saves an institution's editable fields and rebinds its devices inside a ReadCommitted
        /// transaction, may record a BindInstitutionID device property, sends a UserChange event
        /// after commit, then writes the logo to disk. Returns Key true on success, or Key false
        /// with a message; BindInstitutionDevice reuses this method for license imports.
        /// </summary>
        public async Task<KeyValue<bool, string>> UpdateInstitutionInfo(InstitutionEditModel institutionEditModel)
        {
            // The new relative image path is
            // resources/institutionImages/<ID>_<yyyyMMddHHmmss>.jpeg under ContentRoot and is
            // stored on the model before any validation or database work.
            string folder = _serviceWorkspace.ContentRoot.FullName;
            //新图片名称
            institutionEditModel.ImagePath = $"resources/institutionImages/{institutionEditModel.ID}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.jpeg";
            var path = folder + "/" + institutionEditModel.ImagePath;

            // The ID must be positive and match an existing row before anything is written.
            if (institutionEditModel == null || institutionEditModel.ID <= 0)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "参数不正确" };
            }
            Institution institutionEntity = await dbCxt.InstitutionRepo.FindAsync(p => p.ID == institutionEditModel.ID);
            if (institutionEntity == null)
            {
                return new KeyValue<bool, string>() { Key = false, Value = "入参ID不正确,未找到该条记录" };
            }
            using (var transaction = dbCxt.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                // Tracks whether Commit ran so the catch rolls back only uncommitted work; an
                // error in the image step after commit returns Key false while the database
                // changes stay saved.
                bool committed = false;
                try
                {

                    institutionEntity.Address = institutionEditModel.Address;
                    institutionEntity.ExternalCode = institutionEditModel.ExternalCode;
                    // The model's boolean is stored as 1 or 0.
                    institutionEntity.IsActive = institutionEditModel.IsActive ? 1 : 0;
                    institutionEntity.UpdateTime = DateTime.UtcNow;
                    // CreateTime is normalized to UTC before rewriting: an Unspecified value is
                    // treated as already UTC and only relabelled, while a Local value is
                    // converted.
                    institutionEntity.CreateTime = institutionEntity.CreateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(institutionEntity.CreateTime, DateTimeKind.Utc) : institutionEntity.CreateTime.ToUniversalTime();

                    institutionEntity.Logo = institutionEditModel.Logo;
                    // The new image path is kept only when a Logo is supplied; without one the
                    // stored path is cleared to an empty string, matching the image step below
                    // that only writes a file when Logo is present.
                    institutionEntity.ImagePath = !string.IsNullOrEmpty(institutionEditModel.Logo) ? institutionEditModel.ImagePath : "";
                    institutionEntity.Title = institutionEditModel.Title;

                    await transaction.Connection.UpdateAsync(institutionEntity, transaction);

                    // All bindings of this institution, valid or not, read through the
                    // transaction.
                    var institutionDeviceList = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT *FROM institution_device WHERE InstitutionId=@InstitutionId", new { institutionEntity.InstitutionId }, transaction);
                    // Every existing binding is first marked invalid; those whose serial is in the
                    // edit's Devices list are switched back on below, so bindings left out of the
                    // edit end up invalid.
                    if (institutionDeviceList != null && institutionDeviceList.Count() > 0)
                    {
                        institutionDeviceList.ToList().ForEach(c =>
                        {
                            c.IsValid = false;
                            c.CreateTime = c.CreateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(c.CreateTime, DateTimeKind.Utc) : c.CreateTime.ToUniversalTime();
                            c.UpdateTime = DateTime.UtcNow;
                        });
                        await transaction.Connection.UpdateAsync(institutionDeviceList, transaction);
                    }

                    var newInstitutionDeviceData = institutionEditModel.Devices;
                    List<InstitutionDevice> updateNewInstitutionDeviceData = new List<InstitutionDevice>();
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        // With Dapper's default buffered query this list holds the same row
                        // objects as the pass above, so the rows just marked invalid are the ones
                        // switched back here.
                        var allInstitutionDeviceList = institutionDeviceList.ToList();
                        for (int i = 0; i < allInstitutionDeviceList.Count; i++)
                        {
                            for (int j = 0; j < newInstitutionDeviceData.Count; j++)
                            {
                                // Serials are matched by exact string equality.
                                if (allInstitutionDeviceList[i].SerialNumber == newInstitutionDeviceData[j])
                                {
                                    allInstitutionDeviceList[i].IsValid = true;
                                    allInstitutionDeviceList[i].UpdateTime = DateTime.UtcNow;
                                    updateNewInstitutionDeviceData.Add(allInstitutionDeviceList[i]);

                                    // Removes from the model's own Devices list, so after the
                                    // loops it holds only serials that had no row for this
                                    // institution; those are inserted next.
                                    newInstitutionDeviceData.Remove(newInstitutionDeviceData[j]);
                                }
                            }
                        }
                    }

                    // Reactivated rows are written again after the bulk invalidation, so their
                    // final state is valid.
                    if (updateNewInstitutionDeviceData != null && updateNewInstitutionDeviceData.Count > 0)
                        await transaction.Connection.UpdateAsync(updateNewInstitutionDeviceData, transaction);

                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count > 0)
                    {
                        // One new valid binding per remaining serial, created now in UTC.
                        var addInstitutionDeviceList = newInstitutionDeviceData.Select(p => new InstitutionDevice() { InstitutionId = institutionEntity.InstitutionId, SerialNumber = p, IsValid = true, CreateTime = DateTime.UtcNow });
                        await transaction.Connection.InsertAsync(addInstitutionDeviceList, transaction);
                    }

                    // When exactly one serial was new to this institution, its valid bindings
                    // anywhere are looked up to decide whether to record a device property.
                    if (newInstitutionDeviceData != null && newInstitutionDeviceData.Count == 1)
                    {
                        string oneDevice = newInstitutionDeviceData[0];
                        var deviceFindInstitutionList = await GetInstitutionsByDeviceNumber(oneDevice);
                        if (deviceFindInstitutionList != null && deviceFindInstitutionList.Any())
                        {
                            var notBindCurrentInstitutionList = deviceFindInstitutionList.Where(dbi => dbi.InstitutionId != institutionEntity.InstitutionId);

                            if (notBindCurrentInstitutionList != null && notBindCurrentInstitutionList.Any())
                            {
                            }
                        }
                        else
                        {
                            // With no valid binding found, the device gets a BindInstitutionID
                            // property holding this institution's InstitutionId.
                            var dataProperty = new DeviceProperty() { Device = oneDevice, Value = institutionEntity.InstitutionId, Property = "BindInstitutionID" };

                            // A positive result is logged as the new record's id.
                            int rst = await _devicePropertyService.Add(dataProperty);
                            if (rst > 0)
                            {
                                _logger.Info($"编辑机构：写入绑定数据 , id：{rst}");
                            }
                        }
                    }

                    transaction.Commit();
                    committed = true;
                    // The event is sent only after commit; the null-conditional skips it when no
                    // notification service was resolved.
                    _notification?.NotifyServerEvent(ServerEventType.UserChange);

                    if (!string.IsNullOrEmpty(institutionEditModel.ImagePath))
                    {
                        // Without a content folder the method reports failure, although the
                        // database changes are already committed.
                        if (string.IsNullOrEmpty(folder))
                        {
                            return new KeyValue<bool, string>() { Key = false, Value = "更新机构信息发生错误,错误消息:目录为空" };
                        }
                        // The image directory is created on first use.
                        string filePath = Path.Combine(folder, "resources/institutionImages");
                        if (!Directory.Exists(filePath))
                        {
                            Directory.CreateDirectory(filePath);
                        }

                        if (!string.IsNullOrEmpty(institutionEditModel.Logo))
                        {
                            // Logo carries base64 image bytes; invalid base64 or image data throws
                            // and reaches the catch, which then returns Key false after the
                            // commit.
                            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(institutionEditModel.Logo)))
                            {
                                Bitmap bmp1 = new Bitmap(Image.FromStream(stream));
                                bmp1.Save(path, ImageFormat.Png);
                                stream.Close();
                            }
                        }
                    }

                    return new KeyValue<bool, string>() { Key = true };
                }
                catch (Exception e)
                {
                    // Once committed, the transaction is left alone and only the error is logged
                    // and reported.
                    if (!committed)
                    {
                        transaction.Rollback();
                    }
                    _logger.Error("InstitutionBIService.UpdateInstitutionInfo error", e);
                    return new KeyValue<bool, string>() { Key = false, Value = "更新机构信息发生错误,错误消息:" + e.Message };
                }
            }
        }

        public async Task<PaginationResponse<InstitutionViewModel>> QueryInstitutionPagination(InstitutionFilter filter)
        {
            string columnsSql = "select * ";
            string countSql = "select count(1) ";
            // "where 1=1" lets every optional condition be appended with a leading AND.
            string whereCondition = "from institutions where 1=1 ";
            var parameters = new DynamicParameters();

            if (filter != null)
            {
                // Accumulates the IN-list items; the institution ids and the serial subquery share
                // one list, so a row matching either passes.
                var deviceIds = string.Empty;
                if (!string.IsNullOrEmpty(filter.InstitutionId))
                {
                    // Each comma-separated id becomes its own parameter, so values are never
                    // spliced into the SQL text.
                    var institutionIdArray = filter.InstitutionId.Split(',');
                    for (int k = 0; k < institutionIdArray.Length; k++)
                    {
                        parameters.Add($"InstitutionId{k}", institutionIdArray[k]);
                    }
                    deviceIds = string.Join(",", institutionIdArray.Select((x, index) => $"@InstitutionId{index}"));
                }
                if (!string.IsNullOrEmpty(filter.DeviceSerialNumber))
                {
                    if (!string.IsNullOrEmpty(deviceIds))
                    {
                        deviceIds += ",";
                    }
                    // The subquery matches any binding row for the serial, valid or not.
                    deviceIds += "(SELECT InstitutionId FROM institution_device WHERE serialNumber=@DeviceSerialNumber)";
                    parameters.Add("DeviceSerialNumber", filter.DeviceSerialNumber);
                }
                if (!string.IsNullOrEmpty(deviceIds))
                {
                    whereCondition += $"AND InstitutionId IN ({deviceIds}) ";
                }
                if (!string.IsNullOrEmpty(filter.InstitutionName))
                {
                    whereCondition += "AND IssueTo LIKE @InstitutionName ";
                    // Prefix match on IssueTo: "Gen" becomes "Gen%"; any % or _ in the input also
                    // acts as a wildcard.
                    parameters.Add("InstitutionName", filter.InstitutionName + "%");
                }
            }

            var cmd = whereCondition.ToString();
            // The connection taken from InstitutionRepo is disposed when this block ends.
            using (var conn = dbCxt.InstitutionRepo.Connection)
            {
                // Runs synchronously with the same parameters as the data query so both see the
                // same filter.
                var count = Convert.ToInt32(conn.ExecuteScalar(countSql + cmd, parameters));
                // The total is counted before paging so the response can report the page count.
                // Without a filter the statement is left unpaged.
                var response = (columnsSql + cmd + " order by CreateTime desc,ID DESC").GetPagedSql<InstitutionViewModel>(count, filter?.PageSize ?? 0, filter?.PageIndex ?? 0, out string sqlWithPagin, null, filter != null);

                // Rows are read as Institution and mapped to view models below.
                var sqlData = await conn.QueryAsync<Institution>(sqlWithPagin, parameters);

                var m = new List<InstitutionViewModel>();
                if (sqlData != null && sqlData.Count() > 0)
                {
                    // The stored IsActive flag becomes a boolean through > 0.
                    m = sqlData.Select(p => new InstitutionViewModel()
                    {
                        ID = p.ID,
                        IssueTo = p.IssueTo,
                        Title = p.Title,
                        Address = p.Address,
                        ExternalCode = p.ExternalCode,
                        InstitutionId = p.InstitutionId,
                        IsActive = p.IsActive > 0,
                        CreateTime = p.CreateTime,
                        UpdateTime = p.UpdateTime,
                        Logo = p.Logo,
                        ImagePath = p.ImagePath
                    }).ToList();
                    //查询机构下的设备
                    var institutionIds = m.Select(p => p.InstitutionId).Distinct().ToList();

                    // Only valid bindings for the institutions on this page are loaded.
                    var allInstitutionDevices = await dbCxt.InstitutionDeviceRepo.FindAllAsync(p => institutionIds.Contains(p.InstitutionId) && p.IsValid == true);

                    // Serials of valid license devices; a binding counts only while its serial is
                    // still licensed.
                    var activeLicDevices = await dbCxt.LicDeviceRepo.FindAllAsync(p => p.IsValid == true);

                    var activeLicDeviceSerialNumbers = activeLicDevices.Select(p => p.SerialNumber).Distinct();

                    if (allInstitutionDevices != null && allInstitutionDevices.Count() > 0)
                    {
                        foreach (var model in m)
                        {
                            string devices = string.Empty;
                            // Example: bindings S1, S2, S3 and licensed S1, S3, S9 give Devices
                            // "S1,S3", in the bindings' order.
                            var activeInstitutionDevices = allInstitutionDevices.Where(p => p.InstitutionId == model.InstitutionId)
                                .Select(p => p.SerialNumber).Distinct().Intersect(activeLicDeviceSerialNumbers).ToList();
                            if (activeInstitutionDevices != null && activeInstitutionDevices.Count > 0)
                            {
                                //机构绑定的设备：这些设备还在数据库设备授权中且生效
                                devices = string.Join(",", activeInstitutionDevices);
                            }

                            // An institution with no licensed bound device gets null rather than
                            // an empty string.
                            model.Devices = (!string.IsNullOrEmpty(devices)) ? devices : null;
                            // Times are turned to local here, and a missing UpdateTime becomes the
                            // current local time; this only happens when at least one valid
                            // binding exists for the page.
                            model.CreateTime = model.CreateTime.ToLocalTime();
                            model.UpdateTime = (model.UpdateTime.HasValue) ? model.UpdateTime.Value.ToLocalTime() : DateTime.Now;
                        }
                    }
                }

                response.Data = m;
                return response;
            }
        }

        /// <summary>
        /// Goes through FSCache.GetOrAdd with a key per institution id and an expiry five seconds
        /// from the call.
        /// </summary>
        public async Task<IEnumerable<Institution>> QueryByInstitutionId(string institutionId)
        {
            return await FSCache.GetOrAdd($"QueryByInstitutionId/{institutionId}", async () =>
            {
                return await dbCxt.InstitutionRepo.Connection.QueryAsync<Institution>("select * from Institutions where institutionid = @institutionId", new { institutionId });
            }, null, DateTime.Now.AddSeconds(5));
        }

        /// <summary>
        /// Replaces the stored institutions and license devices with a license's set. On an empty
        /// institutions table everything is inserted; otherwise all institutions are deactivated
        /// and all bindings invalidated, matching institutions are reactivated with their
        /// previously valid bindings, and new ones are inserted, then license devices go through
        /// the same invalidate, reactivate and insert pass. Afterwards a single institution is
        /// bound to the admin user, and on MySQL one institution with one serial gets a device
        /// binding. Returns 0 when the transaction fails.
        /// </summary>
        public async Task<int> Add(IEnumerable<Institution> institution, string devices = "", KeyValue<DbType, string> connectInfo = null)
        {
            System.Data.IDbTransaction transaction = null;
            //启动事务
            if (connectInfo == null)
            {
                //发布版使用
                transaction = dbCxt.BeginTransaction(System.Data.IsolationLevel.Serializable);
            }
            else
            {
                //内部测试使用
                if (connectInfo.Key == DbType.Mysql)
                {
                    // A connectInfo with DbType.Mysql opens a MySQL connection; any other key
                    // opens SQLite with 120-second timeouts.
                    var mysqlConnect = new MySqlConnection(connectInfo.Value);
                    mysqlConnect.Open();
                    transaction = mysqlConnect.BeginTransaction(System.Data.IsolationLevel.Serializable);
                }
                else
                {
                    var sqlliteConn = new SQLiteConnection(connectInfo.Value) { DefaultTimeout = 120, WaitTimeout = 120 };
                    sqlliteConn.Open();
                    transaction = sqlliteConn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                }
            }

            // Starts at 1; only the empty-database branch replaces it with the insert's return
            // value.
            int result = 1;

            List<Institution> allInstitutionList = new List<Institution>();
            // An empty result selects the plain-insert branch below.
            var allInstitutions = await transaction.Connection.QueryAsync<Institution>("SELECT * FROM institutions");
            if (allInstitutions != null && allInstitutions.Count() > 0)
            {
                allInstitutionList = allInstitutions.ToList();
            }

            List<LicDevice> newLicDeviceList = new List<LicDevice>();

            if (!string.IsNullOrEmpty(devices))
            {
                // Serials are split on commas without trimming, so "S1, S2" yields "S1" and " S2".
                var devicesArray = devices.Split(',');
                if (devicesArray != null && devicesArray.Length > 0)
                {
                    var addLicDeviceList = devicesArray.Select(p => new LicDevice()
                    {
                        SerialNumber = p,
                        IsValid = true,
                        CreateTime = DateTime.UtcNow,
                    });
                    newLicDeviceList.AddRange(addLicDeviceList);
                }
                _logger.Info($"NewLicDevice Count:{newLicDeviceList?.Count()}");
            }


            //数据库为空时，单纯的新增(devices 总和在license中的device一致)
            if (!allInstitutionList.Any())
            {
                // Disposing the transaction after Commit or Rollback ends it in both paths.
                using (transaction)
                {
                    try
                    {
                        // Every supplied institution is stored as active.
                        institution.ToList().ForEach(c =>
                        {
                            c.IsActive = 1;
                        });

                        // For a list, Dapper.Contrib's InsertAsync returns the number of rows
                        // inserted, which becomes the method's result.
                        int rst = await transaction.Connection.InsertAsync(institution, transaction);
                        result = rst;

                        if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                        {
                            //添加所有的设备授权
                            await transaction.Connection.InsertAsync(newLicDeviceList, transaction);
                        }                        
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.Error("InstitutionBIService.Add error", e);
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
                        // All existing institutions are deactivated first; the ones named in the
                        // license are reactivated below, so unnamed ones stay inactive.
                        allInstitutionList.ToList().ForEach(c =>
                        {
                            c.IsActive = 0;
                            // ToUniversalTime treats an Unspecified value as local time, unlike
                            // the relabelling in UpdateInstitutionInfo.
                            c.CreateTime = c.CreateTime.ToUniversalTime();
                            c.UpdateTime = DateTime.UtcNow;
                        });

                        await transaction.Connection.UpdateAsync(allInstitutionList, transaction);

                        var allInstitutionDeviceList = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT * FROM institution_device", transaction);
                        // This snapshot is taken before the invalidation below, so it remembers
                        // which bindings were valid and can restore them for institutions kept by
                        // the license.
                        var activeInstitutionDevice = await transaction.Connection.QueryAsync<InstitutionDevice>("SELECT * FROM institution_device WHERE IsValid=1", transaction);
                        if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                        {
                            //将机构设备表全部置为无效
                            allInstitutionDeviceList.ToList().ForEach(c =>
                            {
                                c.IsValid = false;
                                c.CreateTime = c.CreateTime.ToUniversalTime();
                                c.UpdateTime = DateTime.UtcNow;
                            });
                            await transaction.Connection.UpdateAsync(allInstitutionDeviceList, transaction);
                        }
                        // newInstitutionData is a separate list holding the same objects as
                        // newInstitutionList, so removing matches from it leaves the loop's
                        // indices unchanged.
                        var newInstitutionData = institution.ToList();
                        List<Institution> updateInstitutionData = new List<Institution>();
                        var allInstitutionList1 = allInstitutionList.ToList();
                        var newInstitutionList = institution.ToList();
                        //相同的机构执行更新 无effective数据则执行写入
                        for (int i = 0; i < allInstitutionList1.Count; i++)
                        {
                            for (int j = 0; j < newInstitutionList.Count; j++)
                            {
                                // Institutions match on InstitutionId; a match takes Address and
                                // ExternalCode from the license and keeps its other stored
                                // columns.
                                if (allInstitutionList1[i].InstitutionId == newInstitutionList[j].InstitutionId)
                                {
                                    allInstitutionList1[i].IsActive = 1;
                                    allInstitutionList1[i].UpdateTime = DateTime.UtcNow;
                                    allInstitutionList1[i].Address = newInstitutionList[j].Address;
                                    allInstitutionList1[i].ExternalCode = newInstitutionList[j].ExternalCode;
                                    updateInstitutionData.Add(allInstitutionList1[i]);

                                    // What remains in newInstitutionData afterwards has no stored
                                    // row and is inserted below.
                                    newInstitutionData.Remove(newInstitutionList[j]);
                                }
                            }
                        }

                        if (updateInstitutionData != null && updateInstitutionData.Count() > 0)
                        {
                            await transaction.Connection.UpdateAsync(updateInstitutionData, transaction);

                            if (allInstitutionDeviceList != null && allInstitutionDeviceList.Count() > 0)
                            {
                                //更新的机构权限集合
                                var updateInstitutionIds = updateInstitutionData.Select(p => p.InstitutionId).Distinct().ToList();
                                // Example: institution A had binding 10 valid and 11 invalid and
                                // is in the new license, so 10 becomes valid again and 11 stays
                                // invalid; institution B is absent, so all its bindings stay
                                // invalid.
                                var activeInstitutionDeviceIds = activeInstitutionDevice.Select(p => p.ID);
                                if (activeInstitutionDeviceIds != null && activeInstitutionDeviceIds.Count() > 0)
                                {
                                    var allInstitutionDeviceList1 = allInstitutionDeviceList.Where(p => updateInstitutionIds.Contains(p.InstitutionId) && activeInstitutionDeviceIds.Contains(p.ID));
                                    if (allInstitutionDeviceList1 != null && allInstitutionDeviceList1.Count() > 0)
                                    {
                                        allInstitutionDeviceList1.ToList().ForEach(p =>
                                        {
                                            p.IsValid = true;
                                            p.CreateTime = p.CreateTime.ToUniversalTime();
                                            p.UpdateTime = DateTime.UtcNow;
                                        });
                                        await transaction.Connection.UpdateAsync(allInstitutionDeviceList1, transaction);
                                    }
                                }
                            }                            
                        }

                        if (newInstitutionData != null && newInstitutionData.Count() > 0)
                        {
                            newInstitutionData.ForEach(c =>
                            {
                                c.IsActive = 1;
                                // New institutions are stored active with a UTC creation time of
                                // now.
                                c.CreateTime = DateTime.UtcNow;
                            });

                            await transaction.Connection.InsertAsync(newInstitutionData, transaction);
                        }

                        // All license device rows are marked invalid, then those whose serial
                        // appears in the license are switched back on, and serials not found are
                        // inserted.
                        var allLicDeviceList = await transaction.Connection.QueryAsync<LicDevice>("SELECT * FROM lic_device", transaction);
                        if (allLicDeviceList != null && allLicDeviceList.Count() > 0)
                        {
                            _logger.Info($"allLicDeviceList.Count:{allLicDeviceList.Count()}");
                            allLicDeviceList.ToList().ForEach(p =>
                            {
                                p.IsValid = false;
                                p.CreateTime = p.CreateTime.ToUniversalTime();
                                p.UpdateTime = DateTime.UtcNow;
                            });

                            await transaction.Connection.UpdateAsync(allLicDeviceList, transaction);
                            if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                            {
                                List<LicDevice> updateNewLicDeviceData = new List<LicDevice>();
                                // removeLicDeviceData is the same list object as newLicDeviceList,
                                // so each removal also shrinks the list the inner loop walks;
                                // after the loops it holds the serials still to insert.
                                var removeLicDeviceData = newLicDeviceList;
                                var actionLicDeviceList = allLicDeviceList.ToList();
                                for (int i = 0; i < actionLicDeviceList.Count; i++)
                                {
                                    for (int j = 0; j < newLicDeviceList.Count; j++)//new设备序号集合
                                    {
                                        if (actionLicDeviceList[i].SerialNumber == newLicDeviceList[j].SerialNumber)
                                        {
                                            // Matched rows are written a second time after the
                                            // bulk invalidation, so they end up valid.
                                            actionLicDeviceList[i].IsValid = true;
                                            actionLicDeviceList[i].UpdateTime = DateTime.UtcNow;
                                            updateNewLicDeviceData.Add(actionLicDeviceList[i]);

                                            //存在移除已存在数据
                                            removeLicDeviceData.Remove(newLicDeviceList[j]);
                                        }
                                    }
                                }

                                if (updateNewLicDeviceData != null && updateNewLicDeviceData.Count > 0)
                                {
                                    _logger.Info($"updateNewLicDeviceData.Count:{updateNewLicDeviceData.Count()}");
                                    await transaction.Connection.UpdateAsync(updateNewLicDeviceData, transaction);
                                }

                                if (removeLicDeviceData != null && removeLicDeviceData.Count > 0)
                                {
                                    _logger.Info($"removeLicDeviceData.Count:{removeLicDeviceData.Count()}");
                                    //将目前数据库中没有的数据信息新增
                                    await transaction.Connection.InsertAsync(removeLicDeviceData, transaction);
                                }
                            }
                        }
                        else
                        {
                            // With an empty lic_device table every license serial is inserted as
                            // new.
                            if (newLicDeviceList != null && newLicDeviceList.Count > 0)
                            {
                                await transaction.Connection.InsertAsync(newLicDeviceList, transaction);
                            }
                        }

                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.Error("InstitutionBIService.Add error", e);
                        return 0;
                    }
                }
            }

            // With exactly one institution in the license, the "admin" account is bound to it.
            if (Equals(1, institution.Count()))
            {
                //tagSync的license上传，只能有一个机构，此处做自动绑定管理员
                User adminUser = await this._userService.GetUserByAccount("admin");
                if (adminUser != null)
                {
                    //机构
                    adminUser.Institution.Add(institution.FirstOrDefault());
                    adminUser.InstitutionId = institution.First().InstitutionId;

                    // The edit model is filled from the stored user, with the stored password in
                    // both Password and ComfirmPassword so the two fields agree.
                    KeyValue<bool, string> editResult = await _userService.EditAsync(new UserViewModel()
                    {
                        ID = adminUser.ID,
                        Name = adminUser.Name,
                        InstitutionId = adminUser.InstitutionId,
                        ComfirmPassword = adminUser.Password,
                        IsValid = adminUser.IsValid,
                        Password = adminUser.Password,
                        CreateTime = adminUser.CreateTime.ToString(),
                        ExtendID = adminUser.ExtendID,
                        ImagePath = adminUser.ImagePath,
                        ImageString = adminUser.ImageString,
                        Institution = adminUser.Institution,
                        RoleCode = adminUser.RoleCode,
                    });
                    if (editResult.Key)
                    {
                        _logger.Info("更换licensee，用户自动绑定机构成功:" + adminUser.InstitutionId);
                        // The institution_user binding is written only after the user edit
                        // succeeds.
                        await BindUserAndInstitution(adminUser.InstitutionId, adminUser.ID.ToString());
                    }
                    else
                    {
                        _logger.Info("更换licensee，用户自动绑定机构失败:" + editResult.Value);
                    }
                }
            }

            //  device和机构绑定信息(只能绑定一个设备)
            var devicesArrayTemp = devices.Split(',');
            // Binding a device to the institution happens only on MySQL, with exactly one
            // institution and exactly one comma-separated entry in devices.
            if (Core.Data.Sqlite.DatabaseConfigExtensions.GetDatabaseInfo().Key == DbType.Mysql &&
                Equals(1, institution.Count()) && Equals(1, devicesArrayTemp.Count()))
            {
                // The institution is reloaded because the binding step needs its stored row and
                // ID.
                var institutionInfos = await GetByInstitutionID(institution.First().InstitutionId);
                var institutionInfo = institutionInfos.FirstOrDefault();
                await BindInstitutionDevice(institutionInfo, devicesArrayTemp.First());
            }

            _logger.Info("加载license完成!");

            return result;
        }

        /// <summary>
        /// Rebuilds an edit model from the stored institution with only the given serial and passes
        /// it to UpdateInstitutionInfo, so every other binding of that institution ends up invalid
        /// and, when a Logo is stored, the image is written again under a new path. The returned
        /// message is logged; on success it is null.
        /// </summary>
        private async Task BindInstitutionDevice(Institution institution, string deviceNumber)
        {
            if (institution == null)
            {
                return;
            }

            var m = new InstitutionEditModel
            {
                Address = institution.Address,
                Devices = new List<string> { deviceNumber },
                ExternalCode = institution.ExternalCode,
                ID = institution.ID,
                ImagePath = institution.ImagePath,
                IsActive = Equals(1, institution.IsActive),
                Logo = institution.Logo,
                Title = institution.Title,
            };

            var submitRes = await UpdateInstitutionInfo(m);
            if (submitRes != null)
            {
                _logger.Info(submitRes.Value);
            }
        }

        /// <summary>
        /// Looks up institution rows by InstitutionId; returns null for a missing context, an empty
        /// id or any exception.
        /// </summary>
        async Task<IEnumerable<Institution>> GetByInstitutionID(string institutionId)
        {
            try
            {
                if (dbCxt == null || string.IsNullOrEmpty(institutionId))
                {
                    return null;
                }

                var res = await dbCxt.InstitutionRepo.Connection.QueryAsync<Institution>("select * from  institutions where institutionId = @institutionId", new { institutionId });
                return res ?? null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Binds a user to an institution through IInstitutionUserService; an empty argument is
        /// logged but the bind is still attempted. A non-negative code counts as success, and
        /// exceptions are logged, not rethrown.
        /// </summary>
        async Task BindUserAndInstitution(string institutionid, string userId)
        {
            try
            {
                if (string.IsNullOrEmpty(institutionid) || string.IsNullOrEmpty(userId))
                {
                    _logger.Error("自动绑定机构用户ID失败：BindUserAndInstitution - institutionid:" + institutionid + " - userId:" + userId);
                }

                var rescode = await _institutionUserService.BindAsync(institutionid, userId);
                if (rescode >= 0)
                {
                    _logger.Error("自动绑定机构用户ID成功：BindUserAndInstitution - institutionid:" + institutionid + " - userId:" + userId);
                    return;
                }
                else
                {
                    _logger.Error("自动绑定机构用户ID失败：BindUserAndInstitution - institutionid:" + institutionid + " - userId:" + userId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("自动绑定机构用户ID失败：BindUserAndInstitution - institutionid:" + institutionid + " - userId:" + userId);
                _logger.Error("自动绑定机构用户ID失败：BindUserAndInstitution -Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the row by key with Dapper.Contrib, with no transaction and without touching its
        /// bindings or users.
        /// </summary>
        public async Task<bool> Delete(Institution institution)
        {
            return await this.dbCxt.InstitutionRepo.Connection.DeleteAsync(institution);
        }

        /// <summary>
        /// A null argument deactivates every institution and invalidates every license device, then
        /// writes the institutions; a non-null list is written as given.
        /// </summary>
        public async Task<bool> Update(IEnumerable<Institution> institution)
        {
            //institution为null时为login触发的修改，修改后会使所有机构授权为无效状态
            if (institution == null)
            {
                var allInstitutionList = await dbCxt.InstitutionRepo.Connection.GetAllAsync<Institution>();
                if (allInstitutionList != null)
                {
                    allInstitutionList.ToList().ForEach(c =>
                    {
                        c.IsActive = 0;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    institution = allInstitutionList;
                }

                //device置为无效
                var licDevices = await dbCxt.LicDeviceRepo.Connection.GetAllAsync<LicDevice>();
                if (licDevices != null && licDevices.Count() > 0)
                {
                    licDevices.ToList().ForEach(c =>
                    {
                        c.IsValid = false;
                        c.CreateTime = c.CreateTime.ToUniversalTime();
                        c.UpdateTime = DateTime.UtcNow;
                    });
                    // License devices are saved at once, separately from the institution update
                    // below and without a transaction.
                    await dbCxt.LicDeviceRepo.Connection.UpdateAsync(licDevices);
                }
            }

            return await dbCxt.InstitutionRepo.Connection.UpdateAsync(institution);
        }

        /// <summary>
        /// Marks the first fsconnect_device row with the given serial as Active and commits only
        /// when the update reports success; a missing row makes First throw, which is logged like
        /// any other error.
        /// </summary>
        private async Task UpdateDeviceActioe(string deviceNumber)
        {
            try
            {
                using (var tran = dbCxt.BeginTransaction())
                {
                    string sql = "select * from fsconnect_device where serialNumber = @deviceNumber";
                    var devicestatic = await tran.Connection.QueryAsync<Device>(sql, new { deviceNumber });
                    if (devicestatic != null)
                    {
                        var first = devicestatic.First();
                        first.Active = true;
                        if (await tran.Connection.UpdateAsync(first))
                        {
                            tran.Commit();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Applies a successfully validated license: fires the plugin LicenseImport event without
        /// awaiting it, then, when the license's Version holds a JSON payload, updates
        /// configuration, PPE data, device state and institutions, and saves configuration. Any
        /// other status or a Version not starting with "{" changes nothing beyond that event.
        /// </summary>
        public async Task ImportLicense(LicenseValidationResult licResult, bool isInit = true, KeyValue<DbType, string> connectInfo = null)
        {
            if (licResult?.Status == LicenseStatus.Success)
            {
                //新license导入后先触发，关联自查检查，不相关的项置为未检查
                _pluginManager.ExecuteEventType(PluginEventType.LicenseImport).Forget(_logger);

                var license = licResult.License as FibroViewLiteLicense;
                //fv-tagsync的license没有版本信息,无法执行查看范围项目
                if (license != null && !string.IsNullOrEmpty(license.Version) && license.Version.StartsWith("{"))
                {
                    try
                    {
                        // A malformed payload throws here and is caught and logged at the end,
                        // skipping every later step.
                        var licenseSignInfo = JsonConvert.DeserializeObject<LicensePayload>(license.Version);
                        if (licenseSignInfo != null)
                        {
                            // Each feature is stored twice: whether it may be enabled and whether
                            // it is enabled, both set to the licensed value.
                            _config.SetValue("CanEnableScores", licenseSignInfo.EnableScores);
                            _config.SetValue("EnableScores", licenseSignInfo.EnableScores);

                            _config.SetValue("CanEnableUSView", licenseSignInfo.EnableUSView);
                            _config.SetValue("EnableUSView", licenseSignInfo.EnableUSView);

                            // Onsite mode also raises ReportingInfoChanged; every other mode is
                            // stored as Offline without a notification.
                            if (licenseSignInfo.LicenseMode == LicenseModeEnum.Onsite)
                            {
                                _config.SetValue("Reporting.Standard.LicenseModel", LicenseModeEnum.Onsite.ToString());
                                _notification?.NotifyServerEvent(ServerEventType.ReportingInfoChanged);
                            }
                            else
                            {
                                _config.SetValue("Reporting.Standard.LicenseModel", LicenseModeEnum.Offline.ToString());
                            }

                            // PPE data is written only when ExamCount is set and nonzero and the
                            // license names exactly one institution.
                            if (licenseSignInfo.ExamCount.HasValue && licenseSignInfo.ExamCount != 0 && licenseSignInfo.InstitutionInfos.Count() == 1)
                            {
                                //已检次数为空或为0时或者多机构不写入ppe数据
                                RealtimePPEKey ppe = new RealtimePPEKey()
                                {
                                    CreatedOn = license.CreatedOn,
                                    ExpireOn = license.ExpireOn,
                                    UID = license.UID,
                                    IssueTo = license.IssueTo,
                                    ExamCount = licenseSignInfo.ExamCount.ToInt(),
                                    InstitutionName = licenseSignInfo.InstitutionInfos[0].IssueTo,
                                    FileExpireOn = licenseSignInfo.FileExpireOn.ToDateTime().ToUniversalTime(),
                                    ImportedAt = DateTime.UtcNow,
                                    Imported = false,
                                    VelmeTecDevice = license.VelmeTecDevices,
                                    RemainingTimes = licenseSignInfo.ExamCount.ToInt(),
                                    InstitutionId = licenseSignInfo.InstitutionInfos[0].InstitutionId,
                                    DeviceSystemVersion = "",
                                };
                                // SetPPE adds the record only when no record with the same UID
                                // exists.
                                await SetPPE(ppe);
                            }

                            // Only a license naming exactly one device activates that device.
                            if (!string.IsNullOrEmpty(license.VelmeTecDevices) && license.VelmeTecDevices.Split(',').Length == 1)
                            {
                                //只处理license中只有一个设备的情况，此时多个license中的相同设备时需要考虑
                                await UpdateDeviceActioe(license.VelmeTecDevices);
                            }

                            // With isInit false the institution tables are left unchanged, but the
                            // configuration is still saved below.
                            if (isInit)
                            {
                                //如果50.xml文件中"InstitutionType"属性为null的话，写入前先赋默认值0
                                if (licenseSignInfo.InstitutionInfos != null)
                                {
                                    // Institutions with no type default to Hospital before being
                                    // stored.
                                    licenseSignInfo.InstitutionInfos.ForEach(p =>
                                    {
                                        if (p.InstitutionType == null)
                                        {
                                            p.InstitutionType = InstitutionType.Hospital;
                                        }
                                    });

                                    // No connectInfo is passed, so Add uses a transaction from
                                    // dbCxt.
                                    await Add(licenseSignInfo.InstitutionInfos, license.VelmeTecDevices);
                                }
                                else
                                {
                                    // Reached only when InstitutionInfos is null, so Update takes
                                    // its null path and deactivates every institution and license
                                    // device.
                                    await Update(licenseSignInfo.InstitutionInfos);
                                }
                            }

                            // Changes made to _config above are applied to the clone and saved,
                            // after the database work.
                            configCopy.ApplyChanges(_config);
                            configCopy.Save();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the valid bindings of the user's institutions whose serials are valid license
        /// devices; null, not empty, when there are no valid license devices or the user has no
        /// institution.
        /// </summary>
        public async Task<IEnumerable<InstitutionDevice>> GetUserInstitutionInfo(int userID)
        {
            //用户绑定的机构集合
            var allLicDevice = await GetLicDevices();
            if (allLicDevice == null || allLicDevice.Count() <= 0)
            {
                return null;
            }

            var userInstitutionIdList = await this.dbCxt.InstitutionUserRepo.FindAllAsync(p => p.UserID == userID);
            if (userInstitutionIdList == null || userInstitutionIdList.Count() <= 0)
            {
                return null;
            }

            var userInstitutionIds = userInstitutionIdList.Select(p => p.InstitutionId).Distinct().ToList();
            var effectiveDevices = allLicDevice.Select(p => p.SerialNumber).Distinct().ToList();
            return await this.dbCxt.InstitutionDeviceRepo.FindAllAsync(p => p.IsValid == true &&
                                    userInstitutionIds.Contains(p.InstitutionId) && effectiveDevices.Contains(p.SerialNumber));
        }

        public async Task<IEnumerable<InstitutionDevice>> GetByInstitutionId(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id))
                {
                    _logger.Error("GetDevicesByInstitutionId id is null");
                    return null;
                }

                var sb = new StringBuilder();
                var parameters = new DynamicParameters();
                var institutionId = id.Split(',');
                if (institutionId.Length > 1)
                {
                    int index = 0;
                    foreach (var item in institutionId)
                    {
                        sb.Append($" InstitutionId = @InstitutionId{index}");
                        sb.Append(" or");
                        parameters.Add($"InstitutionId{index}", item);
                        index++;
                    }
                    if (sb.Length > 2)
                    {
                        sb.Remove(sb.Length - 2, 2);
                    }
                }
                else if (institutionId.Length == 1)
                {
                    sb.Append(" InstitutionId = @InstitutionId0");
                    parameters.Add("InstitutionId0", institutionId[0]);
                }
                var sqlTemp = sb.ToString();

                String sql = $"select * from institution_device where {sqlTemp}";
                var result = await this.dbCxt.InstitutionDeviceRepo.Connection.QueryAsync<InstitutionDevice>(sql, parameters);

                return result;
            }
            catch (Exception e)
            {
                _logger.Error($"GetDevicesByInstitutionId method has some error: {e}");
                return null;
            }

        }

        /// <summary>
        /// Returns only valid bindings for the serial, or null after logging when the query throws.
        /// </summary>
        public async Task<IEnumerable<InstitutionDevice>> GetInstitutionsByDeviceNumber(string SerialNumber)
        {
            try
            {
                string sql = "select * from institution_device where SerialNumber = @SerialNumber and isValid = 1";
                var resTemp = await this.dbCxt.InstitutionDeviceRepo.Connection.QueryAsync<InstitutionDevice>(sql, new { SerialNumber });

                return resTemp;
            }
            catch (Exception e)
            {
                _logger.Error($"GetInstitutionsByDeviceNumber method has some error: {e}");
                return null;
            }

        }

        /// <summary>
        /// Stores a PPE record only when none exists for its UID and logs the outcome; exceptions
        /// are logged and not rethrown, so ImportLicense continues.
        /// </summary>
        async Task SetPPE(RealtimePPEKey newPPE)
        {
            try
            {
                if (newPPE != null)
                {
                    var current = await _ppeDataService?.Value.GetPPEByUidAsync(newPPE.UID);
                    if (current == null)
                    {
                        bool res = await _ppeDataService.Value.AddPPEAsync(newPPE);
                        if (res == true)
                        {
                            _logger.Info("PPE import successfully.");
                        }
                        else
                        {
                            _logger.Info("PPE import failed.");
                        }
                    }
                    else
                    {
                        _logger.Info("PPE import failed.ppe has exited.");
                    }


                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}
