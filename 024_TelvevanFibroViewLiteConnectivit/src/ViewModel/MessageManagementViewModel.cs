/*
 * Drives a paged search over channel messages, filtered by selected channels, job statuses and an
 * arrival-time range, and resends messages. When the view loads while connected, the channel list
 * is fetched, the previous selection is restored by ID, and CanLoadMessages is enabled. A search
 * clears the results and queries page 0 on a background thread, while pager changes query the
 * requested page. Each loaded page gets channel names from a freshly fetched channel list. A
 * resend either reuses the selected message's raw content or takes edited content from a child
 * window callback, then posts a new queued message and writes an audit entry.
 */
namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    using Telvevan.Business.Interface;
    using Telvevan.Core;
    using Telvevan.Core.Connectivity;
    using Telvevan.Core.Data;
    using Telvevan.Core.Logging;
    using Telvevan.Core.Pagination;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FSConnect.Localization;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Data;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// 消息管理视图模型
    /// </summary>
    public class MessageManagementViewModel : ViewModelBase
    {
        /// <summary>
        /// A channel as shown in the selection lists; ToString returns Name, so controls that
        /// display the item as text show the channel name.
        /// </summary>
        public class ChannelItem
        {
            public int ID { get; set; }

            public string Name { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }
        /// <summary>
        /// Each member's numeric value is the page size itself, which SelectedPageSize casts to
        /// int; the localized descriptions supply the display text for AvailablePageSizes.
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
            [LocalizedDescription("PageSizeEnums_Size50",
typeof(Resources))]
            PageSize5 = 50
        }
        /// <summary>
        /// Starts false and turns true only after LoadChannelsAsync has fetched the channels, so
        /// GetPagedData does nothing until then.
        /// </summary>
        protected bool CanLoadMessages { get; private set; }

        private PageSizeEnums _selectedPageSize;
        private IEnumerable<EnumMemberViewModel> _availablePageSizes;
        private IConnectivityService _connectivityService;
        private ObservableCollection<ChannelItem> _channels;
        private ObservableCollection<ChannelItem> _selectedChannels;
        private PaginationResponse<ChannelMessage> _paginationResponse;
        private ObservableCollection<ChannelMessage> _channelMessages;
        private ChannelMessage _selectedChannelMessage;
        private ObservableCollection<JobStatus> _selectedJobStatus;
        private IEnumerable<EnumMemberViewModel> _availableJobStatus;
        private RelayCommand _editAndResendCommand;
        private DateTime? _dateTimeStart;
        private DateTime? _dateTimeEnd;
        private IUserManager _userManager;
        /// <summary>
        /// PageSize, PageCount, PageIndex and ItemsCount feed the pager; the last three are
        /// overwritten from each query response.
        /// </summary>
        private int _pageSize;
        private int _pageCount;
        private int _pageIndex;
        private int _itemsCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageManagementViewModel"/> class.
        /// </summary>
        /// <param name="container"></param>
        public MessageManagementViewModel(IServiceContainer container) : base(container)
        {
            _connectivityService = container.Resolve<IConnectivityService>();
            // Setting the page size through this property also sets PageSize, here to 10.
            SelectedPageSize = PageSizeEnums.PageSize1;

            // The default search runs from January 1 five years before the current year to
            // December 31 of the current year; for example, in year Y the range is Y-5-01-01 to
            // Y-12-31 at midnight.
            DateTimeStart = new System.DateTime(DateTime.Now.Year - 5, 1, 1);
            DateTimeEnd = new System.DateTime(DateTime.Now.Year, 12, 31);
            SearchCommand = new RelayCommand(RefreshMessages);
            // Resend is enabled only while a message is selected.
            ResendCommand = new RelayCommand(ResendAsync, CanResend);
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
            //经与客户确认，不是默认筛选，而是“必须要上传状态，定时上传需要时更改”
            SelectedJobStatus = new ObservableCollection<JobStatus>();
            _userManager = container.Resolve<IUserManager>();
        }

        /// <summary>
        /// 选中的页码
        /// </summary>
        public PageSizeEnums SelectedPageSize
        {
            get
            {
                return this._selectedPageSize;
            }
            set
            {
                this._selectedPageSize = value;
                // Example: choosing PageSize4 sets PageSize to 40, which the next query uses; the
                // current page is not reloaded here.
                this.PageSize = (int)this.SelectedPageSize;
                this.OnPropertyChanged("SelectedPageSize");
            }
        }

        /// <summary>
        /// 可用的页码
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            get
            {
                // Built once from the enum and cached for later reads.
                return this._availablePageSizes ?? (this._availablePageSizes = EnumDataSource.FromType<PageSizeEnums>());
            }
        }

        /// <summary>
        /// 可选择的容器
        /// </summary>
        public ObservableCollection<ChannelItem> Channels
        {
            get { return _channels; }
            set
            {
                _channels = value;
                OnPropertyChanged("Channels");
            }
        }

        /// <summary>
        /// 选中的容器
        /// </summary>
        public ObservableCollection<ChannelItem> SelectedChannels
        {
            get { return _selectedChannels; }
            set
            {
                _selectedChannels = value;
                OnPropertyChanged(nameof(SelectedChannels));
            }
        }

        /// <summary>
        /// 当前页数据
        /// </summary>
        public PaginationResponse<ChannelMessage> PaginationResponse
        {
            get
            {
                return this._paginationResponse;
            }
            set
            {
                this._paginationResponse = value;
                this.OnPropertyChanged("PaginationResponse");
            }
        }

        public ObservableCollection<ChannelMessage> ChannelMessages
        {
            get { return _channelMessages; }
            set
            {
                _channelMessages = value;
                OnPropertyChanged(nameof(ChannelMessages));
            }
        }

        /// <summary>
        /// 选中的通道对象
        /// </summary>
        public ChannelMessage SelectedChannelMessage
        {
            get { return _selectedChannelMessage; }
            set
            {
                _selectedChannelMessage = value;
                OnPropertyChanged(nameof(SelectedChannelMessage));
            }
        }

        /// <summary>
        /// 页面大小
        /// </summary>
        public int PageSize
        {
            get
            {
                return _pageSize;
            }

            set
            {
                _pageSize = value;
                OnPropertyChanged("PageSize");
            }
        }

        public int PageCount
        {
            get
            {
                return _pageCount;
            }

            set
            {
                _pageCount = value;
                OnPropertyChanged("PageCount");
            }
        }

        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }

            set
            {
                _pageIndex = value;
                OnPropertyChanged("PageIndex");
            }
        }

        public int ItemsCount
        {
            get
            {
                return _itemsCount;
            }

            set
            {
                _itemsCount = value;
                OnPropertyChanged("ItemsCount");
            }
        }

        /// <summary>
        /// 系统用户选中状态
        /// </summary>
        public ObservableCollection<JobStatus> SelectedJobStatus
        {
            get
            {
                return _selectedJobStatus;
            }
            set
            {
                // Only a new collection instance raises the notification; adding or removing
                // statuses in the existing collection does not pass through here.
                if (_selectedJobStatus != value)
                {
                    _selectedJobStatus = value;
                    RaisePropertyChanged(nameof(SelectedJobStatus));
                }
            }
        }

        /// <summary>
        /// 系统用户可选的状态集合
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableJobStatus
        {
            get
            {
                return _availableJobStatus ?? (_availableJobStatus = EnumDataSource.FromType<JobStatus>());
            }
        }

        /// <summary>
        /// 通道编辑命令
        /// </summary>
        public RelayCommand EditAndResendCommand
        {
            get
            {
                // Resolved from the container on first use and cached. The child window opens
                // modally at 800 by 600, uses CanResend as its enable rule, and hands its result
                // to EditAndResendCallback.
                return _editAndResendCommand
                    ?? (_editAndResendCommand
                        = _container.Resolve<ChildWindowCommand>(
                            new NamedParameter("options",
                            new OpenWindowOptions
                            {
                                View = "ConnectivityModuleMessageEditView",
                                Size = new Size(800, 600),
                                Title = "消息重发",
                                OpenModal = true,
                                CanClose = true,
                                CanExecute = CanResend,
                                Callback = EditAndResendCallback
                            })));
            }
        }

        /// <summary>
        /// 开始搜索时间
        /// </summary>
        public DateTime? DateTimeStart
        {
            get { return _dateTimeStart; }
            set
            {
                _dateTimeStart = value;
                OnPropertyChanged(nameof(DateTimeStart));
            }
        }

        /// <summary>
        /// 搜索结束时间
        /// </summary>
        public DateTime? DateTimeEnd
        {
            get { return _dateTimeEnd; }
            set
            {
                _dateTimeEnd = value;
                OnPropertyChanged(nameof(DateTimeEnd));
            }
        }

        /// <summary>
        /// 搜索消息
        /// </summary>
        public RelayCommand SearchCommand { get; set; }

        /// <summary>
        /// Command Pattern
        /// </summary>
        public RelayCommand ResendCommand { get; set; }

        /// <summary>
        /// 分页命令
        /// </summary>
        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // Channels are loaded only when connected; the task is not awaited here and is passed
            // to Forget with the logger.
            if (IsConnected)
            {
                LoadChannelsAsync().Forget(_log);
            }
        }

        async Task LoadChannelsAsync()
        {
            try
            {
                IsBusy = true;
                // Blocks message queries while the channel list is being replaced.
                CanLoadMessages = false;

                // The selected IDs are captured before Channels is replaced, because the new list
                // holds new ChannelItem objects. The selection is rebuilt by ID below, and IDs no
                // longer present are dropped; for example, selected IDs 3 and 8 with a new list
                // holding only 3 leave one selected item.
                var selectedChannelIds = SelectedChannels?.Select(x => x.ID).ToArray();
                var channels = await _connectivityService.GetAllChannels();

                Channels = channels.ToObservableCollection(x => new ChannelItem() { ID = x.ID, Name = x.Name });

                CanLoadMessages = true;

                SelectedChannels = new ObservableCollection<ChannelItem>();
                if (selectedChannelIds != null)
                {
                    foreach (int channelId in selectedChannelIds)
                    {
                        ChannelItem channel = Channels.FirstOrDefault(x => x.ID == channelId);
                        if (channel != null)
                        {
                            SelectedChannels.Add(channel);
                        }
                    }
                }
                // Raised again after the new collection has been filled, so bindings that read
                // SelectedChannels on property change see the restored items.
                OnPropertyChanged(nameof(SelectedChannels));
            }
            catch (Exception ex)
            {
                // If fetching channels throws, CanLoadMessages stays false and later searches
                // return without querying.
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        void RefreshMessages()
        {
            // 刷新
            ChannelMessages = null;

            // Clears the displayed results at once, then runs the query on a background thread.
            ExecuteOnBackgroundThread(LoadMessagesAsync);
        }

        async void LoadMessagesAsync()
        {
            // A new search always starts from the first page.
            PageIndex = 0;
            await GetPagedData(PageIndex);
        }

        async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            // Loads the page the pager moved to, using the current filter and page size.
            await GetPagedData(args.NewPageIndex);

        }

        async Task GetPagedData(int pageIndex)
        {
            try
            {
                _log.Info("His  GetPagedData start");
                // The early return still runs finally, so IsBusy ends up false.
                if (!CanLoadMessages)
                {
                    return;
                }
                _log.Info("His  GetPagedData start info");

                IsBusy = true;

                // The query uses the current PageSize and a filter built from the selections as
                // they are at this moment.
                PaginationResponse = await _connectivityService.QueryMessage(PageSize, pageIndex, GetFilter());

                PageCount = PaginationResponse.PageCount;
                // The page index is taken from the response, so the pager follows whatever page
                // the service returned.
                PageIndex = PaginationResponse.PageIndex;
                ItemsCount = PaginationResponse.ItemsCount;

                _log.Info("His  GetPagedData end info ");
                // 补充容器的名称，目前只返回了容器ID
                var allChannels = await _connectivityService.GetAllChannels();
                // A fresh channel list is fetched for each page, and the page's items are copied
                // into a new collection that replaces ChannelMessages in one assignment.
                var result = new ObservableCollection<ChannelMessage>();
                foreach (var item in PaginationResponse.Data)
                {
                    // A message whose ChannelId matches no channel gets an empty name; for
                    // example, ChannelId 7 against channels 1 and 2 yields empty text.
                    item.ChannelName = allChannels.Where(c => c.ID == item.ChannelId)?.FirstOrDefault()?.Name ?? "";
                    result.Add(item);
                }

                ChannelMessages = result;

                _log.Info("His  GetPagedData end ");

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

        /// <summary>
        /// A null selection gives a null array and an empty one gives an empty array; job statuses
        /// are sent as their int values. UpdatedAt always stays an empty range, and ArrivedAt gets
        /// a bound only for each date that is set.
        /// </summary>
        ChannelMessageFilter GetFilter()
        {
            var filter = new ChannelMessageFilter()
            {
                ChannelIdArray = SelectedChannels?.Select(x => x.ID).ToArray(),
                JobStatusArray = SelectedJobStatus?.Select(x => (int)x).ToArray(),
                ArrivedAt = new TimeRange(),
                UpdatedAt = new TimeRange()
            };

            if (DateTimeStart != null)
            {
                filter.ArrivedAt.From = DateTimeStart;
            }
            if (DateTimeEnd != null)
            {
                filter.ArrivedAt.To = DateTimeEnd;
            }

            return filter;
        }

        bool CanResend()
        {
            return SelectedChannelMessage != null;
        }

        /// <summary>
        /// Resends the selected message's stored raw content and content type unchanged; the
        /// command is enabled only while a message is selected.
        /// </summary>
        async void ResendAsync()
        {
            await ResendChannelMessage(SelectedChannelMessage.RawMessage, SelectedChannelMessage.ContentType);
        }

        async void EditAndResendCallback(ChildWindowResult result)
        {
            // Only a confirmed window whose payload is a ChannelMessage triggers a resend;
            // cancelling or any other payload does nothing.
            if (result?.Result == true)
            {
                var msg = result.Payload as ChannelMessage;
                if (msg != null)
                {
                    await ResendChannelMessage(msg.RawMessage, msg.ContentType);
                }
            }
        }

        /// <summary>
        /// Builds a new message rather than reusing the selected one: ID and Attempts are zero,
        /// status starts at PreparingAndQueuing, both timestamps are the current UTC time, and
        /// IsResend is set. Channel, external ID and tag always come from SelectedChannelMessage,
        /// even on the edit path, where only the raw content and content type come from the edited
        /// payload.
        /// </summary>
        async Task ResendChannelMessage(string rawMessage, ContentTypes contentType)
        {
            try
            {
                var msg = new ChannelMessage
                {
                    ArrivedAt = DateTime.UtcNow,
                    Attempts = 0,
                    ChannelId = SelectedChannelMessage.ChannelId,
                    Error = null,
                    ExternalId = SelectedChannelMessage.ExternalId,
                    ID = 0,
                    IsSuccess = null,
                    RawMessage = rawMessage,
                    Status = JobStatus.PreparingAndQueuing,
                    StructMessage = null,
                    Tag = SelectedChannelMessage.Tag,
                    UpdatedAt = DateTime.UtcNow,
                    IsResend = true,
                    ContentType = contentType
                };

                // The original message's ID is passed alongside the new message; the boolean
                // result picks the notification text and the audit outcome.
                var result = await _connectivityService.Resend(SelectedChannelMessage.ID, msg);
                // Both outcomes use the Information notification type and differ only in their
                // message text.
                if (result)
                {
                    // 消息重发成功！
                    ShowNotification(NotificationType.Information, Resources.Message_MessageReisered, Resources.Message_MessageReiseredSuccess);
                }
                else
                {
                    // 消息重发失败！
                    ShowNotification(NotificationType.Information, Resources.Message_MessageReisered, Resources.Message_MessageReiseredFail);
                }

                // The audit entry records the channel ID, channel name, message ID and external ID
                // of the selected message.
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "消息管理",
                    Operate = $"消息重发,通道ID:{SelectedChannelMessage.ChannelId},通道名称:{SelectedChannelMessage.ChannelName},消息ID:{SelectedChannelMessage.ID},外部编号:{SelectedChannelMessage.ExternalId}",
                    Result = result ? "成功" : "失败"
                });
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
}
