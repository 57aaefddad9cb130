/*
 * Drives the popup for creating or editing a channel. The channel being edited is either one
 * passed in as payload or a new ChannelInstance, made on first read, with empty inbound and
 * outbound settings. Create and update both validate the name and description first. On a
 * background thread they then set the channel to Idle, call the connectivity service and write an
 * audit entry with the outcome. The popup closes with a true result only on success. An exception
 * is written to the audit log and shown as an error notification, and the popup stays open. Cancel
 * closes it with no payload.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class NewChannelViewModel : PopupViewModel
    {
        private IViewContainer _childWindow;
        private IEnumerable<Telerik.Windows.Data.EnumMemberViewModel> _availableInBoundMethods;
        private IEnumerable<Telerik.Windows.Data.EnumMemberViewModel> _availableOutBoundMethods;
        private ICommand _createCommand;
        private ICommand _updateAndSaveCommand;
        private ICommand _cancelCommand;
        private IConnectivityService _connectionService;
        private ChannelInstance _channel;
        private IUserManager _userManager;

        public NewChannelViewModel(IServiceContainer container, IUserManager userManager) : base(container)
        {
            _connectionService = container.Resolve<IConnectivityService>();
            _userManager = container.Resolve<IUserManager>();
        }

        public ChannelInstance Channel
        {
            // Lazily creates a channel whose InBound and OutBound are already set, so bindings
            // into the nested settings do not start from null.
            get => _channel ?? (_channel = new ChannelInstance() { InBound = new InBoundSetting(), OutBound = new OutBoundSetting() });
            set
            {
                _channel = value;
                RaisePropertyChanged(nameof(Channel));
            }
        }


        public IEnumerable<Telerik.Windows.Data.EnumMemberViewModel> AvailableInBoundMethods
        {
            get
            {
                // Built once on first read through TelerikEnumDataSource.FromTypeBrowsable and
                // cached in the field.
                return _availableInBoundMethods ?? (_availableInBoundMethods = TelerikEnumDataSource.FromTypeBrowsable<InBoundMethod>());
            }
        }

        public IEnumerable<Telerik.Windows.Data.EnumMemberViewModel> AvailableOutBoundMethods
        {
            get
            {
                return _availableOutBoundMethods ?? (_availableOutBoundMethods = TelerikEnumDataSource.FromTypeBrowsable<OutBoundMethod>());
            }
        }

        public ICommand CreateCommand => _createCommand ?? (_createCommand = new RelayCommand(CreateChannel));
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));
        public ICommand UpdateAndSaveCommand => _updateAndSaveCommand ?? (_updateAndSaveCommand = new RelayCommand(UpdateAndSaveChannel));

        /// <summary>
        /// Checks the name before the description and stops at the first empty one, so at most one
        /// warning appears per attempt. For example, a channel with neither a name nor a
        /// description only reports the name.
        /// </summary>
        private bool CanCreateChannel()
        {
            // Only null or empty strings are rejected; a name made of spaces passes.
            if (string.IsNullOrEmpty(this.Channel?.Name))
            {
                var msg = string.Format(FSConnect.Localization.Resources.Connectivity_Format_CanNotBeEmpty, FSConnect.Localization.Resources.Connectivity_Name);
                WarnNotification(msg);
                return false;
            }

            if (string.IsNullOrEmpty(this.Channel?.Description))
            {
                var msg = string.Format(FSConnect.Localization.Resources.Connectivity_Format_CanNotBeEmpty, FSConnect.Localization.Resources.Connectivity_Description);
                WarnNotification(msg);
                return false;
            }

            return true;
        }

        private void WarnNotification(string msg)
        {
            // The warning is posted to the UI thread at ApplicationIdle priority; if no
            // ViewContainer is attached, nothing is shown.
            ExecuteOnUIThread(() =>
            {
                this.ViewContainer?.ShowNotification(NotificationType.Warning, "Warning", msg);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void CreateChannel()
        {
            if (CanCreateChannel())
            {
                ExecuteOnBackgroundThread(async () =>
                {
                    try
                    {
                        IsBusy = true;

                        // The status is set to Idle before saving, so the channel is stored as
                        // Idle and the audit entry reports that status.
                        Channel.Status = ChannelStatus.Idle;
                        var channel = await _connectionService.AddChannel(Channel);
                        // The audit entry records 成功 when AddChannel returned a channel and 失败
                        // when it returned null, and it is written in both cases before any close.
                        await this._userManager.CreateAuditLog(new AuditLog
                        {
                            Place = "通道管理",
                            Operate = "新建通道,通道名称:" + Channel.Name + ",通道状态:" + Channel.Status.ToString(),
                            Result = channel == null ? "失败" : "成功"
                        });

                        // Closing runs on the UI thread and only on success, passing the channel
                        // returned by the service as the payload; a null result leaves the popup
                        // open with no further message.
                        ExecuteOnUIThread(() =>
                        {
                            if (channel != null)
                            {
                                Close(channel, true);
                            }
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    catch (Exception ex)
                    {
                        // An exception from the service or from the first audit call lands here: a
                        // failure entry with the exception message is logged, the error is shown,
                        // and the popup stays open.
                        await this._userManager.CreateAuditLog(new AuditLog()
                        {
                            Place = "通道管理",
                            Operate = "新建通道失败,通道名称:" + Channel.Name + ",失败信息:" + ex.Message,
                            Result = "失败"
                        });
                        ShowErrorNotification(ex);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });

            }
        }

        private void UpdateAndSaveChannel()
        {
            if (CanCreateChannel())
            {
                ExecuteOnBackgroundThread(async () =>
                {
                    try
                    {
                        IsBusy = true;

                        Channel.Status = ChannelStatus.Idle;
                        // UpdateChannel reports success as a bool. On success the popup closes
                        // with the edited Channel itself as payload, not an object returned by the
                        // service.
                        var updateState = await _connectionService.UpdateChannel(Channel);
                        await this._userManager.CreateAuditLog(new AuditLog
                        {
                            Place = "通道管理",
                            Operate = "编辑更新通道,通道名称:" + Channel.Name + ",通道状态:" + Channel.Status.ToString(),
                            Result = updateState ? "成功" : "失败"
                        });

                        ExecuteOnUIThread(() =>
                        {
                            if (updateState)
                            {
                                Close(Channel, true);
                            }
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    catch (Exception ex)
                    {
                        await this._userManager.CreateAuditLog(new AuditLog
                        {
                            Place = "通道管理",
                            Operate = "编辑更新通道,通道名称:" + Channel.Name + ",失败信息:" + ex.Message,
                            Result = "失败",
                        });
                        ShowErrorNotification(ex);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                });

            }
        }

        private void Cancel()
        {
            // A null payload and a null result let the caller tell a cancel from a successful
            // save, which closes with true.
            Close(null);
        }

        /// <summary>
        /// Payload is set before Close so that whoever waits on the container can read it once the
        /// popup closes; with no ViewContainer attached, nothing happens.
        /// </summary>
        private void Close(object payload, bool? result = null)
        {
            if (this.ViewContainer != null)
            {
                this.ViewContainer.Payload = payload;
                this.ViewContainer.Close(result);
            }

        }


        protected override void OnSetpayload(object payload)
        {
            // Any payload that is not a ChannelInstance, null included, is ignored and the current
            // channel is kept.
            if (((payload != null) && (payload is ChannelInstance)))
            {
                this.Channel = (payload as ChannelInstance);
                RaisePropertyChanged(nameof(Channel));
            }
        }
    }
}
