/*
 * Drives a WPF page that lists connectivity channels and lets the user create, edit, clone,
 * delete, deploy, stop, import and export them through an IConnectivityService resolved from the
 * service container. Loading fetches all channels, attaches their statistics, then replaces the
 * Channels collection, and it runs when the view loads while connected, when the service connects
 * while the page is active, and whenever the page becomes active. Commands act on SelectedChannel,
 * patch the local collection from service results, and write audit entries through IUserManager
 * for deletes, status changes, clones, imports and exports. The selected channel's ID is pushed to
 * a separate log viewer view once that view has loaded. Deploying also writes a timestamped JSON
 * backup of all channels into a channelConfig folder under the client workspace.
 */
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    using Telvevan.Core;
    using Telvevan.Core.Connectivity;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FibroViewLite.Connectivity.View;
    using Telvevan.FSConnect.Localization;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;


    /// <summary>
    /// Implements the channel management view model behavior
    /// </summary>
    public class ConnectivityManagementViewModel : ViewModelBase
    {
        /// <summary>
        /// Every channel read and change in this view model goes through this service: listing,
        /// statistics, status updates, delete, clone, import and the full list used by export and
        /// backup.
        /// </summary>
        private IConnectivityService _connectivityService;
        private IUserManager _userManager;
        /// <summary>
        /// Replaced as a whole on each load and patched in place by the new, delete, deploy, stop,
        /// clone and edit paths, so bindings see both collection resets and item changes.
        /// </summary>
        private ObservableCollection<ChannelInstance> _channels;
        private ChannelInstance _selectedChannel;
        private ICommand _newChannelCommand, _deleteChannelCommand;
        private ICommand _deployChannelCommand, _stopChannelCommand;
        private ICommand _refreshStatisticsCommand;
        private ICommand _cloneChannelCommand;
        /// <summary>
        /// Kept as RelayCommand rather than ICommand because ExportCommand exposes the concrete
        /// type.
        /// </summary>
        private RelayCommand _exportCommand;
        private RelayCommand _editCommand;
        /// <summary>
        /// Holds the log viewer view resolved in OnViewLoaded; its DataContext is expected to be a
        /// ChannelLogViewerViewModel when the selected channel ID is pushed to it.
        /// </summary>
        private IView _logViewer;
        /// <summary>
        /// Re-entrancy guard for LoadAllChannelStatisticsAsync, so a refresh started while another
        /// statistics request is in flight returns at once instead of issuing a second request.
        /// </summary>
        private bool _isLoadingStatistics;
        private OpenFileCommand _importCommand;
        public ConnectivityManagementViewModel(IServiceContainer container,IUserManager userManager)
            : base(container)
        {
            // Fixed at 20 here; the setter is private, so nothing outside this class can change
            // it.
            this.PageSize = 20;
            // Services are resolved from the container here, so commands and loaders can use them
            // without checking for null later.
            this._connectivityService = container.Resolve<IConnectivityService>();
            this._configuration = container.Resolve<IConfiguration>();
            this._userManager = container.Resolve<IUserManager>();
        }
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The log viewer is resolved once per view load and its Loaded event is hooked,
            // because the channel ID can only be pushed to it after it has loaded.
            this.LogViewerView = this._container.Resolve<ChannelLogViewer>();
            this.LogViewerView.Loaded += this.LogViewerView_Loaded;
            // Channels are only fetched when a service connection already exists; otherwise
            // OnServiceConnected triggers the first load.
            if (this.IsConnected)
            {
                // Fire-and-forget load; Forget passes any fault to the log rather than leaving it
                // unobserved.
                LoadChannelsAsync().Forget(this._log);
            }
        }
        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            // Loads only when the page is active, so a reconnect while the user is elsewhere does
            // not refetch the list.
            if (this.IsActive)
            {
                LoadChannelsAsync().Forget(this._log);
            }
        }

        /// <summary>
        /// Covers the case where a channel was selected before the log viewer finished loading, in
        /// which the SelectedChannel setter skipped the push.
        /// </summary>
        private void LogViewerView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.SelectedChannel != null)
            {
                ((ChannelLogViewerViewModel)this._logViewer.DataContext)?.SetChannelId(this.SelectedChannel.ID);
            }
        }

        #region ViewModel props

        /// <summary>
        /// Bound list of channels; the setter raises a change notification so a whole new
        /// collection rebinds the view.
        /// </summary>
        public ObservableCollection<ChannelInstance> Channels
        {
            get
            {
                return this._channels;
            }
            set
            {
                this._channels = value;
                this.RaisePropertyChanged("Channels");
            }
        }

        /// <summary>
        /// Currently selected channel, used by the delete, deploy, stop, clone and edit paths and
        /// mirrored into the log viewer.
        /// </summary>
        public ChannelInstance SelectedChannel
        {
            get
            {
                return this._selectedChannel;
            }
            set
            {
                this._selectedChannel = value;
                // Setting null leaves the log viewer on the channel it last showed; only non-null
                // selections are pushed.
                if (this._selectedChannel != null)
                {
                    // If the log viewer is not loaded yet, the push is left to
                    // LogViewerView_Loaded, which reads SelectedChannel when the view appears.
                    if (this._logViewer?.IsLoaded ?? false)
                    {
                        ((ChannelLogViewerViewModel)this._logViewer.DataContext)?.SetChannelId(this._selectedChannel.ID);
                    }
                }
                this.RaisePropertyChanged("SelectedChannel");
            }
        }

        public int PageSize { get; private set; }

        /// <summary>
        /// Hooks that the owning view can assign; they are invoked on the UI thread at idle
        /// priority after the channel list or statistics change, and nothing is invoked if they are
        /// not set beyond what ExecuteOnUIThread does with null.
        /// </summary>
        public Action OnChannelListRefresh { get; internal set; }
        public Action OnChannelStatisticsRefresh { get; internal set; }

        #endregion

        /// <summary>
        /// Fetches every channel, attaches statistics to the fetched objects, then publishes them
        /// as a new collection, so the view gets channels with statistics already filled in.
        /// </summary>
        private async Task LoadChannelsAsync()
        {
            try
            {
                this.IsBusy = true;
                IEnumerable<ChannelInstance> channels = await this._connectivityService.GetAllChannels();
                // Awaited before Channels is replaced so the statistics land on the objects before
                // they are bound; if a statistics load is already running this returns immediately
                // and the new channels keep no statistics.
                await LoadAllChannelStatisticsAsync(channels);
                this.Channels = new ObservableCollection<ChannelInstance>(channels);
            }
            catch (Exception ex)
            {
				// Any failure leaves the previous Channels collection in place and only shows an
				// error notification.
				this.ShowErrorNotification(ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Matches statistics to channels by ChannelId; for example, channels with IDs 1 and 2 and
        /// statistics for ID 1 only end with channel 1 holding its statistic and channel 2 holding
        /// null.
        /// </summary>
        private async Task LoadAllChannelStatisticsAsync(IEnumerable<ChannelInstance> channels)
        {
            // This early return sits outside the try, so the finally that clears the flag does not
            // run and the in-flight load keeps its guard.
            if (this._isLoadingStatistics)
            {
                return;
            }
            try
            {
                // Null or empty input makes no service call; the flag is set only when a request
                // is really made.
                if (channels != null && channels.Count() > 0)
                {
                    this._isLoadingStatistics = true;
                    var statisticList = await _connectivityService.GetChannelStatistics();
                    // An empty or null statistics list leaves every channel's existing Statistic
                    // untouched and skips the refresh hook.
                    if (statisticList != null && statisticList.Count() > 0)
                    {
                        foreach (var channel in channels)
                        {
                            // FirstOrDefault picks the first match when the service returns
                            // duplicates for one channel, and null when it returns none.
                            channel.Statistic = statisticList.FirstOrDefault(s => s.ChannelId == channel.ID);
                        }
                        // Runs the statistics hook on the UI thread at idle priority so the view
                        // can redraw after all channels have been updated.
                        this.ExecuteOnUIThread(this.OnChannelStatisticsRefresh, DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            catch (Exception)
            {
                // Failures are reduced to a single localized message; the exception itself is not
                // shown.
                this.ShowMessage(Resources.Connectivity_LoadChannelStatError);
            }
            finally
            {
                // Always cleared, success or failure, so the next refresh can run.
                this._isLoadingStatistics = false;
            }
        }

        #region commands

        /// <summary>
        /// Built lazily on first access and reused; it opens the new-channel view as a modal child
        /// window sized 450 by 500.
        /// </summary>
        public ICommand NewChannelCommand
        {
            get
            {
                if (this._newChannelCommand == null)
                {
                    this._newChannelCommand = this._container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ConnectivityModuleNewChannelView",
                        Size = new Size(450, 500),
                        Title = Resources.Connectivity_NewChannel,
                        OpenModal = true,
                        CanClose = true,
                        Callback = (ChildWindowResult r) =>
                        {
                            // A confirmed result carrying a ChannelInstance is appended locally
                            // without a reload; any other outcome, including cancel, triggers a
                            // full reload so the list matches the service.
                            if (r.Result == true && r.Payload is ChannelInstance)
                            {
                                ChannelInstance channel = r.Payload as ChannelInstance;
                                this.Channels.Add(channel);
                                string message = string.Format(Resources.Connectivity_Format_NewChannelCreated, channel.Name);
                                this.ShowNotification(NotificationType.Information, string.Empty, message);
                            }
                            else
                            {
                                LoadChannelsAsync().Forget(this._log);
                            }
                        }
                    }));
                }
                return this._newChannelCommand;
            }
        }
        public ICommand DeleteChannelCommand
        {
            get
            {
                if (this._deleteChannelCommand == null)
                {
                    // CanExecute is tied to having a selection, so the command is disabled when
                    // nothing is selected.
                    this._deleteChannelCommand = new RelayCommand(this.DeleteChannel, this.IsDeleteChannelCommandEnabled);
                }
                return this._deleteChannelCommand;
            }
        }
        /// <summary>
        /// async void command handler, so every exception must be caught here; the catch turns them
        /// into an error notification.
        /// </summary>
        private async void DeleteChannel()
        {
            try
            {
                if(this.SelectedChannel!=null)
                {
                    string message = string.Format(Resources.Connectivity_Format_DeleteChannel, this.SelectedChannel.ID, this.SelectedChannel.Name);
                    string title = Resources.Connectivity_DeleteChannel;
                    // Nothing happens unless the user confirms with Ok; cancelling leaves IsBusy
                    // untouched.
                    MessageDialogResult result = this.ShowOkCancelDialog(message,title, MessageBoxImage.Exclamation);
                    if (result == MessageDialogResult.Ok)
                    {
                        this.IsBusy = true;

                        bool deleted = await _connectivityService.DeleteChannel(this.SelectedChannel.ID);
                        // The local list is only changed when the service reports success; a false
                        // result keeps the channel and shows a warning.
                        if (deleted)
                        {
                            this.Channels.Remove(this.SelectedChannel);
                            this.ShowNotification(NotificationType.Information, string.Empty, Resources.Connectivity_OperationSuccess);
                        }
                        else
                        {
                            this.ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                        }
                        // The audit entry is written for both outcomes, with the result text
                        // chosen from the deleted flag.
                        await _userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = string.Format("删除通道,通道ID:{0},通道名称:{1}", this.SelectedChannel?.ID, this.SelectedChannel?.Name), Result = deleted ? "成功" : "失败" });
                    }
                }
                else
                {
                    this.ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorNotification(ex);
            }
            finally
            {
                // IsBusy is cleared on the UI thread at idle priority, after pending UI work from
                // the delete has run.
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Enables delete for any selected channel, whatever its status.
        /// </summary>
        private bool IsDeleteChannelCommandEnabled()
        {
            return this.SelectedChannel != null;
        }
        public ICommand DeployChannelCommand
        {
            get
            {
                if (this._deployChannelCommand == null)
                {
                    // Enabled for any selected channel not already Activated; CanDeployChannel
                    // then rejects New and Deleted with a message, so for example a New channel
                    // enables the button but only shows a warning when clicked.
                    this._deployChannelCommand = new RelayCommand(this.DeployChannel, this.IsDeployChannelCommandEnabled);
                }
                return this._deployChannelCommand;
            }
        }
        public ICommand StopChannelCommand
        {
            get
            {
                if (this._stopChannelCommand == null)
                {
                    // Enabled only for an Activated channel; CanStopChannel runs its own status
                    // check when executed.
                    this._stopChannelCommand = new RelayCommand(this.StopChannel, this.IsStopChannelCommandEnabled);
                }
                return this._stopChannelCommand;
            }
        }

        public ICommand CloneChannelCommand
        {
            get
            {
                if (this._cloneChannelCommand == null)
                {
                    // The lambda wraps the Task-returning CloneChannel so RelayCommand can take
                    // it; exceptions are handled inside CloneChannel.
                    this._cloneChannelCommand = new RelayCommand(async () =>
                    {
                        await CloneChannel();
                    },
                    this.IsCloneChannelCommandEnabled);
                }
                return this._cloneChannelCommand;
            }
        }

        public ICommand RefreshStatisticsCommand
        {
            get
            {
                if (this._refreshStatisticsCommand == null)
                {
                    // Has no CanExecute predicate, so it is always enabled; with a null or empty
                    // Channels list the statistics loader returns without a request.
                    this._refreshStatisticsCommand = new RelayCommand(this.RefreshStatistics);
                }
                return this._refreshStatisticsCommand;
            }
        }
        /// <summary>
        /// Reuses the statistics loader on the current collection, so the shared guard stops a
        /// refresh while another statistics load is running.
        /// </summary>
        private async void RefreshStatistics()
        {
            await LoadAllChannelStatisticsAsync(this.Channels);
        }
        /// <summary>
        /// Bound slot for the log viewer view; set in OnViewLoaded each time the page view loads.
        /// </summary>
        public IView LogViewerView
        {
            get
            {
                return this._logViewer;
            }
            set
            {
                this._logViewer = value;
                this.RaisePropertyChanged("LogViewerView");
            }
        }

        /// <summary>
        /// Activates the selected channel, refetches it, replaces it in the list, then writes a
        /// JSON backup of all channels.
        /// </summary>
        private async void DeployChannel()
        {
            if (this.SelectedChannel != null)
            {
                // CanDeployChannel shows its own notification when it refuses, so no extra message
                // is needed here.
                if (this.CanDeployChannel())
                {
                    this.IsBusy = true;
                    try
                    {
                    ChannelStatus targetStatus = ChannelStatus.Activated;
                    // The service returns a success flag; both outcomes continue to the audit
                    // entry and the refetch below.
                    var result = await _connectivityService.UpdateChannelStatus(this.SelectedChannel.ID, targetStatus);
                    if (result)
                    {
                        string msg = string.Format(Resources.Connectivity_Format_ChannelIsDeployed, this.SelectedChannel.Name, targetStatus);
                        this.ShowNotification(NotificationType.Information, string.Empty, msg);
                    }
                    else
                    {
                        this.ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                    }
                    // Audit text records the channel's ID, name and the Activated status for both
                    // success and failure.
                    await _userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = string.Format("部署通道,通道ID:{0},通道名称:{1},通道状态:{2}", this.SelectedChannel.ID, this.SelectedChannel.Name, ChannelStatus.Activated.ToString()), Result = result ? "成功" : "失败" });
                    //刷新ChannelList
                    var newChannel = await _connectivityService.GetChannel(this.SelectedChannel.ID);
                    // The refetched channel replaces the old object at the same index, so the list
                    // keeps its order; if the selection is no longer in the list nothing is
                    // replaced.
                    var index = this.Channels?.IndexOf(this.SelectedChannel) ?? -1;
                    if (index >= 0)
                    {
                        this.Channels[index] = newChannel;
                        // Reassigning SelectedChannel points the selection at the new object and
                        // also pushes its ID to the log viewer.
                        this.SelectedChannel = newChannel;
                    }
                    // Lets the view refresh its list display after the item swap, on the UI thread
                    // at idle priority.
                    this.ExecuteOnUIThread(this.OnChannelListRefresh, DispatcherPriority.ApplicationIdle);
                    //添加新Task去备份通道数据
                    await Task.Run(async () =>
                      {
                          // The backup runs on a thread pool thread and is awaited, so IsBusy
                          // stays set until it has fetched and serialized the channels and queued
                          // the file write.
                          await DeployChannelExportChannel();
                      });
                    }
                    catch (Exception ex)
                    {
                        this.ShowErrorNotification(ex);
                    }
                    finally
                    {
                        this.IsBusy = false;
                    }
                }
            }
            else
            {
                this.ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
            }
        }

        /// <summary>
        /// Fetches all channels, serializes them to JSON on the calling thread, and hands the
        /// string to the UI thread to write into the workspace's channelConfig folder.
        /// </summary>
        private async Task DeployChannelExportChannel()
        {
            try
            {
                // The backup uses a fresh list from the service rather than the local collection,
                // so it reflects the state after the deploy.
                var allChannel = await _connectivityService.GetAllChannels();
                string msg = JsonConvert.SerializeObject(allChannel);
                // The JSON string is passed in as d, so the UI-thread callback does not need to
                // reach back into this method's locals.
                this.ExecuteOnUIThread((d) =>
                {
                    #region 备份通道历史记录

                    // 存储数据到新的通道配置文件
                    string name = "channels_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".channel";
                    //定义本地存储route
                    IClientWorkspace workspace = this._container.Resolve<IClientWorkspace>();
                    // The folder is under the client workspace root; it is created on first use
                    // and reused afterwards.
                    var route = System.IO.Path.Combine(workspace.Root.FullName, "channelConfig");
                    if (!Directory.Exists(route))
                    {
                        Directory.CreateDirectory(route);
                        _log.Info("DeployChannelExportChannel. Save channels config: Create " + route);
                    }
                    // 存储文件到本地
                    try
                    {
                        // The file name has one-second resolution, so two backups in the same
                        // second target the same file; OpenOrCreate with SetLength(0) then
                        // overwrites it.
                        using (FileStream fs = new FileStream(System.IO.Path.Combine(route, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            //因为是重新保存，所以令游标回到流的开头
                            fs.Seek(0, SeekOrigin.Begin);
                            //令文件长度为0，也就实现了重写保存
                            fs.SetLength(0);
                            // StreamWriter with Encoding.UTF8 writes the UTF-8 byte order mark at
                            // the start of the emptied file before the JSON.
                            using (var sw = new StreamWriter(fs, Encoding.UTF8))
                            {
                                sw.Write(d);
                            }
                        }
                        // The path shown to the user is built from Root.ToString(), while the
                        // write path used Root.FullName.
                        string folderPath = System.IO.Path.Combine(workspace?.Root.ToString(),"channelConfig");

                        // Clicking the message opens the backup folder through ClickAction.
                        this._messageService.ShowMessage("通道已自动备份：\r\n" + folderPath, () =>
                        {
                            ClickAction();
                        }, 2000, 80);
                        _log.Info("DeployChannelExportChannel.Save channels config successed");
                    }
                    catch (Exception ex)
                    {
                        // Write failures are shown and logged here on the UI thread; they do not
                        // reach the outer catch.
                        this._messageService.ShowExceptionMessage(ex);
                        _log.Error(ex);
                    }
                    #endregion

                }, msg, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // Covers failures from fetching or serializing the channels before the UI callback
                // is queued.
                this.ShowErrorNotification(ex);
            }
            finally
            {
                // Also clears the busy flag, so the page stops showing busy once the backup has
                // been handed to the UI thread.
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Hands the channelConfig folder path to Process.Start so the shell opens it.
        /// </summary>
        private void ClickAction()
        {
            // 使用资源管理器打开
            System.Diagnostics.Process.Start(
                System.IO.Path.Combine(this._container.Resolve<IClientWorkspace>().Root.ToString(), "channelConfig"));
        }

        /// <summary>
        /// Deactivates the selected channel, then refetches it and swaps it into the list,
        /// mirroring DeployChannel without the backup step.
        /// </summary>
        private async void StopChannel()
        {
            if (this.SelectedChannel != null)
            {
                // CanStopChannel shows its own notification when it refuses, so nothing more is
                // shown here.
                if (this.CanStopChannel())
                {
                    this.IsBusy = true;
                    // 通道的停止不是使通道失效，是使通道下线
                    ChannelStatus targetStatus = ChannelStatus.Deactivated;
                    // Stopping sets the channel to Deactivated, taking it offline rather than
                    // deleting it.
                    var result = await _connectivityService.UpdateChannelStatus(this.SelectedChannel.ID, targetStatus);
                    if (result)
                    {
                        string msg = string.Format(Resources.Connectivity_Format_ChannelIsDeployed, this.SelectedChannel.Name, targetStatus);
                        this.ShowNotification(NotificationType.Information, string.Empty, msg);
                    }
                    else
                    {
                        this.ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                    }
                    // Audit text records the channel's ID, name and target status for both
                    // outcomes.
                    await _userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = string.Format("停止通道,通道ID:{0},通道名称:{1},通道状态:{2}", this.SelectedChannel.ID, this.SelectedChannel.Name, targetStatus.ToString()), Result = result ? "成功" : "失败" });
                    var newChannel=await _connectivityService.GetChannel(this.SelectedChannel.ID);
                    // Same index swap as in DeployChannel, so list order is kept and the log
                    // viewer follows the new object.
                    var index = this.Channels?.IndexOf(this.SelectedChannel) ?? -1;
                    if (index >= 0)
                    {
                        this.Channels[index] = newChannel;
                        this.SelectedChannel = newChannel;
                    }
                    this.ExecuteOnUIThread(this.OnChannelListRefresh, DispatcherPriority.ApplicationIdle);
                    // IsBusy is cleared here directly, with no try/finally around the calls above.
                    this.IsBusy = false;
                }
            }
            else
            {
                this.ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
            }
        }
        /// <summary>
        /// Deploy is enabled for any selected channel that is not already Activated.
        /// </summary>
        private bool IsDeployChannelCommandEnabled()
        {
            return this.SelectedChannel != null && this.SelectedChannel.Status != ChannelStatus.Activated;
        }
        /// <summary>
        /// Stop is enabled only for a selected channel that is Activated.
        /// </summary>
        private bool IsStopChannelCommandEnabled()
        {
            return this.SelectedChannel != null && this.SelectedChannel.Status == ChannelStatus.Activated;
        }
        /// <summary>
        /// Clone is enabled for any selected channel.
        /// </summary>
        private bool IsCloneChannelCommandEnabled()
        {
            return this.SelectedChannel != null;
        }
        /// <summary>
        /// Decides whether the selected channel may be activated: Ready, Deactivated and Cloned
        /// pass; New, Activated and Deleted show a message and fail; any other status fails
        /// silently. Assumes SelectedChannel is not null, which both callers check first.
        /// </summary>
        private bool CanDeployChannel()
        {
            var status = this.SelectedChannel.Status;
            switch (status)
            {
                case ChannelStatus.New:
                    {
                        // New channels are refused with a warning naming Ready as the status they
                        // must reach first.
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Ready);
                        this.ShowNotification(NotificationType.Warning, string.Empty, tipsMessage);
                        return false;
                    }
                case ChannelStatus.Ready:
                case ChannelStatus.Deactivated:
                case ChannelStatus.Cloned:
                    return true;
                case ChannelStatus.Activated:
                    {
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Activated);
                        this.ShowNotification(NotificationType.Information, string.Empty, tipsMessage);
                        return false;
                    }
                case ChannelStatus.Deleted:
                    {
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deleted);
                        this.ShowNotification(NotificationType.Information, string.Empty, tipsMessage);
                        return false;
                    }
                default:
                    return false;
            }
        }
        /// <summary>
        /// Decides whether the selected channel may be deactivated: Activated and Cloned pass; New,
        /// Ready, Deleted and Deactivated show a message and fail; any other status fails silently.
        /// Assumes SelectedChannel is not null.
        /// </summary>
        private bool CanStopChannel()
        {
            var status = this.SelectedChannel.Status;
            switch (status)
            {

                case ChannelStatus.Activated:
                case ChannelStatus.Cloned:
                    return true;
                case ChannelStatus.New:
                    {
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Ready);
                        this.ShowNotification(NotificationType.Warning, string.Empty, tipsMessage);
                        return false;
                    }
                case ChannelStatus.Ready:
                    {
                        // A Ready channel has not been activated yet, so the message names
                        // Activated as the status it needs.
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Activated);
                        this.ShowNotification(NotificationType.Warning, string.Empty, tipsMessage);
                        return false;
                    }
                case ChannelStatus.Deleted:
                    {
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deleted);
                        this.ShowNotification(NotificationType.Information, string.Empty, tipsMessage);
                        return false;
                    }
                case ChannelStatus.Deactivated:
                    {
                        string tipsMessage = string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deactivated);
                        this.ShowNotification(NotificationType.Information, string.Empty, tipsMessage);
                        return false;
                    }
                default:
                    return false;
            }
        }
        #endregion

        /// <summary>
        /// Reloads the list each time the page becomes active.
        /// </summary>
        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            if (isActive)
            {
                // Starts the load on a thread pool thread without awaiting it, so errors are
                // handled only inside LoadChannelsAsync.
                Task.Factory.StartNew(this.LoadChannelsAsync);
            }
        }

        #region export command
        public RelayCommand ExportCommand
        {
            get
            {
                if (this._exportCommand == null)
                {
                    // Enabled only while the local list has at least one channel, though the
                    // exported data comes from a fresh service fetch.
                    this._exportCommand = new RelayCommand(this.Export, this.CanExport, false);
                }

                return this._exportCommand;
            }
        }

        private bool CanExport()
        {
            return this.Channels != null && this.Channels.Count > 0;
        }

        /// <summary>
        /// Fetches every channel from the service, serializes them to JSON and, on the UI thread,
        /// asks the user where to save the file.
        /// </summary>
        private async void Export()
        {
            this.IsBusy = true;
            try
            {
                var allChannel = await _connectivityService.GetAllChannels();
                string msg = JsonConvert.SerializeObject(allChannel);

                // The JSON is passed to the UI callback as d; a cancelled save dialog writes
                // nothing and records no audit entry.
                this.ExecuteOnUIThread((d) =>
                {
                    Stream fileStream = null;
                    var save = new System.Windows.Forms.SaveFileDialog();
                    // Default file name carries a timestamp to the second and a .channel
                    // extension, matching the filter used by ImportCommand.
                    save.FileName = "channels_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".channel";
                    save.InitialDirectory = "C:\\";
                    if (save.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            // Encoding.GetBytes adds no byte order mark, so the three standard
                            // UTF-8 mark bytes are written by hand before the content.
                            if ((fileStream = save.OpenFile()) != null)
                            {
                                var content = Encoding.UTF8.GetBytes(d);
                                fileStream.WriteByte(0xef);
                                fileStream.WriteByte(0xbb);
                                fileStream.WriteByte(0xbf);
                                fileStream.Write(content, 0, content.Length);
                                fileStream.Close();
                            }
                            //操作记录备份通道配置写入操作记录
                            Task.Run(async () =>
                            {
                                await this._userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = string.Format("批量导出通道,成功导出{0}条通道记录", allChannel.Count()), Result = "成功" });
                            });
                            this._messageService.ShowMessage(Resources.Message_Export_Succeed, 2000, 80);
                        }
                        catch (Exception ex)
                        {
                            // A write failure is audited with the exception message, also
                            // fire-and-forget, then shown and logged.
                            Task.Run(async () =>
                            {
                                await this._userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = "导出通道失败,失败信息:" + ex.Message, Result = "失败" });
                            });
                            this._messageService.ShowExceptionMessage(ex);
                            _log.Error(ex);
                        }
                    }
                }, msg, DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                // Covers failures in fetching or serializing the channels; dialog and write
                // failures are handled inside the callback.
                this.ShowErrorNotification(ex);
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        #endregion

        #region import command
        public OpenFileCommand ImportCommand
        {
            get
            {
                if (this._importCommand == null)
                {
                    // Opens a file dialog filtered to .channel files and calls Import with the
                    // dialog result and chosen path.
                    this._importCommand = new OpenFileCommand(this.Import, "VelmeTec Connect Channels(*.channel)|*.channel");
                }

                return this._importCommand;
            }
        }

        /// <summary>
        /// Reads a .channel file as JSON, sends the channels to the service and reloads the list on
        /// success.
        /// </summary>
        private async void Import(bool? result, string filePath)
        {
            // Only a confirmed dialog proceeds; cancel or close does nothing.
            if (result == true)
            {
                try
                {
                    this.IsBusy = true;
                    this.BusyContent = Resources.ImportingChannel;
                    // The whole file is read into memory and deserialized as a list of
                    // ChannelInstance objects, the same shape Export writes.
                    string json = File.ReadAllText(filePath);
                    var channels = JsonConvert.DeserializeObject<IEnumerable<ChannelInstance>>(json);
                    bool imported = await this._connectivityService.Import(channels);
                    if (imported)
                    {
                        // The count shown and audited is the number of channels in the file, not a
                        // count returned by the service.
                        int insertCount = channels.Count();
                        this.ShowNotification(NotificationType.Information, string.Format(Resources.ImportChannelSuccess, insertCount), null);
                        // A full reload picks up the channels as stored by the service, with their
                        // statistics.
                        await this.LoadChannelsAsync();
                    }
                    else
                    {
                        this.ShowNotification(NotificationType.Error, Resources.ImportChannelFailed, null);
                    }
                    // The audit records the channel count on success and 0 on failure.
                    await this._userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = string.Format("导入通道,成功导入{0}条通道记录", imported ? channels.Count() : 0), Result = imported ? "成功" : "失败" });
                }
                catch (Exception ex)
                {
                    // Read, parse and service failures are audited with the exception message
                    // before the error is shown.
                    await this._userManager.CreateAuditLog(new AuditLog { Place = "通道管理", Operate = "导入通道失败,失败信息:" + ex.Message, Result = "失败" });
                    this.ShowErrorNotification(ex);
                }
                finally
                {
                    this.IsBusy = false;
                }
            }
        }
        #endregion

        #region EditCommand
        public RelayCommand EditCommand
        {
            get
            {
                if (this._editCommand == null)
                {

                    // Built lazily and reused: a full-screen modal editor that cannot be closed
                    // through the window frame, reporting back through EditChannelCallback.
                    this._editCommand = this._container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        FullScreen = true,
                        View = "ConnectivityModuleChannelEditorView",
                        Size = new Size(1360, 720),
                        Title = "Channel Editor",
                        OpenModal = true,
                        CanClose = false,
                        CanExecute = null,
                        Callback = this.EditChannelCallback,
                        HiddenHeader = true,
                        CanMaximize = true,
                        Margin = new Thickness(40)
                    }));
                }
                return this._editCommand;
            }
        }

        /// <summary>
        /// Applies the editor's outcome to the local list: Delete removes the returned channel, New
        /// appends it, Update reloads everything; other modes change nothing.
        /// </summary>
        private void EditChannelCallback(ChildWindowResult result)
        {
            // A missing result, a missing payload or a payload of another type leaves the list
            // untouched.
            if (result == null || result.Payload == null || !(result.Payload is ChannelEditorViewModel.ChannelEditResult))
            {
                // The dialog has been closed with result as None
                return;
            }
            var editResult = result.Payload as ChannelEditorViewModel.ChannelEditResult;
            switch (editResult.Mode)
            {
                case ChannelEditorViewModel.ChannelEditMode.Delete:
                    // Remove matches by the collection's equality check, so only a channel equal
                    // to one already in the list is removed.
                    this.Channels.Remove(editResult.Channel);
                    break;
                case ChannelEditorViewModel.ChannelEditMode.New:
                    this.Channels.Add(editResult.Channel);
                    break;
                case ChannelEditorViewModel.ChannelEditMode.Update:
                    // Update reloads the full list at UI idle priority instead of patching one
                    // item.
                    this.ExecuteOnUIThread(() =>
                    {
                        this.LoadChannelsAsync();
                    }, DispatcherPriority.ApplicationIdle);
                    break;
                default:
                    break;
            }

        }
        #endregion

        #region clone
        /// <summary>
        /// Asks the service to clone the selected channel, adds and selects the clone, then opens
        /// the editor on it.
        /// </summary>
        private async Task CloneChannel()
        {
            try
            {
                IsBusy = true;
                BusyContent = Resources.CloneChannel;
                var cloned = await _connectivityService.Clone(this.SelectedChannel);
                // The audit entry starts as a failure record and is rewritten only when a clone
                // comes back, so a null result is audited as a failure.
                var auditLog = new AuditLog { Place = "通道管理", Operate = $"以此通道(ID:{this.SelectedChannel.ID},名称:{this.SelectedChannel.Name})为模板创建通道失败", Result = "失败" };
                if (cloned != null)
                {
                    Channels.Add(cloned);
                    // Selecting the clone before opening the editor also points the log viewer at
                    // it.
                    this.SelectedChannel = cloned;
                    this.EditCommand.Execute(cloned);
                    // By this point SelectedChannel is the clone, so the ID and name in the
                    // success text are the clone's own.
                    auditLog.Operate= $"以此通道(ID:{this.SelectedChannel.ID},名称:{this.SelectedChannel.Name})为模板创建通道成功,新的通道ID:{cloned.ID}";
                    auditLog.Result= "成功";
                }
                else
                {
                    this.ShowNotification(NotificationType.Error, Resources.CloneChannelFailed, null);
                }
                // Written for both outcomes; an exception thrown earlier skips it and only shows
                // an error.
                await this._userManager.CreateAuditLog(auditLog);
            }
            catch (Exception ex)
            {
                this.ShowErrorNotification(ex);
            }
            finally
            {
                // Cleared whether the clone succeeded, failed or threw.
                IsBusy = false;
            }
        }
        #endregion
    }
}
