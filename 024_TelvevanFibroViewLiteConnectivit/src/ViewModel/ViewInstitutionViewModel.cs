/*
 * Read-only popup view model for one institution. When a payload arrives, it copies the fields of
 * the given institution row, fetches the licensed device list from the institution service, and
 * marks which of those devices belong to the institution. The OK command closes the popup with a
 * true result.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class ViewInstitutionViewModel : PopupViewModel
    {
        private readonly IInstitutionService _institutionService;
        public ViewInstitutionViewModel(Core.IServiceContainer container)
            : base(container)
        {
            // Resolves the service through the base class's _container field and starts with an
            // empty selection collection, so bindings have a collection before any payload
            // arrives.
            _institutionService = _container.Resolve<IInstitutionService>();
            OkCommand = new RelayCommand(OK);
            SelectedDevice = new ObservableCollection<LicDevice>();
        }

        private void OK()
        {
            // Closes with a true result; does nothing if no view container is attached.
            ViewContainer?.Close(true);
        }

        private string _imageSouce;
        public string ImageSouce
        {
            get { return _imageSouce; }
            set
            {
                _imageSouce = value;
                RaisePropertyChanged(nameof(ImageSouce));
                // ImageSouce, ExternalCode and SelectedDevice also announce IsDirty, so anything
                // bound to it re-reads its value when they change.
                OnPropertyChanged("IsDirty");
            }
        }

        private string _imagePath;
        public string ImagePath
        {
            get { return _imagePath; }
            set
            {
                _imagePath = value;
                RaisePropertyChanged(nameof(ImagePath));
            }
        }


        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

        }
        /// <summary>
        /// Only an InstitutionViewModel payload is used; any other payload is left to the base
        /// class. The method is async void, so the device list fills in after the caller has
        /// returned, while the scalar fields are already set.
        /// </summary>
        protected override async void OnSetpayload(object payload)
        {
            base.OnSetpayload(payload);

            if (payload is InstitutionViewModel)
            {
                var institutionInfo = payload as InstitutionViewModel;
                this.ID = institutionInfo.ID;
                this.InstitutionId = institutionInfo.InstitutionId;
                this.Address = institutionInfo.Address;
                this.IssueTo = institutionInfo.IssueTo;
                this.Title = institutionInfo.Title;
                this.ExternalCode = institutionInfo.ExternalCode;
                this.IsActive = institutionInfo.IsActive;
                this.CreateTime = institutionInfo.CreateTime;
                this.UpdateTime = institutionInfo.UpdateTime;
                this.ImageSouce = institutionInfo.Logo;
                this.ImagePath = institutionInfo.ImagePath;
                // Devices is replaced on every payload with the service's current licensed device
                // list.
                var lics = await _institutionService.GetLicDevices();
                Devices = new ObservableCollection<LicDevice>(lics);
                // The existing selection collection is cleared and refilled instead of replaced,
                // so a view bound to it keeps the same instance. It is recreated only if it was
                // set to null.
                if (SelectedDevice == null)
                {
                    SelectedDevice = new ObservableCollection<LicDevice>();
                }
                SelectedDevice.Clear();
                if (string.IsNullOrEmpty(institutionInfo.Devices) == false)
                {
                    // Devices holds comma-separated serial numbers. For example, A1,,B2 splits
                    // into A1, an empty entry that is skipped, and B2. Each serial is matched
                    // against Devices, and serials with no licensed device are dropped.
                    var chks = institutionInfo.Devices.Split(',');
                    foreach (var item in chks)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            var selectitem = Devices.FirstOrDefault(i => i.SerialNumber == item);
                            if (selectitem != null)
                            {
                                SelectedDevice.Add(selectitem);
                                // Notification is raised after each added device, not once at the
                                // end.
                                RaisePropertyChanged(nameof(SelectedDevice));
                            }
                        }

                    }
                }
            }
        }

        int _id;
        public int ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                RaisePropertyChanged(nameof(ID));
            }
        }

        string _issueTo;
        public string IssueTo
        {
            get
            {
                return _issueTo;
            }
            set
            {
                _issueTo = value;
                RaisePropertyChanged(nameof(IssueTo));
            }
        }

        string _title;
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref _title, value);
            }
        }

        string _institutionId;
        public string InstitutionId
        {
            get
            {
                return _institutionId;
            }
            set
            {
                _institutionId = value;
                RaisePropertyChanged(nameof(InstitutionId));
            }
        }

        bool _isActive;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                _isActive = value;
                RaisePropertyChanged(nameof(IsActive));
            }
        }

        string _address;
        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
                RaisePropertyChanged(nameof(Address));
            }
        }

        string _externalCode;
        public string ExternalCode
        {
            get
            {
                return _externalCode;
            }
            set
            {
                _externalCode = value;
                RaisePropertyChanged(nameof(ExternalCode));
                OnPropertyChanged("IsDirty");
            }
        }

        private ObservableCollection<LicDevice> devices;
        public ObservableCollection<LicDevice> Devices
        {
            get { return devices; }
            set
            {
                devices = value;
                RaisePropertyChanged(nameof(Devices));
            }
        }

        private ObservableCollection<LicDevice> selectedDevice;
        public ObservableCollection<LicDevice> SelectedDevice
        {
            get { return selectedDevice; }
            set
            {
                selectedDevice = value;
                RaisePropertyChanged(nameof(SelectedDevice));
                OnPropertyChanged("IsDirty");
            }
        }

        DateTime _createTime;
        public DateTime CreateTime
        {
            get
            {
                return _createTime;
            }
            set
            {
                _createTime = value;
                RaisePropertyChanged(nameof(CreateTime));
            }
        }
        DateTime? _updateTime;
        public DateTime? UpdateTime
        {
            get
            {
                return _updateTime;
            }
            set
            {
                _updateTime = value;
                RaisePropertyChanged(nameof(UpdateTime));
            }
        }

        public RelayCommand OkCommand { get; set; }
    }
}
