/*
 * Edits one connectivity channel inside a popup. The view model holds the selected ChannelInstance
 * and keeps one settings editor for the inbound side and one for the outbound side, each chosen by
 * that side's method. It also runs channel-level actions: toggling flags, deploying, stopping,
 * deleting and exporting. Assigning SelectedChannel sets both methods, and each method setter
 * resolves a fresh editor from the container and loads the saved content; the setter then sends
 * the channel ID to the debug and log views and starts a statistics refresh. Editor saves return
 * through OnSaved handlers, which call the connectivity service and copy the saved values onto
 * SelectedChannel. Flag changes, saves, deploy, stop, delete and export write audit log entries,
 * and closing hands a ChannelEditResult back to the view container.
 */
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
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    /// <summary>
    /// Popup view model. OnSetpayload is the only path shown that loads a channel, and it ignores
    /// any payload that is not a ChannelInstance.
    /// </summary>
    public class ChannelEditorViewModel : PopupViewModel
    {
        #region Variable

        /// <summary>
        /// Carries every read and write of channel data used here: flags, inbound and outbound
        /// settings, status, statistics, export data and delete.
        /// </summary>
        IConnectivityService _connectivityService;
        /// <summary>
        /// Used only to write audit log entries after each channel action.
        /// </summary>
        IUserManager _userManager;

        /// <summary>
        /// The channel being edited. Most members dereference it directly, so commands and toggles
        /// assume a channel has already arrived through the payload.
        /// </summary>
        ChannelInstance _selectedChannel;
        /// <summary>
        /// Enum choice lists, built on first read and then cached.
        /// </summary>
        IEnumerable<EnumMemberViewModel> _availableInBoundMethods;
        IEnumerable<EnumMemberViewModel> _availableOutBoundMethods;
        /// <summary>
        /// Resolved in OnViewLoaded. It stays null before then, and the null-tolerant checks in
        /// SettingLogView and SettingDebugView rely on that.
        /// </summary>
        IView _logViewer;

        IView _debugView;

        /// <summary>
        /// Current editor for each side. It is replaced whenever the matching method is set, and it
        /// is null for method values that have no case.
        /// </summary>
        IEditorView _inBoundEditorView;
        IEditorView _outBoundEditorView;
        /// <summary>
        /// Method and delay as shown in the UI. They reach the channel's InBound or OutBound only
        /// when that side's editor raises OnSaved and the service accepts the save.
        /// </summary>
        InBoundMethod _inBoundMethod;
        OutBoundMethod _outBoundMethod;
        int? _inBoundExecutionDelay;
        int? _outBoundExecutionDelay;
        string _inBoundMethodTips;
        string _outBoundMethodTips;

        ICommand _editChannelCommand;
        ICommand _deleteChannelCommand;
        ICommand _deployChannelCommand;
        ICommand _stopChannelCommand;
        ICommand _exportCommand;

        /// <summary>
        /// Created on first read of RefreshStatisticsCommand.
        /// </summary>
        RelayCommand _refreshStatisticsCommand;

        ObservableCollection<ChannelStatistic> _statistics;
        /// <summary>
        /// Backing values for the two toggles. The SelectedChannel setter writes these fields
        /// directly, so loading a channel does not fire the service updates in the property
        /// setters.
        /// </summary>
        bool _supportPatientSearch;
        bool _enableDetailedLog;
        /// <summary>
        /// True while a statistics request is in flight. A refresh started meanwhile returns at
        /// once instead of queuing behind it.
        /// </summary>
        bool _isLoadingStatistics;
        #endregion

        #region Initialize

        /// <summary>
        /// Resolves both services from the container. CloseCommand is built here, while the other
        /// commands are created on first read of their properties.
        /// </summary>
        public ChannelEditorViewModel(IServiceContainer container) : base(container)
        {
            _connectivityService = container.Resolve<IConnectivityService>();
            _userManager = container.Resolve<IUserManager>();

            CloseCommand = new RelayCommand(Close);
        }

        /// <summary>
        /// Routing the payload through the SelectedChannel setter loads the editors, the view IDs,
        /// the toggles and the statistics for the new channel.
        /// </summary>
        protected override void OnSetpayload(object payload)
        {
            if (payload != null && payload is ChannelInstance)
            {
                SelectedChannel = payload as ChannelInstance;
                RaisePropertyChanged("ChannelTitle");
                RaisePropertyChanged("Error");
            }
        }

        /// <summary>
        /// Bound toggle. The setter only acts on a real change, so assigning the same value again
        /// does nothing.
        /// </summary>
        public bool SupportPatientSearch
        {
            get
            {
                return _supportPatientSearch;
            }

            set
            {
                if (_supportPatientSearch != value)
                {
                    _supportPatientSearch = value;
                    // The returned task is not awaited, so the change notification fires before
                    // the service call finishes. Errors are handled inside
                    // UpdateSupportPatientSearch itself.
                    UpdateSupportPatientSearch(_supportPatientSearch);
                    RaisePropertyChanged("SupportPatientSearch");
                }
            }
        }

        public bool EnableDetailedLog
        {
            get
            {
                return _enableDetailedLog;
            }
            set
            {
                if (_enableDetailedLog != value)
                {
                    _enableDetailedLog = value;
                    // Same fire-and-forget update as SupportPatientSearch. UpdateEnableDetailedLog
                    // catches its own exceptions.
                    UpdateEnableDetailedLog(_enableDetailedLog);
                    RaisePropertyChanged("EnableDetailedLog");
                }
            }
        }

        /// <summary>
        /// Persists the flag, writes a success audit entry, and only then copies the value onto
        /// SelectedChannel. If any step throws, it writes a failure audit entry with the exception
        /// message and shows an error notification.
        /// </summary>
        private async Task UpdateSupportPatientSearch(bool supportPatientSearch)
        {
            try
            {
                //当更新失败重新刷新控件是检验前后值否一致
                if(supportPatientSearch == SelectedChannel.SupportPatientSearch)
                {
                    return;
                }
                IsBusy = true;
                // Sends the new flag value to the connectivity service for the selected channel.
                await _connectivityService.UpdateChannelSupportpatientsearch(SelectedChannel.ID, supportPatientSearch);
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"设备上搜索时执行开关更改,通道ID:{SelectedChannel.ID},更新后状态:{supportPatientSearch.ToString()}",
                    Result = "成功"
                });
                // Updated last, so after a throw the channel still holds the stored value. The
                // next toggle compares against that stored value.
                SelectedChannel.SupportPatientSearch = supportPatientSearch;
            }
            catch (Exception ex)
            {
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate =  $"设备上搜索时执行开关更改失败,通道ID:{SelectedChannel.ID},失败信息:{ex.Message }",
                    Result = "失败"
                });
                ShowErrorNotification(ex);
            }
            finally
            {
                // The finally block also runs on the early return, where IsBusy was never raised.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same flow as UpdateSupportPatientSearch, except that the channel is updated right after
        /// the service call. A throw from the success audit write therefore leaves the channel
        /// already holding the new value.
        /// </summary>
        private async Task UpdateEnableDetailedLog(bool enableDetailedLog)
        {
            try
            {
                //当更新失败重新刷新控件是检验前后值否一致
                if (enableDetailedLog == SelectedChannel.EnableDetailLog)
                {
                    return;
                }
                IsBusy = true;
                await _connectivityService.UpdateChannelEnableDetailLog(SelectedChannel.ID, enableDetailedLog);
                // Written before the audit call, unlike the patient-search toggle.
                SelectedChannel.EnableDetailLog = enableDetailedLog;
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"开启详细日志开关更改,通道ID:{SelectedChannel.ID},更新后状态:{enableDetailedLog.ToString()}",
                    Result = "成功"
                });
            }
            catch (Exception ex)
            {
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"开启详细日志开关更改,通道ID:{SelectedChannel.ID},失败信息:{ex.Message }",
                    Result = "失败"
                });
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Assigning a channel resets everything derived from it: both methods, their editors, the
        /// delays, the view IDs, the toggles and the statistics.
        /// </summary>
        public ChannelInstance SelectedChannel 
        {
            get { return _selectedChannel; }
            set 
            { 
                // Assigned first because the method setters below rebuild the editors from this
                // channel's InBound and OutBound content.
                _selectedChannel = value;
                // These go through the property setters. Each one is refused with a warning while
                // the current editor is dirty; otherwise it rebuilds the editor even when the
                // method is unchanged. A null InBound or OutBound maps to None, which gets a blank
                // editor that reads no content.
                InBoundMethod = value?.InBound == null ? InBoundMethod.None : value.InBound.Type;
                OutBoundMethod = value?.OutBound == null ?  OutBoundMethod.None : value.OutBound.Type;
                // Delays are set after the editors are built. A missing side or a missing delay
                // both give null.
                InBoundExecutionDelay = value?.InBound?.ExecutionDelay;
                OutBoundExecutionDelay = value?.OutBound?.ExecutionDelay;

                // Each call reaches its view only if the view is already loaded; a view that is
                // not loaded yet gets the ID from its Loaded handler.
                SettingDebugView();

                SettingLogView();
                _supportPatientSearch = _selectedChannel.SupportPatientSearch;
                _enableDetailedLog = _selectedChannel.EnableDetailLog;
                //刷新统计
                RefreshStatisticsCommand?.Execute(null);

                // ChannelTitle and Error have no setters and depend on the channel, so they are
                // refreshed here by name.
                RaisePropertyChanged("SelectedChannel");
                RaisePropertyChanged("SupportPatientSearch");
                RaisePropertyChanged("EnableDetailedLog");
                RaisePropertyChanged("ChannelTitle");
                RaisePropertyChanged("Error");
            }
        }

        // The payload sets the channel before OnViewLoaded creates the debug and log views; their
        // Loaded handlers send the channel ID then.
        private void SettingDebugView()
        {
            // The IsLoaded == true test also rejects a null view. The cast assumes the resolved
            // view's DataContext is a DebugViewModel.
            if (_selectedChannel != null && _debugView?.IsLoaded == true)
            {
                ((DebugViewModel)_debugView.DataContext)?.SetChannelId(_selectedChannel.ID);
            }
        }

        /// <summary>
        /// Counterpart of SettingDebugView for the log view, with the same loaded check and a cast
        /// to ChannelLogViewerViewModel.
        /// </summary>
        private void SettingLogView()
        {
            if (_selectedChannel != null && _logViewer?.IsLoaded == true)
            {
                ((ChannelLogViewerViewModel)_logViewer.DataContext)?.SetChannelId(_selectedChannel.ID);
            }
        }

        /// <summary>
        /// Header text built as "Name - Description" and capped in length, or empty when no channel
        /// is set.
        /// </summary>
        public string ChannelTitle
        {
            get
            {
                if (SelectedChannel == null)
                {
                    return string.Empty;
                }

                string title = SelectedChannel.Name + " - " + SelectedChannel.Description;

                // Example: name "Lab" with a 70-character description gives 76 characters. That is
                // cut to the first 64 plus "...", 67 characters in all; a title of 64 or fewer
                // characters is kept whole.
                title = (title.Length > 64) ? title.Substring(0, 64) + "..." : title;

                return title;
            }
        }

        /// <summary>
        /// Reads through to the channel's Error text, and is null when no channel is set.
        /// </summary>
        public string Error
        {
            get
            {
                return SelectedChannel?.Error;
            }
        }

        /// <summary>
        /// The whole collection is replaced on each load, so this setter's notification is what
        /// makes the UI rebind.
        /// </summary>
        public ObservableCollection<ChannelStatistic> Statistics
        {
            get
            {
                return _statistics;
            }
            set
            {
                _statistics = value;
                RaisePropertyChanged("Statistics");
            }
        }

        /// <summary>
        /// Created on first read, so the null-conditional call in the SelectedChannel setter always
        /// finds a command.
        /// </summary>
        public RelayCommand RefreshStatisticsCommand
        {
            get
            {
                return _refreshStatisticsCommand ?? (_refreshStatisticsCommand = new RelayCommand(RefreshStatistics));
            }
        }

        /// <summary>
        /// A void wrapper so the load can be passed to RelayCommand as a plain action. Exceptions
        /// are already caught inside LoadChannelStatisticsAsync.
        /// </summary>
        private async void RefreshStatistics()
        {
            await LoadChannelStatisticsAsync();
        }

        /// <summary>
        /// Fetches statistics for SelectedChannel and exposes them as a one-row collection for the
        /// grid.
        /// </summary>
        private async Task LoadChannelStatisticsAsync()
        {
            if (_isLoadingStatistics)
            {
                return;
            }

            try
            {
                _isLoadingStatistics = true;
                // Calls the service with the ID of the channel held here.
                ChannelStatistic channelStatistic = await _connectivityService.GetChannelStatistic(SelectedChannel.ID);
                // The row's status comes from the channel held here, overwriting whatever the
                // statistics response carried.
                channelStatistic.Status = SelectedChannel.Status;
                Statistics = new ObservableCollection<ChannelStatistic> { channelStatistic };
            }
            catch (Exception)
            {
                // Any failure, including a null response throwing on the line above, ends in one
                // localized message; the previous Statistics stay in place.
                ShowMessage(Resources.Connectivity_LoadChannelStatError);
            }
            finally
            {
                // Cleared on every path so that a later refresh can run.
                _isLoadingStatistics = false;
            }
        }

        /// <summary>
        /// A missing editor counts as clean. CheckDirty returns this value when the popup is closed
        /// in Update mode.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return (InBoundEditorView?.IsDirty ?? false) ||
                       (OutBoundEditorView?.IsDirty ?? false);
            }
        }

        /// <summary>
        /// Views are resolved each time the popup view loads, and their Loaded events are hooked
        /// because SettingDebugView and SettingLogView skip views that are not loaded yet.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            LogViewerView = _container.Resolve<ChannelLogViewer>();
            LogViewerView.Loaded += LogViewerView_Loaded;

            DebugView = _container.Resolve<DebugView>();
            DebugView.Loaded += DebugView_Loaded;
        }

        /// <summary>
        /// Reads the DataContext from the _logViewer field rather than from sender; that field
        /// holds the view OnViewLoaded subscribed to.
        /// </summary>
        private void LogViewerView_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectedChannel != null)
            {
                ((ChannelLogViewerViewModel)_logViewer.DataContext)?.SetChannelId(SelectedChannel.ID);
            }
        }

        /// <summary>
        /// Debug-view counterpart of LogViewerView_Loaded, sending the current channel ID once the
        /// view has loaded.
        /// </summary>
        private void DebugView_Loaded(object sender, RoutedEventArgs e)
        {
            if (SelectedChannel != null)
            {
                ((DebugViewModel)this._debugView.DataContext)?.SetChannelId(_selectedChannel.ID);
            }
        }

        /// <summary>
        /// Built once from the InBoundMethod enum through the Telerik enum data source, then
        /// reused.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableInBoundMethods
        {
            get
            {
                return _availableInBoundMethods ?? (_availableInBoundMethods = TelerikEnumDataSource
                                         .FromTypeBrowsable<InBoundMethod>());
            }
        }

        /// <summary>
        /// A set is refused with a warning while the current inbound editor has unsaved changes. In
        /// that case the field keeps the old method and no notification is raised.
        /// </summary>
        public InBoundMethod InBoundMethod
        {
            get
            {
                return _inBoundMethod;
            }
            set
            {
                if (CheckBeforeInBoundMethodChanges())
                {
                    _inBoundMethod = value;
                    RaisePropertyChanged("InBoundMethod");
                    // Runs after the change notification, so the new editor replaces the old one
                    // once the new method is already shown.
                    AfterInBoundMethodChanged();
                }
            }
        }

        /// <summary>
        /// Kept only in the view model until an inbound save puts it into the InBoundSetting and
        /// onto the channel.
        /// </summary>
        public int? InBoundExecutionDelay
        {
            get
            {
                return _inBoundExecutionDelay;
            }
            set
            {
                _inBoundExecutionDelay = value;
                RaisePropertyChanged("InBoundExecutionDelay");
            }
        }

        public string InBoundMethodTips
        {
            get
            {
                return _inBoundMethodTips;
            }
            set
            {
                _inBoundMethodTips = value;
                RaisePropertyChanged("InBoundMethodTips");
            }
        }

        /// <summary>
        /// Host for the current inbound editor. Each assignment raises a change notification so
        /// that the UI shows the new editor.
        /// </summary>
        public IEditorView InBoundEditorView
        {
            get
            {
                return _inBoundEditorView;
            }
            set
            {
                _inBoundEditorView = value;
                RaisePropertyChanged("InBoundEditorView");
            }
        }

        /// <summary>
        /// Raised by the inbound editor with its saved text. It sends an InBoundSetting to the
        /// service, updates the local channel on success, notifies the user and writes an audit
        /// entry either way.
        /// </summary>
        private async void InBoundEditorView_OnSaved(object sender, string newContent)
        {
            IsBusy = true;
            // The ID is captured before the await, and the audit entry reuses it.
            int channelId = SelectedChannel.ID;
            int inBoundId = SelectedChannel.InBoundId;
            // Combines the method and delay currently shown in the view model with the text the
            // editor just saved.
            InBoundSetting setting = new InBoundSetting
            {
                ID = inBoundId,
                Type = InBoundMethod,
                ExecutionDelay = InBoundExecutionDelay,
                Content = newContent
            };
            // The service reports the outcome as a bool rather than by throwing.
            bool result = await _connectivityService.UpdateInBound(channelId, inBoundId, setting);

            if (result)
            {
                // Only a successful save updates the local channel and resets the editor's content
                // to the saved text, which lets the editor match what is stored.
                SelectedChannel.InBound.Content = newContent;
                SelectedChannel.InBound.Type = InBoundMethod;
                SelectedChannel.InBound.ExecutionDelay = InBoundExecutionDelay;
                InBoundEditorView.ContentString = newContent;
                string message = string.Format(Resources.Connectivity_SaveInOutBoundSettingSuccess, Resources.Connectivity_InBoundSetting);
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Info, message);
                // Activated channels get a second notice about the changed setting.
                if (SelectedChannel.Status == ChannelStatus.Activated)
                {
                    ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Info, Resources.Connectivity_SettingChangedNotification);
                }
            }
            else
            {
                string message = string.Format(Resources.Connectivity_SaveInOutBoundSettingFailed, Resources.Connectivity_InBoundSetting);
                ShowNotification(NotificationType.Error, Resources.Connectivity_MsgType_Error, message);
            }
            // Written for both outcomes, with the result text chosen from the flag.
            await _userManager.CreateAuditLog(new AuditLog
            {
                Place = "通道管理",
                Operate = $"通道入站信息更改,通道ID:{channelId},通道名称:{SelectedChannel.Name},入站方式:{InBoundMethod}",
                Result = result ? "成功" : "失败"
            });
            IsBusy = false;
        }

        /// <summary>
        /// Returns false and warns when the inbound editor has unsaved edits. A missing editor
        /// counts as clean.
        /// </summary>
        private bool CheckBeforeInBoundMethodChanges()
        {
            if (InBoundEditorView?.IsDirty ?? false)
            {
                string message = string.Format(Resources.Connectivity_InOutBoundSettingNotSaved, Resources.Connectivity_InBoundSetting);
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, message);
                return false;
            }
            return true;
        }

        private void AfterInBoundMethodChanged()
        {
            // Each case resolves a new editor instance, hooks its OnSaved to
            // InBoundEditorView_OnSaved and loads SelectedChannel.InBound.Content, so a non-None
            // method needs a channel with an InBound object.
            switch (InBoundMethod)
            {
                case InBoundMethod.Dbdump:
                    InBoundEditorView = _container.Resolve<DbConnectionEditorView>();
                    // DbConnectionEditorView also serves the outbound Dbedit method, so the
                    // inbound use is flagged here.
                    InBoundEditorView.IsInbound = true;
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.HttpSetting:
                    InBoundEditorView = _container.Resolve<HttpSettingEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                // Both subscriber kinds share the folder pickup editor.
                case InBoundMethod.HL7fileSubscriber:
                case InBoundMethod.ESCloudAccessSubscriber:
                    InBoundEditorView = _container.Resolve<FolderPickupEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.IbmMqSubscriber:
                    InBoundEditorView = _container.Resolve<IbmMqSubscriberEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.IbmMqSubscriberNew:
                    InBoundEditorView = _container.Resolve<IbmMqConnectionNewEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                // None gets a blank editor with no content, so it works even when the channel has
                // no InBound object.
                case InBoundMethod.None:
                    InBoundEditorView = _container.Resolve<BlankEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    break;
                case InBoundMethod.ESCloudCommandListerSetting:
                    InBoundEditorView = _container.Resolve<FsConnectCommandListenerSettingView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.DICOMSubscriber:
                    InBoundEditorView = _container.Resolve<DicomSettingEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.WebApiSubscriber:
                    InBoundEditorView = _container.Resolve<HttpInboundSettingEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.MLLPConnectionListenerSetting:
                    InBoundEditorView = _container.Resolve<MLLPConnectionListenerSettingView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                case InBoundMethod.ESCloudErichWorklistSubscriber:
                    InBoundEditorView = _container.Resolve<ESCloudWorklistListenerSettingEditorView>();
                    InBoundEditorView.OnSaved += InBoundEditorView_OnSaved;
                    InBoundEditorView.ContentString = SelectedChannel.InBound.Content;
                    break;
                // Any other value leaves no editor, which IsDirty and the method-change check
                // treat as clean.
                default:
                    InBoundEditorView = null;
                    break;
            }
        }

        /// <summary>
        /// Built once from the OutBoundMethod enum and cached.
        /// </summary>
        public IEnumerable<EnumMemberViewModel> AvailableOutBoundMethods
        {
            get
            {
                return _availableOutBoundMethods ?? (_availableOutBoundMethods = TelerikEnumDataSource
                    .FromTypeBrowsable<OutBoundMethod>());
            }
        }

        /// <summary>
        /// Same guard as InBoundMethod, using the outbound editor's dirty state.
        /// </summary>
        public OutBoundMethod OutBoundMethod
        {
            get
            {
                return _outBoundMethod;
            }
            set
            {
                if (CheckBeforeOutBoundMethodChanges())
                {
                    _outBoundMethod = value;
                    RaisePropertyChanged("OutBoundMethod");
                    AfterOutBoundMethodChanged();
                }
            }
        }

        /// <summary>
        /// Kept only in the view model until an outbound save writes it into the OutBoundSetting
        /// and onto the channel.
        /// </summary>
        public int? OutBoundExecutionDelay
        {
            get
            {
                return _outBoundExecutionDelay;
            }
            set
            {
                _outBoundExecutionDelay = value;
                RaisePropertyChanged("OutBoundExecutionDelay");
            }
        }

        public string OutBoundMethodTips
        {
            get
            {
                return _outBoundMethodTips;
            }
            set
            {
                _outBoundMethodTips = value;
                RaisePropertyChanged("OutBoundMethodTips");
            }
        }

        /// <summary>
        /// Host for the current outbound editor. Each assignment raises a notification so that the
        /// UI swaps the editor.
        /// </summary>
        public IEditorView OutBoundEditorView
        {
            get
            {
                return _outBoundEditorView;
            }
            set
            {
                _outBoundEditorView = value;
                RaisePropertyChanged("OutBoundEditorView");
            }
        }

        /// <summary>
        /// Returns false and warns when the outbound editor has unsaved edits. A missing editor
        /// counts as clean.
        /// </summary>
        private bool CheckBeforeOutBoundMethodChanges()
        {
            if (OutBoundEditorView?.IsDirty ?? false)
            {
                string message = string.Format(Resources.Connectivity_InOutBoundSettingNotSaved, Resources.Connectivity_OutBoundSetting);
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Outbound counterpart of AfterInBoundMethodChanged. The Db, HTTP and new IBM MQ editors
        /// are the same types used on the inbound side.
        /// </summary>
        private void AfterOutBoundMethodChanged()
        {
            switch (OutBoundMethod)
            {
                // IsInbound is left unset here, unlike the inbound Dbdump case.
                case OutBoundMethod.Dbedit:
                    OutBoundEditorView = _container.Resolve<DbConnectionEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.HL7fileWriter:
                    OutBoundEditorView = _container.Resolve<FileWriterEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.ESCloudWorklistWriter:
                    OutBoundEditorView = _container.Resolve<FsWorklistWriterSettingView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.HttpSetting:
                    OutBoundEditorView = _container.Resolve<HttpSettingEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.IbmMqPublisher:
                    OutBoundEditorView = _container.Resolve<IbmMqConnectionEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.IbmMqPublisherNew:
                     OutBoundEditorView = _container.Resolve<IbmMqConnectionNewEditorView>();
                     OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                     OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                     break; 
                // Blank editor with no content, so a channel without an OutBound object is
                // handled.
                case OutBoundMethod.None:
                    OutBoundEditorView = _container.Resolve<BlankEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    break;
                case OutBoundMethod.DICOMPublisher:
                    OutBoundEditorView = _container.Resolve<DicomReportPublisherEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.MLLPConnectionPublisherSetting:
                    OutBoundEditorView = _container.Resolve<MLLPConnectionPublisherSettingView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                case OutBoundMethod.ESCloudExamPublisher:
                    OutBoundEditorView = _container.Resolve<ESCloudExamPublisherSettingEditorView>();
                    OutBoundEditorView.OnSaved += OutBoundEditorView_OnSaved;
                    OutBoundEditorView.ContentString = SelectedChannel.OutBound.Content;
                    break;
                // Unlisted values leave no outbound editor, so dirty checks pass.
                default:
                    OutBoundEditorView = null;
                    break;
            }
        }

        /// <summary>
        /// Outbound counterpart of InBoundEditorView_OnSaved. It builds an OutBoundSetting from the
        /// current method, delay and saved text, and on success copies them onto
        /// SelectedChannel.OutBound.
        /// </summary>
        private async void OutBoundEditorView_OnSaved(object sender, string newContent)
        {
            IsBusy = true;
            // Channel and outbound IDs are read before the await, and the audit entry uses the
            // captured channel ID.
            int channelId = SelectedChannel.ID;
            int outBoundId = SelectedChannel.OutBoundId;
            OutBoundSetting setting = new OutBoundSetting
            {
                ID = outBoundId,
                Type = OutBoundMethod,
                ExecutionDelay = OutBoundExecutionDelay,
                Content = newContent
            };

            // A false result leaves the channel and the editor untouched and shows an error
            // notification.
            bool result = await _connectivityService.UpdateOutBound(channelId, outBoundId, setting);
            if (result)
            {
                SelectedChannel.OutBound.Content = newContent;
                SelectedChannel.OutBound.Type = OutBoundMethod;
                SelectedChannel.OutBound.ExecutionDelay = OutBoundExecutionDelay;
                OutBoundEditorView.ContentString = newContent;
                string message = string.Format(Resources.Connectivity_SaveInOutBoundSettingSuccess, Resources.Connectivity_OutBoundSetting);
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Info, message);
                if (SelectedChannel.Status == ChannelStatus.Activated)
                {
                    ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Info, Resources.Connectivity_SettingChangedNotification);
                }
            }
            else
            {
                string message = string.Format(Resources.Connectivity_SaveInOutBoundSettingFailed, Resources.Connectivity_OutBoundSetting);
                ShowNotification(NotificationType.Error, Resources.Connectivity_MsgType_Error, message);
            }
            // Audited for both outcomes, recording the outbound method that was sent.
            await _userManager.CreateAuditLog(new AuditLog
            {
                Place = "通道管理",
                Operate = $"通道出站信息更改,通道ID:{channelId},通道名称:{SelectedChannel.Name},出站方式:{OutBoundMethod}",
                Result = result ? "成功" : "失败"
            });
            IsBusy = false;
        }

        /// <summary>
        /// Created on first read.
        /// </summary>
        public ICommand DeleteChannelCommand
        {
            get
            {
                return _deleteChannelCommand ?? (_deleteChannelCommand = new RelayCommand(DeleteChannel));
            }
        }

        /// <summary>
        /// Asks for confirmation, deletes through the service, and on success closes the popup in
        /// Delete mode. It warns instead when no channel is selected.
        /// </summary>
        async void DeleteChannel()
        {
            if (SelectedChannel != null)
            {
                var question = string.Format(Resources.Connectivity_Format_DeleteChannel, SelectedChannel.ID, SelectedChannel.Name);
                var caption = Resources.Connectivity_DeleteChannel;

                // Nothing is sent unless the user answers Ok.
                if (ShowOkCancelDialog(question, caption, MessageBoxImage.Warning) == MessageDialogResult.Ok)
                {
                    IsBusy = true;
                    bool result = await _connectivityService.DeleteChannel(SelectedChannel.ID);
                    if (result)
                    {
                        ShowNotification(NotificationType.Success, string.Empty, Resources.Connectivity_OperationSuccess);

                        // Delete mode skips the unsaved-changes prompt in CloseAndRefresh and
                        // hands the deleted channel back to the opener.
                        CloseAndRefresh(ChannelEditMode.Delete);
                    }
                    else
                    {
                        ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                    }
                    // Written after the close request, using SelectedChannel, which is still set.
                    // A cancelled dialog writes no entry.
                    await _userManager.CreateAuditLog(new AuditLog
                    {
                        Place = "通道管理",
                        Operate = $"删除通道,通道ID:{SelectedChannel.ID},通道名称:{SelectedChannel.Name}",
                        Result = result ? "成功" : "失败"
                    });
                    IsBusy = false;
                }
            }
            else
            {
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
            }
        }

        /// <summary>
        /// Created on first read.
        /// </summary>
        public ICommand ExportCommand
        {
            get
            {
                return _exportCommand ?? (_exportCommand = new RelayCommand(Export));
            }
        }

        /// <summary>
        /// Fetches the stored channel, serializes it as a one-element JSON list and writes it to a
        /// file the user picks.
        /// </summary>
        async void Export()
        {
            IsBusy = true;
            try
            {
                //导出最新的通道配置信息
                var channel = await _connectivityService.GetChannel(SelectedChannel.ID);
                string data = JsonConvert.SerializeObject(new List<ChannelInstance>() { channel }); // 序列化

                // The save dialog runs through ExecuteOnUIThread at ApplicationIdle priority, with
                // the serialized text passed in as its argument.
                ExecuteOnUIThread<string>((text) =>
                {
                    System.IO.Stream fileStream = null;
                    // The suggested file name is channel_<ID>_<yyyyMMdd_HHmmss>.channel. For
                    // channel 12 it begins with "channel_12_" followed by the local time.
                    var saveDialog = new System.Windows.Forms.SaveFileDialog()
                    {
                        FileName = $"channel_{SelectedChannel.ID}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.channel",
                        InitialDirectory = "C:\\"
                    };
                    // Cancelling the dialog writes nothing and logs nothing.
                    if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            if ((fileStream = saveDialog.OpenFile()) != null)
                            {
                                var buffers = System.Text.Encoding.UTF8.GetBytes(text);
                                // Writes the UTF-8 byte order mark first, since
                                // Encoding.UTF8.GetBytes adds none.
                                fileStream.WriteByte(0xef);
                                fileStream.WriteByte(0xbb);
                                fileStream.WriteByte(0xbf);
                                fileStream.Write(buffers, 0, buffers.Length);
                                fileStream.Close();
                            }
                            // The audit write runs on a pool thread and is not awaited, so the
                            // success message does not wait for it.
                            Task.Run(async () =>
                            {
                                await _userManager.CreateAuditLog(new AuditLog
                                {
                                    Place = "通道管理",
                                    Operate = $"成功导出通道,通道ID:{SelectedChannel.ID},通道名称:{SelectedChannel.Name}",
                                    Result = "成功"
                                });
                            });
                            _messageService.ShowMessage(Resources.Message_Export_Succeed, 2000, 80);
                        }
                        catch (Exception ex)
                        {

                            // A failure opening or writing the file is audited the same way, then
                            // shown to the user and logged.
                            Task.Run(async () =>
                            {
                                await _userManager.CreateAuditLog(new AuditLog
                                {
                                    Place = "通道管理",
                                    Operate = $"导出通道失败,通道ID:{SelectedChannel.ID},通道名称:{SelectedChannel.Name},失败信息:{ex.Message}",
                                    Result = "失败"
                                });
                            });
                            _messageService.ShowExceptionMessage(ex);
                            _log.Error(ex);
                        }
                    }

                }, data, DispatcherPriority.ApplicationIdle);

            }
            catch (Exception ex)
            {
                // Catches errors from fetching or serializing the channel, before the dialog is
                // reached.
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Set in OnViewLoaded. SettingDebugView reads the field behind it.
        /// </summary>
        public IView DebugView
        {
            get
            {
                return _debugView;
            }
            set
            {
                _debugView = value;
                RaisePropertyChanged("DebugView");
            }
        }

        /// <summary>
        /// Set in OnViewLoaded. SettingLogView and the Loaded handler read the field behind it.
        /// </summary>
        public IView LogViewerView
        {
            get
            {
                return _logViewer;
            }
            set
            {
                _logViewer = value;
                RaisePropertyChanged("LogViewerView");
            }
        }

        /// <summary>
        /// Created on first read.
        /// </summary>
        public ICommand DeployChannelCommand
        {
            get
            {
                return _deployChannelCommand ?? (_deployChannelCommand = new RelayCommand(DeployChannel));
            }
        }


        /// <summary>
        /// Created on first read.
        /// </summary>
        public ICommand StopChannelCommand
        {
            get
            {
                return _stopChannelCommand ?? (_stopChannelCommand = new RelayCommand(StopChannel));
            }
        }

        /// <summary>
        /// Moves the channel to Activated when CanDeployChannel allows it, reports and audits the
        /// outcome, then reloads the channel.
        /// </summary>
        async void DeployChannel()
        {
            if (SelectedChannel != null)
            {
                if (CanDeployChannel())
                {
                    IsBusy = true;
                    ChannelStatus status = ChannelStatus.Activated;
                    // Always requests Activated, with no extra argument.
                    bool result = await _connectivityService.UpdateChannelStatus(SelectedChannel.ID, status, null);

                    if (result)
                    {
                        string message = string.Format(Resources.Connectivity_Format_ChannelIsDeployed, SelectedChannel.Name, status);
                        ShowNotification(NotificationType.Success, string.Empty, message);
                    }
                    else
                    {
                        ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                    }
                    await _userManager.CreateAuditLog(new AuditLog
                    {
                        Place = "通道管理",
                        Operate = $"部署通道,通道ID:{SelectedChannel.ID},通道名称:{SelectedChannel.Name},通道状态:{ChannelStatus.Activated.ToString()}",
                        Result = result ? "成功" : "失败"
                    });
                    // The channel is reloaded whatever the result. Assigning it runs the
                    // SelectedChannel setter, which rebuilds the editors, resets the toggles and
                    // starts a statistics refresh.
                    var channel = await _connectivityService.GetChannel(SelectedChannel.ID);
                    SelectedChannel = channel;

                    //刷新统计
                    RefreshStatistics();

                    // SettingDebugView repeats what the setter just did. The extra
                    // RefreshStatistics call above returns at once if the setter's refresh is
                    // still loading.
                    SettingDebugView();
                    IsBusy = false;
                }
            }
            else
            {
                ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
            }
        }

        /// <summary>
        /// Moves the channel to Deactivated when CanStopChannel allows it, then reports, audits and
        /// reloads the channel exactly as DeployChannel does.
        /// </summary>
        async void StopChannel()
        {
            if (SelectedChannel != null)
            {
                if (CanStopChannel())
                {
                    IsBusy = true;
                    ChannelStatus status = ChannelStatus.Deactivated;
                    bool result = await _connectivityService.UpdateChannelStatus(SelectedChannel.ID, status, null);

                    if (result)
                    {
                        // Uses the same format resource as DeployChannel, filled with the
                        // Deactivated status.
                        string message = string.Format(Resources.Connectivity_Format_ChannelIsDeployed, SelectedChannel.Name, status);
                        ShowNotification(NotificationType.Success, string.Empty, message);
                    }
                    else
                    {
                        ShowNotification(NotificationType.Warning, string.Empty, Resources.Connectivity_OperationFailed);
                    }
                    await _userManager.CreateAuditLog(new AuditLog
                    {
                        Place = "通道管理",
                        Operate = $"停止通道,通道ID:{SelectedChannel.ID},通道名称:{SelectedChannel.Name},通道状态:{status.ToString()}",
                        Result = result ? "成功" : "失败"
                    });
                    // The reload re-runs the SelectedChannel setter, so the editors and toggles
                    // reflect the stored channel.
                    var channel = await _connectivityService.GetChannel(SelectedChannel.ID);
                    SelectedChannel = channel;

                    //刷新统计
                    RefreshStatistics();

                    SettingDebugView();
                    IsBusy = false;
                }
            }
            else
            {
               ShowNotification(NotificationType.Warning, Resources.Connectivity_MsgType_Warning, Resources.Connectivity_NoChannelSelected);
            }
        }

        /// <summary>
        /// Deactivated, Failure and Scheduled may be deployed. ReadyToDeploy warns, Activated and
        /// Deleted show an informational notice, and any other status returns false silently.
        /// </summary>
        bool CanDeployChannel()
        {
            switch (SelectedChannel.Status)
            {
                case ChannelStatus.ReadyToDeploy:
                    ShowNotification(NotificationType.Warning, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Ready));
                    return false;
                case ChannelStatus.Activated:
                    ShowNotification(NotificationType.Success, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Activated));
                    return false;
                case ChannelStatus.Deleted:
                    ShowNotification(NotificationType.Success, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deleted));
                    return false;
                case ChannelStatus.Deactivated:
                case ChannelStatus.Failure:
                case ChannelStatus.Scheduled:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Activated and Failure may be stopped. ReadyToDeploy and Scheduled warn, Deactivated
        /// and Deleted show a notice, and other statuses return false silently.
        /// </summary>
        bool CanStopChannel()
        {
            switch (SelectedChannel.Status)
            {
                case ChannelStatus.ReadyToDeploy:
                    ShowNotification(NotificationType.Warning, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Ready));
                    return false;
                case ChannelStatus.Scheduled:
                    ShowNotification(NotificationType.Warning, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNotStatusYet, Resources.Connectivity_Status_Activated));
                    return false;
                case ChannelStatus.Deactivated:
                    ShowNotification(NotificationType.Success, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deactivated));
                    return false;
                case ChannelStatus.Deleted:
                    ShowNotification(NotificationType.Success, string.Empty, string.Format(Resources.Connectivity_Format_ChannelIsNowStatusYet, Resources.Connectivity_Status_Deleted));
                    return false;
                case ChannelStatus.Activated:
                case ChannelStatus.Failure:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Warns once for each dirty editor, so both warnings can appear, then returns the combined
        /// IsDirty.
        /// </summary>
        private bool CheckDirty()
        {
            if (InBoundEditorView?.IsDirty ?? false)
            {
                ShowNotification(NotificationType.Warning, "Warning", "Current InBound setting is not saved yet.");
            }

            if (OutBoundEditorView?.IsDirty ?? false)
            {
                ShowNotification(NotificationType.Warning, "Warning", "Current OutBound setting is not saved yet.");
            }
            return IsDirty;
        }

        /// <summary>
        /// Built in the constructor and bound to the popup's close action.
        /// </summary>
        public RelayCommand CloseCommand { get; set; }

        private void Close()
        {
            CloseAndRefresh(ChannelEditMode.Update);
        }

        /// <summary>
        /// Returns the channel and the close mode to the opener through the view container's
        /// payload. Only Update mode asks before discarding unsaved editor changes.
        /// </summary>
        private void CloseAndRefresh(ChannelEditMode mode)
        {
            if (mode == ChannelEditMode.Update && CheckDirty())
            {
                string message = Resources.Connectivity_CloseChannelEditDialogWarning;
                string caption = Resources.Label_Close;
                // Cancel keeps the popup open; any other answer goes on to close it.
                if (ShowOkCancelDialog(message, caption, MessageBoxImage.Warning) == MessageDialogResult.Cancel)
                {
                    return;
                }
            }

            // Without a ViewContainer, nothing is returned and the popup stays open.
            if (ViewContainer != null)
            {
                ViewContainer.Payload = new ChannelEditResult { Channel = SelectedChannel, Mode = mode };
                ViewContainer.Close(false);
            }
        }
        /// <summary>
        /// Resolved once from the container as a child-window command that opens the channel update
        /// view modally.
        /// </summary>
        public ICommand EditChannelCommand
        {
            get
            {
                if (_editChannelCommand == null)
                {
                    _editChannelCommand = _container.Resolve<ChildWindowCommand>
                        (new NamedParameter("options", new OpenWindowOptions
                        {
                            View = "ConnectivityModuleUpdateChannelView",
                            Size = new Size(450, 500),
                            Title = Resources.Connectivity_UpdateChannel,
                            OpenModal = true,
                            CanClose = true,
                            Callback = (r) =>
                            {
                                // Only an accepted result carrying a ChannelInstance replaces the
                                // channel. The SelectedChannel setter then rebuilds the editors
                                // and refreshes statistics.
                                if (r.Result == true && r.Payload is ChannelInstance)
                                {
                                    SelectedChannel = r.Payload as ChannelInstance;
                                    RaisePropertyChanged("SelectedChannel");
                                    RaisePropertyChanged("ChannelTitle");
                                    ShowNotification(NotificationType.Success, Resources.Save_Succeed, null);
                                }
                            }
                        }));
                }

                return _editChannelCommand;
            }
        }

        #endregion

        /// <summary>
        /// Tells the opener why the editor closed. This class produces Update and Delete; New is
        /// not set anywhere in it.
        /// </summary>
        public enum ChannelEditMode
        {
            Update,
            New,
            Delete
        }

        /// <summary>
        /// Payload given to the view container on close, pairing the channel with the close mode.
        /// </summary>
        public class ChannelEditResult
        {
            public ChannelEditMode Mode { get; set; }
            public ChannelInstance Channel { get; set; }
        }
    }
}
