/*
 * Wraps one device for editing in the management list: display text, the enabled flag, licensing
 * state and the institution the device is bound to. DeviceManagementViewModel sets InstitutionIds
 * and then awaits LoadInstitutions, which fills Institutions from that list and picks the
 * selection from the stored BindInstitutionID device property. Edits to DisplayName, Active and
 * SelectedInstitution call SetDirty, and CanSave checks HasChange. Save runs on a thread-pool task
 * that updates the device record, replaces its binding property, notifies the user and writes an
 * audit log entry.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public class DeviceViewModel : ViewModelBase
    {
        #region Commands
        private RelayCommand _save;
        public RelayCommand SaveCommand { get { return _save; } }
        #endregion

        #region Settings

        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private readonly IDevicePropertyProxy _devicePropertyService;
        private readonly IInstitutionService _institutionService;
        private IDeviceService _deviceService;
        /// <summary>
        /// Active writes straight into this record, and Save reads it back through Active.
        /// </summary>
        private Device _device;
        /// <summary>
        /// Activation info from the list view model; IsNotLicensed queries it for this serial
        /// number on every read.
        /// </summary>
        private ActivationInfo _ai;
        private IUserManager _userManager;
        #endregion

        public DeviceViewModel(Device device, IServiceContainer container, ActivationInfo ai) : base(container)
        {
            _ai = ai;
            _deviceService = container.Resolve<IDeviceService>();
            _userManager = container.Resolve<IUserManager>();
            _device = device;
            // CanSave is tied to HasChange, so the command can execute only once something has
            // been marked dirty.
            _save = new RelayCommand(Save, CanSave);
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();
            _devicePropertyService = container.Resolve<IDevicePropertyProxy>();
            // Created empty here; LoadInstitutions only adds to it and never replaces it.
            Institutions = new ObservableCollection<Institution>();
            _userService = _container.Resolve<IUserManagementService>();
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();          
        }

        /// <summary>
        /// Only institutions whose id appears in InstitutionIds are loaded. The comma-joined
        /// string is split and each id is compared whole.
        /// </summary>
        public async Task LoadInstitutions()
        {
            // Without a device, nothing is loaded and Institutions stays empty.
            if (_device == null) return;

            // A null InstitutionIds makes Contains yield null, which fails the true comparison, so
            // no institution matches.
            var ins = (await _institutionService.QueryAsync())?.Where(i => true == this.InstitutionIds?.Split(',').Contains(i.InstitutionId));

            if (ins?.Any() == true)
            {
                // Exactly one match: it is added and selected through the application dispatcher,
                // and then its stored binding is compared with it.
                if (!ins.Skip(1).Any())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        Institutions.Add(ins.FirstOrDefault());
                        SelectedInstitution = ins.FirstOrDefault();
                        this.RaisePropertyChanged(nameof(SelectedInstitution));

                    });

                    //Determine whether the binding organization of the device has changed, 
                    //and if the binding has changed, update the binding information of the device.
                    var bindingProperty = await _devicePropertyService.GetByDeviceAndProperty(_device?.SerialNumber, nameof(DevicePropertyTypeEnum.BindInstitutionID));

                    // If the stored binding differs from the single match and the device is
                    // active, Save writes the current values back without any user action, and the
                    // stored-binding lookup below is skipped. A missing property counts as
                    // different unless the institution id is itself null.
                    if (bindingProperty?.Value != ins?.FirstOrDefault()?.InstitutionId && _device?.Active == true)
                    {
                        this.Save();
                        return;
                    }
                }
                else
                {
                    // Each of several matches is added by its own dispatcher call; none is
                    // selected until the stored binding is found below.
                    foreach (var item in ins)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            Institutions.Add(item);
                        });
                    }
                }

                // Every BindInstitutionID property is fetched, and the loop takes the first one
                // that belongs to this device.
                var deviceProperties = await _devicePropertyService.GetByProperty(Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID));

                if (deviceProperties == null || (deviceProperties != null && !deviceProperties.Any()))
                    return;

                foreach (var item in deviceProperties)
                {
                    if (_device.SerialNumber == item.Device)
                    {
                        // Null when the stored institution id is not among the loaded
                        // institutions.
                        this.SelectedInstitution = Institutions.FirstOrDefault(i => i.InstitutionId == item.Value && _device.SerialNumber == item.Device);
                        // The setter has just called SetDirty for this property; this call passes
                        // false for the value read from storage.
                        this.SetDirty(nameof(this.SelectedInstitution), false);
                        break;
                    }
                }
            }
        }

        //Check if the device is authorized
        public bool IsNotLicensed => !_ai.IsDeviceLicensed(_device.SerialNumber);

        #region property
        private ObservableCollection<Institution> institutions;
        public ObservableCollection<Institution> Institutions
        {
            get => institutions;
            set => SetProperty(ref institutions, value);
        }

        /// <summary>
        /// Comma-joined ids set by DeviceManagementViewModel before LoadInstitutions reads them;
        /// this property raises no change notification.
        /// </summary>
        public string InstitutionIds { get; set; }

        private Institution selectedInstitution;
        public Institution SelectedInstitution
        {
            get
            {
                return this.selectedInstitution;
            }
            set
            {
                // Every assignment, even of the same value, calls SetDirty and re-queries
                // SaveCommand's CanExecute.
                this.SetProperty(ref this.selectedInstitution, value);
                this.SetDirty(nameof(SelectedInstitution));
                this.SaveCommand.RaiseCanExecuteChanged();
            }
        }


        /// <summary>
        /// Cache for DisplayName; it stays null until the getter computes a value or the setter
        /// assigns one.
        /// </summary>
        private string _displayName;
        #endregion

        private bool CanSave()
        {
            return this.HasChange();
        }

        private readonly IUserManagementService _userService;

        private void Save()
        {
            // Fire-and-forget: Save returns before the task finishes, so callers such as
            // LoadInstitutions cannot await it, and errors are handled inside the task.
            Task.Run(async () =>
            {
                try
                {
                    this.IsBusy = true;
                    // The device is re-read by Uid, and only DisplayName and Active are copied
                    // onto it. Because the DisplayName getter supplies a fallback, an unnamed
                    // device is saved under that fallback name.
                    var device = await _deviceService.GetById(this._device.Uid);

                    device.DisplayName = this.DisplayName;
                    device.Active = this.Active;

                    var result = await this._deviceService.Update(device);

                    // The binding is replaced by a delete and then an add, with the add made only
                    // if the delete succeeded. The value is the selected institution's id, or null
                    // when none is selected.
                    if (await _devicePropertyService.GetByDeviceAndProperty(device.SerialNumber, nameof(DevicePropertyTypeEnum.BindInstitutionID)) != null)
                    {
                        var res = await _devicePropertyService.DeleteByDeviceAndProperty(device.SerialNumber, nameof(DevicePropertyTypeEnum.BindInstitutionID));

                        if (res)
                        {
                            var res1 = await _devicePropertyService.Add(new DeviceProperty() { Device = device.SerialNumber, Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID), Value = this.SelectedInstitution?.InstitutionId });

                            if (res1)
                                this._log.Info($"Save {nameof(DevicePropertyTypeEnum.BindInstitutionID)} {device.SerialNumber} successfully. ");
                        }
                    }
                    else
                    {
                        var res = await _devicePropertyService.Add(new DeviceProperty() { Device = device.SerialNumber, Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID), Value = this.SelectedInstitution?.InstitutionId });

                        if (res)
                            this._log.Info($"Save {nameof(DevicePropertyTypeEnum.BindInstitutionID)} {device.SerialNumber} successfully. ");
                    }

                    this.RaisePropertyChanged(nameof(this.SelectedInstitution));
                    // Only the device update result decides the message and the audit outcome; the
                    // binding property results are only logged.
                    if (result)
                    {
                        // Clearing the dirty state on success lets CanSave turn false when the
                        // finally block re-queries the command.
                        this.ClearDirtyCheck();
                        this.ShowNotification(NotificationType.Information, Resources.Connectivity_OperationSuccess);
                    }
                    else
                    {
                        this.ShowNotification(NotificationType.Information, Resources.Connectivity_OperationFailed);
                    }

                    // The audit entry records the wrapped device's name and the new Active value.
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "设备管理",
                        Operate = "更改设备启用状态,设备名称:" + _device.DisplayName + ",更改状态为:" + this.Active.ToString(),
                        Result = result ? "成功" : "失败"
                    });
                }
                catch (Exception ex)
                {
                    // Failures are audited with the exception message before being shown.
                    await _userManager.CreateAuditLog(new AuditLog()
                    {
                        Place = "设备管理",
                        Operate = "更改设备启用状态,设备名称:" + _device.DisplayName + ",失败信息:"+ex.Message,
                        Result = "失败"
                    });
                    this.ShowErrorNotification(ex);
                }
                finally
                {
                    // Runs on every path, so the command's enabled state follows whatever dirty
                    // state the save left behind.
                    this.SaveCommand.RaiseCanExecuteChanged();
                    this.IsBusy = false;
                }
            });
        }


        public string DisplayName
        {
            get
            {
                // Computed once and then cached: the stored name, or the model and serial number
                // joined by a space when the name is null. Example: model FSPRO, serial A1 and no
                // name give "FSPRO A1".
                if (_displayName == null)
                {
                    _displayName = _device.DisplayName ?? _device.Model + " " + _device.SerialNumber;
                }

                return _displayName;
            }
            set
            {
                // Only a real change marks the name dirty and raises a notification.
                if (_displayName != value)
                {
                    _displayName = value;
                    this.SetDirty(nameof(DisplayName));
                    this.RaisePropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string SerialNumber
        {
            get
            {
                return _device?.SerialNumber;
            }
        }
       

        public string SoftwareVersion
        {
            get
            {
                return Resources.SoftwareVersion+"："+_device.SoftwareVersion;
            }
        }

        public string Info
        {
            get
            {
                // Four lines joined with Environment.NewLine: the model, the serial number, the
                // already labelled software version and the IP address.
                return $"{Resources.ModelType}：{this._device.Model}" + Environment.NewLine + $"{Resources.SerialNumber}：{this._device.SerialNumber}" + Environment.NewLine + this.SoftwareVersion + Environment.NewLine + $"IP:{this._device.IPAddress}";
            }
        }

        public bool Active
        {
            get
            {
                // Anything other than true on the record reads as false.
                return this._device.Active == true;
            }
            set
            {
                if (this._device.Active != value)
                {
                    _device.Active = value;
                    this.SetDirty(nameof(Active));
                    this.RaisePropertyChanged(nameof(Active));
                    // IsDisabledContent is derived from Active, so it needs its own notification
                    // whenever Active changes.
                    this.RaisePropertyChanged(nameof(IsDisabledContent));
                }
            }
        }

        public string Model
        {
            get
            {
                return _device.Model;
            }
        }

        public string IsDisabledContent
        {
            get
            {
                // Uses the same true test as Active to choose between the allow and not-allow
                // resource texts.
                return this._device.Active == true ? Resources.Allow : Resources.NotAllow;
            }
        }
    }
}
