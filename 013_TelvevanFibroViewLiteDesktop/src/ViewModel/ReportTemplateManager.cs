/*
 * Keeps the report template list, read from configuration under one fixed key, and gives entries
 * that have no usage all three usages. Add and Remove change that list, save it under whatever key
 * the caller passes, and raise Changed. Reload either rereads the configuration or, when syncing,
 * replaces the list with the server's active templates. In the sync case it also starts a
 * background job that downloads the matching files into the workspace template folder and sets
 * IsSynchronized when done. GetAll returns the server list keyed by id and leaves the stored list
 * alone.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Plugin;
using log4net.Plugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// 报告模板管理器。
    /// </summary>
    public class ReportTemplateManager : IReportTemplateManager
    {
        // 配置文件中报告模板相关项的键路径
        private const string ConfigKey = "ReportTemplatesSource";

        private ILogger _log;
        private IConfiguration _config;
        private IList<ReportTemplateModel> _templates;
        private readonly IReportTemplateApiClient _reportTemplateService;
        private readonly IClientWorkspace _clientWorkspace;
        private readonly IConfigurationService _configService;

        /// <summary>
        /// False from the start of every Reload call. Only the background download job sets it back
        /// to true, so a Reload without file sync leaves it false.
        /// </summary>
        public bool IsSynchronized { get; private set; }
        /// <summary>
        /// 模板发生修改
        /// </summary>
        public event EventHandler Changed;

        /// <summary>
        /// 初始化 <see cref="ReportTemplateManager"/> 类的新实例。
        /// </summary>
        /// <param name="conf">配置。</param>
        /// <param name="log">日志工具。</param>
        public ReportTemplateManager(IConfiguration conf, ILogger log, IReportTemplateApiClient reportTemplateService, IClientWorkspace clientWorkspace, IConfigurationService configService)
        {
            _config = conf ?? throw new ArgumentNullException(nameof(conf));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _reportTemplateService = reportTemplateService ?? throw new ArgumentNullException(nameof(reportTemplateService));
            _clientWorkspace = clientWorkspace ?? throw new ArgumentNullException(nameof(clientWorkspace));
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));

            // This is null when the key is absent. GetReportTemplates then yields an empty
            // sequence, and Add creates a new list.
            _templates = _config.GetValue<IList<ReportTemplateModel>>(ConfigKey);
            if(_templates != null)
            {
                foreach (var template in _templates)
                {
                    if (!template.Usage.HasValue)
                    {
                        // With all three flags set, the template is offered for PDF, DOCX and
                        // email.
                        template.Usage = Usage.PDF | Usage.DOCX | Usage.EMAIL;
                    }
                }
            }
        }

        public async Task<IDictionary<int, ServerReportTemplate>> GetAll()
        {
            // A null reply is treated as an empty list. ToDictionary throws if two templates share
            // an Id.
            var templates = await _reportTemplateService.GetAllAsync() ?? Enumerable.Empty<ReportTemplateModelV1>();
            return templates.ToDictionary(t => t.Id, t => new ServerReportTemplate
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(t.FileName),
                Usage = (int)t.ReportMode,
                Template = t
            });
        }

        public IEnumerable<ReportTemplateModel> GetReportTemplates()
        {
            return _templates ?? Enumerable.Empty<ReportTemplateModel>();
        }

        /// <summary>
        /// 添加模板模型。
        /// </summary>
        /// <param name="template">模板模型。</param>
        public void Add(ReportTemplateModel template, string reportConfig, bool save = false)
        {
            try
            {
                // If saving throws, the error is only logged and Changed is not raised. A template
                // added to an existing list stays in it, but one added to a freshly created list
                // is lost because _templates is never assigned.
                IList<ReportTemplateModel> templates = _templates ?? new List<ReportTemplateModel>();
                templates.Add(template);
                if (save)
                {
                    SaveTemplates(templates, reportConfig);
                }
                _templates = templates;
                Changed?.Invoke(this, new EventArgs());
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// 移除模板模型。
        /// </summary>
        /// <param name="template">模板模型。</param>
        public void Remove(ReportTemplateModel template, string reportConfig)
        {
            try
            {
                // Matching uses the model's equality. Unlike Add, a successful removal always
                // saves.
                if (_templates != null && _templates.Contains(template))
                {
                    _templates.Remove(template);
                    SaveTemplates(_templates, reportConfig);
                    Changed?.Invoke(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        #region 配置相关方法

        /// <summary>
        /// 同步模板信息到配置文件中。
        /// </summary>
        private void SaveTemplates(IList<ReportTemplateModel> templates, string reportConfig)
        {
            // The whole list is written under the given key before Save, so Save persists the new
            // value.
            _config.SetValue<IList<ReportTemplateModel>>(reportConfig, templates);
            _config.Save();
        }

        public async Task Reload(bool isSyncFile = false)
        {
            IsSynchronized = false;
            if (!isSyncFile)
            {
                _templates = _config.GetValue<IList<ReportTemplateModel>>(ConfigKey);
                if (_templates != null)
                {
                    foreach (var template in _templates)
                    {
                        if (!template.Usage.HasValue)
                        {
                            template.Usage = Usage.PDF | Usage.DOCX | Usage.EMAIL;
                        }
                    }
                }
            }
            else
            {
                var list = await _reportTemplateService.GetAllAsync();
                var isIndicationAdvance = _config.GetValue<bool>("Plugin.IsEnableIndicationReport");
                var indication = isIndicationAdvance ? IndicationVersion.Advance : IndicationVersion.Standard;
                // The stored list takes every active template, whatever its indication version,
                // and is replaced before any file exists locally.
                _templates = list.Where(x => x.IsActivate).Select(x => x.ConverToReportTemplateModel(_clientWorkspace.TemplateRoot.FullName)).ToList();

                // Fire and forget: Reload returns once the list is set, not when downloads finish.
                // Callers can check IsSynchronized.
                _ = Task.Run(async () => 
                {
                    _log.Info("开始下载报告模板文件到本地...");
                    // Only files of the indication version chosen by the plugin flag are fetched.
                    // Paths that resolve outside the template root are dropped, e.g. a file name
                    // "..\x.docx" under root C:\T resolves to C:\x.docx and is skipped.
                    var files = list
                        .Where(x => x.IsActivate && x.IndicationVersion == indication)
                        .Select(x => Path.Combine(_clientWorkspace.TemplateRoot.FullName, x.FileName))
                        .Where(x => IsUnderDirectory(x, _clientWorkspace.TemplateRoot.FullName))
                        .ToList();
                    // On a cache miss the token comes from the configuration service and is kept
                    // under "APIToken" for three hours.
                    var apiToken = await FSCache.GetOrAddAsync("APIToken", () => _configService.Get<string>("APIToken"), TimeSpan.FromHours(3));
                    const int maxConcurrentDownloads = 3; // 最大并行下载数量，可调整
                    // Downloads beyond three wait in WaitAsync until a slot is released.
                    var semaphore = new SemaphoreSlim(maxConcurrentDownloads);
                    var exceptions = new ConcurrentQueue<Exception>();

                    var tasks = files.Select(async file =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            var success = await _reportTemplateService.DownloadFile(Path.GetFileName(file), file, apiToken);
                            // A false result is only logged and not queued as an error. The retry
                            // pass below handles files that are still missing.
                            _log.Info($"下载报告模板文件 {(success ? "成功" : "失败")}: {file}");
                        }
                        catch (IOException ex)
                        {
                            _log.Error($"文件被占用: {file}", ex);
                            exceptions.Enqueue(ex);
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"处理文件 {file} 失败", ex);
                            exceptions.Enqueue(ex);
                        }
                        finally
                        {
                            // Releasing in finally frees the slot even when a download throws, so
                            // waiting tasks are not blocked.
                            semaphore.Release();
                        }
                    });

                    // Each task catches all of its own exceptions, so WhenAll completes normally.
                    await Task.WhenAll(tasks);

                    if (!exceptions.IsEmpty)
                    {
                        // Only a summary is logged here; each failure was already logged with its
                        // file.
                        _log.Error("下载报告模板文件过程中出现错误，请查看日志了解详情。");
                    }
                    // The retry pass is sequential, with one more attempt per file that still does
                    // not exist. Failures are only logged.
                    foreach(var file in files)
                    {
                        try
                        {
                            if(!File.Exists(file))
                            {
                                await _reportTemplateService.DownloadFile(Path.GetFileName(file), file, apiToken);
                            }
                        }
                        catch(Exception ex1)
                        {
                            _log.Error($"重试下载文件 {file} 失败", ex1);
                        }
                    }
                    // This is set even if some files are still missing after the retry.
                    IsSynchronized = true;
                });
            }
        }

        /// <summary>
        /// Normalises the root to end with exactly one separator, so root C:\T matches C:\T\a.docx
        /// but not C:\Templates\a.docx. Case is ignored. A path that GetFullPath rejects counts as
        /// outside.
        /// </summary>
        private static bool IsUnderDirectory(string path, string root)
        {
            try
            {
                var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
