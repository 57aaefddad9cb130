/*
 * Serves the HTTP endpoints of an installed web app: anonymous liveness probes, assembly metadata,
 * license reading and import, the first-run wizard steps (license import, data source test and
 * setup, resets), scheduled backup control, and client machine registration. License import during
 * setup takes two calls. SetLicenseByInit validates the license and caches the result and raw text
 * under a generated "init_" uid. InitDataSource then looks that uid up, applies the license again
 * and hands the result to the system config service. Audit entries are built from the caller's
 * remote IP plus a user record cached under "logUserInfo", and ClientSync keeps one database row
 * per client machine through Dapper.
 */
using QRCoder;
using System;
using System.Data;
using Dapper;
using Autofac;
using System.Net;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Web.Http;
using Telvevan.Core;
using Newtonsoft.Json;
using System.Reflection;
using System.Resources;
using Telvevan.Core.Data;
using System.Threading.Tasks;
using Telvevan.Core.Licensing;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.Service;
using Telvevan.QRCode;
using Telvevan.FibroViewLite.Models;
using Telvevan.FibroViewLite.ViewModels;
using Telvevan.FibroViewLite.Connectivity;
using Telvevan.Core.Licensing.License;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using Owin;
using Telvevan.Core.Data.Sqlite;
using Telvevan.FibroViewLite.Plugin;
using Telvevan.Core.ApiService;
using DbType = Telvevan.Core.Data.DbType;

namespace Telvevan.FibroViewLite.Controllers
{
    /// <summary>
    /// The members used here but declared elsewhere come from LicensedApiController: GetLicense,
    /// GetRawLicense, SetLicense, Success, Error and _log.
    /// </summary>
    public class AppApiController : LicensedApiController
    {
        private IPluginManager _pluginManager;
        /// <summary>
        /// The live configuration, resolved from the service container rather than injected
        /// directly; MoveToBackupForDirectory reads from it.
        /// </summary>
        private IConfiguration _config;
        /// <summary>
        /// A clone of the live configuration taken once per controller instance; RefreshToken edits
        /// this clone and then pushes it onto _config, so edits made through it within one instance
        /// build on each other.
        /// </summary>
        private readonly IConfiguration _configCopy;
        private readonly ISystemConfigService systemConfigService;
        private readonly Business.Service.IInstitutionBIService institutionBIService;
        readonly Business.Interface.UserCase.Interface.IBackupFileService _backupFileService;
        readonly IServerWorkspace _workspace;
        readonly Business.Service.IDbContext _dbContext;

        public AppApiController(IServiceContainer serviceContainer,
            IPluginManager pluginManager,
            ISystemConfigService systemConfigService,
            Business.Service.IInstitutionBIService institutionBIService,
            Business.Interface.UserCase.Interface.IBackupFileService backupFileService,
            IServerWorkspace workspace,
            Business.Service.IDbContext dbContext)
            : base(serviceContainer)
        {
            this._pluginManager = pluginManager;
            this._config = serviceContainer.Resolve<IConfiguration>();
            // Must run after _config is assigned, because the clone is taken from it.
            _configCopy = this._config.Clone();
            this.systemConfigService = systemConfigService;
            this.institutionBIService = institutionBIService;
            this._backupFileService = backupFileService;
            this._workspace = workspace;
            this._dbContext = dbContext;
        }

        /// <summary>
        /// Answers GET and POST without authentication, so monitors can probe the service before
        /// any login or license exists.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult Ping()
        {
            return Ok("Welcome");
        }

        /// <summary>
        /// Builds the response by hand so the body is the bare text success with a text/plain type,
        /// not a content-negotiated serialized string.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        public HttpResponseMessage CheckWeb()
        {
            var data = "success";
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(data, Encoding.UTF8, "text/plain")
            };

            return response;
        }

        /// <summary>
        /// Reads descriptive attributes from the assembly that defines WebApp; any attribute that
        /// is absent becomes null through the null-conditional access, so the response still
        /// succeeds with empty fields.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult GetAppInfo()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetAssembly(typeof(WebApp));
                var appTitle = GetAssemblyAttribute<AssemblyTitleAttribute>(assembly)?.Title;
                var appDescription = GetAssemblyAttribute<AssemblyDescriptionAttribute>(assembly)?.Description;
                var appCompany = GetAssemblyAttribute<AssemblyCompanyAttribute>(assembly)?.Company;
                var appProduct = GetAssemblyAttribute<AssemblyProductAttribute>(assembly)?.Product;
                var appCopyright = GetAssemblyAttribute<AssemblyCopyrightAttribute>(assembly)?.Copyright;
                var appTrademark = GetAssemblyAttribute<AssemblyTrademarkAttribute>(assembly)?.Trademark;
                var appVersion = assembly.GetName().Version.ToString();
                var FileVersion = GetAssemblyAttribute<AssemblyFileVersionAttribute>(assembly)?.Version;
                var Language = GetAssemblyAttribute<NeutralResourcesLanguageAttribute>(assembly)?.CultureName;
                // Udids is always an empty array in this response.
                var Udids = new string[0];
                // The anonymous type's property names become the JSON keys, so renaming any of
                // them changes what callers receive.
                var result = new
                {
                    AppTitle = appTitle,
                    AppDescription = appDescription,
                    AppCompany = appCompany,
                    AppProduct = appProduct,
                    AppCopyright = appCopyright,
                    AppTrademark = appTrademark,
                    AppVeresion = appVersion,
                    FileVersion = FileVersion,
                    Language = Language,
                    Udids = Udids
                };
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Anonymous, so the raw license can be read before anyone has logged in.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult GetLicenseRaw()
        {
            try
            {
                var rawlicense = GetRawLicense();
                return Ok(rawlicense);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<IHttpActionResult> GetLicenseInfo()
        {
            try
            {
                // Returned as-is, so a null license serializes as a JSON null rather than an
                // error.
                var license = this.GetLicense();
                return Json(license);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> SetLicense()
        {
            try
            {
                // The whole request body is taken as license text; there is no model binding or
                // JSON parsing at this step.
                var license = await base.Request?.Content?.ReadAsStringAsync();
                // Resolves to the inherited SetLicense overload that takes a string, not to this
                // parameterless action.
                var result = await SetLicense(license);
                return Json(result);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Not marked AllowAnonymous, so it needs whatever authorization the controller otherwise
        /// applies.
        /// </summary>
        [HttpGet]
        public IHttpActionResult RefreshToken()
        {
            try
            {
                var apiToken = GenerateToken();
                // The new value goes into the clone first and is then applied to the live
                // configuration before Save, so the saved configuration holds the new token.
                _configCopy.SetValue("APIToken", apiToken);
                _config.ApplyChanges(_configCopy);
                _config.Save();
                return Json(apiToken);
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Guid.ToString() gives the default hyphenated form, 36 lowercase hex characters and
        /// hyphens, so every call yields a fresh random token.
        /// </summary>
        public static string GenerateToken()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the license mode, with a stored mode of 0 reported as Full.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetLicenseModel()
        {
            try
            {
                var license = this.GetLicense();
                if (license != null)
                {
                    // A direct cast: a License of another type throws InvalidCastException, which
                    // the catch turns into an Error, while a null value passes through to the null
                    // check below.
                    var fibroViewLiteLicense = (FibroViewLiteLicense)license.License;
                    if (fibroViewLiteLicense == null)
                    {
                        return Error($" [API-GetLicenseModel] :versoin is not valid", null);
                    }
                    // The license's Version field holds a JSON LicensePayload; malformed JSON
                    // throws and ends in the catch.
                    var licensePayload = JsonConvert.DeserializeObject<LicensePayload>(fibroViewLiteLicense.Version);
                    if (licensePayload != null)
                    {
                        // For example, a payload with LicenseMode 0 returns LicenseModeEnum.Full,
                        // and any nonzero mode is returned unchanged.
                        if (licensePayload.LicenseMode != 0)
                        {
                            return Json(licensePayload.LicenseMode);
                        }
                        else
                        {
                            return Json(LicenseModeEnum.Full);
                        }

                    }
                    else
                    {
                        return Error($" [API-GetLicenseModel] :versoin is not valid", null);
                    }
                }
                else
                {
                    return Error($" [API-GetLicenseModel] :GetLicense fail.", null);
                }

            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns the first attribute of type T found, searching inherited attributes too, or null
        /// when there is none; GetAppInfo relies on the null to keep missing metadata optional.
        /// </summary>
        private static T GetAssemblyAttribute<T>(Assembly assembly) where T : Attribute
        {
            object[] attributes = assembly.GetCustomAttributes(typeof(T), true);
            if (attributes == null || attributes.Length == 0)
                return null;
            return (T)attributes[0];
        }

        /// <summary>
        /// 兼容初始化向导功能，导入lic
        /// </summary>
        /// <param name="model">Lic内容</param>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> SetLicenseByInit([FromBody] SetLicenseViewModel model)
        {
            try
            {
                // Checks run in order (missing body, then empty license text) before any license
                // call is made.
                if (model == null)
                {
                    return Error("请求数据错误.");
                }
                if (string.IsNullOrEmpty(model.Licenses))
                {
                    return Error("授权许可证信息不能为空.");
                }
                //注册激活
                var licResult = await SetLicense(model.Licenses, true);
                var auditLog = GetLogInfo();
                // Both branches write an audit entry, so success and failure of the wizard's
                // license import are both recorded.
                if (licResult.Status == LicenseStatus.OK)
                {
                    // The uid is "init_" followed by a 36-character lowercase GUID; the client
                    // must send it back as LicUid to InitDataSource.
                    var uid = "init_" + Guid.NewGuid().ToString().ToLower();
                    var licResultKeyValue = new KeyValue<LicenseValidationResult, string> { Key = licResult, Value = model.Licenses };
                    //注册成功时候，将Lic信息和uid缓存起来，KEY为uid，Value为Lic信息，专供初始化流程使用
                    FSCache.Set(uid, licResultKeyValue, null, DateTime.Now.AddHours(3), false);
                    auditLog.Place = "初始化安装向导功能-导入License";
                    auditLog.Operate = "成功导入License,注册激活成功!";
                    auditLog.Result = "成功";
                    _log.Info($" SetLicenseByInit -auditLog- {auditLog.RoleName} -Name-{auditLog.UserName} ");
                    await systemConfigService.CreateAuditLog(auditLog);
                    // The uid is returned as the response data so the wizard can carry it to the
                    // next step.
                    return Success("注册激活成功!", uid);
                }
                else
                {
                    auditLog.Place = "初始化安装向导功能-导入License";
                    auditLog.Operate = "导入License失败,失败原因:" + licResult.Message;
                    auditLog.Result = "失败";
                    await systemConfigService.CreateAuditLog(auditLog);
                    return Error("注册激活失败," + licResult.Message);
                }
            }
            catch (Exception ex)
            {
                return Error(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 兼容初始化向导功能，返回当前Lic授权状态
        /// 如果available_license不是有效状态,则不让进行下一步
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        public IHttpActionResult InitPing()
        {
            try
            {
                // A null license makes the Status access throw, which the catch reports as
                // Missing.
                var licResult = GetLicense();
                return Success("Welcome", new { available_license = licResult.Status });
            }
            catch (Exception ex)
            {
                // Any failure is reported as Missing, so the wizard treats an unreadable license
                // as absent and stays on this step.
                return Error(ex.Message, new { available_license = LicenseStatus.Missing });
            }
            finally
            {
            }
        }

        /// <summary>
        /// 数据源测试连接
        /// </summary>
        /// <param name="model">数据源信息实体</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> TestDataSource([FromBody] DataSourceRequesViewModel model)
        {
            // Validation runs outside the try, so these early errors return without going through
            // the catch.
            if (model == null)
            {
                return Error("请求数据错误.");
            }
            if (model.DbType == DbType.NotDefined)
            {
                return Error("数据库类型错误.");
            }
            // SQLite needs no server address or credentials because it opens a local file; every
            // other database type must supply server name, user name and password.
            if (model.DbType != DbType.Sqlite)
            {
                if (string.IsNullOrEmpty(model.ServerName))
                {
                    return Error("数据库源ip地址不能为空.");
                }
                if (string.IsNullOrEmpty(model.UserName))
                {
                    return Error("数据库连接用户名不能为空.");
                }
                if (string.IsNullOrEmpty(model.PassWord))
                {
                    return Error("数据库链接密码不能为空.");
                }
            }
            try
            {
                // The service returns a bool: true yields a success carrying true, and false
                // yields a generic failure message.
                var result = await systemConfigService.TestDataSource(model);
                if (result)
                {
                    return Success("数据库连接成功!", result);
                }
                else
                {
                    return Error("数据库连接失败,请稍后再试!");
                }
            }
            catch (Exception ex)
            {
                // The exception object itself is passed as the error data.
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 初始化数据源
        /// </summary>
        /// <param name="model">数据源信息实体</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> InitDataSource([FromBody] DataSourceRequesViewModel model)
        {
            if (model == null)
            {
                return Error("请求数据错误.");
            }
            if (model.DbType == DbType.NotDefined)
            {
                return Error("数据库类型错误.");
            }
            // The same validation rules as TestDataSource; a change to one should be made to the
            // other so that a test that passes does not fail at setup.
            if (model.DbType != DbType.Sqlite)
            {
                if (string.IsNullOrEmpty(model.ServerName))
                {
                    return Error("数据库源ip地址不能为空.");
                }
                if (string.IsNullOrEmpty(model.UserName))
                {
                    return Error("数据库连接用户名不能为空.");
                }
                if (string.IsNullOrEmpty(model.PassWord))
                {
                    return Error("数据库链接密码不能为空.");
                }
            }
            try
            {
                var auditLog = GetLogInfo();
                LicenseValidationResult licResult = null;
                // Only a fresh setup needs the license cached by SetLicenseByInit; when migrating
                // data, licResult stays null and is passed to the service as null.
                if (!model.IsMigrateData)
                {
                    // The cache is the only link between this request and the earlier license
                    // import; a wrong, missing or no longer cached LicUid gives null here and the
                    // user is asked to refresh.
                    var licResultKeyValue = FSCache.Get<KeyValue<LicenseValidationResult, string>>(model.LicUid);
                    if (licResultKeyValue == null)
                    {
                        return Error("您之前并未成功注册Lic,请刷新重试!");
                    }
                    // Applies the cached raw license text again through the one-argument overload,
                    // unlike the import step, which passed true as a second argument.
                    licResult = await SetLicense(licResultKeyValue.Value);
                    if (licResult.Status != LicenseStatus.OK)
                    {
                        return Error("您之前的Lic信息有误," + licResult.Message);
                    }
                }
                var initResult = await systemConfigService.InitDataSource(model, auditLog, licResult);
                // The service returns a pair: Key tells success, and on failure Value holds the
                // message sent back.
                if (initResult.Key)
                {
                    return Success("初始化数据库成功!", initResult);
                }
                else
                {
                    return Error(initResult.Value);
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 是否存在迁移数据
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> IsMigrateData()
        {
            try
            {
                // The service result is passed through unchanged as the response data.
                var result = await systemConfigService.IsMigrateData();
                return Success("获取成功", result);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 获取MYSQL数据库连接是否失败
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetMySqlConnIsFail()
        {
            try
            {
                var result = await systemConfigService.GetMySqlConnIsFail();
                // Only the pair's Key is returned; its Value is dropped.
                return Success("获取成功", result.Key);
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// 重置初始化
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> ResetInit()
        {
            try
            {
                var auditLog = GetLogInfo();
                _log.Info($" ResetInit -auditLog- {auditLog.RoleName} -Name-{auditLog.UserName} ");
                // Key tells whether the reset succeeded; Value carries the reason shown on
                // failure.
                var result = await systemConfigService.ResetInit(auditLog);
                if (result.Key)
                {
                    return Success("重置成功", true);
                }
                else
                {
                    return Error("重置失败:" + result.Value);
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }
        /// <summary>
        /// 第三方数据迁移决定重置到第0步，Lic存在或不存在
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> ResetMigrateData()
        {
            try
            {
                // This audit entry carries only the caller's IP, with no user fields, unlike those
                // built by GetLogInfo.
                var auditLog = new AuditLog
                {
                    IP = GetIP()
                };
                //先清空第三方数据迁移的数据表，再还原数据库
                var result = await systemConfigService.ResetMigrateData(auditLog);
                if (result.Key)
                {
                    return Success("重置成功", true);
                }
                else
                {
                    return Error("重置失败:" + result.Value);
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message, ex);
            }
            finally
            {
            }
        }




        /// <summary>
        /// 开启定时备份
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> BeginBackupTask()
        {
            try
            {
                var service = _backupFileService;
                // The call is made directly, and the reply is sent only after BeginBackUp returns.
                service.BeginBackUp();
                return Ok("已开启定时备份");
            }
            catch (Exception ex)
            {
                // Failures are both logged and returned to the caller.
                _log.Error(ex);
                return Error(ex);
            }
        }

        /// <summary>
        /// 关闭定时备份
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> EndBackupTask()
        {
            try
            {
                var service = _backupFileService;
                // Mirrors BeginBackupTask: the reply follows EndBackUp's return, and failures are
                // logged and returned.
                service.EndBackUp();
                return Ok("已关闭定时备份");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }

        /// <summary>
        /// 移动到本实例备份文件目录
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> MoveToBackupForDirectory()
        {
            try
            {
                var config = _config;
                // The target path and day count come from the live configuration, not the clone,
                // so values applied by RefreshToken or elsewhere are seen here.
                var backuoToPath = config.GetValue<string>("ExamMonitor.BackupPath");
                var backDay = config.GetValue<int>("ExamMonitor.BackupDay");
                //当前实例备份路径
                string dataDir = _workspace.BackupRoot.FullName;
                var bllBackupFile = _backupFileService;
                // The reply is sent after this call returns.
                bllBackupFile.MoveToBackupForDirectory(dataDir, backuoToPath, backDay);
                return Ok("开始备份");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return Error(ex);
            }
        }



        /// <summary>
        /// Always returns an AuditLog and never throws: the IP is set first, so a later failure
        /// still leaves it filled, and user fields stay at their defaults when nothing is cached.
        /// </summary>
        private AuditLog GetLogInfo()
        {
            AuditLog auditLog = new AuditLog();
            try
            {
                auditLog.IP = GetIP();
                // A single fixed cache key, not one per request, so the user recorded is whatever
                // was last cached under "logUserInfo".
                var logUserInfo = FSCache.Get<LogUserInfo>("logUserInfo");
                if (logUserInfo != null)
                {
                    auditLog.UserId = logUserInfo.UserId;
                    auditLog.UserName = logUserInfo.UserName;
                    auditLog.RoleName = logUserInfo.RoleName;
                }
                else
                {
                    _log.Info($"GetLogInfo -- logUserInfo is null");
                }
                return auditLog;
            }
            catch (Exception ex)
            {
                _log.Error("AppApiController=>GetLogInfo error", ex);
                return auditLog;
            }
        }

        /// <summary>
        /// Returns an empty string when the request carries no OWIN context or the remote address
        /// is empty.
        /// </summary>
        private string GetIP()
        {
            string IP = "";
            // Reads the OWIN context from the request properties; without OWIN hosting the lookup
            // fails and the empty string is returned.
            if (Request.Properties.TryGetValue("MS_OwinContext", out var objContext))
            {
                if (objContext is Microsoft.Owin.IOwinContext owinContext)
                {
                    //拿到当前访问的IP
                    IP = owinContext.Request.RemoteIpAddress;
                    //本机IPv6回环地址转换为127.0.0.1
                    if (!string.IsNullOrEmpty(IP) && "::1".Equals(IP))
                    {
                        IP = "127.0.0.1";
                    }
                }
            }
            return IP;
        }

        /// <summary>
        /// Client Sync
        /// </summary>
        /// <param name="clientInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> ClientSync(ClientInfo clientInfo)
        {
            try
            {
                if (clientInfo == null) return BadRequest("参数不能为NULL");

                if (string.IsNullOrWhiteSpace(clientInfo.PCUid) || string.IsNullOrWhiteSpace(clientInfo.UserAccount) || !Version.TryParse(clientInfo.Version, out Version _)) return BadRequest("非法参数");

                // A client that does not send its IP gets the request's remote address instead.
                if (string.IsNullOrEmpty(clientInfo.PCIP)) clientInfo.PCIP = GetIP();

                var conn = _dbContext.UserRepo.Connection;
                // One round trip returns both the stored client version and the user id as two
                // scalar subqueries; LIMIT 1 picks a single user if several share the account.
                var querySql = @"SELECT (SELECT version FROM fsconnect_client_info WHERE pcuid = @PCUid) AS Version,
                                (SELECT id FROM user WHERE account = @UserAccount LIMIT 1) AS UserId; ";

                // Dapper maps the two columns by position into the tuple; a client not yet stored
                // gives a null Version.
                var (oldVersion, userId) = await conn.QuerySingleAsync<(string, int)>(querySql, clientInfo);
                // A zero UserId is treated as an unknown account, and nothing is written.
                if (userId == 0) return BadRequest("UserAccount 不存在！");

                clientInfo.UserID = userId;
                // A new machine gets a row with no previous version, and all three timestamps come
                // from the database's UTC_TIMESTAMP().
                if (oldVersion == null)
                {
                    querySql = @"INSERT INTO fsconnect_client_info
                                ( pcuid, pchostname, pcip, pcos, previousversion, version,versionupdatetime, createdtime, updatetime, userid,UserAccount)
                                VALUES(@PCUid, @PCHostName, @PCIP, @PCOS, NULL, @Version, UTC_timestamp(),UTC_timestamp(), UTC_timestamp(), @UserID, @UserAccount);";
                    await conn.ExecuteAsync(querySql, clientInfo);
                }
                else
                {
                    // An exact string comparison: for example, moving from "1.0.0" to "1.1.0"
                    // stores "1.0.0" as previousversion and stamps versionupdatetime, while "1.0"
                    // against "1.0.0" also counts as a change.
                    if (clientInfo.Version != oldVersion)
                    {
                        clientInfo.PreviousVersion = oldVersion;
                        querySql = @"UPDATE fsconnect_client_info
                                SET pchostname=@PCHostName, pcip=@PCIP, pcos=@PCOS,previousversion=@PreviousVersion,version=@Version,versionupdatetime=UTC_TIMESTAMP() ,updatetime=UTC_TIMESTAMP(), userid=@UserID,useraccount=@UserAccount
                                WHERE pcuid=@PCUid;";
                    }
                    else
                    {
                        // Same version: host, IP, OS, user and updatetime are refreshed, while
                        // previousversion and versionupdatetime keep their old values.
                        querySql = @"UPDATE fsconnect_client_info
                                SET pchostname=@PCHostName, pcip=@PCIP, pcos=@PCOS,version=@Version,updatetime=UTC_TIMESTAMP(), userid=@UserID,useraccount=@UserAccount
                                WHERE pcuid=@PCUid;";
                    }
                    await conn.ExecuteAsync(querySql, clientInfo);
                }
                // Rereads the row so the response shows what was actually stored, including the
                // timestamps set by the database.
                var lastClientInfo = await conn.QuerySingleOrDefaultAsync<ClientInfo>(@"Select * from fsconnect_client_info where pcuid=@PCUID", new { clientInfo.PCUid });
                return Ok(new { Success = true, Message = "Client synchronization information completed", result = lastClientInfo });
            }
            catch (Exception ex)
            {
                _log.Error($"AppApiController=>ClientSync Api Error:", ex);
                // Unlike the other actions, this one logs and then rethrows, so the exception
                // reaches the Web API pipeline instead of becoming an Error response.
                throw;
            }
        }
    }
}
