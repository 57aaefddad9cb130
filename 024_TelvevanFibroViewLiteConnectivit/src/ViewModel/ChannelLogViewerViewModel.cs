/*
 * Shows the log entries of one channel and lets the user refresh them, clear them on the server,
 * or export them to a CSV file. Setting a nonzero ChannelId starts Refresh on a thread-pool task.
 * Refresh calls GetChannelLogs with the channel ID and 200, wraps each entry in
 * ChannelLogItemViewModel, and writes a status line into LeadingMessage. The three commands are
 * created lazily and share the IsBusy flag: CanRefresh disables refresh while busy, Download
 * returns at once while busy, and each operation clears IsBusy when it ends. Clearing and
 * exporting each write an audit entry through IUserManager with a success or failure result.
 */
namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    using Telvevan.Business.Interface;
    using Telvevan.Core;
    using Telvevan.Core.Data;
    using Telvevan.Core.Presentation;
    using Telvevan.FibroViewLite.Client;
    using Telvevan.FSConnect.Localization;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Telvevan.Core.Logging;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// 容器日志查看视图模型
    /// </summary>
    public class ChannelLogViewerViewModel : ViewModelBase
    {
        private IConnectivityService _connectivityService;
        private int _channelId;
        /// <summary>
        /// Starts as an empty collection, but Refresh sets it to null while loading and leaves it
        /// null on failure, so bindings and readers must allow null.
        /// </summary>
        private ObservableCollection<ChannelLogItemViewModel> _channelLogs = new ObservableCollection<ChannelLogItemViewModel>();
        private string _leadingMessage;
        private RelayCommand _refreshCommand;
        private RelayCommand _downloadCommand;
        private RelayCommand _cleanLogCommand;
        private IUserManager _userManager;
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelLogViewerViewModel"/> class.
        /// </summary>
        /// <param name="container"></param>
        public ChannelLogViewerViewModel(IServiceContainer container)
            : base(container)
        {
            this._connectivityService = container.Resolve<IConnectivityService>();
            _userManager = container.Resolve<IUserManager>();
        }

        /// <summary>
        /// 获取或设置通道编号。
        /// </summary>
        public int ChannelId
        {
            get { return _channelId; }
            set
            {
                // Only a real change does anything; assigning the current ID neither reloads nor
                // raises notifications.
                if (_channelId != value)
                {
                    _channelId = value;
                    if (_channelId != 0)
                    {
                        // Refresh is async void, so this task ends at Refresh's first await,
                        // before the logs have arrived.
                        System.Threading.Tasks.Task.Factory.StartNew(Refresh); // 如果不是0，就调用子窗体过来，否则就是nav过来
                    }
                    RaisePropertyChanged(nameof(ChannelId));
                    // CanRefresh depends on ChannelId, so the command's enabled state is
                    // re-queried after each change; for example, going from 0 to 5 enables
                    // Refresh.
                    RefreshCommand.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// Ignores 0, so this path can set a channel but never return ChannelId to zero; a new
        /// nonzero value goes through the setter and triggers its reload.
        /// </summary>
        public void SetChannelId(int id)
        {
            if (id != 0)
            {
                ChannelId = id;
            }
        }

        /// <summary>
        /// 报告项
        /// </summary>
        public ObservableCollection<ChannelLogItemViewModel> ChannelLogs
        {
            get { return _channelLogs; }
            set
            {
                _channelLogs = value;
                RaisePropertyChanged(nameof(ChannelLogs));
            }
        }

        /// <summary>
        /// 更新的时间(需要本地化)
        /// </summary>
        public string LeadingMessage
        {
            get { return _leadingMessage; }
            set
            {
                _leadingMessage = value;
                RaisePropertyChanged(nameof(LeadingMessage));
            }
        }

        /// <summary>
        /// 刷新命令
        /// </summary>
        public RelayCommand RefreshCommand
        {
            // Built on first access and then reused, so RaiseCanExecuteChanged in the ChannelId
            // setter reaches the same instance that every caller gets.
            get { return _refreshCommand ?? (_refreshCommand = new RelayCommand(Refresh, CanRefresh)); }
        }

        /// <summary>
        /// 下载命令
        /// </summary>
        public RelayCommand DownloadCommand
        {
            get { return _downloadCommand ?? (_downloadCommand = new RelayCommand(Download)); }
        }
        /// <summary>
        /// 清除日志命令
        /// </summary>
        public RelayCommand CleanLogCommand
        {
            get { return _cleanLogCommand ?? (_cleanLogCommand = new RelayCommand(CleanLog)); }
        }

        /// <summary>
        /// Asks for confirmation first; choosing No changes nothing, including IsBusy. On Yes it
        /// clears the server log, records the boolean outcome as a success or failure audit entry,
        /// and queues a reload.
        /// </summary>
        private async void CleanLog()
        {
            try
            {
                if (CustomMessageBox.Show(Resources.ConfirmCleanLog, Resources.UserConfirm, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    IsBusy = true;
                    var result = await _connectivityService.CleanLog(ChannelId);
                    await _userManager.CreateAuditLog(new AuditLog
                    {
                        Place = "通道管理",
                        Operate = $"清除通道日志,通道ID:{ChannelId}",
                        Result = result ? "成功" : "失败"
                    });
                    // The reload is queued on the UI thread at ApplicationIdle priority; Refresh
                    // sets and clears IsBusy on its own.
                    ExecuteOnUIThread(() =>
                    {
                        Refresh();
                    }, DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                // A thrown call, unlike a false result, is audited with the exception message
                // before the error is shown.
                await _userManager.CreateAuditLog(new AuditLog
                {
                    Place = "通道管理",
                    Operate = $"清除通道日志失败,通道ID:{ChannelId},出错信息:{ex.Message}",
                    Result = "失败"
                });
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        private async void Download()
        {
            // A click while another operation holds IsBusy is ignored rather than queued.
            if (!IsBusy)
            {
                IsBusy = true;
                try
                {
                    IEnumerable<ChannelLog> logs;

                    try
                    {
                        logs = await this._connectivityService.GetChannelLogs(this.ChannelId, -1);

                        // The save dialog is modal and has to run on the UI thread. The lambda is
                        // async and is not awaited, so IsBusy is reset in finally before the file
                        // is written. Errors from inside the lambda do not reach the catch below,
                        // so the lambda catches its own.
                        ExecuteOnUIThread(async () =>
                      {
                        try
                        {
                          // For ChannelId 5 the suggested name is channel_5_, then the local
                          // timestamp in yyyyMMdd_HHmmss form, then _logs.csv, in the user's
                          // Personal folder.
                          var dialog = new System.Windows.Forms.SaveFileDialog()
                          {
                              Title = Resources.Connectivity_DownloadLog,
                              FileName = $"channel_{this.ChannelId}_{DateTime.Now:yyyyMMdd_HHmmss}_logs.csv",
                              InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                              CheckPathExists = true
                          };

                          System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                          // Both OK and Yes count as confirmation; cancelling skips the write and
                          // writes no audit entry.
                          if (result == System.Windows.Forms.DialogResult.OK || result == System.Windows.Forms.DialogResult.Yes)
                          {
                              var log = new AuditLog
                              {
                                  Place = "通道管理"
                              };

                              if (!string.IsNullOrEmpty(dialog.FileName))
                              {
                                  // SaveFileDialog.OpenFile opens the chosen path for writing,
                                  // creating the file or replacing its contents.
                                  var fs = dialog.OpenFile();

                                  // The whole CSV text is built in memory and encoded as UTF-8
                                  // before a single write, so memory use grows with the number of
                                  // entries.
                                  var stringLogs = await Utility.ToCsvString(logs);
                                  var buff = Encoding.UTF8.GetBytes(stringLogs);
                                  await fs.WriteAsync(buff, 0, buff.Length);
                                  fs.Close();

                                  // Count() enumerates the fetched logs again to report how many
                                  // entries were exported.
                                  log.Operate = $"成功导出通道日志记录{logs.Count()}条,通道ID:{this.ChannelId}";
                                  log.Result = "成功";

                                    ShowMessage(string.Format(Resources.Connectivity_Format_DownloadCompleted, dialog.FileName));
                              }
                              else
                              {
                                  log.Operate = $"导出通道{this.ChannelId}日志记录失败,失败原因:{Resources.Connectivity_DownloadPathIsNull}";

                                    ShowMessage(Resources.Connectivity_DownloadPathIsNull);
                              }
                              // One audit entry is written for either branch once the user has
                              // confirmed the dialog.
                              await _userManager.CreateAuditLog(log);
                          }
                        }
                        catch (Exception ex)
                        {
                            // Errors from opening, converting or writing the file land here
                            // because this code runs detached from the outer try.
                            await ReportExportFailure(ex);
                        }
                      }, DispatcherPriority.ApplicationIdle);
                    }
                    catch (Exception ex)
                    {
                        // Reached when fetching the logs fails, before any dialog is shown.
                        await ReportExportFailure(ex);
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Shows a failed export and records it in the audit log.
        /// </summary>
        private async Task ReportExportFailure(Exception ex)
        {
            // Shared by both failure paths of Download. The error text goes into LeadingMessage,
            // is shown to the user, and only then is audited, so the message appears even if the
            // audit call fails.
            LeadingMessage = string.Format(Resources.Connectivity_Format_Error_Retry, ex.Message);

            ShowErrorMessage(ex);
            await _userManager.CreateAuditLog(new AuditLog
            {
                Place = "通道管理",
                Operate = $"导出通道日志记录失败,通道ID:{ChannelId},出错信息:{ex.Message}",
                Result = "失败"
            });
        }

        /// <summary>
        /// Example: ChannelId 0, or any running operation, keeps Refresh disabled; ChannelId 5 with
        /// IsBusy false enables it.
        /// </summary>
        private bool CanRefresh()
        {
            return !IsBusy && ChannelId != 0;
        }

        private async void Refresh()
        {
            try
            {
                // Clearing the list first empties the view while loading. On failure it stays
                // null, and LeadingMessage holds the error text instead of the time and count.
                ChannelLogs = null;

                IsBusy = true;
                LeadingMessage = string.Empty;

                var logs = await _connectivityService.GetChannelLogs(ChannelId, 200);
                // The new collection replaces the old one in a single assignment rather than being
                // filled item by item.
                ChannelLogs = new ObservableCollection<ChannelLogItemViewModel>(logs.Select(i => new ChannelLogItemViewModel(i)));

                // The status line receives the current local time and the number of entries
                // loaded.
                LeadingMessage = string.Format(Resources.Connectivity_Format_RefreshLog, DateTime.Now, ChannelLogs.Count);
            }
            catch (Exception ex)
            {
                LeadingMessage = string.Format(Resources.Connectivity_Format_Error_Retry, ex.Message);
                ShowErrorMessage(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// 容器日志项视图模型
    /// </summary>
    public class ChannelLogItemViewModel
    {
        /// <summary>
        /// Read-only wrapper over one ChannelLog; every property reads through to this item at
        /// access time.
        /// </summary>
        private ChannelLog _logitem;

        public ChannelLogItemViewModel(ChannelLog logitem)
        {
            this._logitem = logitem;
        }

        public int ID => _logitem.ID;

        public int MessageId => _logitem.MessageId;

        public int ChannelId => _logitem.ChannelId;

        public string Tag => _logitem.Tag;

        public string Message => _logitem.Message;

        /// <summary>
        /// Converts the stored time to local time for display, and null stays null. ToLocalTime
        /// treats Utc and Unspecified values as UTC and returns Local values unchanged.
        /// </summary>
        public DateTime? StartTime
        {
            get
            {
                var val = this._logitem.StartTime;
                return val == null ? (DateTime?)null : val.Value.ToLocalTime();
            }
        }

        /// <summary>
        /// Same conversion as StartTime, applied to the end time.
        /// </summary>
        public DateTime? EndTime
        {
            get
            {
                var val = this._logitem.EndTime;
                return val == null ? (DateTime?)null : val.Value.ToLocalTime();
            }
        }
    }
}
