/*
 * Lets a user pick one of their active institutions and then save that choice. The user id arrives
 * as the view's payload, and the list comes from InitData, which runs in the background once the
 * view loads. Check runs on a background task. It first writes the institution onto the user
 * record and binds the user to it. If a short device name is set in configuration, it rebinds that
 * device to the institution and may seed a first user setting. The window closes only when the
 * user edit succeeds.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    public class LoginCheckInstitutionViewModel : ViewModelBase

    {
        /// <summary>
        /// Resolved from the container in the constructor and used by Check to read, delete and add
        /// the device's BindInstitutionID property.
        /// </summary>
        private IDevicePropertyProxy _devicePropertyService;
        private ObservableCollection<Institution> _institutions;

        private readonly IInstitutionService _institutionService;

        private readonly IInstitutionUserServiceProxy _institutionUserService;
        private Institution selectedInstitution;
        private readonly IUserManagementService _userService;
        private readonly IUserManager _userManager;
        /// <summary>
        /// Device name kept in configuration under "TargetDevices". Check only acts on it when it
        /// is non-empty and under 10 characters long.
        /// </summary>
        public string TargetDevices
        {
            get
            {
                return GetConfigValue<string>("TargetDevices");
            }
            set
            {
                SetConfigValue("TargetDevices", value);
                RaisePropertyChanged(nameof(TargetDevices));
            }
        }

        /// <summary>
        /// Stored in configuration under the key "UserSetting". Check assigns it only when the
        /// stored list exists but is empty.
        /// </summary>
        public List<UserSetting> UserSettings
        {
            get
            {
                return GetConfigValue<List<UserSetting>>("UserSetting");
            }
            set
            {
                SetConfigValue("UserSetting", value);
                RaisePropertyChanged(nameof(UserSettings));
            }
        }

        public LoginCheckInstitutionViewModel(IServiceContainer container) : base(container)

        {
            _container = container;


            // CanCheck ties the command's availability to having a selection. Check also tests
            // SelectedInstitution again before doing any work.
            CheckCommand = new RelayCommand(Check, CanCheck);
            Institutions = new ObservableCollection<Institution>();



            _institutionService = _container.Resolve<IInstitutionService>();
            _institutionUserService = _container.Resolve<IInstitutionUserServiceProxy>();
            _userService = _container.Resolve<IUserManagementService>();
            _userManager = _container.Resolve<IUserManager>();
            _devicePropertyService = container.Resolve<IDevicePropertyProxy>();
        }
        /// <summary>
        /// All work runs inside Task.Run, so the UI thread never waits on the services. Any
        /// exception in the sequence is caught and shown through ShowErrorMessage.
        /// </summary>
        private void Check()
        {
            if (SelectedInstitution != null)
            {
                Task.Run(async () =>
                {
                    try
                    {
                    //update
                    var userData = await _userService.GetUserById(Userid);
                    if (userData != null)
                    {
                        userData.InstitutionId = this.SelectedInstitution?.InstitutionId;
                        userData.InstitutionId = SelectedInstitution?.InstitutionId;
                        userData.IsValid = true;
                        // The device binding and settings steps below run whatever this returns.
                        // The result only decides, at the end, whether the window closes.
                        var result = (bool)await _userService.EditAsync(userData);
                        var result2nd = await _institutionUserService.BindAsync(SelectedInstitution?.InstitutionId, Userid);
                        if (!string.IsNullOrEmpty(TargetDevices) && TargetDevices.Length < 10)
                        {
                            // If a BindInstitutionID entry already exists for the device, it is
                            // deleted and a new one added, and the add happens only when the
                            // delete returns true. If no entry exists, the new one is added
                            // directly.
                            if (await _devicePropertyService.GetByDeviceAndProperty(TargetDevices, "BindInstitutionID") != null)
                            {
                                var unbound = await _devicePropertyService.DeleteByDeviceAndProperty(TargetDevices, "BindInstitutionID");
                                if (unbound)
                                {
                                    var re = await _devicePropertyService.Add(new Core.Data.DeviceProperty()
                                    {
                                        Device = TargetDevices,
                                        Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID),
                                        Value = SelectedInstitution?.InstitutionId,
                                    });
                                    if (re)
                                    {
                                        _log.Info($"Save BindInstitutionID {TargetDevices} successfully. ");
                                    }
                                }
                            }
                            else
                            {
                                var resultRe = await _devicePropertyService.Add(new Core.Data.DeviceProperty()
                                {
                                    Device = TargetDevices,
                                    Property = Enum.GetName(typeof(DevicePropertyTypeEnum), DevicePropertyTypeEnum.BindInstitutionID),
                                    Value = SelectedInstitution?.InstitutionId
                                });
                                if (resultRe)
                                {
                                    _log.Info($"Save BindInstitutionID {TargetDevices} successfully. ");
                                }

                            }
                            //save user setting
                            if (UserSettings?.Any() == false)
                            {
                                UserSettings = new List<UserSetting>()
                                {
                                    new UserSetting()
                                    {
                                        // For example, device "D1" and IssueTo "X" give "D1 (X)".
                                        UserSelectedDevices = TargetDevices + " (" + SelectedInstitution?.IssueTo + ")" ,
                                        User = _userManager?.CurrentUser,
                                    },

                                };
                                // Assigning UserSettings already writes the value through
                                // SetConfigValue; this call then saves the configuration.
                                _configuration.Save();

                                RaisePropertyChanged(nameof(UserSettings));
                            }
                        }
                        if (result)
                        {
                            // Closing goes through the UI dispatcher at ApplicationIdle priority,
                            // because this code runs on a worker thread.
                            ExecuteOnUIThread(() =>
                            {
                                ViewContainer.Close(true);
                            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        ShowErrorMessage(ex);
                    }
                });
            }
        }
        private bool CanCheck()
        {
            return SelectedInstitution != null;
        }
        public string Userid { get; set; }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            // InitData is started but not awaited. Userid is set from the payload right after,
            // while the query may still be running.
            Task.Run(async () =>
            {
                await InitData();
            });
            if (ViewContainer.Payload is string id)
            {
                Userid = id;
            }
        }
        /// <summary>
        /// If the current user has no institution id, Institutions stays the empty collection set
        /// up in the constructor.
        /// </summary>
        private async Task InitData()
        {
            var institutions = await _institutionService.QueryAsync();

            var userInstitutionId = _userManager?.CurrentUser?.InstitutionId;
            if (!string.IsNullOrWhiteSpace(userInstitutionId))
            {
                // The user's institution string can hold several comma-separated ids; each is
                // compared whole.
                var userSite = institutions?.Where(i => i.IsActive == 1 && userInstitutionId.Split(',').Contains(i.InstitutionId));
                if (userSite != null)
                {
                    // At most the first 8 matches are shown, in the order the query returned them.
                    Institutions = new ObservableCollection<Institution>(userSite.Take(8));
                }
            }

        }

        public ObservableCollection<Institution> Institutions { get => _institutions; set { SetProperty(ref _institutions, value, nameof(Institutions)); } }

        public RelayCommand CheckCommand { get; set; }

        public Institution SelectedInstitution { get => selectedInstitution; set { SetProperty(ref selectedInstitution, value, nameof(SelectedInstitution)); } }


    }
}
