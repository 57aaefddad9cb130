/*
 * Lists message templates page by page and drives create, edit, delete, import and export for
 * them. A search sets a flag that enables loading, resets to the first page and queries the
 * service with the current page size and name filter; page change events run the same query with a
 * new index. Create and Edit open the same modal edit view, and its callback reloads the list when
 * the window returns a payload. Delete, import and export each write an audit log entry through
 * the user manager. Import and export move templates as JSON in a .template file.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class MessageTemplateManagementViewModel : Telvevan.Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// Each member's numeric value is the page size itself; for example, PageSize3 casts to 30,
        /// which the SelectedPageSize setter copies into PageSize.
        /// </summary>
        public enum PageSizeEnums
        {
            [LocalizedDescription("PageSizeEnums_Size10", typeof(Resources))]
            PageSize1 = 10,
            [LocalizedDescription("PageSizeEnums_Size20", typeof(Resources))]
            PageSize2 = 20,
            [LocalizedDescription("PageSizeEnums_Size30", typeof(Resources))]
            PageSize3 = 30,
            [LocalizedDescription("PageSizeEnums_Size40", typeof(Resources))]
            PageSize4 = 40,
            [LocalizedDescription("PageSizeEnums_Size50", typeof(Resources))]
            PageSize5 = 50,
        };

        #region Fields

        private IMessageTemplateService _messageTemplatesService;

        private IEnumerable<EnumMemberViewModel> _availablePageSizes;

        /// <summary>
        /// 每页显示的项数
        /// </summary>
        private PageSizeEnums _selectedPageSize;

        /// <summary>
        /// 消息模板数据
        /// </summary>
        private ObservableCollection<MessageTemplate> _messageTemplates;

        private MessageTemplate _selectedMessageTemplate;

        private string _templatesName;

        /// <summary>
        /// False until the first search runs; while false, GetPagedData makes no query, so page
        /// events and the reload after an import do nothing before a search.
        /// </summary>
        private bool _canLoadMessageTemplates;

        /// <summary>
        /// Gets or sets the create command.
        /// </summary>
        /// <value>The create command.</value>
        private RelayCommand _createCommand;

        /// <summary>
        /// Gets or sets the edit command.
        /// </summary>
        /// <value>The edit command.</value>
        private RelayCommand _editCommand;

        private IUserManager _userManager;
        #endregion

        #region Constructor

        public MessageTemplateManagementViewModel(IServiceContainer container)
            : base(container)
        {
            _messageTemplatesService = container.Resolve<IMessageTemplateService>();
            _userManager = container.Resolve<IUserManager>();
            // Runs the setter, so PageSize starts at 10.
            SelectedPageSize = PageSizeEnums.PageSize1;
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
            SearchCommand = new RelayCommand(RefreshMessageTemplates);
            // Delete is enabled only while a row is selected, and Export only while the current
            // page holds templates.
            DeleteCommand = new RelayCommand(Delete, () => SelectedMessageTemplate != null);
            ExportCommand = new RelayCommand(Export, CanExport);
            // The command passes the dialog result and the chosen path to Import; the filter
            // limits the picker to .template files.
            ImportCommand = new OpenFileCommand(Import, "VelmeTec Connect Templates(*.template)|*.template");
        }

        public PageSizeEnums SelectedPageSize
        {
            get { return _selectedPageSize; }
            set
            {
                _selectedPageSize = value;
                // PageSize is the number the query sends, so it is kept in step with the enum
                // here.
                PageSize = (int)SelectedPageSize;
                OnPropertyChanged(() => SelectedPageSize);
            }
        }

        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            // Built on first read and cached for later reads.
            get { return _availablePageSizes ?? (_availablePageSizes = EnumDataSource.FromType<PageSizeEnums>()); }
        }

        private int _pageSize;

        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                _pageSize = value;
                OnPropertyChanged(() => PageSize);
            }
        }

        private int _pageCount;

        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                _pageCount = value;
                OnPropertyChanged(() => PageCount);
            }
        }

        private int _pageIndex;

        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged(() => PageIndex);
            }
        }

        private int _itemsCount;

        /// <summary>
        /// 数据总条数
        /// </summary>
        public int ItemsCount
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                OnPropertyChanged(() => ItemsCount);
            }
        }

        /// <summary>
        /// 分页返回数据
        /// </summary>
        private PaginationResponse<MessageTemplate> _paginationResponse;

        public PaginationResponse<MessageTemplate> PaginationResponse
        {
            get { return _paginationResponse; }
            set
            {
                _paginationResponse = value;
                OnPropertyChanged(() => PaginationResponse);
            }
        }

        /// <summary>
        /// 消息模板数据
        /// </summary>
        public ObservableCollection<MessageTemplate> MessageTemplates
        {
            get { return _messageTemplates; }
            set
            {
                _messageTemplates = value;
                OnPropertyChanged(() => MessageTemplates);
            }
        }

        public MessageTemplate SelectedMessageTemplate
        {
            get { return _selectedMessageTemplate; }
            set
            {
                _selectedMessageTemplate = value;
                OnPropertyChanged(() => SelectedMessageTemplate);
            }
        }

        public string TemplateName
        {
            get { return _templatesName; }
            set
            {
                _templatesName = value;
                OnPropertyChanged(() => TemplateName);
            }
        }

        /// <summary>
        /// 分页改变命令
        /// </summary>
        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }

        /// <summary>
        /// 查询命令
        /// </summary>
        /// <value>The search command.</value>
        public RelayCommand SearchCommand { get; set; }

        /// <summary>
        /// 删除消息模板
        /// </summary>
        /// <value>The delete command.</value>
        public RelayCommand DeleteCommand { get; set; }

        /// <summary>
        /// Gets or sets the create command.
        /// </summary>
        /// <value>The create command.</value>
        public RelayCommand CreateCommand
        {
            get
            {
                if (_createCommand == null)
                {
                    // Resolved once on first access and cached; the window options are passed
                    // under the parameter name "options".
                    _createCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        FullScreen = true,
                        View = "ConnectivityModuleMessageTemplateEditView",
                        Size = new Size(1360, 720),
                        Title = Resources.Label_TemplateEdit,
                        OpenModal = true,
                        CanExecute = null,
                        Callback = EditMessageTemplateCallback,
                        CanMaximize = true,
                        Margin = new Thickness(40)
                    }));
                }
                return _createCommand;
            }
        }

        /// <summary>
        /// Gets or sets the edit command.
        /// </summary>
        /// <value>The edit command.</value>
        public RelayCommand EditCommand
        {
            get
            {
                if (_editCommand == null)
                {
                    // Uses the same options as CreateCommand, so both open the same modal view
                    // with the same callback; the edit view tells create from update by whether
                    // its template ID is empty.
                    _editCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        FullScreen = true,
                        View = "ConnectivityModuleMessageTemplateEditView",
                        Size = new Size(1360, 720),
                        Title = Resources.Label_TemplateEdit,
                        OpenModal = true,
                        CanExecute = null,
                        Callback = EditMessageTemplateCallback,
                        CanMaximize = true,
                        Margin = new Thickness(40)
                    }));
                }
                return _editCommand;
            }
        }

        #endregion Fields

        #region Commands

        private void EditMessageTemplateCallback(ChildWindowResult result)
        {
            // A null payload skips the reload; any other payload starts a fresh search from the
            // first page.
            if (result.Payload != null)
            {
                RefreshMessageTemplates();
            }
        }

        #endregion

        #region Method

        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            // Fetches the requested page with the current page size and filter.
            await GetPagedData(args.NewPageIndex);
        }

        private void RefreshMessageTemplates()
        {
            // Enables loading and clears the grid at once, which also disables Export, then
            // queries the first page off the UI thread.
            _canLoadMessageTemplates = true;
            MessageTemplates = null;
            ExecuteOnBackgroundThread(async () => { await LoadMessageTemplatesAsync(); });
        }

        private async Task LoadMessageTemplatesAsync()
        {
            // Restarts at page 0, so a changed filter always begins from the first page.
            PageIndex = 0;
            await GetPagedData(PageIndex);
        }

        private async Task GetPagedData(int pageIndex)
        {
            try
            {
                if (_canLoadMessageTemplates)
                {
                    IsBusy = true;
                    // Page indexes start at 0 here; page count, index and total are then taken
                    // from the response and not from the request.
                    PaginationResponse = await _messageTemplatesService.QueryMessageTemplatesWithPagination(
                        PageSize, pageIndex, GetFilter());
                    PageCount = PaginationResponse.PageCount;
                    PageIndex = PaginationResponse.PageIndex;
                    ItemsCount = PaginationResponse.ItemsCount;
                    // The collection is replaced rather than filled, so there is one change
                    // notification for MessageTemplates.
                    MessageTemplates = PaginationResponse.Data.ToObservableCollection();
                }
            }
            catch (Exception ex)
            {
                // Errors from the query or from reading the response are shown as a notification,
                // and IsBusy is cleared on both paths.
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private MessageTemplateFilter GetFilter()
        {
            // Only the name box feeds the filter; a null or empty name is passed on unchanged.
            var filter = new MessageTemplateFilter()
            {
                TemplateName = TemplateName
            };
            return filter;
        }

        private async void Delete()
        {
            // Nothing happens unless the user confirms with OK.
            if (CustomMessageBox.Show(Resources.Label_DeleteMessageTemplateWarnning,
                Resources.Label_DeleteMessageTemplateConfirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                try
                {
                    IsBusy = true;
                    // Uses the selected row; the audit entry below reads its name and engine from
                    // SelectedMessageTemplate again after this await.
                    var deleted = await _messageTemplatesService.DeleteById(SelectedMessageTemplate.TemplateID.ToString());
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "消息模板管理",
                        Operate = $"删除消息模板,模板名称:{SelectedMessageTemplate.TemplateName},模板引擎:{SelectedMessageTemplate.TemplateEngine.ToString()}",
                        Result = deleted ? "成功" : "失败"
                    });
                    // The list reloads whether or not the service reported the delete as done; the
                    // audit entry records which.
                    RefreshMessageTemplates();
                }
                catch (Exception ex)
                {
                    ShowErrorNotification(ex);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        public OpenFileCommand ImportCommand { get; set; }
        /// <summary>
        /// Only a confirmed dialog (true) goes on; false or null leaves everything untouched.
        /// </summary>
        private async void Import(bool? result, string filePath)
        {
            if (result == true)
            {
                try
                {
                    IsBusy = true;
                    BusyContent = Resources.Import;
                    var json = File.ReadAllText(filePath);
                    // The file is read as a JSON array of templates, the shape Export writes from
                    // GetAll.
                    var templates = JsonConvert.DeserializeObject<IEnumerable<MessageTemplate>>(json);
                    var imported = await _messageTemplatesService.Import(templates);
                    if (imported)
                    {
                        // On success the message reports how many templates the file held, then
                        // the list reloads, which still depends on the loading flag.
                        ShowNotification(NotificationType.Info, string.Format(Resources.ImportChannelSuccess, templates.Count()));
                        await LoadMessageTemplatesAsync();
                    }
                    else
                    {
                        ShowNotification(NotificationType.Error, Resources.ImportChannelFailed);
                    }
                    // Logged for both outcomes, but not when reading, parsing or the service call
                    // throws.
                    await _userManager.CreateAuditLog(new AuditLog() { Place = "消息模板管理", Operate = $"导入消息模板记录{templates.Count()}条", Result = imported ? "成功" : "失败" });
                }
                catch (Exception ex)
                {
                    ShowErrorNotification(ex);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        public RelayCommand ExportCommand { get; set; }

        private bool CanExport()
        {
            // Checks only the rows of the current page, while Export itself fetches every template
            // from the service.
            return MessageTemplates != null && MessageTemplates.Count > 0;
        }

        private async void Export()
        {
            IsBusy = true;
            try
            {
                try
                {
                    // GetAll(false) fetches the full set and not just the visible page; the JSON
                    // is built before the dialog opens.
                    var templates =
                        await _messageTemplatesService.GetAll(false);
                    var payload = JsonConvert.SerializeObject(templates);
                    // The save dialog runs on the UI thread at idle priority; the serialized JSON
                    // arrives as the lambda's argument.
                    ExecuteOnUIThread(json =>
                    {
                        var stream = (Stream)null;
                        var dialog = new System.Windows.Forms.SaveFileDialog();
                        // The default name is "templates_", the local time in
                        // year-month-day_hour-minute-second form, and the .template extension that
                        // Import filters for.
                        dialog.FileName = "templates_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".template";
                        dialog.InitialDirectory = @"C:\";
                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            try
                            {
                                // If OpenFile returns null, nothing is written.
                                if ((stream = (Stream)dialog.OpenFile()) != null)
                                {
                                    var dataArray = Encoding.UTF8.GetBytes(json);

                                    //写入UTF8格式的BOM头
                                    stream.WriteByte(0xEF);
                                    stream.WriteByte(0xBB);
                                    stream.WriteByte(0xBF);

                                    //将字符串写入文件
                                    stream.Write(dataArray, 0, dataArray.Length);

                                    //关闭流
                                    stream.Close();
                                }
                                // The success message follows whether or not a stream was written.
                                _messageService.ShowMessage(Resources.Message_Export_Succeed, 2000, 80);
                                // The audit entry is started on the thread pool and not awaited,
                                // so this callback returns at once and a failing log write is not
                                // reported here.
                                Task.Run(async () =>
                                {
                                    await _userManager.CreateAuditLog(new AuditLog()
                                    {
                                        Place = "消息模板管理",
                                        Operate = $"导出消息模板记录{templates.Count()}条",
                                        Result = "成功"
                                    });
                                });
                            }
                            catch (Exception ex)
                            {
                                // The failure audit entry is also started without being awaited
                                // and carries the exception message.
                                Task.Run(async () =>
                                {
                                    await _userManager.CreateAuditLog(new AuditLog()
                                    {
                                        Place = "消息模板管理",
                                        Operate = $"导出消息模板失败,失败信息:{ex.Message}",
                                        Result = "失败"
                                    });
                                });
                                _messageService.ShowExceptionMessage(ex);
                                _log.Error(ex);
                            }
                        }
                    }, payload, DispatcherPriority.ApplicationIdle);
                }
                catch (Exception ex)
                {
                    // Catches failures of GetAll or serialization; errors inside the dialog
                    // callback are handled by its own catch.
                    ShowErrorNotification(ex);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion
    }
}
