/*
 * Builds the list of devices the signed-in user may manage. It fetches all devices and the
 * activation info, keeps only devices validly bound to one of the user's institutions, and
 * publishes them through Devices. Three lifecycle hooks each queue Load on the UI thread at idle
 * priority, and each checks the remaining conditions, so Load starts only when the view is loaded,
 * the service is connected and the view model is active. When one device results for a user with a
 * single institution, Load also rewrites that device's stored institution binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Telvevan.FibroViewLite.ExpertInstitution.Client;

namespace Telvevan.FSConnect.DeviceManagementModule
{
    public class DeviceManagementViewModel : ViewModelBase
    {
        private ObservableCollection<DeviceViewModel> _devices;
        /// <summary>
        /// Load replaces this collection as a whole instead of editing it, and a notification is
        /// raised only when a different collection is assigned.
        /// </summary>
        public ObservableCollection<DeviceViewModel> Devices { get => _devices; set { if (_devices != value) { _devices = value; this.RaisePropertyChanged("Devices"); } } }

        private IDeviceService _deviceService;
        /// <summary>
        /// Set before Load's first await and cleared in its finally, so a Load queued by another
        /// hook while one is running returns at once.
        /// </summary>
        private bool _isLoading = false;
        private IUserManager _userManager;
        private IInstitutionUserServiceProxy _institutionUserService;
        private IInstitutionService _institutionService;
        private readonly IDevicePropertyProxy _devicePropertyService;

        public DeviceManagementViewModel(IServiceContainer container) : base(container)
        {
            _deviceService = container.Resolve<IDeviceService>();
            _serviceManager = container.Resolve<IServiceManager>();
            _userManager = container.Resolve<IUserManager>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();
            _devicePropertyService = container.Resolve<IDevicePropertyProxy>();
        }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // The condition is evaluated when the idle callback runs, not when the hook fires.
            ExecuteOnUIThread(() =>
            {
                if (this.IsConnected && this.IsActive)
                    Load().Forget(this._log);
            }, DispatcherPriority.ApplicationIdle);
        }

        protected override void OnServiceConnected(object sender, EventArgs e)
        {
            base.OnServiceConnected(sender, e);
            ExecuteOnUIThread(() =>
            {
                if (this.IsActive && this.ViewLoaded)
                    Load().Forget(this._log);
            }, DispatcherPriority.ApplicationIdle);
        }

        protected override void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            ExecuteOnUIThread(() =>
            {
                if (this.IsConnected && this.IsActive && this.ViewLoaded)
                    Load().Forget(this._log);
            }, DispatcherPriority.ApplicationIdle);
        }

        private async Task Load()
        {
            if (_isLoading) return;
            try
            {
                _isLoading = true;
                this.IsBusy = true;

                var devices = await _deviceService.GetAll();
                var ai = await _serviceManager.GetActivationInfoAsync();
                // ToViewModel returns a deferred projection, so each FirstOrDefault below walks
                // the device list again and constructs new DeviceViewModel objects up to the
                // match; only the instance found in that pass is kept.
                var filtrDevices = ToViewModel(devices, ai);

                //only  load current user device info
                var currentUser = _userManager.CurrentUser;

                // With no signed-in user, Devices keeps its previous value; the finally block
                // still clears IsBusy and the loading flag.
                if (currentUser == null) return;

                var institutionUsers = await _institutionUserService.GetByUserIdAsync(currentUser.ID);

                if(institutionUsers == null) return;

                //Only load the device information of each institution binding
                var validDevice = new List<DeviceViewModel>();
                // A device bound to several of the user's institutions is listed once, by the
                // first pass that finds it.
                var addedSerialNumbers = new HashSet<string>();

                foreach (var institutionUser in institutionUsers)
                {
                    //Obtain the original bound device according to the institution id
                    var institutionDevices = await _institutionService.GetByInstitutionId(institutionUser.InstitutionId);

                    if (institutionDevices == null) return;

                    foreach (var institutionDevice in institutionDevices)
                    {
                        // Valid bindings of this serial number, narrowed to institutions the user
                        // belongs to and de-duplicated. Example: bound to A, B and C, with the
                        // user in A and C, gives A and C.
                        var institutionIds = (await _institutionService.GetInstitutionsByDeviceNumber(institutionDevice.SerialNumber))
                            ?.Where(di => di.IsValid && institutionUsers.Any(iu => iu.InstitutionId == di.InstitutionId))
                            .Select(s => s.InstitutionId).Distinct();

                        if (institutionDevice.IsValid == true)
                        {
                            var filtrDevice = filtrDevices.FirstOrDefault(t => t.SerialNumber == institutionDevice.SerialNumber);

                            if (filtrDevice != null && !addedSerialNumbers.Contains(filtrDevice.SerialNumber))
                            {
                                // Must be set before LoadInstitutions, which keeps only
                                // institutions whose id is in this list; a null lookup gives an
                                // empty string. Example: A and C become "A,C".
                                filtrDevice.InstitutionIds = institutionIds == null ? string.Empty : string.Join(",", institutionIds);

                                // Awaited so the device's institution list is filled before the
                                // device is published.
                                await filtrDevice.LoadInstitutions();

                                validDevice.Add(filtrDevice);
                                addedSerialNumbers.Add(filtrDevice.SerialNumber);
                            }
                        }
                    }
                }

                this.Devices = new ObservableCollection<DeviceViewModel>(validDevice);

                // Only for a single listed device and a user with exactly one institution;
                // institutionUsers cannot be empty here, since a listed device means the loop ran.
                if (Devices.Count == 1 && !institutionUsers.Skip(1).Any())
                {
                    var firstDevice = Devices.FirstOrDefault();
                    //First, delete the bound organization information, and then rebind the current organization.
                    if (await _devicePropertyService.GetByDeviceAndProperty(firstDevice.SerialNumber, nameof(DevicePropertyTypeEnum.BindInstitutionID)) != null)
                    {
                        // The new binding is added only if the delete succeeded; a failed delete
                        // leaves the old value and logs nothing.
                        var res = await _devicePropertyService.DeleteByDeviceAndProperty(firstDevice.SerialNumber, nameof(DevicePropertyTypeEnum.BindInstitutionID));

                        if (res)
                        {
                            var res1 = await _devicePropertyService.Add(new DeviceProperty() { Device = firstDevice.SerialNumber, Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID), Value = institutionUsers.First().InstitutionId });

                            if (res1)
                                this._log.Info($"Save {nameof(DevicePropertyTypeEnum.BindInstitutionID)} {firstDevice.SerialNumber} successfully. ");
                        }
                    }
                    else
                    {
                        var res = await _devicePropertyService.Add(new DeviceProperty() { Device = firstDevice.SerialNumber, Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID), Value = institutionUsers.First().InstitutionId });

                        if (res)
                            this._log.Info($"Save {nameof(DevicePropertyTypeEnum.BindInstitutionID)} {firstDevice.SerialNumber} successfully. ");
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures from any of the services, including the binding rewrite, are shown to
                // the user instead of reaching Forget.
                this.ShowErrorNotification(ex);
            }
            finally
            {
                this.IsBusy = false;
                _isLoading = false;
            }
        }

        private IEnumerable<DeviceViewModel> ToViewModel(IEnumerable<Device> devices, ActivationInfo actionvationInfo)
        {
            // A null device list gives an empty sequence; each wrapper receives the container and
            // the same activation info.
            return devices?.Select(device => new DeviceViewModel(device, _container, actionvationInfo)) ?? Enumerable.Empty<DeviceViewModel>();
        }
    }
}
