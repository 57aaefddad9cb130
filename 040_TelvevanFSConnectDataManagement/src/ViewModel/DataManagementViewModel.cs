/*
 * Backs a data management screen: the user picks grid columns, narrows records by a date window,
 * indication, CAP range and E range, queries the data management service for the current user, and
 * exports the grid to an Excel workbook. Column choices come either from a modal expression window
 * or from saved configuration. They become RadGridView columns and also decide which properties
 * the export reads by reflection. SwitchModel selects between two sets of CAP and E filter options
 * and sends an examOrgan value of 1 or 0 with each query. The grid control is captured when the
 * view's loaded command fires, and saved headers plus indication options load once the view is
 * loaded.
 */
using Telvevan.Business.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Helper;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.DataManagement.Converts;
using Telvevan.FSConnect.DataManagement.Interfaces;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.Localization;
using OfficeOpenXml;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// Derives from the core ViewModelBase, which supplies the _configuration, _messageService and
    /// _log members, SetProperty, RaisePropertyChanged and the UI and background thread helpers
    /// used below.
    /// </summary>
    public class DataManagementViewModel : Telvevan.Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// Service references are resolved from the container in the constructor and kept for the
        /// lifetime of the view model.
        /// </summary>
        private readonly IServiceContainer _container;
        private readonly IServiceManager _serviceManager;
        private IDataManagementService _dataManagementService;
        private IDictionaryItemService _dictionaryItemService;
        private IUserManager _userManager;
        private IInstitutionUserServiceProxy _institutionUserService;
        private IInstitutionService _institutionService;

        /// <summary>
        /// Created lazily by OpenCreateCommand on first access and reused afterwards.
        /// </summary>
        private ChildWindowCommand _openCreateCommand;
        private ObservableCollection<ExpandoObject> dynamiColumns;
        /// <summary>
        /// Grid control taken from the view by WinLoaded; CreateNewHeaders writes to it, and
        /// CreateCallBack skips its work while it is null.
        /// </summary>
        private RadGridView dataGrid;
        private bool _isAnonymous;
        /// <summary>
        /// When true, InitCAP and InitEValue build the alternate option sets and QueryByTime sends
        /// examOrgan 1 instead of 0.
        /// </summary>
        private bool switchModel;
        private ObservableCollection<DataGridModel> _dataGridItems;
        private double pageSize;
        private DateTime _dateTimeStart;
        private DateTime _dateTimeEnd;
        /// <summary>
        /// Chosen columns: each Key is the header text and each Value is the DataGridModel property
        /// name, used both as the grid binding path and as the export lookup.
        /// </summary>
        private ObservableCollection<ListViewSelectedItem> listViewSelectedItems;
        private ObservableCollection<SearchDictionary> _indicationsDictionary;
        /// <summary>
        /// Selected indication keys, sent as the Indications search value; GetIndicationsData adds
        /// the key of the leading all entry.
        /// </summary>
        private ObservableCollection<object> _selectedDeptName;
        private ObservableCollection<SearchDictionary> _cAPSearchDictionary;
        private ObservableCollection<SearchDictionary> _eSearchDictionary;
        /// <summary>
        /// Selected range entries; only their Key strings are sent to the service as the CAP and E
        /// search values.
        /// </summary>
        private ObservableCollection<SearchDictionary> _cAPSelectedItems;
        private ObservableCollection<SearchDictionary> _eSelectedItems;

        /// <summary>
        /// Resolves services, creates the empty option and selection collections before
        /// InitDictionary because InitCAP and InitEValue clear and refill them, then builds the
        /// commands and defaults. SwitchModel is still false at this point, so the first option
        /// sets are the non-switched ones.
        /// </summary>
        public DataManagementViewModel(IServiceContainer container, IServiceManager serviceManager)
            : base(container)
        {
            _container = container;
            _serviceManager = serviceManager;

            _dictionaryItemService = _container.Resolve<IDictionaryItemService>();
            _dataManagementService = _container.Resolve<IDataManagementService>();
            _userManager = _container.Resolve<IUserManager>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();

            PageSize = 19;
            DataGridItems = new ObservableCollection<DataGridModel>();
            IndicationsDictionary = new ObservableCollection<SearchDictionary>();

            CAPSearchDictionary = new ObservableCollection<SearchDictionary>();
            ESearchDictionary = new ObservableCollection<SearchDictionary>();
            CAPSelectedItems = new ObservableCollection<SearchDictionary>();
            ESelectedItems = new ObservableCollection<SearchDictionary>();

            InitDictionary();

            // Must exist before CanSearch runs and before GetIndicationsData appends to it.
            SelectedDeptName = new ObservableCollection<object>();

            // Search is enabled only when CanSearch finds at least one selected indication, CAP or
            // E entry; InitEValue has already selected the first E entry, so this starts out true.
            SearchCommand = new RelayCommand(Search, CanSearch);
            ExportCommand = new RelayCommand(Export);
            SwitchModeCommand = new RelayCommand(SwitchMode);
            WinLoadedCommand = new RelayCommand<object>(WinLoaded);
            CreateNewQueryExpressionCommand = new RelayCommand(CreateNewQueryExpression);

            // The default window runs from January 1 of the previous year to December 31 of the
            // current year, so a query started in year Y covers both Y-1 and Y.
            DateTimeStart = new DateTime(DateTime.Now.AddYears(-1).Year, 1, 1);
            DateTimeEnd = new DateTime(DateTime.Now.Year, 12, 31);
            // Subscribing keeps IsAnonymous and the indication list in step with later
            // configuration changes; the initial anonymous flag is read right after.
            _configuration.Changed += Configuration_Changed;
            IsAnonymous = _configuration.GetValue<bool>("IsAnonymous");
        }

        /// <summary>
        /// Bound to the view's loaded event through WinLoadedCommand; captures the grid named
        /// dgTest when the sender is a DataManagementView and otherwise leaves dataGrid unchanged.
        /// </summary>
        private void WinLoaded(object sender)
        {
            DataManagementView view = sender as DataManagementView;
            if (view != null)
            {
                dataGrid = view.dgTest;
            }
        }

        /// <summary>
        /// Reruns the search only when columns have been chosen, which avoids the no-header message
        /// that Search would otherwise show.
        /// </summary>
        public void Refresh()
        {
            // 确保选择了Headers
            if (ListViewSelectedItems != null && ListViewSelectedItems.Any())
                Search();
        }
        /// <summary>
        /// Opens the expression window with the current column selection as the command parameter;
        /// nothing happens if OpenCreateCommand is null.
        /// </summary>
        private void CreateNewQueryExpression()
        {
            OpenCreateCommand?.Execute(ListViewSelectedItems);
        }

        public ICommand OpenCreateCommand
        {
            get
            {
                // The child window command is resolved once from the container with a named
                // options parameter: the ExpressionView window at 1000 by 600, modal and closable,
                // with CreateCallBack as its callback.
                if (_openCreateCommand == null)
                {
                    _openCreateCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ExpressionView",
                        Size = new System.Windows.Size(1000, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = CreateCallBack
                    }));
                }

                return _openCreateCommand;
            }
        }

        public ObservableCollection<ExpandoObject> DynamiColumns
        {
            get { return dynamiColumns; }
            set { SetProperty(ref dynamiColumns, value); }
        }

        /// <summary>
        /// Handles the expression window's result: when the result and its payload exist and the
        /// grid has been captured, it rebuilds the columns from the payload. A payload that is not
        /// a sequence of ListViewSelectedItem casts to null, which leaves the grid with no columns
        /// and the current selection untouched.
        /// </summary>
        private void CreateCallBack(ChildWindowResult result)
        {
            if (result != null && result.Payload != null && dataGrid != null)
            {
                dataGrid.Columns.Clear();

                var selectedFields = result.Payload as IEnumerable<ListViewSelectedItem>;
                CreateNewHeaders(selectedFields);
            }
        }

        /// <summary>
        /// Replaces the grid columns and ListViewSelectedItems with the given fields, in order.
        /// Each field gives one column whose UniqueName and binding path are its Value and whose
        /// header is its Key, with filtering turned off. Two headers, matched by exact text, get
        /// converters that turn the stored organ number and the exam type string into display
        /// values. Needs dataGrid to be set; LoadHeader also calls it with the saved selection.
        /// </summary>
        private void CreateNewHeaders(IEnumerable<ListViewSelectedItem> selectedFields)
        {
            dataGrid.Columns.Clear();

            if (selectedFields != null)
            {
                // Building a new collection replaces the property instance, so the selection used
                // by Search and Export follows the fields passed in here.
                ListViewSelectedItems = new ObservableCollection<ListViewSelectedItem>(selectedFields);
                foreach (var item in selectedFields)
                {
                    var col = new GridViewDataColumn
                    {
                        UniqueName = item.Value,
                        Header = item.Key,
                        DataMemberBinding = new Binding(item.Value),
                        IsFilterable = false,
                    };
                    if (col.Header.ToString() == "部位")
                    {
                        col.DataMemberBinding.Converter = new IntToOrganConverter();
                    }
                    if (col.Header.ToString() == "检查类型")
                    {
                        col.DataMemberBinding.Converter = new StringToExamTypeConverter();
                    }

                    dataGrid.Columns.Add(col);
                }
            }
        }

        /// <summary>
        /// Rebuilds both filter option sets for the current SwitchModel value, so SwitchModel must
        /// already hold the new mode when this command runs.
        /// </summary>
        private void SwitchMode()
        {
            InitEValue();
            InitCAP();
        }

        /// <summary>
        /// Fills the CAP options and selection for the current mode. In the normal mode the first
        /// entry has an empty key and is preselected, and the other keys are comparison text on CAP
        /// with thresholds 238, 259 and 292, so a CAP of 250 falls in the second range. In switched
        /// mode there is a single entry and nothing is selected.
        /// </summary>
        private void InitCAP()
        {
            if (CAPSearchDictionary == null)
            {
                ShowMessage("过滤项初始化失败");
                return;
            }
            CAPSearchDictionary.Clear();
            // The selection is cleared along with the options so no entry from the previous mode
            // stays selected.
            CAPSelectedItems.Clear();

            if (!SwitchModel)
            {

                CAPSearchDictionary.Add(new SearchDictionary { Key = "", DisplayValue = "全部CAP值范围" });
                CAPSearchDictionary.Add(new SearchDictionary { Key = "CAP < 238", DisplayValue = "CAP < 238" });
                CAPSearchDictionary.Add(new SearchDictionary { Key = "CAP >=  238 and CAP <  259", DisplayValue = "238≤ CAP <259" });
                CAPSearchDictionary.Add(new SearchDictionary { Key = "CAP >=  259 and CAP < 292", DisplayValue = "259≤ CAP <292" });
                CAPSearchDictionary.Add(new SearchDictionary { Key = "CAP >= 292", DisplayValue = "CAP ≥ 292" });

                CAPSelectedItems.Add(CAPSearchDictionary[0]);
            }
            else
            {
                CAPSearchDictionary.Add(new SearchDictionary { Key = " CAP = NULL", DisplayValue = "" });
            }
            // Notifies the option list property so bindings pick up the refilled collection.
            RaisePropertyChanged("CAPSearchDictionary");
        }

        /// <summary>
        /// Fills the E options and selects the first entry, which has an empty key in both modes.
        /// The keys compare against ten times the displayed number: the range shown as 7.3 to 9.7
        /// uses 73 and 97, and the switched-mode E &lt; 21 uses 210. Switched mode offers
        /// overlapping ranges split at 21, 50 and 40 instead of the consecutive normal ranges.
        /// </summary>
        private void InitEValue()
        {
            if (ESearchDictionary == null)
            {
                ShowMessage("过滤项初始化失败");
                return;
            }

            ESearchDictionary.Clear();
            ESelectedItems.Clear();

            if (!SwitchModel)
            {

                ESearchDictionary.Add(new SearchDictionary { Key = "", DisplayValue = "全部E值范围" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E < 73 ", DisplayValue = "E < 7.3" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E >= 73 and E < 97", DisplayValue = "7.3≤ E <9.7" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E >= 97 and E < 124", DisplayValue = "9.7≤ E <12.4" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E >= 124 and E < 175", DisplayValue = "12.4≤ E <17.5" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E >= 175", DisplayValue = "E ≥ 17.5" });
            }
            else
            {

                ESearchDictionary.Add(new SearchDictionary { Key = "", DisplayValue = "全部E值范围" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E<210", DisplayValue = "E < 21" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E between  210 and 500", DisplayValue = "21 ≤ E ≤ 50" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E>500", DisplayValue = " E >50" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E<=400", DisplayValue = "E ≤ 40" });
                ESearchDictionary.Add(new SearchDictionary { Key = "E>400", DisplayValue = "E > 40" });
            }

            // Index 0 is valid in both branches because each adds the all-range entry first.
            ESelectedItems.Add(ESearchDictionary[0]);
            RaisePropertyChanged("ESelectedItems");
        }
        /// <summary>
        /// Rereads the anonymous flag, raises change for the two flags that are read straight from
        /// configuration, and reloads the indication options on a background thread, since their
        /// filtering depends on those flags.
        /// </summary>
        private void Configuration_Changed(object sender, ConfigurationChangedEventArgs e)
        {
            IsAnonymous = _configuration.GetValue<bool>("IsAnonymous");
            RaisePropertyChanged("IsEnableNewIndicationValue");
            RaisePropertyChanged("IsEnableIndicationReport");

            ExecuteOnBackgroundThread(GetIndicationsData);
        }

        /// <summary>
        /// Decides whether exported names are masked; it is read from the IsAnonymous configuration
        /// key at construction and on each configuration change.
        /// </summary>
        public bool IsAnonymous
        {
            get { return _isAnonymous; }
            set
            {
                if (_isAnonymous != value)
                {
                    _isAnonymous = value;
                }
            }
        }

        //初始化数据
        private void InitDictionary() {
            // Builds both filter option sets in the default mode during construction.
            InitCAP();
            InitEValue();
        }

        /// <summary>
        /// Persisted column selection under the OtherSetting.ListViewSelectedItems key; LoadHeader
        /// restores the columns from it when the view loads.
        /// </summary>
        public IEnumerable<ListViewSelectedItem> configListViewSelectedItems
        {
            get { return GetConfigValue<IEnumerable<ListViewSelectedItem>>("OtherSetting.ListViewSelectedItems"); }
            set { SetConfigValue("OtherSetting.ListViewSelectedItems", value); OnPropertyChanged("configListViewSelectedItems"); }
        }

        /// <summary>
        /// Together with IsEnableIndicationReport, decides which indication items
        /// GetIndicationsData keeps.
        /// </summary>
        public bool IsEnableNewIndicationValue
        {
            get { return GetConfigValue<bool>("OtherSetting.IsEnableNewIndicationValue"); }
            set { SetConfigValue("OtherSetting.IsEnableNewIndicationValue", value); RaisePropertyChanged("IsEnableNewIndicationValue"); }
        }

        public bool IsEnableIndicationReport
        {
            get { return GetConfigValue<bool>("Plugin.IsEnableIndicationReport"); }
            set { SetConfigValue("Plugin.IsEnableIndicationReport", value); RaisePropertyChanged("IsEnableIndicationReport"); }
        }

        private bool CanSearch()
        {
                return SelectedDeptName.Any() || CAPSelectedItems.Any() ||  ESelectedItems.Any();
        }

        public RelayCommand SwitchModeCommand { get; set; }
        public RelayCommand<object> WinLoadedCommand { get; set; }

        public bool SwitchModel
        {
            get { return switchModel; }
            set
            {
                SetProperty(ref switchModel, value);
            }
        }

        /// <summary>
        /// Rows shown in the grid; QueryByTime replaces the whole collection instead of editing it,
        /// so the setter's notification is what refreshes the bindings.
        /// </summary>
        public ObservableCollection<DataGridModel> DataGridItems
        {
            get { return _dataGridItems; }
            set
            {
                _dataGridItems = value;
                RaisePropertyChanged("DataGridItems");
            }
        }

        public double PageSize
        {
            get { return pageSize; }
            set
            {
                pageSize = value;
                RaisePropertyChanged("PageSize");
            }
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

        public ObservableCollection<ListViewSelectedItem> ListViewSelectedItems
        {
            get { return listViewSelectedItems; }
            set
            {
                SetProperty(ref listViewSelectedItems, value);

            }
        }

        /// <summary>
        /// 指标
        /// </summary>
        public ObservableCollection<SearchDictionary> IndicationsDictionary
        {
            get { return _indicationsDictionary; }
            set
            {
                _indicationsDictionary = value;
                RaisePropertyChanged("IndicationsDictionary");
            }
        }

        /// <summary>
        /// Holds plain keys rather than SearchDictionary objects; GetIndicationsData adds the DI000
        /// key.
        /// </summary>
        public ObservableCollection<object> SelectedDeptName
        {
            get { return _selectedDeptName; }
            set
            {
                _selectedDeptName = value;
                RaisePropertyChanged("SelectedDeptName");
            }
        }


        public ObservableCollection<SearchDictionary> CAPSearchDictionary
        {
            get { return _cAPSearchDictionary; }
            set
            {
                _cAPSearchDictionary = value;
                RaisePropertyChanged("CAPSearchDictionary");
            }
        }

        public ObservableCollection<SearchDictionary> ESearchDictionary
        {
            get { return _eSearchDictionary; }
            set
            {
                _eSearchDictionary = value;
                RaisePropertyChanged("ESearchDictionary");
            }
        }

        public ObservableCollection<SearchDictionary> CAPSelectedItems
        {
            get { return _cAPSelectedItems; }
            set
            {
                _cAPSelectedItems = value;
                RaisePropertyChanged("CAPSelectedItems");
            }
        }
        public ObservableCollection<SearchDictionary> ESelectedItems
        {
            get { return _eSelectedItems; }
            set
            {
                _eSelectedItems = value;
                RaisePropertyChanged("ESelectedItems");
            }
        }
        /// <summary>
        /// Filter payload rebuilt by each QueryByTime call, mapping Indications, CAP, E and
        /// examOrgan to their values.
        /// </summary>
        public Dictionary<string,IEnumerable<object>> SearchValueDictionary { get; set; }
        public RelayCommand SearchCommand { get; set; }
        public RelayCommand ExportCommand { get; set; }
        public RelayCommand CreateNewQueryExpressionCommand { get; set; }
        /// <summary>
        /// Runs the query for the current user: builds the filter dictionary, asks the service for
        /// records between DateTimeStart and DateTimeEnd, drops rows whose IsDeleted text equals
        /// True, wraps the rest as DataGridModel and numbers them. Returns quietly when there is no
        /// user, keeps the current grid on a null result, and reports errors as a notification
        /// instead of throwing.
        /// </summary>
        public async Task QueryByTime()
        {
            try
            {
                var user = _userManager.CurrentUser;
                if (user == null)
                    return;
                SearchValueDictionary = null;
                SearchValueDictionary = new Dictionary<string, IEnumerable<object>>();
                SearchValueDictionary.Add("Indications", SelectedDeptName);
                // Only keys are sent, so an all-range entry contributes an empty string; the
                // Select is deferred until the service enumerates it.
                SearchValueDictionary.Add("CAP", CAPSelectedItems?.Select(s => s.Key));
                SearchValueDictionary.Add("E", ESelectedItems?.Select(s => s.Key));
                var examOrgan = new List<object>();
                // examOrgan is sent as a one-element list holding 1 in switched mode and 0
                // otherwise.
                if (SwitchModel)
                {
                    examOrgan.Add(1);
                }
                else
                {
                    examOrgan.Add(0);
                }
                SearchValueDictionary.Add("examOrgan", examOrgan);
                IEnumerable<DataManagementview> dataexportviews = null;
                dataexportviews = await _dataManagementService.QueryByTime(DateTimeStart, DateTimeEnd, (user.ID).ToInt(), SearchValueDictionary);
                if (dataexportviews != null)
                {
                    // IsDeleted is compared as text, so only the exact string True removes a row;
                    // null or a differently cased value keeps it.
                    var dataGrids = new List<DataGridModel>(ToDataGridModel(dataexportviews.Where(d=>d.IsDeleted != "True")));
                    DataGridItems = new ObservableCollection<DataGridModel>(dataGrids);

                    // Row numbers are 1-based and follow the order the service returned, so the
                    // third kept record gets IndexHeader 3.
                    for (int i = 0; i < DataGridItems.Count; i++)
                    {
                        DataGridItems[i].IndexHeader = (i + 1).ToString();
                    }
                }
                examOrgan = null;
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
        }

        /// <summary>
        /// Command handler: shows a message and stops when no columns are chosen, otherwise awaits
        /// the query while IsBusy is true. Being async void, it catches its own exceptions and
        /// clears IsBusy on every path.
        /// </summary>
        private async void Search()
        {
            try
            {
                IsBusy = true;

                if (ListViewSelectedItems == null || !ListViewSelectedItems.Any())
                {
                    ShowMessage("表头未选择，请先选择表头再进行查询 \r\n自定义列表 - 选择表头 - 保存");
                    IsBusy = false;
                    return;
                }
                await GetSearchData();

                IsBusy = false;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                ShowErrorNotification(ex);
            }
        }

        private async Task GetSearchData()
        {
            await QueryByTime();

        }

        /// <summary>
        /// 获取Indications数据
        /// </summary>
        private async void GetIndicationsData()
        {
            try
            {
                // Loads the items of dictionary 1 from the dictionary service, then rebuilds
                // IndicationsDictionary on the UI thread at idle priority, because this method is
                // started on a background thread and the collection is bound.
                IEnumerable<DictionaryItem> indications = await _dictionaryItemService.Query(d => d.DictionaryID == 1);
                if (indications != null)
                {
                    ExecuteOnUIThread(() =>
                    {
                        List<DictionaryItem> dictionaryItems = new List<DictionaryItem>();
                        IndicationsDictionary.Clear();
                        // When both the new-indication and indication-report flags are on, only
                        // items whose ExternalID contains new are kept; otherwise items with an
                        // empty ExternalID or one without new are kept, so each item falls into
                        // exactly one of the two sets.
                        if (IsEnableNewIndicationValue && IsEnableIndicationReport)
                        {
                            dictionaryItems = new List<DictionaryItem>(indications?.Where(i => !string.IsNullOrEmpty(i.ExternalID) && i.ExternalID.Contains("new")));
                        }
                        else
                        {
                            // The first clause already takes null or empty ExternalID, so the
                            // null-conditional yields a real boolean here and object.Equals keeps
                            // items where it is false.
                            dictionaryItems = new List<DictionaryItem>(indications?.Where(i => string.IsNullOrEmpty(i.ExternalID) || object.Equals(false, i.ExternalID?.Contains("new"))));
                        }
                        foreach (var item in dictionaryItems)
                        {
                            IndicationsDictionary.Add(new SearchDictionary()
                            {
                                Key = item.Key,
                                DisplayValue = item.DisplayValue
                            });
                        }
                        // The all entry is inserted at index 0 after the loop, so First below is
                        // always that entry and DI000 is the key that gets selected.
                        IndicationsDictionary.Insert(0, new SearchDictionary()
                        {
                            Key = "DI000",
                            DisplayValue = "全部"
                        });
                        SelectedDeptName.Add(IndicationsDictionary.First().Key);
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
        }

        /// <summary>
        /// When the view loads, saved columns are restored first and the indication options are
        /// then fetched in the background.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            LoadHeader();
            ExecuteOnBackgroundThread(GetIndicationsData);
        }

        /// <summary>
        /// Restores saved columns only when the configured selection is non-empty, otherwise the
        /// grid is left as it is.
        /// </summary>
        private void LoadHeader()
        {
            if (configListViewSelectedItems != null && configListViewSelectedItems.Any())
            {
                CreateNewHeaders(configListViewSelectedItems);
            }
        }

        /// <summary>
        /// Lazily maps service records to grid models; a null sequence yields an empty result.
        /// </summary>
        private IEnumerable<DataGridModel> ToDataGridModel(IEnumerable<DataManagementview> dataexportview)
        {
            if (dataexportview != null)
            {
                foreach (var item in dataexportview)
                {
                    yield return ToDataGridModel(item);
                }
            }
        }
        /// <summary>
        /// Each model is built from the container and its source record.
        /// </summary>
        private DataGridModel ToDataGridModel(DataManagementview d)
        {
            return new DataGridModel(_container, d);
        }

        /// <summary>
        /// Asks for a target file, writes every row of DataGridItems into an .xlsx sheet with one
        /// column per chosen header, autofits the used columns, saves, records an audit entry and
        /// shows a success message. Errors while writing the file are shown and logged; IsBusy is
        /// reset on the UI thread whatever the outcome.
        /// </summary>
        private void Export()
        {
            IsBusy = true;
            try
            {
                var enumHelper = new EnumHelper();
                var dataGrids = DataGridItems;
                System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                // The default name carries a yyyyMMdd_HHmmss timestamp, so exports made in
                // different seconds get distinct names.
                saveFileDialog.FileName = "dataManagement_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx";
                saveFileDialog.InitialDirectory = @"C:\";
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        using (ExcelPackage package = new ExcelPackage(new System.IO.FileInfo(saveFileDialog.FileName)))
                        {
                            // A DataManagement_ sheet is added only when no sheet of that name
                            // exists; values are then written to the sheet at index 1.
                            if (!package.Workbook.Worksheets.Any(w => w.Name.Equals("DataManagement_")))
                                package.Workbook.Worksheets.Add("DataManagement_");
                            var ws = package.Workbook.Worksheets[1];
                           
                            var rowIndex = 1;
                            var columnIndex = 1;
                            // 添加表头
                            if (ListViewSelectedItems != null)
                            {
                                // Row 1 holds the header texts in selection order, leaving
                                // columnIndex one past the last header.
                                foreach (var header in ListViewSelectedItems)
                                {
                                    ws.SetValue(1, columnIndex++, header.Key);
                                }
                                // Property names in the same order as the headers, so each value
                                // lands under its own header.
                                var properties = ListViewSelectedItems?.Select(l => l.Value);
                                foreach (var item in dataGrids)
                                {
                                    // Each record starts a new row from row 2 and resets to column
                                    // 1.
                                    ++rowIndex;
                                    columnIndex = 1;
                                    Type myType = item.GetType();
                                    if (properties != null && properties.Any())
                                    {
                                        foreach (var header in properties)
                                        {
                                            if (item != null && header != null)
                                            {
                                                // Reads, by reflection, the DataGridModel property
                                                // named by the header's Value.
                                                var v = myType.GetProperty(header).GetValue(item);
                                                // An ExamOrgan of 0 is written as the first organ
                                                // label and any other value as the second.
                                                if (header == "ExamOrgan" && v != null)
                                                {
                                                    v= v.ToString() == "0" ? "肝脏" : "脾脏";
                                                   
                                                }
                                                // In anonymous mode the name is trimmed of spaces
                                                // and masked with HideMiddleString before it is
                                                // written.
                                                if (header == "Name" && v != null)
                                                {
                                                    v = IsAnonymous ? v?.ToString().Trim(' ').HideMiddleString() : v;
                                                }
                                                ws.SetValue(rowIndex, columnIndex++, v);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ShowMessage("表头为空，无法到处");
                                return;
                            }

                            // Autofits columns 1 through columnIndex - 1; with three headers,
                            // columnIndex ends at 4 whether or not rows were written, so columns 1
                            // to 3 are fitted.
                            for (int i = 1; i < columnIndex; i++)
                            {
                                ws.Column(i).AutoFit(0);
                            }

                            package.Save();
                            //审计日志

                            Task.Run(async () =>
                            {
                                // The audit entry records the exported row count and runs on a
                                // background task that is not awaited, so the export does not wait
                                // for it.
                                await _userManager.CreateAuditLog(new AuditLog() { Place = "数据管理", Operate = string.Format("导出数据记录{0}条", dataGrids.Count()), Result = "成功" });
                            });

                             // The success message comes after the package has been saved.
                             _messageService.ShowMessage(Resources.Message_Export_Succeed, 2000,80);
                        }


                    }
                    catch (Exception ex)
                    {
                        _messageService.ShowExceptionMessage(ex);
                        _log.Error(ex);
                    }
                }


                return;
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                // IsBusy is cleared through the UI thread at idle priority on every path,
                // including the early returns.
                ExecuteOnUIThread(() =>
                {
                    IsBusy = false;
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
