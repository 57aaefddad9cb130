/*
 * Lets a user view and edit the report settings and the list of report templates stored on a
 * server. On view load and on refresh, the settings JSON is fetched and spread into bindable
 * properties, then the template list is fetched, and ColumnFilterChanged is raised with the
 * indication version. Save rebuilds the settings JSON from those properties and sends it, then
 * sends the whole template list. Adding a template goes from a file dialog to a child window to an
 * upload, and only then registers the template. Deleting asks for confirmation and refuses a
 * template described as the default one.
 */
using Telvevan.Core;
using Telvevan.Core.Acl;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Core.SystemInfo;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telerik.Windows.Controls.Data.PropertyGrid;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Specialized;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class ConfigReportTmplForServerViewModel : ViewModelBase
    {
        #region Events
        /// <summary>
        /// Carries the name of the current IndicationVersion (New or Old) as its filter text. It is
        /// raised after every refresh and whenever IsNewIndicationValue actually changes.
        /// </summary>
        public event EventHandler<PropertyGridFilteringEventArgs> ColumnFilterChanged;
        #endregion

        private readonly IConfiguration _configuration;
        private readonly ILogger _log;
        private readonly IClientWorkspace _clientWorkSpace;
        /// <summary>
        /// Client for the settings JSON, the template list, deletes, uploads and additions. Every
        /// server call in this class goes through it.
        /// </summary>
        private readonly IReportTemplateApiClient _reportTemplateService;
        private readonly IMessageService message;
        /// <summary>
        /// Backing fields for the settings that round-trip through the server's ReportTemplate
        /// config JSON. SettingConfig fills them and UpdateConfigJsonAsync reads them back under
        /// the same key names.
        /// </summary>
        private string reportTitle;
        private string _QRCodeVersion;
        private string _ScoreQRCodeVersion;
        private string _QRCodeUrl;
        private bool isShowSignature;
        private bool isImageSignature;
        private bool isIndicationReport;
        private bool isNewIndicationValue;

        public ConfigReportTmplForServerViewModel(IServiceContainer container)
            : base(container)
        {
            _configuration = container.Resolve<IConfiguration>();
            _log = container.Resolve<ILogger>();
            _clientWorkSpace = container.Resolve<IClientWorkspace>();
            _reportTemplateService = container.Resolve<IReportTemplateApiClient>();
            message = container.Resolve<IMessageService>();


            TestCommand = new RelayCommand(async () =>
            {
                var d = ReportTemplates;
                var ds = SelectedReportTemplate;
            }, false);

            RefreshfCommand = new RelayCommand(async () =>
            {              
                await OnRefresh();
            }, false);

            // The dialog result and the chosen path go to NewReportTemplate, which continues only
            // when the dialog returns true. The filter limits choices to .trdp files.
            AddCommand = new OpenFileCommand(NewReportTemplate, "Report Template(*.trdp)|*.trdp");

            DeleteCommand = new RelayCommand(async () =>
            {
                await OnDeleteExecute();
            }, false);

            SaveCommand = new RelayCommand(async () =>
            {
                await OnSaveExecute();
            }, false);
        }

        #region Commands
        /// <summary>
        /// Does nothing when no template is selected. A template whose Description equals "default
        /// template", in any letter case, is refused with a message.
        /// </summary>
        private async Task OnDeleteExecute()
        {
            try
            {
                if (SelectedReportTemplate == null)
                {
                    return;
                }
                if (SelectedReportTemplate?.Description?.Equals("default template", StringComparison.OrdinalIgnoreCase)==true)
                {
                    message.ShowMessage("默认模板,禁止删除！", 2000, 80);
                    return;
                }
                // The selection is captured before the dialog, so the delete and its messages use
                // the template the user confirmed even if the selection changes meanwhile.
                var template = SelectedReportTemplate;
                var confirmed = false;
                // The confirmation box is shown through the UI dispatcher. Invoke blocks until the
                // user answers, so confirmed is set before it is read below.
                Application.Current.Dispatcher.Invoke(() =>
                {

                    if (CustomMessageBox.Show($"是否确定要删除报告模板 \r\n《{template.DisplayName}》 ?", "提示",
                        MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                    {
                        confirmed = true;
                    }
                });
                if (confirmed)
                {
                    // The success message is shown only when the server answers true; the list
                    // is refreshed either way.
                    try
                    {
                        var deleted = await _reportTemplateService.DeleteAsync(template.Id);
                        // DeleteAsync answers with a string. Only text that bool.TryParse reads as
                        // true (any case, surrounding spaces allowed) counts as success, so an
                        // empty or unparsable answer shows the failure message.
                        if (bool.TryParse(deleted, out var ok) && ok)
                        {
                            message.ShowMessage($"删除报告模板《{template.DisplayName}》成功！", 2000, 80);
                        }
                        else
                        {
                            message.ShowMessage($"删除报告模板《{template.DisplayName}》失败！", 2000, 80);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown call is shown as an error notification instead of the failure
                        // message, and the refresh below still runs.
                        ShowErrorNotification(ex);
                    }
                    await OnRefresh();
                }
            }
            catch (Exception)
            {
                throw;
            }            
        }

        /// <summary>
        /// The config JSON is sent before the template list. If the first call throws, the list is
        /// not sent and no message is shown.
        /// </summary>
        private async Task OnSaveExecute()
        {
            await UpdateConfigJsonAsync();
            await UpdateCollectionAsync();
            message.ShowMessage("设置已完成,请重启软件使更改生效！", 2000, 80);
        }

        /// <summary>
        /// The order matters. Loading the config sets IsNewIndicationValue, which may already raise
        /// ColumnFilterChanged, and only then is the list replaced. The event is therefore raised
        /// again unconditionally, so the new list is filtered even when the flag did not change.
        /// </summary>
        private async Task OnRefresh()
        {
            await LoadReportTemplateConfig(); // 配置模板内容
            await LoadReportTemplates();  // 报告模板列表
            //应用新旧指标版本设置过滤模板
            IndicationVersion cc = IsNewIndicationValue ? IndicationVersion.New : IndicationVersion.Old;
            ColumnFilterChanged?.Invoke(this, new PropertyGridFilteringEventArgs(cc.ToString()));
        }

        /// <summary>
        /// Replaces the collection instance instead of its contents. ReportTemplates is a plain
        /// auto-property, so the change notification has to be raised by hand.
        /// SelectedReportTemplate is not reset and may still refer to an item of the old list.
        /// </summary>
        private async Task LoadReportTemplates()
        {
            var templates = await _reportTemplateService.GetAllAsync();
            ReportTemplates = new ObservableCollection<ReportTemplateModelV1>(templates);
            OnPropertyChanged("ReportTemplates");
        }
        #endregion

        #region Overrides of ViewModelBase

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The refresh task is not awaited, so the view finishes loading before the server
            // answers.
            OnRefresh();
        }
        #endregion

        #region ViewModel Properties
        public string ReportTitle
        {
            get => reportTitle;
            set => SetProperty(ref reportTitle, value);
        }
        public string QRCodeVersion
        {
            get => _QRCodeVersion;
            set => SetProperty(ref _QRCodeVersion, value);
        }
        public string ScoreQRCodeVersion
        {
            get => _ScoreQRCodeVersion;
            set => SetProperty(ref _ScoreQRCodeVersion, value);
        }
        public string QRCodeUrl
        {
            get => _QRCodeUrl;
            set => SetProperty(ref _QRCodeUrl, value);
        }
        public bool IsShowSignature
        {
            get => isShowSignature;
            set => SetProperty(ref isShowSignature, value);
        }
        public bool IsImageSignature
        {
            get => isImageSignature;
            set => SetProperty(ref isImageSignature, value);
        }
        public bool IsIndicationReport
        {
            get => isIndicationReport;
            set => SetProperty(ref isIndicationReport, value);
        }
        public bool IsNewIndicationValue
        {
            get => isNewIndicationValue;
            // Unlike the other properties, this setter also raises ColumnFilterChanged, but only
            // on a real change. For example, going from false to true raises PropertyChanged and
            // then a filter event with "New". Assigning the same value raises nothing.
            set
            {
                if (isNewIndicationValue != value)
                {
                    isNewIndicationValue = value;
                    OnPropertyChanged("IsNewIndicationValue");
                    //应用新旧指标版本设置过滤模板
                    IndicationVersion cc = isNewIndicationValue ? IndicationVersion.New : IndicationVersion.Old;
                    ColumnFilterChanged?.Invoke(this, new PropertyGridFilteringEventArgs(cc.ToString()));
                }
            }
        }
        public ObservableCollection<ReportTemplateModelV1> ReportTemplates { get; set; }
        /// <summary>
        /// Set through the view. The delete command returns early when it is null.
        /// </summary>
        public ReportTemplateModelV1 SelectedReportTemplate { get; set; }
        #endregion

        #region Private Func
        /// <summary>
        /// Fetches the config stored under the key "ReportTemplate". A null, empty or whitespace
        /// answer leaves every current property unchanged. Malformed JSON makes JObject.Parse
        /// throw, and the exception passes up through OnRefresh.
        /// </summary>
        private async Task LoadReportTemplateConfig()
        {
            try
            {
                var _configTemplateJson = await _reportTemplateService?.GetConfigJsonAsync("ReportTemplate") ;
                if (!string.IsNullOrWhiteSpace(_configTemplateJson))
                {
                    var _jsonResult = JObject.Parse(_configTemplateJson);
                    SettingConfig(_jsonResult);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A missing key sets a string property to null and a bool property to false, so keys
        /// absent from the server JSON reset the values instead of keeping the old ones. Because
        /// IsNewIndicationValue is assigned here, this method can raise ColumnFilterChanged.
        /// </summary>
        private void SettingConfig(JObject jObj)
        {
            ReportTitle = jObj["ReportTitle"]?.Value<string>();
            QRCodeVersion = jObj["QRCodeVersion"]?.Value<string>();
            ScoreQRCodeVersion = jObj["ScoreQRCodeVersion"]?.Value<string>();
            QRCodeUrl = jObj["QRCodeUrl"]?.Value<string>();
            IsIndicationReport = jObj["IsIndicationReport"]?.Value<bool>() ?? false;
            IsNewIndicationValue = jObj["IsNewIndicationValue"]?.Value<bool>() ?? false;
            IsShowSignature = jObj["IsShowSignature"]?.Value<bool>() ?? false;
            IsImageSignature = jObj["IsImageSignature"]?.Value<bool>() ?? false;
        }

        /// <summary>
        /// Builds the list from the local configuration value ReportTemplates.Json instead of the
        /// server. Each array element becomes a template, with Id 0, DisplayPage 1 (read from
        /// PageCount) and enum value 0 when a key is missing. With no stored JSON, two built-in
        /// templates are added and only the second is marked active. A parse error is shown as a
        /// notification, and templates added before it stay in the list.
        /// </summary>
        private void InitReportTemplateList()
        {
            ReportTemplates = new ObservableCollection<ReportTemplateModelV1>();
            try
            {

                var templatesJson = Configuration.GetStringValue("ReportTemplates.Json");
                //If not exist in configuration file, we need set default value.
                if (!string.IsNullOrWhiteSpace(templatesJson))
                {
                    var templates = JArray.Parse(templatesJson);
                    foreach (var item in templates)
                    {
                        ReportTemplates.Add(
                            new ReportTemplateModelV1()
                            {
                                Id = item["Id"]?.Value<int>() ?? 0,
                                DisplayName = item["DisplayName"]?.Value<string>(),
                                FileName = item["FileName"]?.Value<string>(),
                                Description = item["Description"]?.Value<string>(),
                                DefaultDisplayPage = item["PageCount"]?.Value<int>() ?? 1,
                                ReportMode = (ReportTemplateType)(item["ReportMode"]?.Value<int>() ?? 0),
                                IndicationVersion = (IndicationVersion)(item["IndicationVersion"]?.Value<int>() ?? 0),
                            }
                        );
                    }
                }
                else
                {
                    ReportTemplates.Add(new ReportTemplateModelV1()
                    {
                        Id = 1,
                        DisplayName = "默认模板 A",
                        FileName = "templateA.trp",
                        Description = "默认服务器模板 A",
                        DefaultDisplayPage = 1,
                        ReportMode = ReportTemplateType.Liver,
                        IndicationVersion = IndicationVersion.Old,
                    });

                    ReportTemplates.Add(new ReportTemplateModelV1()
                    {
                        Id = 2,
                        DisplayName = "默认模板 B",
                        FileName = "templateB.trp",
                        Description = "默认服务器模板 B",
                        DefaultDisplayPage = 2,
                        ReportMode = ReportTemplateType.Combi,
                        IndicationVersion = IndicationVersion.New,
                        IsActivate = true
                    });
                }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }

            OnPropertyChanged("ReportTemplates");
        }

        private void ReportTemplates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        #endregion

        #region Commands

        public ICommand TestCommand { get; }
        public ICommand RefreshfCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SaveCommand { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Serialises the eight settings to compact JSON with the key names SettingConfig reads, so
        /// saving and then loading restores them. The returned task comes straight from the client
        /// and is not awaited here.
        /// </summary>
        public Task<string> UpdateConfigJsonAsync()
        {
            try
            {
                var jObj = new JObject()
                {
                    ["ReportTitle"] = ReportTitle,
                    ["QRCodeVersion"] = QRCodeVersion,
                    ["ScoreQRCodeVersion"] = ScoreQRCodeVersion,
                    ["QRCodeUrl"] = QRCodeUrl,
                    ["IsIndicationReport"] = IsIndicationReport,
                    ["IsNewIndicationValue"] = IsNewIndicationValue,
                    ["IsShowSignature"] = IsShowSignature,
                    ["IsImageSignature"] = IsImageSignature,

                };
                string jsonResult = jObj.ToString(Formatting.None);
                return _reportTemplateService.UpdateConfigJsonAsync(jsonResult);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Uploads the file first and registers the template only when the upload answer has
        /// Success set to true. A missing Success key counts as failure and throws, so nothing is
        /// registered.
        /// </summary>
        public async Task<string> AddReportTemplateAsync(ReportTemplateModelV1 template, string filePath)
        {
            try
            {
                string apiToken = FSCache.Get<string>("APIToken");

                // Upload file first
                var fileStream = await _reportTemplateService.UploadFile(int.Parse(DateTime.Now.ToString("yyyyMMdd")), filePath, apiToken);
                var uploadRet = JObject.Parse(fileStream);
                if (!(uploadRet["Success"]?.Value<bool>() ?? false))
                {
                    throw new Exception("Upload file failed.");
                }
                var savedFileName = uploadRet["SavedFileName"]?.Value<string>();
                // Update template
                template.FileName = System.IO.Path.GetFileName(savedFileName);
                return await _reportTemplateService.AddOrUpdateAsync(template);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Sends the whole in-memory ReportTemplates collection in one call, including any edits
        /// made to its items.
        /// </summary>
        public Task<string> UpdateCollectionAsync()
        {
            try
            {
                return _reportTemplateService.UpdateAsync(ReportTemplates);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Called by AddCommand after the file dialog. The chosen path goes into the child window
        /// as the File of a ReportTemplateModel, and NewReportTemplateCallback expects a
        /// ReportTemplateModel back as the payload.
        /// </summary>
        private void NewReportTemplate(bool? result, string fileName)
        {
            if (result == true)
            {
                
                //Add report page
                OpenChildWindow("NewReportTemplateView", Telvevan.FSConnect.Localization.Resources.Title_ChildWindow_Add_ReportTemplate, 340, 300,
                    NewReportTemplateCallback, new ReportTemplateModel() { File = fileName });
            }
        }

        /// <summary>
        /// Adds a template only when the result is true and the payload is a ReportTemplateModel. A
        /// null Usage, or any value not listed, maps to Liver. ShouDong maps to the New indication
        /// version and every other ReportOtherType to Old. Id keeps its default, and FileName holds
        /// only the local name until AddReportTemplateAsync replaces it with the server's.
        /// </summary>
        private void NewReportTemplateCallback(ChildWindowResult obj)
        {
            if (obj.Result == true)
            {
                var rtm = obj.Payload as ReportTemplateModel;
                if (rtm != null)
                {
                    var model = new ReportTemplateModelV1()
                    {
                        DisplayName = rtm.DisplayName,
                        FileName = System.IO.Path.GetFileName(rtm.File),
                        DefaultDisplayPage = rtm.CurrentPage,
                        ReportMode = (rtm.Usage ?? Usage.Liver) switch
                        {
                            Usage.Liver => ReportTemplateType.Liver,
                            Usage.Vctq => ReportTemplateType.Vctq,
                            Usage.Kidney => ReportTemplateType.Kidney,
                            Usage.Combi => ReportTemplateType.Combi,
                            _ => ReportTemplateType.Liver
                        },
                        IndicationVersion = rtm.ReportOtherType == ReportOtherType.ShouDong ? IndicationVersion.New : IndicationVersion.Old,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        IsActivate = true
                    };

                    // The refresh runs after the add whether it succeeded or failed; a failed add
                    // is reported to the user, and the returned task is not awaited.
                    var task = AddReportTemplateAsync(model, rtm.File).ContinueWith(async t => {
                        if (t.IsFaulted)
                        {
                            // t.Exception is an AggregateException, and GetBaseException unwraps
                            // it to the underlying error. The continuation may run off the UI
                            // thread, so the notification is sent through the dispatcher.
                            Application.Current.Dispatcher.Invoke(() => ShowErrorNotification(t.Exception.GetBaseException()));
                        }
                        await OnRefresh();
                    });
                }
            }
        }

        #endregion

    }
}
