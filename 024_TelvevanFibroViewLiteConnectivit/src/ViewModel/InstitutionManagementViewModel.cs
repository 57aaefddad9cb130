/*
 * Drives a paged institution list. Each load asks the institution service for one page, filtered
 * by page size, the current user's institution, a device serial and an institution name. It then
 * copies the paging numbers and rows into bindable properties. Loading starts when the view loads,
 * when the refresh command runs, or when the pager reports a new page index. Rows open in modal
 * child windows for viewing or editing, and a confirmed edit window triggers a reload from the
 * first page. The user-institution filter is captured in OnViewLoaded and reused by every later
 * query, so a query made before that method runs is not restricted.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.ExpertInstitution.Client;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class InstitutionManagementViewModel : Core.Presentation.ViewModelBase
    {
        /// <summary>
        /// Page sizes offered to the user. Each member's numeric value is the row count, so
        /// SelectedPageSize turns PageSize3 into a page size of 30.
        /// </summary>
        public enum PageSizeEnums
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
            PageSize5 = 50,
        }

        private readonly IInstitutionService _institutionService;
        protected Core.IServiceContainer _container;
        protected IUserManager _userManager;
        /// <summary>
        /// Backing fields for the pager. GetData overwrites all three from each service response
        /// instead of computing them locally.
        /// </summary>
        int _pageCount;
        int _pageIndex;
        int _itemsCount;
        bool isCreateButtonEnabled = true;

        bool isResetButtonEnabled;

        /// <summary>
        /// Resolves services from the container, starts at the smallest page size (PageSize1 sets
        /// PageSize to 10) and wires the commands. No data is fetched here; the first query waits
        /// for OnViewLoaded.
        /// </summary>
        public InstitutionManagementViewModel(Core.IServiceContainer container)
            : base(container)
        {
            _container = container;
            _institutionService = _container.Resolve<IInstitutionService>();
            _userManager = container.Resolve<IUserManager>();

            SelectedPageSize = PageSizeEnums.PageSize1;
            ViewModelInfos = new ObservableCollection<InstitutionViewModel>();

            ViewCommand = new RelayCommand<InstitutionViewModel>((u) => View(u));
            EditCommand = new RelayCommand<InstitutionViewModel>((u) => Edit(u));

            RefreshCommand = new RelayCommand(Refresh);
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
        }

        private bool OnCanExecuted()
        {
            return IsCreateButtonEnabled;
        }

        public bool IsCreateButtonEnabled
        {
            get
            {
                return this.isCreateButtonEnabled;
            }
            set
            {
                this.isCreateButtonEnabled = value;
                RaisePropertyChanged("IsCreateButtonEnabled");
            }
        }

        public bool IsResetButtonEnabled
        {
            get
            {
                return this.isResetButtonEnabled;
            }
            set
            {
                this.isResetButtonEnabled = value;
                RaisePropertyChanged("IsResetButtonEnabled");
            }
        }

        private InstitutionViewModel _selected;
        public InstitutionViewModel Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;
                RaisePropertyChanged("Selected");
            }
        }

        private ObservableCollection<InstitutionViewModel> viewModelInfos;
        public ObservableCollection<InstitutionViewModel> ViewModelInfos
        {
            get { return viewModelInfos; }
            set
            {
                viewModelInfos = value;
                RaisePropertyChanged("ViewModelInfos");
            }
        }

        private IEnumerable<EnumMemberViewModel> _availablePageSizes;
        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            // Built once from the enum's localized descriptions on first read, then cached for
            // later reads.
            get { return _availablePageSizes ?? (_availablePageSizes = EnumDataSource.FromType<PageSizeEnums>()); }
        }

        public RelayCommand<InstitutionViewModel> ViewCommand { get; set; }

        public RelayCommand<InstitutionViewModel> EditCommand { get; set; }

        public RelayCommand RefreshCommand { get; set; }

        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }

        public PageSizeEnums _selectedPageSize;
        /// <summary>
        /// Keeps PageSize in step with the chosen member by casting it to its number. Changing it
        /// does not reload data; the new size is used by the next GetData call.
        /// </summary>
        public PageSizeEnums SelectedPageSize
        {
            get { return _selectedPageSize; }
            set
            {
                _selectedPageSize = value;
                PageSize = (int)SelectedPageSize;
                OnPropertyChanged(nameof(SelectedPageSize));
            }
        }

        private ChildWindowCommand _openViewCommand;

        public ICommand OpenViewCommand
        {
            get
            {
                // Resolved on first use and then reused, so every view request goes through the
                // same modal 600 by 600 child window command.
                if (_openViewCommand == null)
                {
                    _openViewCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "ViewInstitutionView",
                        Size = new System.Windows.Size(600, 600),
                        OpenModal = true,
                        CanClose = true
                    }));
                }
                return _openViewCommand;
            }
        }

        private ChildWindowCommand _openEditCommand;

        public ICommand OpenEditCommand
        {
            get
            {
                if (_openEditCommand == null)
                {
                    // Same lazy pattern as the view command, but EditCallback is attached so the
                    // list can reload after the edit window closes.
                    _openEditCommand = _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions()
                    {
                        View = "EditInstitutionView",
                        Size = new System.Windows.Size(600, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = EditCallback
                    }));
                }
                return _openEditCommand;
            }
        }

        private PaginationResponse<InstitutionViewModel> _paginationResponse;
        public PaginationResponse<InstitutionViewModel> PaginationResponse
        {
            get { return _paginationResponse; }
            set
            {
                _paginationResponse = value;
                OnPropertyChanged(nameof(PaginationResponse));
            }
        }

        private int pageSize;
        public int PageSize
        {
            get { return pageSize; }
            set
            {
                pageSize = value;
                RaisePropertyChanged(nameof(PageSize));
            }
        }

        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                _pageCount = value;
                OnPropertyChanged(nameof(PageCount));
            }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
            set
            {
                _pageIndex = value;
                OnPropertyChanged(nameof(PageIndex));
            }
        }

        public int ItemsCount
        {
            get { return _itemsCount; }
            set
            {
                _itemsCount = value;
                OnPropertyChanged(nameof(ItemsCount));
            }
        }

        private void EditCallback(ChildWindowResult result)
        {
            Refresh(result);
        }

        /// <summary>
        /// Reloads only when the child window reports a true result. A null result, or a Result
        /// that is false or null, leaves the list as it is. The reload is queued on the UI thread
        /// at application-idle priority; it clears the rows, returns to page 0 and fetches that
        /// page.
        /// </summary>
        private void Refresh(ChildWindowResult result)
        {
            if (result != null)
            {
                if (result.Result == true)
                {
                    ExecuteOnUIThread(async () =>
                    {
                        ViewModelInfos = null;
                        PageIndex = 0;
                        await GetData(PageIndex);
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
        }

        /// <summary>
        /// Fetches the page the pager asks for. GetData then writes the index returned by the
        /// service back to PageIndex.
        /// </summary>
        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            await GetData(args.NewPageIndex);
        }

        /// <summary>
        /// Clears the rows before fetching, so the grid empties while the first page loads.
        /// </summary>
        private async void Refresh()
        {
            ViewModelInfos = null;
            PageIndex = 0;
            await GetData(PageIndex);
        }

        string currentUserInstitutionId;
        protected override async void OnViewLoaded()
        {
            base.OnViewLoaded();
            PageIndex = 0;

            currentUserInstitutionId = null;
            // Only a user whose role code equals operator, ignoring case under the current
            // culture, is limited to their own institution. Any other role, or a missing user or
            // role, leaves the institution filter null.
            if (_userManager?.CurrentUser?.RoleCode?.Equals("operator", StringComparison.CurrentCultureIgnoreCase) == true)
            {
                currentUserInstitutionId = _userManager.CurrentUser.InstitutionId;
            }

            await GetData(PageIndex);
        }

        string institutionName { get; set; }
        public string InstitutionName
        {
            get { return institutionName; }
            set
            {
                institutionName = value;
                OnPropertyChanged(nameof(InstitutionName));
            }
        }

        string _DeviceName { get; set; }
        public string DeviceName
        {
            get { return _DeviceName; }
            set
            {
                this._DeviceName = value;
                OnPropertyChanged(nameof(DeviceName));
            }
        }

        /// <summary>
        /// Queries one page with the current size and filters. IsBusy is set for the duration and
        /// cleared in finally, even when the query throws. Failures are shown to the user as the
        /// exception message.
        /// </summary>
        private async Task GetData(int pageIndex)
        {
            try
            {
                IsBusy = true;
                PaginationResponse = await _institutionService.QueryInstitutionPagination(new InstitutionFilter
                {
                    PageIndex = pageIndex,
                    PageSize = this.PageSize,
                    InstitutionId = currentUserInstitutionId,
                    DeviceSerialNumber = DeviceName,
                    InstitutionName = InstitutionName,
                });

                // The service response sets the paging values, so an index the service adjusts is
                // reflected back into PageIndex.
                PageCount = PaginationResponse.PageCount;
                PageIndex = PaginationResponse.PageIndex;
                ItemsCount = PaginationResponse.ItemsCount;


                // Rows are copied into a fresh collection and assigned in one step, so bindings
                // see a single replacement instead of one change per row. A response with no Data
                // yields an empty list.
                var result = new ObservableCollection<InstitutionViewModel>();

                if (PaginationResponse != null && PaginationResponse.Data != null)
                {
                    foreach (var item in PaginationResponse.Data)
                    {
                        result.Add(item);
                    }
                }
                ViewModelInfos = result;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void View(InstitutionViewModel u)
        {
            // Ignores commands fired with no row; otherwise the row is passed to the child window
            // command as its parameter.
            if (u == null)
            {
                return;
            }
            OpenViewCommand.Execute(u);
        }

        private void Edit(InstitutionViewModel u)
        {
            if (u == null)
            {
                return;
            }
            OpenEditCommand.Execute(u);
        }
    }
}
