/*
 * Lists the PPE keys the current user may see, imports .PPEKEY files, removes keys and opens the
 * exam data behind a key. The constructor resolves every service from the container and builds the
 * QR code service that decodes key files. OnViewLoaded fills Devices in the background and starts
 * watching SelectedDevices. A selection change, Refresh or GetAll each load PPE records on a
 * background task, map them to Model.PPEViewModel and, on the UI thread, replace PPEViewModels and
 * recompute AllTimes. The OnPPEArrived notification event patches single rows in place as keys are
 * imported or change elsewhere.
 */
using Telvevan.Common.QRCoder;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using Telvevan.FSConnect.PPEManagement.Commons;
using Telvevan.FSConnect.PPEManagement.Model;
using Telerik.Windows.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Telvevan.FSConnect.DataManagement.Module;

namespace Telvevan.FSConnect.PPEManagement.ViewModel
{
	/// <summary>
	/// View model for the PPE Management view.
	/// </summary>
	public class PPEManagementViewModel : ViewModelBase
    {
        /// <summary>
        /// Page sizes offered in the view; each member's numeric value is the row count that
        /// SelectedPageSize casts into PageSize, so PageSize3 gives 30. The display text comes from
        /// the localized resources named in each attribute.
        /// </summary>
        public enum PageSizeEnums : int
        {
            [LocalizedDescription("PageSizeEnums_Size10", typeof(Resources))]
            PageSize1 = 10,

            [LocalizedDescription("PageSizeEnums_Size20", typeof(Resources))]
            PageSize2 = 20,

            [LocalizedDescription("PageSizeEnums_Size30", typeof(Resources))]
            PageSize3 = 30,

            [LocalizedDescription("PageSizeEnums_Size40", typeof(Resources))]
            PageSize4 = 40,

            [LocalizedDescription("PageSizeEnums_Size50", typeof(Resources))]
            PageSize5 = 50
        }

        /// <summary>
        /// Source of the OnPPEArrived event that the constructor subscribes to; its handler edits
        /// PPEViewModels row by row instead of reloading the list.
        /// </summary>
        private INotificationService PPENotifyItemChanged;

        private IUserManager _userManager;

        private IInstitutionUserServiceProxy _institutionUserService;

        private IInstitutionService _institutionService;

        /// <summary>
        /// Makes OnViewLoaded attach the SelectedDevices handler only on its first run. Without it,
        /// every later load would add another handler, and each selection change would start that
        /// many reloads.
        /// </summary>
        private bool IsSubscribed;

        private Telvevan.Core.Presentation.ChildWindowCommand _openPPEDataViewCommand;

        /// <summary>
        /// On the first read, resolves a child window command that opens PPEExamDataView modally at
        /// 800x600 and can be closed. Later reads return the same instance, and ViewExam executes
        /// it with the exam list as its parameter.
        /// </summary>
        public ICommand OpenViewPPEDataCommand
        {
            get
            {
                if (_openPPEDataViewCommand == null)
                {
                    _openPPEDataViewCommand = _container.Resolve<Telvevan.Core.Presentation.ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions { View = "PPEExamDataView", Size = new Size(800, 600), OpenModal = true, CanClose = true }));
                }
                return _openPPEDataViewCommand;
            }
        }

        /// <summary>
        /// Base64 key and IV that InitQRCodeService decodes for the AES provider. Key files
        /// encrypted with other values cannot be parsed by Add.
        /// </summary>
        private const string AES_KEY = @"<AES_KEY_BASE64_PLACEHOLDER>";
        private const string AES_IV = @"<AES_IV_BASE64_PLACEHOLDER>";

        /// <summary>
        /// Model.PPEViewModel
        /// </summary>
        private ObservableCollection<Model.PPEViewModel> pPEViewModels;

        /// <summary>
        /// Store of PPE key records. LoadDevice, GetAll and SelectedDevicesChanged read all records
        /// from it, Refresh queries it by device, Add checks for a UID and inserts, and Remove
        /// deletes.
        /// </summary>
        private IPPEManagementService ppeService;

        /// <summary>
        /// PPE考试管理服务
        /// </summary>
        private IPPEExamService ppeexamService;

        /// <summary>
        /// Built once by InitQRCodeService in the constructor and used only by Add to parse file
        /// contents.
        /// </summary>
        private IQRCodeService _qrCodeService;

        /// <summary>
        /// Initializes a new instance of the <see cref="PPEManagementViewModel"/> class with the
        /// specified service container.
        /// </summary>
        /// <param name="container">The container to use to resolve dependency objects.</param>
        public PPEManagementViewModel(IServiceContainer container)
                : base(container)
        {
            ppeService = container.Resolve<IPPEManagementService>();
            // Exam lookup service, used only by ViewExam.
            ppeexamService = container.Resolve<IPPEExamService>();
            PPENotifyItemChanged = container.Resolve<INotificationService>();

            // The collections are created before any command or handler can run, so the Clear
            // calls in the load methods have an instance to work on from the start.
            PPEViewModels = new ObservableCollection<Model.PPEViewModel>();

            Devices = new ObservableCollection<string>();
            // SelectedDevices is filled by the view; its CollectionChanged handler is attached in
            // OnViewLoaded, not here.
            SelectedDevices = new ObservableCollection<string>();

            _userManager = container.Resolve<IUserManager>();
            _institutionUserService = container.Resolve<IInstitutionUserServiceProxy>();
            _institutionService = container.Resolve<IInstitutionService>();

            this.RemoveCommand = new RelayCommand<Model.PPEViewModel>(p => this.Remove(p));
            this.AddCommand = new RelayCommand(() => this.Add());

            this.RefreshCommand = new RelayCommand(() => this.Refresh());
            this.GetAllCommand = new RelayCommand(() => this.GetAll());

            this.ViewExamCommand = new RelayCommand<Model.PPEViewModel>(e => ViewExam(e));

            // Setting the default through the property also sets PageSize to 10.
            this.SelectedPageSize = PageSizeEnums.PageSize1;

            //订阅 PPE 首次导入 及获取许可 事件
            this.PPENotifyItemChanged.OnPPEArrived += PPENotifyItemChanged_OnPPEArrived;

            // Add parses files through this service, so it is built here, before any command can
            // run.
            this.InitQRCodeService();
        }

        /// <summary>
        /// Every change to SelectedDevices starts a full reload: adding three devices one by one
        /// starts three background loads.
        /// </summary>
        private void SelectedDevices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SelectedDevicesChanged();
        }

        /// <summary>
        /// 加载设备列表
        /// </summary>
        private async Task LoadDevice()
        {
            // Fills Devices with serial numbers found in three sources at once: the valid licensed
            // devices, the valid devices of each institution the user belongs to, and existing PPE
            // records. For example, licensed valid {A,B}, institution valid {B,C} and PPE records
            // for {B,B,D} give Devices {B}.
            var lisDevice = await _institutionService.GetLicDevices();
            var user = _userManager.CurrentUser;
            if (user == null || lisDevice == null)
            {
                // When the user or the licence list is missing, only this message is shown and
                // Devices keeps its contents.
                this.ShowMessage("获取用户或设备失败");
                return;
            }

            lisDevice = lisDevice.Where(s => s.IsValid == true);
            var devicess = new List<string>();
            var userInstitutions = await _institutionUserService.GetByUserIdAsync(user.ID);
            // A user with no institution rows returns here with no message, and Devices is left
            // unchanged.
            if (userInstitutions == null || !userInstitutions.Any())
            {
                return;
            }
            foreach (var item in userInstitutions)
            {

                var institutionDevices = await _institutionService.GetByInstitutionId(item.InstitutionId);
                if (institutionDevices != null)
                {
                    foreach (var institutionDevice in institutionDevices)
                    {
                        if (institutionDevice.IsValid == true)
                        {
                            // A serial is kept only if the institution marks it valid and it also
                            // appears in the filtered licence list. A device shared by two
                            // institutions is added twice; the Contains check below makes the
                            // repeat harmless.
                            var validdevice = lisDevice.Where(l => l.SerialNumber == institutionDevice.SerialNumber).FirstOrDefault();
                            if (validdevice != null)
                            {
                                devicess.Add(validdevice.SerialNumber);
                            }

                        }
                    }
                }

            }

            var allPPEData = await ppeService.GetAllPPEAsync();

            // Keeps the device of each PPE record whose device is allowed. Several keys can share
            // a device, so Distinct is applied when the collection is built.
            var filtrDevice = allPPEData.Where(d => devicess.Contains(d.VelmeTecDevice)).Select(s => s.VelmeTecDevice);
            // The bound collection is replaced on the UI thread at idle priority. If no record
            // matches, Devices keeps its previous contents instead of being emptied.
            this.ExecuteOnUIThread(() =>
            {
                if (filtrDevice != null && filtrDevice.Any())
                {
                    Devices = new ObservableCollection<string>(filtrDevice.Distinct());
                }

            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// 初始化 QRCode 服务
        /// </summary>
        private void InitQRCodeService()
        {
            // Registers a binary serializer, a text converter and a crypto provider under names,
            // then ties them together as version "3". Parse in Add finds the parts through these
            // names, so the names in AddVersion must match the registrations.
            var service = new QRCodeSerivceBuilder()
                .Configure(config =>
                {
                    config.AddBinarySerializer("MsgPackCli", new MsgPackCliSerializer());
                    config.AddStringBytesConverter("BASE32", new Base32Converter());

                    // Convert.FromBase64String throws FormatException on malformed text, which
                    // would stop the view model from being constructed.
                    var e = Convert.FromBase64String(AES_KEY);
                    var v = Convert.FromBase64String(AES_IV);
                    config.AddCryptoProvider("AES", new AesCryptoProvider(e, v));

                    //v3
                    config.AddVersion("3", "MsgPackCli", "BASE32", "AES");

                }).Build();

            _qrCodeService = service;
        }

        /// <summary>
        /// 选择设备改变
        /// </summary>
        private void SelectedDevicesChanged()
        {
            // With a non-empty selection, loads all PPE records in the background and then shows
            // only those on the selected devices. With a null or empty selection, it clears the
            // rows on the calling thread.
            if (SelectedDevices != null)
            {
                if (SelectedDevices?.Count > 0)
                {
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Every record is fetched; the filter on SelectedDevices runs later in the
                        // UI callback, so it uses the selection as it is at that moment.
                        var allPPE = await this.ppeService.GetAllPPEAsync();

                        if (allPPE != null)
                        {
                            ObservableCollection<Model.PPEViewModel> list = new ObservableCollection<Model.PPEViewModel>();
                            allPPE.ToList().ForEach((ppe) =>
                            {
                                list.Add(ppe.ToPPEViewModel());
                            });
                            this.ExecuteOnUIThread(() =>
                            {
                                PPEViewModels.Clear();

                                // Clear first empties the old collection for any view still bound
                                // to it; the new collection is then assigned, and the setter and
                                // the explicit call both raise the change.
                                PPEViewModels = new ObservableCollection<Model.PPEViewModel>(list?.Where(p => SelectedDevices.Contains(p.VelmeTecDevice)));
                                this.RaisePropertyChanged(nameof(PPEViewModels));

                                // Sums RemainingTimes only for rows whose ExpireOn is today's
                                // local date or later. Rows expiring yesterday with 5 and tomorrow
                                // with 3 give 3.
                                AllTimes = PPEViewModels.Where(s => s.ExpireOn >= DateTime.Now.Date).Sum(p => p.RemainingTimes);
                                this.RaisePropertyChanged(nameof(AllTimes));
                            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        }
                    });
                    return;
                }
            }
            // Only the rows are emptied; AllTimes keeps its last value.
            PPEViewModels.Clear();
        }

        /// <summary>
        /// 查看 PPE 对应的考试列表
        /// </summary>
        private void ViewExam(Model.PPEViewModel e)
        {
            // Looks up the exam key entries for the row's UID, fetches the exams through the
            // PpekeyUId of the first entry, and opens the exam window with them on the UI thread.
            // When no entry is found, a message says no exam data exists for this key.
            try
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    var examdatas = await ppeexamService.GetPPEExamByPPEkeyAsync(e.UID);
                    if (examdatas.FirstOrDefault() != null)
                    {
                        // Only the first matching entry's PpekeyUId is used, even if the lookup
                        // returned several.
                        var getdata = await ppeexamService.GetExamsByPPEKeyAsync(examdatas.FirstOrDefault().PpekeyUId);
                        this.ExecuteOnUIThread(() =>
                        {
                            OpenViewPPEDataCommand.Execute(getdata);
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        this.ShowMessage("该PPE未搜索到检查数据");
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        /// <summary>
        /// PPE 导入 或获取许可  //处理事件
        /// </summary>
        private void PPENotifyItemChanged_OnPPEArrived(object sender, PPEEventArgs e)
        {
            try
            {
                // The payload is cast to RealtimePPEKeyPayload; a payload of another type throws
                // InvalidCastException, which the catch below rethrows to the event's raiser.
                RealtimePPEKeyPayload ppedata = (RealtimePPEKeyPayload)e.Changed.RealtimePPEKeyPayload;
                if (ppedata != null)
                {
                    // An Update replaces a row only if that UID is already listed and the payload
                    // is marked imported; otherwise the event changes nothing.
                    if (e.Changed.Type == PPEChanged.PPEChangedType.Update)
                    {
                        var ppeviewmodel = PPEViewModels.Where(p => p.UID == ppedata.UID).FirstOrDefault();
                        // The position is found here and used in the UI callback. A UID at index 2
                        // replaces PPEViewModels[2] with a fresh view model built from the
                        // payload.
                        int i = PPEViewModels.IndexOf(ppeviewmodel);
                        if (i != -1 && ppedata.Imported == true)
                        {
                            this.ExecuteOnUIThread(() =>
                            {
                                PPEViewModels[i] = ppedata.ToPPEViewModel();
                                this.RaisePropertyChanged(nameof(PPEViewModels));

                                // Recomputes the total with the same rule as the load methods, so
                                // the replaced row's new RemainingTimes and ExpireOn count at
                                // once.
                                AllTimes = PPEViewModels.Where(s => s.ExpireOn >= DateTime.Now.Date).Sum(p => p.RemainingTimes);

                                this.RaisePropertyChanged(nameof(AllTimes));
                            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                        }
                    }
                    /// 新添加的
                    else if (e.Changed.Type == PPEChanged.PPEChangedType.Add)
                    {
                        // An Add appends the payload as a new row without checking the current
                        // device selection or recomputing AllTimes.
                        this.ExecuteOnUIThread(() =>
                        {
                            PPEViewModels.Add(ppedata.ToPPEViewModel());
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        private IEnumerable<EnumMemberViewModel> _availablePageSizes;

        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            // Built from PageSizeEnums on the first read and cached in the field for later reads.
            get { return this._availablePageSizes ?? (this._availablePageSizes = EnumDataSource.FromType<PageSizeEnums>()); }
        }

        /// <summary>
        /// Writing this field directly bypasses the setter below, so PageSize would not follow it.
        /// </summary>
        public PageSizeEnums _selectedPageSize;

        public PageSizeEnums SelectedPageSize
        {
            get { return this._selectedPageSize; }
            set
            {
                this._selectedPageSize = value;
                // Keeps PageSize in step with the selection: choosing PageSize4 sets PageSize to
                // 40.
                this.PageSize = (int)this.SelectedPageSize;
                this.OnPropertyChanged("SelectedPageSize");
            }
        }

        private double pageSize;
        public double PageSize
        {
            get { return pageSize; }
            set
            {
                pageSize = value;
                RaisePropertyChanged(nameof(PageSize));
            }
        }

        /// <summary>
        /// The load methods replace this collection as a whole, while the OnPPEArrived handler
        /// edits it in place.
        /// </summary>
        public ObservableCollection<Model.PPEViewModel> PPEViewModels
        {
            get { return this.pPEViewModels; }
            set
            {
                SetProperty(ref pPEViewModels, value);
            }
        }

        /// <summary>
        /// 次数总计
        /// </summary>
        private int allTimes;

        /// <summary>
        /// Total remaining exam count of the rows that have not expired, rewritten by every load
        /// path and by the Update event.
        /// </summary>
        public int AllTimes
        {
            get { return allTimes; }
            set { SetProperty(ref allTimes, value); }
        }

        /// <summary>
        /// Devices
        /// </summary>
        private ObservableCollection<string> devices;

        /// <summary>
        /// Replaced as a whole by LoadDevice, GetAll and Add, never edited item by item.
        /// </summary>
        public ObservableCollection<string> Devices
        {
            get { return devices; }
            set { SetProperty(ref devices, value); }
        }

        //selectedDevices
        private ObservableCollection<string> selectedDevices;
        /// <summary>
        /// selectedDevices
        /// </summary>
        public ObservableCollection<string> SelectedDevices
        {
            get { return selectedDevices; }
            set
            {
                // OnViewLoaded attaches CollectionChanged to the instance present on its first
                // run; a collection assigned here afterwards does not start reloads when it
                // changes.
                selectedDevices = value;
                RaisePropertyChanged(nameof(SelectedDevices));
            }
        }

        public RelayCommand AddCommand { get; set; }

        public RelayCommand<Model.PPEViewModel> RemoveCommand { get; private set; }

        public RelayCommand RefreshCommand { get; set; }

        public RelayCommand GetAllCommand { get; set; }

        public RelayCommand<Model.PPEViewModel> ViewExamCommand { get; set; }

        /// <summary>
        /// 当页面被加载时
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            // The device list loads in the background and is not awaited, so the view finishes
            // loading before Devices is filled.
            Task.Run(async () =>
            {
                await LoadDevice();
            });

            if (!IsSubscribed)
            {
                SelectedDevices.CollectionChanged += SelectedDevices_CollectionChanged;
                IsSubscribed = true;
            }


        }

        #region Command Method
        /// <summary>
        /// 获取PPE KEY
        /// </summary>
        private void GetAll()
        {
            try
            {
                this.IsBusy = true;
                // In the background, collects every PPE record whose VelmeTecDevice text contains
                // the serial of a valid device of any of the user's institutions. Records already
                // collected are skipped, and the result replaces the rows, the total and Devices.
                Task.Run(async () =>
                {
                    var filtrData = await ppeService.GetAllPPEAsync();
                    var user = _userManager.CurrentUser;
                    if (user == null)
                    {
                        // A missing user or missing institution rows end the task here, leaving
                        // the list as it was.
                        return;
                    }
                    var institutionUsers = await _institutionUserService.GetByUserIdAsync(user.ID);
                    if (institutionUsers == null)
                    {
                        return;
                    }
                    List<RealtimePPEKeyPayload> validDevice = new List<RealtimePPEKeyPayload>();
                    var lisDevice = await _institutionService.GetLicDevices();
                    foreach (var item in institutionUsers)
                    {
                        var institutionDevices = await _institutionService.GetByInstitutionId(item.InstitutionId);
                        foreach (var institutionDevice in institutionDevices)
                        {
                            if (institutionDevice.IsValid == true)
                            {
                                foreach (var f in filtrData.Where(f => f.VelmeTecDevice.Contains(institutionDevice.SerialNumber)))
                                {
                                    if (!validDevice.Contains(f))
                                    {
                                        validDevice.Add(f);
                                    }
                                }
                            }

                        }
                    }

                    if (validDevice != null)
                    {
                        ObservableCollection<Model.PPEViewModel> list = new ObservableCollection<Model.PPEViewModel>();
                        validDevice?.ToList().ForEach((ppe) =>
                        {
                            list.Add(ppe.ToPPEViewModel());
                        });

                        this.ExecuteOnUIThread(() =>
                        {
                            PPEViewModels.Clear();
                            PPEViewModels = new ObservableCollection<Model.PPEViewModel>(list);
                            this.RaisePropertyChanged(nameof(PPEViewModels));

                            AllTimes = PPEViewModels.Where(s => s.ExpireOn >= DateTime.Now.Date).Sum(p => p.RemainingTimes);
                            this.RaisePropertyChanged(nameof(AllTimes));

                            // Devices is rebuilt from the loaded rows, so after GetAll the
                            // selectable devices are exactly those with at least one key.
                            Devices = new ObservableCollection<string>(PPEViewModels?.Select(p => p.VelmeTecDevice).Distinct());
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                });
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
            finally
            {
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// 刷新选择的PPE KEY
        /// </summary>
        private void Refresh()
        {
            // Unlike SelectedDevicesChanged, this asks the service only for the records of the
            // selected devices. The live SelectedDevices collection is passed to the query.
            if (SelectedDevices != null && SelectedDevices.Any())
            {
                System.Threading.Tasks.Task.Run(async () =>
                {
                    var ppes = await ppeService.QueryByDevicesAsync(SelectedDevices);
                    if (ppes != null)
                    {
                        ObservableCollection<Model.PPEViewModel> list = new ObservableCollection<Model.PPEViewModel>();
                        ppes.ToList().ForEach((ppe) =>
                        {
                            list.Add(ppe.ToPPEViewModel());
                        });
                        this.ExecuteOnUIThread(() =>
                        {
                            PPEViewModels.Clear();
                            // The setter's SetProperty raises the change for the new collection,
                            // so no extra notification is needed here.
                            PPEViewModels = new ObservableCollection<Model.PPEViewModel>(list);

                            AllTimes = PPEViewModels.Where(s => s.ExpireOn >= DateTime.Now.Date).Sum(p => p.RemainingTimes);

                            this.RaisePropertyChanged(nameof(AllTimes));
                        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    }
                });
            }
            else
            {
                PPEViewModels.Clear();
            }
        }

        /// <summary>
        /// 添加PPE KEY
        /// </summary>
        private void Add()
        {
            // Shared audit entry for the failure branches: Place is set here, a failing branch
            // fills Operate and Result, and the entry is written at the end only if Operate was
            // set.
            AuditLog log = new AuditLog()
            {
                Place = "PPE管理"
            };
            try
            {
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = true;
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                // WinForms file dialog limited to .PPEKEY files with multi-select. Each chosen
                // file is handled on its own background task, so files are processed concurrently
                // and their messages can appear in any order.
                OpenFileDialog loaded = new OpenFileDialog();
                loaded.Filter = "PPE文件 (*.PPEKEY)|*.PPEKEY";
                loaded.Title = "请选择.PPEKEY格式的文件";
                loaded.Multiselect = true;//多选
                if (loaded.ShowDialog() == DialogResult.OK)
                {
                    foreach (var item in loaded.FileNames)
                    {
                        var content = File.ReadAllText(item);
                        if (content != null)
                        {
                            Task.Run(async () =>
                            {
                                try
                                {
                                    // Decodes the file text through the version pipeline
                                    // registered in InitQRCodeService, then converts it to the
                                    // payload type the store uses. A parse failure reaches the
                                    // inner catch and is recorded only in the audit log.
                                    var ppeData = _qrCodeService.Parse<PPEKeyPayloadFor4_1_7>(content);
                                    var ppeData2 = ppeData.ToPPEPayloadViewModel();
                                    var user = _userManager.CurrentUser;
                                    if (user == null)
                                    {
                                        ShowErrorMessage(new Exception("PPE key 属于其他机构设备，无法添加"));
                                        return;
                                    }
                                    var userInstitutions = await _institutionUserService.GetByUserIdAsync(user.ID);
                                    if (userInstitutions == null)
                                    {
                                        ShowErrorMessage(new Exception("PPE key 属于其他机构设备，无法添加"));
                                        return;
                                    }

                                    var lisDevice = await _institutionService.GetLicDevices();
                                    if (lisDevice != null)
                                    {
                                        lisDevice = lisDevice.Where(d => d.IsValid == true);
                                        var validDevice = new List<RealtimePPEKeyPayload>();
                                        var devicess = new List<string>();
                                        if (Devices != null)
                                        {
                                            devicess = new List<string>(Devices);
                                        }

                                        // All institution IDs are joined into one request: IDs 4
                                        // and 9 become "4,9". No institution rows give an empty
                                        // string, and the key is rejected.
                                        string institutionIds = string.Join(",", userInstitutions.Select(i => i.InstitutionId));
                                        if (string.IsNullOrEmpty(institutionIds))
                                        {
                                            ShowErrorMessage(new Exception("PPE key 属于其他机构设备，无法添加"));
                                            return;
                                        }

                                        var institutionDevices = await _institutionService.GetByInstitutionId(institutionIds);
                                        if (institutionDevices == null || !institutionDevices.Any())
                                        {
                                            ShowErrorMessage(new Exception("PPE key 导入失败，institutionDevices 为空"));
                                            return;
                                        }
                                        // For each institution of the user, the first device that
                                        // is valid, appears in the valid licence list and matches
                                        // the key's device adds that device and the key, then
                                        // moves on to the next institution. With two institutions
                                        // the same device is added twice; one entry in validDevice
                                        // is enough to accept the key.
                                        foreach (var userInstitution in userInstitutions)
                                        {
                                            foreach (var institutionDevice in institutionDevices)
                                            {
                                                if (institutionDevice.IsValid == true
                                                    && lisDevice.Where(d => d.SerialNumber == institutionDevice.SerialNumber)?.Select(s => s.SerialNumber)?.Contains(ppeData2.VelmeTecDevice) == true)
                                                {
                                                    devicess.Add(ppeData2.VelmeTecDevice);
                                                    validDevice.Add(ppeData2);
                                                    break;
                                                }
                                            }
                                        }
                                        if (devicess.Any())
                                        {
                                            // Devices becomes the earlier list plus the key's
                                            // device, so a newly imported device is offered for
                                            // selection.
                                            Devices = new ObservableCollection<string>(devicess);
                                        }
                                        if (!validDevice.Any())
                                        {
                                            ShowErrorMessage(new Exception("PPE key 属于其他机构设备，无法添加"));
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        // A missing licence list ends the task with no message and
                                        // no audit entry; only the finally block runs.
                                        return;
                                    }
                                    // The stored version label matches the payload type the file
                                    // was parsed as.
                                    ppeData2.DeviceSystemVersion = "4.1.7";
                                    // The UID check stops duplicates: an existing key leads to the
                                    // "already exists" branch below with its failure audit entry.
                                    var selected = await this.ppeService.GetPPEByUidAsync(ppeData2.UID);
                                    if (selected == null)
                                    {
                                        var expireon = false;
                                        var fileexpireon = false;
                                        if (ppeData2.ExpireOn != null)
                                        {
                                            // An expiry is valid when its UTC value falls on
                                            // today's UTC date or later. A missing date leaves the
                                            // flag false, so the key is rejected.
                                            expireon = (DateTime)ppeData2.ExpireOn.Value.ToUniversalTime() >= DateTime.UtcNow.Date;
                                        }

                                        if (ppeData2.FileExpireOn != null)
                                        {
                                            fileexpireon = (DateTime)ppeData2.FileExpireOn.Value.ToUniversalTime() >= DateTime.UtcNow.Date;
                                        }

                                        // Accepts the key only when the licence and the file are
                                        // both unexpired and ExamCount is above 0. Valid dates
                                        // with ExamCount 0 go to the else branch, which reports
                                        // each expiry as yes or no and the count.
                                        if (expireon && fileexpireon && ppeData2.ExamCount > 0)
                                        {
                                            //插入PPEKey
                                            var imported = await ppeService.AddPPEAsync(ppeData2);
                                            if (imported)
                                            {
                                                // Success writes its own audit entry. The shared
                                                // entry's Operate stays empty, so the write at the
                                                // end is skipped.
                                                await _userManager.CreateAuditLog(new AuditLog() { Place = "PPE管理", Operate = "添加了一条PPE信息，ID:" + ppeData2.UID + "，授权对象:" + ppeData2.IssueTo, Result = "成功" });
                                                ShowMessage("添加成功");
                                            }
                                            else
                                            {
                                                ShowMessage("添加失败");
                                                log.Operate = "添加PPE信息失败,授权对象:" + ppeData2.IssueTo;
                                                log.Result = "失败";
                                            }
                                        }
                                        else
                                        {
                                            ShowMessage(string.Format("添加失败 : PPE许可是否过期：{0}；  授权文件是否过期： {1}；  许可次数：{2}", !expireon ? "是" : "否", !fileexpireon ? "是" : "否", ppeData2.ExamCount));
                                            log.Operate = string.Format("添加PPE信息失败,PPE是否过期:{0}, 文件是否过期:{1}, 授权次数:{2}", !expireon, !fileexpireon, ppeData2.ExamCount);
                                            log.Result = "失败";
                                        }

                                    }
                                    else
                                    {
                                        ShowMessage("添加失败，目录中已存在此Key");
                                        log.Operate = "添加PPE信息失败,目录中已存在此Key";
                                        log.Result = "失败";
                                    }

                                    if (!string.IsNullOrEmpty(log.Operate))
                                    {
                                        await _userManager.CreateAuditLog(log);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure inside the task, including a parse error, is
                                    // recorded with its message in the audit log; no message box
                                    // is shown for it.
                                    await _userManager.CreateAuditLog(new AuditLog() { Place = "PPE管理", Operate = "添加PPE信息失败,失败原因:" + ex.Message, Result = "失败" });
                                }
                                finally
                                {
                                    this.ExecuteOnUIThread(() =>
                                    {
                                        this.IsBusy = false;
                                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures on the UI thread, such as reading a selected file, and shows the
                // exception message.
                ShowMessage("添加失败 - " + e.Message);
            }
            finally
            {
                this.ExecuteOnUIThread(() =>
                {
                    this.IsBusy = false;
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// 删除PPE KEY
        /// </summary>
        private void Remove(Model.PPEViewModel p)
        {
            try
            {
                if (p != null)
                {
                    // The UID is logged before the user confirms, so the log shows removal
                    // attempts even when the user cancels.
                    _log.Info("ppe remove UID - :" + p.UID);



                    if (CustomMessageBox.Show("是否确认删除此PPE KEY？", "请确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Task.Run(async () =>
                        {
                            // The row is converted back into a payload for removal. A result of 1
                            // counts as success, and any other result is reported as a failure.
                            if (await ppeService.RemovePPEAsync(p.ToRealtimePPEKeyPayload()) == 1)
                            {
                                ShowMessage("移除成功");
                                // Reloads through GetAll, so after a removal the list shows every
                                // permitted key, not only those on the selected devices.
                                GetAll();
                                await _userManager.CreateAuditLog(new AuditLog() { Place = "PPE管理", Operate = "删除PPE信息成功,ID:" + p.UID + ",授权对象:" + p.IssueTo, Result = "成功" });
                            }
                            else
                            {
                                ShowMessage("移除失败");
                                await _userManager.CreateAuditLog(new AuditLog() { Place = "PPE管理", Operate = "删除PPE信息失败,ID:" + p.UID + ",授权对象:" + p.IssueTo, Result = "失败" });
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is written to the audit log in the background, while the error
                // message is shown at once.
                Task.Run(async () =>
                {
                    await _userManager.CreateAuditLog(new AuditLog() { Place = "PPE管理", Operate = "删除PPE信息失败,失败信息:" + ex.Message, Result = "失败" });
                });

                ShowMessage("ppe erro 移除失败 - " + ex.Message);
            }

        }
        #endregion
    }
}
