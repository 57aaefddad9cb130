/*
 * Drives a report pass-statistics screen: it keeps a time-range filter, institution, device,
 * province and city selections, and a result list of ReportStatisticsModel rows. The constructor
 * resolves services, sets defaults and starts loading institutions and devices through
 * BuildFirstRequirement, then reads a CSV that maps institution names to province and city.
 * Changes to the institution selection rewrite the device selection. QueryReportStatistics sends
 * the date range and comma-joined ids to the data service, ranks rows by failures, tags each row
 * with its location, applies the province and city filters and computes a pass rate. Users whose
 * role is not administrator are limited to institutions linked to their user ID.
 */
using Telvevan.Core;
using Telvevan.Core.Data.Model;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.Core.Data;
using Dapper;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    public class ReportPassStatisticsViewModel : ViewModelBase
    {
        #region Constructor

        public ReportPassStatisticsViewModel(IServiceContainer container ) : base(container)
        {
            _dataManagementService = _container.Resolve<IDataManagementService>();
            _institutionService = container.Resolve<IInstitutionService>();
            _deviceService = container.Resolve<IDeviceService>();
            _userManager = _container.Resolve<IUserManager>();
            // BuildFirstRequirement is async void, so the constructor moves on to the CSV load as
            // soon as the first awaited service call is pending, and the lists fill in later.
            BuildFirstRequirement();

            //从CSV文件中加载机构的省市映射
            LoadInstitutionLocationMap("output_P_C.csv");
        }

        #endregion


        #region Declare

        /// <summary>
        /// Display texts for the time-range filter. StartTimeForFilter switches on these exact
        /// constants, so the Filters list and the switch cases must use the same strings.
        /// </summary>
        private const string OneWeek = "最近一周";
        private const string HalfMonth = "最近半个月";
        private const string OneMonth = "最近一个月";
        private const string ThreeMonth = "最近三个月";

        #region Services

        private readonly IDataManagementService _dataManagementService;
        private readonly IInstitutionService _institutionService;
        private readonly IDeviceService _deviceService;
        private IUserManager _userManager;

        #endregion

        /// <summary>
        /// 机构-> (省，市) 的映射表
        /// </summary>
        private Dictionary<string, Tuple<string, string>> _institutionLocationMap;
        
        #region Local Fields

        /// <summary>
        /// Institutions visible to the current user. For non-administrators this is the source for
        /// default institution and device scopes in QueryReportStatistics, so it has to be loaded
        /// before a query runs.
        /// </summary>
        private List<Telvevan.Core.Institution> _AllInstitutions;
        /// <summary>
        /// Every device for administrators, or the valid devices of the user's institutions
        /// otherwise. QueryReportStatistics joins their serial numbers when no device is selected.
        /// </summary>
        private IEnumerable<Telvevan.Core.Data.Device> _AllDevices;
        private IEnumerable<Telvevan.Core.Data.Device> _AllProvince;
        private IEnumerable<Telvevan.Core.Data.Device> _AllCity;

        /// <summary>
        /// Checked in OnViewLoaded so that a load already running is not started a second time.
        /// Each flag is set before the service call and cleared after it.
        /// </summary>
        private bool IsLoadingInstitutions;
        private bool IsLoadingDevices;

        // 省市选择, 不存数据库，只存本地内存
        private ObservableCollection<string> _selectedProvinces = new ObservableCollection<string>();
        /// <summary>
        /// BuildFirstRequirement clears these in place rather than replacing them, so views bound
        /// to them keep the same instances.
        /// </summary>
        private ObservableCollection<string> _selectedCitys = new ObservableCollection<string>();
        #endregion

        #region Bindable Properties
        private ObservableCollection<string> _filters;
        private string _selectedFilter;

        private DateTime _dateTimeStart;
        private DateTime _dateTimeEnd;

        private ObservableCollection<Telvevan.Core.Institution> _institutions;
        private ObservableCollection<object> _selectedInstitutions;

        private ObservableCollection<DeviceForComBox> _devices;
        private ObservableCollection<string> _provinces;
        private ObservableCollection<string> _citys;
        private ObservableCollection<object> _selectedDevices;
        private ObservableCollection<Telvevan.Core.Data.Model.ReportStatisticsModel> _itemsView;
        #endregion

        #endregion

        #region Binding

        #region Properties

        public ObservableCollection<string> Filters
        {
            get { return _filters; }
            set { SetProperty(ref _filters, value); }
        }

        /// <summary>
        /// The date range is recomputed before the field changes. For OneWeek this gives midnight
        /// six days ago through 23:59:59 today, seven calendar days including today.
        /// </summary>
        public string SelectedFilter
        {
            get { return _selectedFilter; }
            set {
                DateTimeStart = StartTimeForFilter(value);
                DateTimeEnd = EndTimeForFilter(value);
                SetProperty(ref _selectedFilter, value); }
        }

        public DateTime DateTimeStart
        {
            get { return _dateTimeStart; }
            set
            {
                _dateTimeStart = value;
                RaisePropertyChanged("DateTimeStart");
            }
        }
        public DateTime DateTimeEnd
        {
            get { return _dateTimeEnd; }
            set
            {
                _dateTimeEnd = value;
                RaisePropertyChanged("DateTimeEnd");
            }
        }


        public ObservableCollection<Telvevan.Core.Institution> Institutions
        {
            get { return _institutions; }
            set { SetProperty(ref _institutions, value); }
        }

        /// <summary>
        /// Items are used as institution id strings. Assigning a new collection here does not move
        /// the CollectionChanged handler, which only BuildFirstRequirement attaches.
        /// </summary>
        public ObservableCollection<object> SelectedInstitutions
        {
            get { return _selectedInstitutions; }
            set { SetProperty(ref _selectedInstitutions, value); }
        }

        public ObservableCollection<DeviceForComBox> Devices
        {
            get { return _devices; }
            set { SetProperty(ref _devices, value); }
        }

        public ObservableCollection<string> Provinces
        {
            get { return _provinces; }
            set { SetProperty(ref _provinces, value); }
        }

        public ObservableCollection<string> SelectedProvinces
        {
            get { return _selectedProvinces; }
            set { SetProperty(ref _selectedProvinces, value); }
        }

        public ObservableCollection<string> Citys
        {
            get { return _citys; }
            set { SetProperty(ref _citys, value); }
        }
        public ObservableCollection<string> SelectedCitys
        {
            get { return _selectedCitys; }
            set { SetProperty(ref _selectedCitys, value); }
        }

        /// <summary>
        /// Items are device serial numbers. The collection is replaced whenever the institution
        /// selection changes, so a manual device choice is overwritten by the serials of the
        /// selected institutions.
        /// </summary>
        public ObservableCollection<object> SelectedDevices
        {
            get { return _selectedDevices; }
            set { SetProperty(ref _selectedDevices, value); }
        }

        public ObservableCollection<ReportStatisticsModel> ItemsView
        {
            get { return _itemsView; }
            set { SetProperty(ref _itemsView, value); }
        }

        #endregion

        #region Command

        /// <summary>
        /// Both commands are created in BuildFirstRequirement, so a reset replaces the instances.
        /// These are plain auto-properties that raise no change notification.
        /// </summary>
        public RelayCommand SearchCommand { get; set; }

        public RelayCommand ResetCommand { get; set; }

        #endregion

        #endregion

        #region CommandExcute

        /// <summary>
        /// Starts the query with the current filters. The command itself does not wait for the
        /// query to finish.
        /// </summary>
        private async void SearchCommandExcute()
        {
            await QueryReportStatistics();
        }

        /// <summary>
        /// Restores the default filter and reloads institutions and devices, but leaves ItemsView
        /// showing the last results until the next search.
        /// </summary>
        private void ResetCommandExcute()
        {
            BuildFirstRequirement();
        }

        #endregion

        #region ControlOverride
        /// <summary>
        /// Institutions load before devices because the non-administrator device load derives its
        /// list from _AllInstitutions. The null and flag checks skip lists that are already filled
        /// or still loading, for example from the constructor.
        /// </summary>
        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();

            if (_institutions == null && !IsLoadingInstitutions)
            {
                await LoadInstitutions();
            }

            if (_devices == null && !IsLoadingDevices)
            {
                await LoadDevices();
            }
        }
        #endregion

        /// <summary>
        /// Queries only while ItemsView is unset. If the query returns early, as for a
        /// non-administrator with no institutions, ItemsView stays null and the next activation
        /// tries again.
        /// </summary>
        protected override async void OnActiveChanged(bool isActive)
        {
            base.OnActiveChanged(isActive);
            //if报告医生报告统计详情_itemsView为空，是用户可能还没有浏览，所两为空，就请求服务，否则就不请求服务。
            if (_itemsView == null & isActive)
            {
                await QueryReportStatistics();
            }

        }

        /// <summary>
        /// Every add or remove recomputes SelectedDevices from the whole institution selection, not
        /// just the changed item. The returned task is not awaited.
        /// </summary>
        private void SelectedInstitutions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            LoadDevicesWithInstitutions(_selectedInstitutions);

        }

        #region Implement

        /// <summary>
        /// Used both at construction and by Reset. It replaces the selection collections and
        /// commands, clears province and city choices in place, and forces both lists to reload.
        /// </summary>
        private async void BuildFirstRequirement()
        {
            Filters = new ObservableCollection<string> {OneWeek, HalfMonth, OneMonth, ThreeMonth};
            // Through the SelectedFilter setter this also sets DateTimeStart and DateTimeEnd.
            SelectedFilter = OneWeek;

            SelectedInstitutions = new ObservableCollection<object>();
            SelectedInstitutions.CollectionChanged += SelectedInstitutions_CollectionChanged;
            SelectedDevices = new ObservableCollection<object>();


            SelectedCitys?.Clear();
            SelectedProvinces?.Clear();

            SearchCommand = new RelayCommand(SearchCommandExcute, false);
            ResetCommand = new RelayCommand(ResetCommandExcute, false);

            // Setting the backing fields skips change notification, and both checks below then
            // always pass. The bound lists update only when the loads assign Institutions and
            // Devices.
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

        // 实现： 根据筛选条件，返回起始时间
        private DateTime StartTimeForFilter(string filter)
        {
            DateTime dt = DateTime.Now;
            // Offsets are one less than the day count so that today is included, for example
            // ThreeMonth uses -89 to cover 90 days. An unknown filter keeps 0, so the range starts
            // at today's midnight.
            int spanDays = 0; // 相对天数

            switch (filter)
            {
                case OneWeek:
                    spanDays = -6;
                    break;
                case HalfMonth:
                    spanDays = -14;
                    break;
                case OneMonth:
                    spanDays = -29;
                    break;
                case ThreeMonth:
                    spanDays = -89;
                    break;
                default:
                    break;
            }
            dt = dt.AddDays(spanDays);
            // Truncating to midnight makes the whole first day part of the range.
            return dt.Date; 
        }

        // 实现： 根据筛选条件，返回结束时间
        private DateTime EndTimeForFilter(string filter)
        {
            DateTime dt = DateTime.Now;
            // The end is the same for every filter: 23:59:59 of the current day.
            return new DateTime(dt.Year, dt.Month, dt.Day, 23,59,59);
        }

        private async Task LoadInstitutions()
        {
            // With no logged-in user nothing loads and Institutions stays null, so a later
            // OnViewLoaded will try again.
            if ( _userManager?.CurrentUser==null)
            {
                return;
            }

            IsLoadingInstitutions = true;
            var insts = await _institutionService.QueryAsync();

            // Any role other than administrator is limited to the institutions linked to the
            // user's ID.
            if (_userManager?.CurrentUser?.RoleCode != "administrator")
            {
                var institutionUsers = await _institutionService.QueryAsyncByUserID(_userManager?.CurrentUser?.ID);
                if (institutionUsers != null)
                {
                    if (_AllInstitutions == null)
                    {
                        _AllInstitutions = new List<Core.Institution>();
                    }
                    // The list is rebuilt on every load. If the user lookup returns null, the
                    // previous list and Institutions are kept.
                    _AllInstitutions.Clear();

                    foreach (var inst in institutionUsers)
                    {
                        // Results follow the order of the user's links, and an institution linked
                        // twice appears twice.
                        var temp = (insts.ToList()).Find(x => x.InstitutionId == inst.InstitutionId);

                        _AllInstitutions.Add(temp);
                    }

                    Institutions = new ObservableCollection<Institution>(_AllInstitutions);
                }
            }
            else
            {
                if (insts != null)
                {
                    _AllInstitutions = insts.ToList();
                    Institutions = new ObservableCollection<Institution>(_AllInstitutions);
                }
            }
            IsLoadingInstitutions = false;
        }

        private async Task LoadDevices()
        {
            if ( _userManager?.CurrentUser==null)
            {
                return;
            }

            // Non-administrators get devices derived from their institutions. This branch returns
            // without setting IsLoadingDevices and without awaiting, so Devices fills in later.
            if (_userManager?.CurrentUser.RoleCode != "administrator")
            {
                LoadDevicesWithInstitutions(_AllInstitutions);
                return;
            }

            IsLoadingDevices = true;
            var devices = await _deviceService.GetAll();
            if (devices != null)
            {
                _AllDevices = devices;
                // Each Device is converted with an explicit cast to DeviceForComBox for the
                // combo-box list.
                Devices = new ObservableCollection<DeviceForComBox>(from x in devices select (DeviceForComBox)x);
            }
            IsLoadingDevices = false;
        }

        /// <summary>
        /// Builds the device list for a non-administrator. It collects the institution-device links
        /// of every institution, keeps only valid links, and looks up each serial's DisplayName in
        /// the full device list. Uid carries the link's institution id, and a serial missing from
        /// the full list gets a null DisplayName.
        /// </summary>
        private async Task LoadDevicesWithInstitutions(List<Telvevan.Core.Institution> allInstitutions)
        {
            if (allInstitutions == null)
            {
                SelectedDevices = new ObservableCollection<object>();
                return;
            }
            // Iterates a snapshot so that the loop is not disturbed if _AllInstitutions is rebuilt
            // while the awaits are pending.
            Institution[] tempInstitutionArray = new Institution[allInstitutions.Count];
            allInstitutions.CopyTo(tempInstitutionArray, 0);
            List<InstitutionDevice> devs = new List<InstitutionDevice>();
            List<Telvevan.Core.Data.Device> devsList = new List<Telvevan.Core.Data.Device>();
            foreach (var item in tempInstitutionArray)
            {
                // One service call per institution, run in sequence.
                var deviceIds = await _institutionService.GetByInstitutionId(item.InstitutionId);
                devs.AddRange(deviceIds);
            }

            IEnumerable<Telvevan.Core.Data.Device> devices = await _deviceService.GetAll();
            if (devs != null)
            {
                List<Telvevan.Core.Data.Device> devList = devices.ToList();
                foreach (var device in devs)
                {
                    if (device.IsValid)
                    {
                        string name = devList.
                            Find(s => s.SerialNumber == device.SerialNumber)?.
                            DisplayName;
                        devsList.Add(new Telvevan.Core.Data.Device
                        {
                            Uid = device.InstitutionId,
                            SerialNumber = device.SerialNumber,
                            DisplayName = name
                        });
                    }

                }
                // _AllDevices holds the same devices as Devices so that QueryReportStatistics can
                // join their serial numbers as the default device scope.
                _AllDevices = new ObservableCollection<Core.Data.Device>(devsList);
                Devices = new ObservableCollection<DeviceForComBox>(from x in devsList select (DeviceForComBox)x);
            }
        }

        /// <summary>
        /// 根据雷达（可多选）选择的机构列表
        /// 获取雷达列表中，雷达的信息
        /// </summary>
        /// <param name="insts">机构集合</param>
        private async Task LoadDevicesWithInstitutions(ObservableCollection<object> insts=null)
        {
           
            // An empty institution selection clears the device selection as well, so a search then
            // falls back to the default scopes.
            if (insts == null || !insts.Any())
            {
                SelectedDevices = new ObservableCollection<object>();
                return;
            }
            

            // Snapshot for the same reason as the other overload: the bound selection can change
            // during the awaits, which would break enumerating the collection directly.
            object[] tempInstitutionArray = new object[insts.Count];
            insts.CopyTo(tempInstitutionArray, 0);

            List<InstitutionDevice> devs = new List<InstitutionDevice>();
            // Each selected item is cast to string and used as an institution id.
            foreach (string item in tempInstitutionArray)
            {
                var deviceIds = await _institutionService.GetByInstitutionId(item);
                // Links from all selected institutions are pooled, so the selection built next
                // drops invalid links and lists a serial shared by several institutions only once.
                devs.AddRange(deviceIds);
            }

            //devs此时已经是完整的  读出的对应的 机构->雷达 的映射表
            SelectedDevices = new ObservableCollection<object>(
                devs.Where(s => s.IsValid).
                Select(s => s.SerialNumber).
                Distinct());
        }

        /// <summary>
        /// Builds comma-separated institution and device scopes, fetches pass statistics for the
        /// date range, then tags, filters and ranks the rows into a fresh ItemsView. Administrators
        /// with no selection send empty strings for both scopes.
        /// </summary>
        private async Task QueryReportStatistics()
        {
            string reqInstitutions = string.Empty;
            string reqDevices = string.Empty;

            // For non-administrators an empty selection becomes all of their institutions and
            // devices. With no institutions at all, the method returns before IsBusy is set, and a
            // non-empty selection below overrides these defaults.
            if (_userManager?.CurrentUser?.RoleCode != "administrator")
            {
                if (_AllInstitutions.Count > 0)
                {
                    if (_selectedInstitutions != null && _selectedInstitutions.Count <= 0)
                    {
                        reqInstitutions = string.Join(",", from x in _AllInstitutions select x.InstitutionId);
                    }
                    if (_selectedDevices != null && _selectedDevices.Count <= 0)
                    {
                        reqDevices = string.Join(",", from x in _AllDevices select x.SerialNumber);
                    }
                }
                else
                {
                    return;
                }
            }

            base.IsBusy = true;

            if (_selectedInstitutions != null && _selectedInstitutions.Count > 0)
            {
                // string.Join calls ToString on each object, so selected ids "A1" and "B2" become
                // "A1,B2".
                reqInstitutions = string.Join(",", _selectedInstitutions);
            }
            if (_selectedDevices != null && _selectedDevices.Count > 0)
            {
                reqDevices = string.Join(",", from x in _selectedDevices select x);
            }

            var queryReportStatistics = await _dataManagementService.QueryPassReportStatistics(_dateTimeStart, _dateTimeEnd, reqInstitutions, reqDevices);

            ItemsView = new ObservableCollection<ReportStatisticsModel>();
            List<ReportStatisticsModel> reports = queryReportStatistics.AsList<ReportStatisticsModel>();
            if (queryReportStatistics != null)
            {
                // Sorts by NotPassNum descending so the most failed reports come first. For
                // example, a=3 and b=7 gives 7-3=4, which places b before a.
                reports.Sort((ReportStatisticsModel a, ReportStatisticsModel b) => { return b.NotPassNum - a.NotPassNum; });
                for (int i = 0; i < queryReportStatistics.Count(); i++)
                {
                    ReportStatisticsModel item = reports[i];

                    // 省市信息：从映射表中查找机构对应的省市
                    if (_institutionLocationMap != null &&
                        _institutionLocationMap.TryGetValue(item.InstitutionName, out Tuple<string, string> location))
                    {
                        // The lookup is by institution name and ignores case, because the map was
                        // built with OrdinalIgnoreCase.
                        item.Province = location.Item1;
                        item.City = location.Item2;
                    }
                    else
                    {
                        // 找不到则为空
                        item.Province = "";
                        item.City = "";
                    }
                    
                    // 省市过滤（如果用户选择了省市，则过滤）
                    bool provinceMatch = !(SelectedProvinces?.Count > 0) || SelectedProvinces.Contains(item.Province);
                    // An empty choice matches every row; otherwise the match must be exact. Rows
                    // with no mapped location carry empty strings, so they drop out as soon as any
                    // province or city is selected.
                    bool cityMatch = !(SelectedCitys?.Count > 0) || SelectedCitys.Contains(item.City);
                    
                    if (provinceMatch && cityMatch)
                    {
                        // Integer arithmetic: NotPassNum 3 of Reports 8 gives 3*100/8 = 37, so the
                        // rate is 63. Because the division truncates, the rate rounds up.
                        item.ReportPassRate = 100 - item.NotPassNum * 100 / item.Reports;
                        ItemsView.Add(item);
                    }
                }
            }
            // IsBusy is cleared only after all rows have been added.
            base.IsBusy = false;
        }

        /// <summary>
        /// 从CSV文件加载机构->省市的映射
        /// CSV格式：机构名称,省份,城市
        /// </summary>
        /// <param name="csvFilePath">CSV文件路径</param>
        private void LoadInstitutionLocationMap(string csvFilePath)
        {
            // Runs once per instance. The map is created before the file check, so a missing file
            // leaves an empty map and leaves Provinces and Citys null.
            if (_institutionLocationMap != null)
                return; // 已加载，不重复加载
                
            _institutionLocationMap = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
            
            // A relative path is resolved against the process's current working directory.
            if (!System.IO.File.Exists(csvFilePath))
                return;
            
            // 初始化省市列表
            Provinces = new ObservableCollection<string>();
            Citys = new ObservableCollection<string>();
                
            // The whole file is read at once as UTF-8.
            string[] lines = System.IO.File.ReadAllLines(csvFilePath, System.Text.Encoding.UTF8);
            if (lines.Length == 0)
                return;
            
            // 第一行为标题行，从第二行开始解析
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                
                // Lines with fewer than three fields are skipped, and fields after the third are
                // ignored. Surrounding quotes and spaces are trimmed, so a field such as "Name"
                // becomes Name.
                string[] fields = line.Split(',');
                if (fields.Length >= 3)
                {
                    string institutionName = fields[0].Trim('"', ' ');
                    string province = fields[1].Trim('"', ' ');
                    string city = fields[2].Trim('"', ' ');
                    
                    // 收集唯一的省市
                    if (!Provinces.Contains(province))
                        Provinces.Add(province);
                    
                    if (!Citys.Contains(city))
                        Citys.Add(city);
                    
                    // The indexer means a later row for the same name, compared ignoring case,
                    // replaces the earlier location without error.
                    _institutionLocationMap[institutionName] = Tuple.Create(province, city);
                }
            }
        }

        #endregion
    }
}
