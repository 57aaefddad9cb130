/*
 * Copies the *.trdp report files from a local Resources/Reports folder into a "templates" folder
 * under the server workspace root. It then seeds the report_template table with a fixed set of
 * default rows, but only when that table is empty. It also reads and upserts rows in
 * config_parameters, and hands template list, add, update and delete calls straight to the
 * resolved report template service. Each SQL method opens a transaction from the db context,
 * disposes the connection with it, and commits before returning. The SQL uses MySQL syntax such as
 * backticks, UTC_TIMESTAMP() and ON DUPLICATE KEY UPDATE.
 */
#region using
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Service.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Business.Service;
using Dapper.Contrib.Extensions;
using Dapper;
using Telvevan.Core.Data.Sqlite;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core.Data.MySql;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
#endregion

namespace Telvevan.FibroViewLite.Service
{
    public class ReportTemplateManager : IReportTemplateManager
    {
        private IServiceContainer _container;
        private IConfiguration _config;
        private ILogger _log;
        private IDbContext _dbContext;
        private readonly IReportTemplateService _reportTemplateService;
        private readonly IServerWorkspace _serverWorkspace;
        /// <summary>
        /// Every dependency is resolved once, here, so the container must already hold
        /// registrations for each interface used below.
        /// </summary>
        public ReportTemplateManager(IServiceContainer container)
        {
            _container = container;
            _log = container.Resolve<ILogger>();
            _dbContext = container.Resolve<IDbContext>();
            _config = container.Resolve<IConfiguration>();
            _reportTemplateService = container.Resolve<IReportTemplateService>();
            _serverWorkspace = container.Resolve<Telvevan.Core.IServerWorkspace>();
        }

        /// <summary>
        /// Files are copied before the table is seeded, and any exception stops both steps. For
        /// example, a missing Resources/Reports folder makes GetFiles throw, so InitTable never
        /// runs; the error is logged and not rethrown.
        /// </summary>
        public void Init()
        {
            try
            {
                _log.Info("ReportTemplateService Init");
                // The relative path resolves against the process's current working directory, and
                // only files directly in that folder are copied, not those in subfolders.
                string[] fileNames = Directory.GetFiles("./Resources/Reports", "*.trdp", SearchOption.TopDirectoryOnly);
                
                var templateDir = Path.Combine(_serverWorkspace.Root.FullName, "templates");
                if (!Directory.Exists(templateDir))
                {
                    Directory.CreateDirectory(templateDir);
                }
                foreach (var file in fileNames)
                {
                    var destFile = Path.Combine(templateDir, Path.GetFileName(file));
                    // Overwrite is true, so each Init replaces any same-named file already in the
                    // templates folder with the bundled copy.
                    File.Copy(file, destFile, true);
                }
                InitTable();
            }
            catch (Exception ex)
            {
                // Only the message text decides the log level; the exception is swallowed in both
                // branches.
                if (ex.Message.Contains("SQLite"))
                {
                    _log.Warning($"SQLite不支持 ReportTemplateService；{ex?.Message}");
                }
                else
                {
                    _log.Error($"Error in ReportTemplateManager Init: {ex.Message}");
                }



            }
        }

        /// <summary>
        /// Seeds the defaults only when the table has zero rows. If even one row exists, nothing is
        /// inserted, so defaults deleted while other rows remain are not restored.
        /// </summary>
        private void InitTable()
        {
            _log.Info("Call InitTable");
            string strSql = "SELECT Count(*) FROM `report_template`";
            using (var tran = _dbContext.BeginTransaction())
            using (tran.Connection)
            {
                // The count and the insert use the same connection, so the check and the seed run
                // together before the single commit.
                if (tran.Connection.QueryFirst<int>(strSql) == 0)
                {
                    _log.Info("Insert default report templates into report_template table");
                    tran.Connection.Execute(GetInitTableSQL());
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Upserts the 'ReportTemplate' key. The ON DUPLICATE KEY branch only fires if KeyName is
        /// covered by a primary or unique key. MySQL reports 1 affected row for a new insert and 2
        /// for an updated row, and that count is returned as is.
        /// </summary>
        public async Task<int> UpdateReportTemplateConfig(string configValue)
        {

            string strSql = @"INSERT INTO `config_parameters` (`KeyName`, `ConfigValue`, `Timestamp`)
                             VALUES ('ReportTemplate',@ConfigValue,UTC_TIMESTAMP())
                             ON DUPLICATE KEY UPDATE `ConfigValue` = VALUES(`ConfigValue`),`Timestamp` = UTC_TIMESTAMP();";
            _log.Info("Call UpdateReportTemplateConfig");
            using (var tran = _dbContext.BeginTransaction())
            using (tran.Connection)
            {
                // The value is bound as a parameter, so any text, including JSON with quotes, is
                // stored unchanged.
                var result = await tran.Connection.ExecuteAsync(strSql, new { ConfigValue = configValue });
                tran.Commit();
                return result;
            }
        }


        #region 报告模板
        /// <summary>
        /// These four methods pass straight through to the report template service, with no logging
        /// or error handling here.
        /// </summary>
        public Task<IEnumerable<ReportTemplateModelV1>> GetAllAsync()
        {
            return _reportTemplateService.GetAll();
        }
        public Task<int> AddOrUpdateAsync(ReportTemplateModelV1 reportTemplate)
        {
            return _reportTemplateService.AddOrUpdateSingle(reportTemplate);
        }

        public Task<bool> DeleteAsync(int id)
        {
            return _reportTemplateService.Delete(id);
        }

        public Task<bool> UpdateAsync(IEnumerable<ReportTemplateModelV1> list)
        {
            return _reportTemplateService.UpdateCollection(list);
        }

        /// <summary>
        /// Returns null when no row has the given KeyName. Unlike Init, errors are logged and then
        /// rethrown to the caller.
        /// </summary>
        public async Task<string> GetConfigParams(string configName)
        {
            // The interpolation has no placeholders; the key reaches the query only as the bound
            // @ConfigName parameter.
            string strSql = $"SELECT `ConfigValue` FROM `config_parameters` WHERE `KeyName` = @ConfigName";
            _log.Info($"Call GetConfigParams for KeyName:{configName}");
            try
            {
                using (var tran = _dbContext.BeginTransaction())
                using (tran.Connection)
                {
                    // Reading the first row's single column as a string, with a default, is what
                    // yields null for a missing key.
                    var result = await tran.Connection.QueryFirstOrDefaultAsync<string>(strSql, new { ConfigName = configName });
                    tran.Commit();
                    return result;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error in GetConfigParams for key {configName}: {ex.Message}");
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Get the SQL that inserts the default report templates
        /// </summary>
        /// <returns></returns>
        private string GetInitTableSQL()
        {
            // Builds one multi-row INSERT of 22 default templates. Every row is active, with
            // DefaultDisplayPage 1 and both timestamps set to the server's UTC time; ReportMode
            // (0, 1 or 3) and IndicationVersion (0 or 1) are stored as written. Each FileName is
            // meant to match a file copied by Init, but nothing here checks that.
            var sb = new StringBuilder();
            // Append rather than AppendLine keeps the first row on the VALUES line. Every row but
            // the last ends in a comma and the last ends in a semicolon, so a new row must keep
            // that pattern or the statement fails.
            sb.Append("INSERT INTO report_template (IsActivate, DisplayName, FileName, Description, DefaultDisplayPage, CreatedAt, UpdatedAt, ReportMode, IndicationVersion) VALUES ");
            sb.AppendLine("(1, '新标准模板V5', 'Report_cn_standard_v5.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 1),")
              .AppendLine("(1, '新适应症标准模板V1', 'Report_cn_NewIndication_v1.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 1),")
              .AppendLine("(1, '[体检]标准报告模板V4', 'Report_v4_TiJian.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 1),")
              .AppendLine("(1, '[体检][签名]标准报告模板V4', 'Report_v4_TiJian_sign.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 1),")
              .AppendLine("(1, '新标准模板V5无基本信息', 'Report_cn_standard_v5_NoBasicInfo.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 1),")
              .AppendLine("(1, '[体检]FS-Score两页模板', 'Report_v4_FS_Score_TiJian.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 1),")
              .AppendLine("(1, '[体检][签名]FS-Score两页模板', 'Report_v4_FS_Score_TiJian_sign.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 1),")
              .AppendLine("(1, '新适应症评分模板', 'MedicalScore_Report_General.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 1),")
              .AppendLine("(1, 'VelmeTec彩页报告', 'VelmeTecColorReport.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '标准报告模板V4(FS超声引导)', 'Report_cn_standard_v4_with_US_image.trdp.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '标准报告模板V4(FS超声引导,单弹性图)', 'Report_cn_standard_v4_with_US_image_single_elasto.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '标准报告模板V4(超声引导,单弹性图,可编辑)', 'Report_cn_standard_v4_with_us_image_single_elasto_editable.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '标准报告模板V4(适用于VelmeTec 402,502T,PRO,630)', 'Report_cn_standard_v4.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '标准连续CAP报告模板V4(适用于VelmeTec 402,502T,PRO,630)', 'Report_cn_standard_v4_EnhancedCap.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '临床研究项目报告模板V1', 'Report_cn_standard_v4_clinical_liver_v1.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, '适应症标准模板V4', 'Report_cn_Indication.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 0, 0),")
              .AppendLine("(1, 'aMAP评分模板', 'Report_cn_ScoreMedical.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 0),")
              .AppendLine("(1, 'FAST-AMAP评分模板', 'NoFS_FAST_Report_cn_ScoreMedical.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 0),")
              .AppendLine("(1, 'FS-FAST-AMAP评分模板', 'FAST-Report_cn_ScoreMedical.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 3, 0),")
              .AppendLine("(1, '标准报告模板_单弹性图_单超声图(脾脏检查)', 'Report_cn_standard_spleen_OneImage.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 1, 0),")
              .AppendLine("(1, '标准报告模板V4(脾脏检查)', 'Report_cn_standard_v4_spleen.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 1, 0),")
              .AppendLine("(1, '临床研究项目报告模板V1(脾脏检查)', 'Report_cn_standard_v4_clinical_spleen_v1.trdp', 'default template', 1, utc_timestamp(), utc_timestamp(), 1, 0);");

            return sb.ToString();
        }

    }
}
