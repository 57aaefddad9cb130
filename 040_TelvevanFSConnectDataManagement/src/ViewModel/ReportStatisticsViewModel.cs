/*
 * View model for a report statistics screen: the user picks a preset date range, institutions and
 * devices, and a search loads matching statistics into ItemsView. BuildFirstRequirement runs at
 * construction and on reset. It creates fresh filter and selection collections and commands, then
 * reloads the institution and device lists. Changing the institution selection looks up each
 * selected institution's devices and replaces SelectedDevices with their distinct serial numbers.
 * Loading the view fills any list not yet loaded. The first activation with no results runs a
 * query, which sends the date range plus comma-joined selections to the data management service.
 */
using Telvevan.Core;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class ReportStatisticsViewModel: ViewModelBase
    {
        /// <summary>
        /// These labels are also the switch keys in StartTimeForFilter. A label that matches none
        /// of them gives a range covering only today.
        /// </summary>
        const string OneWeek = "最近一周";
        const string HalfMonth = "最近半个月";
        const string OneMonth = "最近一个月";
        const string ThreeMonth = "最近三个月";

        private readonly IDataManagementService _dataManagementService;
        private readonly IInstitutionService _institutionService;
        private readonly IDeviceService _deviceService;

        /// <summary>
        /// These fields hold the last non-null list returned by each load method, kept beside the
        /// bindable copies.
        /// </summary>
        private IEnumerable<Core.Institution> _AllInstitutions;
        private IEnumerable<Core.Data.Device> _AllDevices ;


        public ReportStatisticsViewModel(IServiceContainer container)
            : base(container)
        {
            _dataManagementService = _container.Resolve<IDataManagementService>();
            _institutionService = container.Resolve<IInstitutionService>();
            _deviceService = container.Resolve<IDeviceService>();

            BuildFirstRequirement();
        }

        private ObservableCollection<string> _filters;
        public ObservableCollection<string> Filters
        {
            get
            {
                return _filters;
            }
            set
            {
                SetProperty(ref _filters, value);
            }
        }

        private string _selectedFilter;
        public string SelectedFilter
        {
            get
            {
                return _selectedFilter;
            }
            // The date range is recomputed before the label is stored, so any assignment, even of
            // the same label, moves the range to the current day.
            set
            {
                DateTimeStart = StartTimeForFilter(value);
                DateTimeEnd = EndTimeForFilter(value);
                SetProperty(ref _selectedFilter, value);
            }
        }

        private DateTime _dateTimeStart;
        public DateTime DateTimeStart
        {
            get
            {
                return _dateTimeStart;
            }
            // This setter notifies on every assignment, unlike the SetProperty-based properties.
            set
            {
                _dateTimeStart = value;
                RaisePropertyChanged(() => DateTimeStart);
            }
        }

        private DateTime _dateTimeEnd;
        public DateTime DateTimeEnd
        {
            get
            {
                return _dateTimeEnd;
            }
            set
            {
                _dateTimeEnd = value;
                RaisePropertyChanged(() => DateTimeEnd);
            }
        }

        private ObservableCollection<Core.Institution> _institutions;
        public ObservableCollection<Core.Institution> Institutions
        {
            get
            {
                return _institutions;
            }
            set
            {
                SetProperty(ref _institutions, value);
            }
        }

        /// <summary>
        /// Institution ids are held as objects. LoadDevicesWithInstitutions casts each one to
        /// string, and QueryReportStatistics joins their ToString values.
        /// </summary>
        private ObservableCollection<object> _selectedInstitutions;
        public ObservableCollection<object> SelectedInstitutions
        {
            get
            {
                return _selectedInstitutions;
            }
            set
            {
                SetProperty(ref _selectedInstitutions, value);
            }
        }

        private ObservableCollection<DeviceForComBox> _devices;
        public ObservableCollection<DeviceForComBox> Devices
        {
            get
            {
                return _devices;
            }
            set
            {
                SetProperty(ref _devices, value);
            }
        }

        private ObservableCollection<object> _selectedDevices;
        /// <summary>
        /// After an institution change, this holds device serial-number strings.
        /// </summary>
        public ObservableCollection<object> SelectedDevices
        {
            get
            {
                return _selectedDevices;
            }
            set
            {
                SetProperty(ref _selectedDevices, value);
            }
        }

        private ObservableCollection<ReportStatisticsModel> _itemsView;
        public ObservableCollection<ReportStatisticsModel> ItemsView
        {
            get
            {
                return _itemsView;
            }
            set
            {
                SetProperty(ref _itemsView, value);
            }
        }

        public RelayCommand SearchCommand { get; set; }
        public RelayCommand ResetCommand { get; set; }

        private async void SearchCommandExcute()
        {
            await QueryReportStatistics();
        }

        private void ResetCommandExcute()
        {
            BuildFirstRequirement();
        }

        /// <summary>
        /// The constructor starts loads without awaiting them, so the loading flags stop a second
        /// concurrent load of the same list.
        /// </summary>
        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();
            if ((_institutions == null) && (!IsLoadingInstitutions))
            {
                await LoadInstitutions();
            }
            if ((_devices == null) && (!IsLoadingDevices))
            {
                await LoadDevices();
            }
        }

        protected override async void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            // A query runs only on activation while no result set exists. A null service result
            // leaves _itemsView null, so the next activation tries again.
            if ((_itemsView == null) & (isActive))
            {
                await QueryReportStatistics();
            }
        }

        #region PrivateMethods

        /// <summary>
        /// Each flag is true only while its load is awaiting the service.
        /// </summary>
        private bool IsLoadingInstitutions;
        private bool IsLoadingDevices;

        /// <summary>
        /// Any add, remove or reset reloads devices for the whole current selection. The returned
        /// Task is not awaited.
        /// </summary>
        private void SelectedInstitutions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            LoadDevicesWithInstitutions(_selectedInstitutions);
        }

        /// <summary>
        /// Used by the constructor and by Reset. The change handler is attached to the newly
        /// created SelectedInstitutions collection.
        /// </summary>
        private async void BuildFirstRequirement()
        {
            Filters = new ObservableCollection<string>()
            {
                OneWeek, HalfMonth, OneMonth, ThreeMonth
            };
            // Assigning the filter here also sets the initial one-week date range.
            SelectedFilter = OneWeek;

            SelectedInstitutions = new ObservableCollection<object>();
            SelectedInstitutions.CollectionChanged += SelectedInstitutions_CollectionChanged;

            SelectedDevices = new ObservableCollection<object>();

            SearchCommand = new RelayCommand(SearchCommandExcute, false);
            ResetCommand = new RelayCommand(ResetCommandExcute, false);

            // Only the backing fields are cleared, with no change notification, which forces both
            // loads below to run.
            _institutions = null;
            _devices = null;

            if (_institutions == null)
            {
                await LoadInstitutions();
            }
            if (_devices == null)
            {
                await LoadDevices();
            }
        }

        /// <summary>
        /// Subtracting N-1 days and truncating to midnight makes each preset cover N calendar days,
        /// including today. For example, OneWeek at day 10, 15:00 starts at day 4, 00:00, and
        /// together with today's 23:59:59 end that spans 7 days. HalfMonth covers 15 days, OneMonth
        /// 30 and ThreeMonth 90.
        /// </summary>
        private DateTime StartTimeForFilter(string filter)
        {
            DateTime result = DateTime.Now;
            int day = 0;
            switch (filter)
            {
                case OneWeek: day = -6; break;
                case HalfMonth: day = -14; break;
                case OneMonth: day = -29; break;
                case ThreeMonth: day = -89; break;
            }
            result = result.AddDays(day);
            return result.Date;
        }

        /// <summary>
        /// The filter is ignored, and every preset ends at 23:59:59 local time today.
        /// </summary>
        private DateTime EndTimeForFilter(string filter)
        {
            DateTime result = DateTime.Now;
            return new DateTime(result.Year, result.Month, result.Day, 23, 59, 59);
        }

        /// <summary>
        /// A null result keeps the previously loaded list.
        /// </summary>
        private async Task LoadInstitutions()
        {
            IsLoadingInstitutions = true;
            var result = await _institutionService.QueryAsync();
            if (result != null)
            {
                _AllInstitutions = result;
                Institutions = new ObservableCollection<Core.Institution>(result);
            }
            IsLoadingInstitutions = false;
        }

        private async Task LoadDevices()
        {
            IsLoadingDevices = true;
            var result = await _deviceService.GetAll();
            if (result != null)
            {
                _AllDevices = result;
                // Each device goes through the implicit conversion, which copies its serial number
                // and display name.
                Devices = new ObservableCollection<DeviceForComBox>(result.Select(x => (DeviceForComBox)x));
            }
            IsLoadingDevices = false;
        }

        /// <summary>
        /// A null or empty selection just clears SelectedDevices. Otherwise the selection is copied
        /// to an array first, so the loop does not enumerate the live collection across awaits. The
        /// results are deduplicated by serial number, so two institutions sharing device S1 yield
        /// S1 once.
        /// </summary>
        private async Task LoadDevicesWithInstitutions(ObservableCollection<object> insts = null)
        {
            if ((insts == null) || !insts.Any())
            {
                SelectedDevices = new ObservableCollection<object>();
                return;
            }

            var deviceName = new object[insts.Count];
            insts.CopyTo(deviceName, 0);
            List<InstitutionDevice> devs = new List<InstitutionDevice>();

            // The foreach casts each element to string, so a non-string item throws
            // InvalidCastException.
            foreach (string item in deviceName)
            {
                var result = await _institutionService.GetByInstitutionId(item);
                devs.AddRange(result);
            }

            SelectedDevices = new ObservableCollection<object>(devs.Select(x => x.SerialNumber).Distinct());
        }

        /// <summary>
        /// A null selection is sent as an empty string, and selections are joined with commas, so
        /// institutions A and B become "A,B". A null result leaves ItemsView unchanged.
        /// </summary>
        private async Task QueryReportStatistics()
        {
            IsBusy = true;
            string insts = string.Empty;
            string devs = string.Empty;
            if (_selectedInstitutions != null)
            {
                insts = String.Join(",", _selectedInstitutions);
            }
            if (_selectedDevices != null)
            {
                devs = String.Join(",", _selectedDevices);
            }
            var result = await _dataManagementService.QueryReportStatistics(_dateTimeStart, _dateTimeEnd, insts, devs);
            if (result != null)
            {
                ItemsView = new ObservableCollection<ReportStatisticsModel>(result);
            }
            IsBusy = false;
        }
        #endregion
    }

    /// <summary>
    /// ToString returns the serial number, so default display and String.Join use it. Converting
    /// from Device copies the serial number and display name. Converting from InstitutionDevice
    /// copies only the serial number, leaving DeviceName null.
    /// </summary>
    public class DeviceForComBox
    {
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }

        public override string ToString()
        {
            return SerialNumber;
        }

        public static implicit operator DeviceForComBox(Core.Data.Device item)
        {
            return new DeviceForComBox
            {
                SerialNumber = item.SerialNumber,
                DeviceName = item.DisplayName
            };
        }

        public static implicit operator DeviceForComBox(InstitutionDevice item)
        {
            return new DeviceForComBox
            {
                SerialNumber = item.SerialNumber
            };
        }
    }
}
