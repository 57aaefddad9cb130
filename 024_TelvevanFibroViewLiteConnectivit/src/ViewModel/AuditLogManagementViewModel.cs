/*
 * Backs an audit log screen that lists log entries page by page, filtered by place names and a
 * date range, and can delete one entry or export entries to an Excel sheet. When the view loads
 * while connected, the place names are fetched, and only after that do page queries run, because
 * CanLoadMessages gates them. A search resets to page 0 and queries on a background thread, and
 * pager moves query the requested page. Each query builds its filter from SelectedPlaces and the
 * two dates, then copies the response's counts and rows into bindable properties. Delete and
 * export go through the same user manager and refresh or report through the shared busy flag and
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Pagination;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.Localization;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Threading;
using OfficeOpenXml;
using System.IO;

namespace Telvevan.FibroViewLite.Connectivity.ViewModel
{
    public class AuditLogManagementViewModel : ViewModelBase
    {

        public AuditLogManagementViewModel(IServiceContainer container)
       : base(container)
        {

            // Setting the enum also sets PageSize through the property setter, so the first query
            // asks for 10 rows. The date range defaults to January 1 five years back through
            // December 31 of the current year. For a current year Y, that is Y-5-01-01 to Y-12-31.
            SelectedPageSize = PageSizeEnums.PageSize1;
            DateTimeStart = new DateTime(DateTime.Now.Year - 5, 1, 1);
            DateTimeEnd = new DateTime(DateTime.Now.Year, 12, 31);
            SearchCommand = new RelayCommand(RefreshAuditLog);
            PageIndexChangedCommand = new RelayCommand<PageIndexChangedEventArgs>(PageIndexChanged);
            this._userManager = container.Resolve<IUserManager>();
            // The delete command is enabled only while a row is selected, because Delete reads the
            // selected entry's ID.
            DeleteCommand = new RelayCommand(Delete, () =>  this.SelectedAuditLogs != null);
            ExportCommand = new RelayCommand(Export);
        }

        public RelayCommand DeleteCommand { get; set; }
        public RelayCommand ExportCommand { get; set; }

        /// <summary>
        /// Fetches every audit log through GetAuditLogAll, ignoring the place and date filters, and
        /// writes the logs to an .xlsx file the user picks. The dialog and the workbook writing run
        /// through ExecuteOnUIThread at ApplicationIdle priority. Errors while writing the file are
        /// shown through the message service and logged. Errors while fetching are shown as a
        /// notification.
        /// </summary>
        private async void Export()
        {
            IsBusy = true;
            try
            {
                var auditLogs = await (_userManager.GetAuditLogAll());
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                ExecuteOnUIThread(() =>
                {
                    saveFileDialog.FileName = $"auditLog_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    saveFileDialog.InitialDirectory = @"C:\";
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            string tempPath = saveFileDialog.FileName;
                            FileInfo newFile = new FileInfo(tempPath);
                            // An existing file at the chosen path is deleted first, so the package
                            // starts from an empty workbook and does not open the old file's
                            // contents.
                            if (newFile.Exists)
                            {
                                newFile.Delete();
                                newFile = new FileInfo(tempPath);
                            }
                            using (ExcelPackage package = new ExcelPackage(newFile))
                            {
                                package.Workbook.Worksheets.Add("AuditLog");
                                ExcelWorksheet worksheet = package.Workbook.Worksheets[1];
                                // Row 1 holds the eight header labels. Each log then takes the
                                // next row, and cols is reset to 1 and advanced once per cell.
                                int rows = 1;
                                int cols = 1;
                                worksheet.SetValue(rows, cols++, "ID");
                                worksheet.SetValue(rows, cols++, "功能名称");
                                worksheet.SetValue(rows, cols++, "登录用户");
                                worksheet.SetValue(rows, cols++, "角色名");
                                worksheet.SetValue(rows, cols++, "操作信息");
                                worksheet.SetValue(rows, cols++, "结果");
                                worksheet.SetValue(rows, cols++, "客户端IP");
                                worksheet.SetValue(rows, cols++, "操作时间");

                                foreach (var item in auditLogs)
                                {
                                    rows++;
                                    cols = 1;
                                    worksheet.SetValue(rows, cols++, item.ID);
                                    worksheet.SetValue(rows, cols++, item.Place);
                                    worksheet.SetValue(rows, cols++, item.UserName);
                                    worksheet.SetValue(rows, cols++, item.RoleName);
                                    worksheet.SetValue(rows, cols++, item.Operate);
                                    worksheet.SetValue(rows, cols++, item.Result);
                                    worksheet.SetValue(rows, cols++, item.IP);
                                    // The creation time is written as formatted text, not as a
                                    // date value, so the sheet shows exactly this pattern.
                                    worksheet.SetValue(rows, cols++, item.CreateTimeLocal.ToString("yyyy-MM-dd HH:mm:ss"));
                                }

                   
                                // After the header, or after any data row, cols is 9, so this
                                // auto-fits columns 1 through 8. This also holds when there are no
                                // logs, because the header row alone already advances cols to 9.
                                for (int i = 1; i < cols; i++)
                                {
                                    worksheet.Column(i).AutoFit(0);
                                }
                                package.Save();
                                _messageService.ShowMessage(Resources.Message_Export_Succeed, 2000, 80);
                            }
                        }
                        catch (Exception ex)
                        {
                            _messageService.ShowExceptionMessage(ex);
                            _log.Error(ex);
                        }
                    }
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks for confirmation first, and does nothing unless the user picks OK. After a
        /// successful delete, RefreshAuditLog reloads from page 0, so the list no longer shows the
        /// removed entry.
        /// </summary>
        private async void Delete()
        {
            var isDelete = CustomMessageBox.Show("确定要删除此日志记录吗？相关日志记录将被删除,且无法恢复。", "删除审查跟踪日志确认", MessageBoxButton.OKCancel);
            if (isDelete == MessageBoxResult.OK)
            {
                try
                {
                    IsBusy = true;

                    await _userManager.DeleteAuditLogById(this.SelectedAuditLogs.ID);
                    RefreshAuditLog();
                }
                catch (Exception ex)
                {
                    ShowErrorNotification(ex);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        private PageSizeEnums _selectedPageSize;
  
        public PageSizeEnums SelectedPageSize
        {
            get { return _selectedPageSize; }
            // The enum's underlying value is the row count, so PageSize3 gives PageSize 30.
            // Changing the size does not query again by itself. The new size is used by the next
            // search or page change.
            set { _selectedPageSize = value; PageSize = (int)SelectedPageSize; OnPropertyChanged(nameof(SelectedPageSize)); }
        }
        private IEnumerable<EnumMemberViewModel> _availablePageSizes;
        public IEnumerable<EnumMemberViewModel> AvailablePageSizes
        {
            // The enum items are built once, on first read, and reused afterward.
            get { return _availablePageSizes ?? (_availablePageSizes = EnumDataSource.FromType<PageSizeEnums>()); }
        }
        public enum PageSizeEnums
        {
            [LocalizedDescription(nameof(Resources.PageSizeEnums_Size10), typeof(Resources))]
            PageSize1 = 10,
            [LocalizedDescription(nameof(Resources.PageSizeEnums_Size20), typeof(Resources))]
            PageSize2 = 20,
            [LocalizedDescription(nameof(Resources.PageSizeEnums_Size30), typeof(Resources))]
            PageSize3 = 30,
            [LocalizedDescription(nameof(Resources.PageSizeEnums_Size40), typeof(Resources))]
            PageSize4 = 40,
            [LocalizedDescription(nameof(Resources.PageSizeEnums_Size50), typeof(Resources))]
            PageSize5 = 50,
        }

        /// <summary>
        /// Wraps one place name for the place selector. ToString returns the name so the item shows
        /// as text.
        /// </summary>
        public class PlaceItem
        {
            public string Name { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }

        private ObservableCollection<PlaceItem> _places;
        public ObservableCollection<PlaceItem> Places
        {
            get { return _places; }
            set { _places = value; OnPropertyChanged(nameof(Places)); }
        }

        private ObservableCollection<PlaceItem> _selectedPlaces;
        public ObservableCollection<PlaceItem> SelectedPlaces
        {
            get { return _selectedPlaces; }
            set { _selectedPlaces = value; OnPropertyChanged(nameof(SelectedPlaces)); }
        }

        private PaginationResponse<AuditLog> _paginationResponse;
        public PaginationResponse<AuditLog> PaginationResponse
        {
            get { return _paginationResponse; }
            set { _paginationResponse = value; OnPropertyChanged(nameof(PaginationResponse)); }
        }

        private ObservableCollection<AuditLog> _auditLog;
        public ObservableCollection<AuditLog> AuditLogs
        {
            get { return _auditLog; }
            set { _auditLog = value; OnPropertyChanged(nameof(AuditLogs)); }
        }

        private AuditLog _selectedAuditLogs;
        public AuditLog SelectedAuditLogs
        {
            get { return _selectedAuditLogs; }
            set { _selectedAuditLogs = value; OnPropertyChanged(nameof(SelectedAuditLogs)); }
        }
        private int _pageSize;
  
        public int PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; OnPropertyChanged(nameof(PageSize)); }
        }

        private int _pageCount;

        public int PageCount
        {
            get { return _pageCount; }
            set { _pageCount = value; OnPropertyChanged(nameof(PageCount)); }
        }
        private int _pageIndex;
      
        public int PageIndex
        {
            get { return _pageIndex; }
            set { _pageIndex = value; OnPropertyChanged(nameof(PageIndex)); }
        }

        private int _itemsCount;
    
        public int ItemsCount
        {
            get { return _itemsCount; }
            set { _itemsCount = value; OnPropertyChanged(nameof(ItemsCount)); }
        }

        private DateTime? _dateTimeStart;
        public DateTime? DateTimeStart
        {
            get { return _dateTimeStart; }
            set { _dateTimeStart = value; OnPropertyChanged(nameof(DateTimeStart)); }
        }

        private DateTime? _dateTimeEnd;
        public DateTime? DateTimeEnd
        {
            get { return _dateTimeEnd; }
            set { _dateTimeEnd = value; OnPropertyChanged(nameof(DateTimeEnd)); }
        }


        public RelayCommand SearchCommand { get; set; }
        public RelayCommand<PageIndexChangedEventArgs> PageIndexChangedCommand { get; set; }

        /// <summary>
        /// Stays false until the place list has loaded. While it is false, GetPagedData returns
        /// without querying, so searches and page changes before the first load, or on a view
        /// loaded while not connected, do nothing.
        /// </summary>
        protected bool CanLoadMessages { get; private set; }

        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();

            if (IsConnected)
            {
                LoadPlacesAsync().Forget(_log);
            }
        }

        /// <summary>
        /// Reloads the place list and keeps the user's earlier selection by matching names. The
        /// names are captured before Places is replaced, then each one is looked up in the new
        /// list. Names no longer returned are dropped, so selecting A and B when only A still
        /// exists leaves just A selected.
        /// </summary>
        private async Task LoadPlacesAsync()
        {
            try
            {
                IsBusy = true;

                CanLoadMessages = false;

                string[] selectedPlaceNames = SelectedPlaces?.Select(x => x.Name).ToArray();
                IEnumerable<string> places = await _userManager.GetAuditLogPlaceNames();

                Places = places.ToObservableCollection(x => new PlaceItem { Name = x });

                CanLoadMessages = true;

                // CanLoadMessages is already true here, so a page query can run while the
                // selection is being rebuilt and would see an empty place filter.
                SelectedPlaces = new ObservableCollection<PlaceItem>();
                if (selectedPlaceNames != null)
                {
                    foreach (string placeName in selectedPlaceNames)
                    {
                        PlaceItem selectedPlace = Places.FirstOrDefault(x => x.Name == placeName);
                        if (selectedPlace != null) SelectedPlaces.Add(selectedPlace);
                    }
                }

                // Raised again because items are added after the new collection was assigned, and
                // the earlier change notice went out while it was still empty.
                OnPropertyChanged(nameof(SelectedPlaces));
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void RefreshAuditLog()
        {
            // The grid is cleared at once, so stale rows are not shown while the new query runs.
            AuditLogs = null;
            ExecuteOnBackgroundThread(LoadAuditLogAsync);
        }
        private async void LoadAuditLogAsync()
        {
            // A new search always starts from the first page, whatever page the pager was on.
            PageIndex = 0;
            await GetPagedData(PageIndex);
        }

        private async void PageIndexChanged(PageIndexChangedEventArgs args)
        {
            // Queries the page the pager moved to, using the current filter and page size.
            await GetPagedData(args.NewPageIndex);
        }

        private async Task GetPagedData(int pageIndex)
        {
            try
            {
                _log.Info("AuditLog  GetPagedData start");

                if (!CanLoadMessages)
                {
                    return;
                }
                _log.Info("AuditLog  GetPagedData start info");
                IsBusy = true;

                // The query sends the page size, the requested zero-based index and a filter built
                // from the current selections. PageCount, PageIndex and ItemsCount are then taken
                // from the response, so the pager follows the server's answer and not the index
                // that was asked for.
                PaginationResponse = await _userManager.QueryAuditLogPagination(PageSize, pageIndex, GetFilter());
                PageCount = PaginationResponse.PageCount;
                PageIndex = PaginationResponse.PageIndex;
                ItemsCount = PaginationResponse.ItemsCount;
                _log.Info("AuditLog  GetPagedData end info ");
                 await _userManager.GetAuditLogPlaceNames();
                // The rows are copied into a new collection and assigned in one step, so the grid
                // binding sees a single change.
                var list = new ObservableCollection<AuditLog>();
                foreach (var item in PaginationResponse.Data)
                {
                    list.Add(item);
                }
                AuditLogs = list;
                list = null;
                _log.Info("AuditLog  GetPagedData end ");
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        

        /// <summary>
        /// Place is null when no selection collection exists, and an empty array when it exists but
        /// nothing is selected. StartTime and EndTime are set only when the matching date has a
        /// value, so a cleared date picker leaves that bound unset in the filter.
        /// </summary>
        private AuditLogFilter GetFilter()
        {
            AuditLogFilter filter = new AuditLogFilter
            {
                Place = SelectedPlaces?.Select(x => x.Name).ToArray(),
            };


            if (DateTimeStart.HasValue)
                filter.StartTime = DateTimeStart.Value;
            if (DateTimeEnd.HasValue)
                filter.EndTime = DateTimeEnd.Value;

            return filter;
        }



        private IUserManager _userManager;

    }
}
