/*
 * Builds statistics reports as Excel workbooks from a saved configuration. The configuration holds
 * a SQL text with date tokens, an ordered list of output fields and, for some fields, a lookup
 * spreadsheet with a value column and join keys. It arrives from the expression-template child
 * window or from a JSON cache file, and it sets the shared state SelectItem, excelFields and
 * SearchSql plus the grid's columns. The date filter sets DateTimeStart and DateTimeEnd. Export
 * puts the dates into the SQL, queries the data service, reloads each lookup spreadsheet into
 * _dicDataTable, fills lookup fields row by row and writes a workbook through a save dialog,
 * applying per-field conversion rules. ExportSelf runs the same steps without a dialog for a named
 * cache file, and selfExport sends two such files through a webhook sender.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FSConnect.DataManagement.Grid;
using Telvevan.FSConnect.DataManagement.Grid.Data;
using Telvevan.FSConnect.DataManagement.Interfaces;
using Telvevan.FSConnect.DataManagement.View;
using Telvevan.FSConnect.Localization;
using Microsoft.Win32;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// Bound to DataStatisticsReportView. The interactive export and ExportSelf both overwrite
    /// SelectItem, excelFields, SearchSql and GridColumns, so whichever ran last decides the state
    /// the other one sees.
    /// </summary>
    public class DataStatisticsReportViewModel : ViewModelBase
    {
        //查询区间
        private const string OneWeek = "最近一周";
        /// <summary>
        /// These texts serve both as the items in Filters and as the case labels in
        /// StartTimeForFilter. Editing one text here changes both places, and a text that matches
        /// no case gives a zero-day offset, so the range starts today.
        /// </summary>
        private const string HalfMonth = "最近半个月";
        private const string OneMonth = "最近一个月";
        private const string ThreeMonth = "最近三个月";

        private readonly IServiceContainer _container;
        private readonly IServiceManager _serviceManager;
        private readonly IDataManagementService _dataManagementService;
        /// <summary>
        /// Keyed by each lookup field's Source. Entries are replaced on every load and kept between
        /// exports. Lookups go through excelFields, so a source that is no longer configured stays
        /// here but is never read.
        /// </summary>
        private Dictionary<string, DataTable> _dicDataTable;

        /// <summary>
        /// Folder under the application base directory; the read and save helpers create it when it
        /// is missing.
        /// </summary>
        private string cacheJsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");
        /// <summary>
        /// Cache file that the interactive path reads at view load and writes when the template
        /// window closes. ExportSelf passes its own file names instead.
        /// </summary>
        private string cacheConfigFile = "DataStatisticsReportConfig.json";
        private string SearchSql = string.Empty;
        /// <summary>
        /// Subset of SelectItem whose Type is EXCEL, rebuilt each time a configuration is applied;
        /// only these fields are looked up in spreadsheets.
        /// </summary>
        List<ChildItem> excelFields;
        /// <summary>
        /// Full ordered field list; its order sets the column order both in the grid and in the
        /// exported workbook.
        /// </summary>
        ObservableCollection<ChildItem> SelectItem;
        EPPlusExcelService ePPlusExcelService;
        /// <summary>
        /// Created on the first open and reused afterward, so the close callback is bound only
        /// once.
        /// </summary>
        private ChildWindowCommand _childExpresstionTempleteView;

        #region 初始化
        public RelayCommand<object> WinLoadedCommand { get; set; }
        /// <summary>
        /// Builds the commands and empty collections before assigning SelectedFilter, because that
        /// assignment runs the setter and fills both report dates.
        /// </summary>
        public DataStatisticsReportViewModel(IServiceContainer container, IServiceManager serviceManager) : base(container)
        {
            _container = container;
            _serviceManager = serviceManager;
            _dataManagementService = container.Resolve<IDataManagementService>();
            InitializeCommands();
            _dicDataTable = new Dictionary<string, DataTable>();
            excelFields = new List<ChildItem>();
            ePPlusExcelService = new EPPlusExcelService(null);
            Filters = new ObservableCollection<string>
            {
                OneWeek,
                HalfMonth,
                OneMonth,
                ThreeMonth
            };
            // Going through the property fills the range at once. For example, if construction
            // happens on the 10th of a month, DateTimeStart is midnight of the 4th and DateTimeEnd
            // is 23:59:59 on the 10th.
            SelectedFilter = OneWeek;
        }

        /// <summary>
        /// Produces two unattended reports from two cache files, tagged box and handy. If either
        /// returns an empty path (no config, empty SQL or zero rows), nothing is sent.
        /// </summary>
        private async void selfExport()
        {
            string fileName1 = await ExportSelf("DataStatisticsReportConfig.json", "box");
            string fileName2 = await ExportSelf("DataStatisticsReportConfig1.json", "handy");
            if (fileName1 == string.Empty || fileName2 == string.Empty)
            { return; }
            try
            {
                // Both report paths go to a single send call. A failure while sending is caught
                // and written only to the console, with no message shown to the user.
                var sender = new WeChatRobotFileSender("https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=YOUR_WEBHOOK_KEY");
                await sender.SendReportWithDescriptionAsync(fileName1, fileName2);
                Console.WriteLine("文件已成功发送到企业微信群");
            }
            catch (Exception ex)
            {
                Console.WriteLine("发送文件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the last saved configuration once the view has loaded. JsonCacheUpdateUI clears
        /// GridColumns, so WinLoaded must have captured the grid before this runs.
        /// </summary>
        protected override void OnViewLoaded()
        {
            base.OnViewLoaded();
            JsonCacheUpdateUI();
        }
        private void InitializeCommands()
        {
            ExportCommand = new RelayCommand(() => Export());
            WinLoadedCommand = new RelayCommand<object>((a) => WinLoaded(a));
            OpenExpresstionCommand = new RelayCommand(OpenExpressTempleteView);
            ResetCommand = new RelayCommand(() => Reset());
        }
        #endregion
        private RadGridView GridColumns;
        #region 加载时 选择器
        /// <summary>
        /// Opens a modal 1000 by 600 child window. ExpressionCloseCall receives its result when it
        /// closes.
        /// </summary>
        private void OpenExpressTempleteView()
        {
            if (_childExpresstionTempleteView == null)
            {
                _childExpresstionTempleteView =
                    _container.Resolve<ChildWindowCommand>(new NamedParameter("options", new OpenWindowOptions
                    {
                        View = "ExpressionTempleteView",
                        Size = new Size(1000, 600),
                        OpenModal = true,
                        CanClose = true,
                        Callback = ExpressionCloseCall
                    }));
            }
            _childExpresstionTempleteView.Execute(null);
        }

        /// <summary>
        /// Keeps the examGrid of the view passed as the command parameter. A parameter of any other
        /// type leaves GridColumns unchanged.
        /// </summary>
        private void WinLoaded(object sender)
        {
            DataStatisticsReportView mainView = sender as DataStatisticsReportView;
            if (mainView != null)
            {
                GridColumns = mainView.examGrid;
            }
        }

        /// <summary>
        /// A close with no WindowsMessage payload, or with no selection, changes nothing. Otherwise
        /// the message is written to the cache first, so the same selection comes back on the next
        /// load, and then the columns and lookup list are rebuilt.
        /// </summary>
        private async void ExpressionCloseCall(ChildWindowResult childWindowResult)
        {
            WindowsMessage windowsMessage = childWindowResult.Payload as WindowsMessage;
            if (windowsMessage == null || windowsMessage.SelectItem == null)
            { return; }
            SaveImportConfigToCache(windowsMessage);

            SelectItem = windowsMessage.SelectItem;
            GridColumns.Columns.Clear();
            excelFields.Clear();
            // One non-filterable column is added per selected field, with its header and unique
            // name equal to FieldName. EXCEL-sourced fields are also collected for the spreadsheet
            // lookups.
            foreach (var colName in SelectItem)
            {
                var newColumn = new GridViewDataColumn
                {
                    UniqueName = colName.FieldName,
                    Header = colName.FieldName,
                    DataMemberBinding = new Binding("1"),
                    IsFilterable = false
                };
                if (colName.Type == SourceType.EXCEL)
                {
                    excelFields.Add(colName);
                }
                GridColumns.Columns.Add(newColumn);
            }
            // A payload with a null SqlMsg leaves SearchSql null, which Search then reports as a
            // configuration error.
            SearchSql = windowsMessage.SqlMsg;
        }
        #endregion
        #region  UI Json
        /// <summary>
        /// Same rebuild as the close callback, but read from the cache file. A missing file or
        /// unreadable JSON returns null, and the grid and fields stay as they were.
        /// </summary>
        private void JsonCacheUpdateUI()
        {
            WindowsMessage windowsMessage = ReadImportConfigFromCache();
            if (windowsMessage == null)
            { return; }
            SelectItem = windowsMessage.SelectItem;
            GridColumns.Columns.Clear();
            excelFields.Clear();
            foreach (var colName in SelectItem)
            {
                var newColumn = new GridViewDataColumn
                {
                    UniqueName = colName.FieldName,
                    Header = colName.FieldName,
                    DataMemberBinding = new Binding("1"),
                    IsFilterable = false
                };
                if (colName.Type == SourceType.EXCEL)
                {
                    excelFields.Add(colName);
                }
                GridColumns.Columns.Add(newColumn);
            }
            SearchSql = windowsMessage.SqlMsg;
        }
        #endregion
        #region 日期选择器
        private ObservableCollection<string> _filters;
        public ObservableCollection<string> Filters
        {
            get { return _filters; }
            set { SetProperty(ref _filters, value); }
        }

        private string _selectedFilter;
        /// <summary>
        /// Both dates are computed before the value is stored, so listeners notified of the filter
        /// change already see the new range.
        /// </summary>
        public string SelectedFilter
        {
            get { return _selectedFilter; }
            set
            {
                // For example, HalfMonth moves the start back 14 days, so the range covers 15
                // calendar days including today.
                DateTimeStart = StartTimeForFilter(value);
                DateTimeEnd = EndTimeForFilter(value);
                SetProperty(ref _selectedFilter, value);
            }
        }

        /// <summary>
        /// 报告开始时间
        /// </summary>
        private DateTime _dateTimeStart;
        /// <summary>
        /// Set by SelectedFilter and read when the SQL is formatted. A direct assignment holds
        /// until the filter changes again. The change notification is raised on every set, even
        /// when the value is equal.
        /// </summary>
        public DateTime DateTimeStart
        {
            get { return _dateTimeStart; }
            set
            {
                _dateTimeStart = value;
                RaisePropertyChanged(nameof(DateTimeStart));
            }
        }

        /// <summary>
        /// 报告结束时间
        /// </summary>
        private DateTime _dateTimeEnd;
        public DateTime DateTimeEnd
        {
            get { return _dateTimeEnd; }
            set
            {
                _dateTimeEnd = value;
                RaisePropertyChanged(nameof(DateTimeEnd));
            }
        }
        #endregion
        #region 查询Excel

        public RelayCommand OpenExpresstionCommand { get; set; }

        public RelayCommand ResetCommand { get; set; }
        public RelayCommand ExportCommand { get; set; }

        public RelayCommand SelectedDevices { get; set; }

        /// <summary>
        /// Only starts Search; every check, message and the save dialog are handled there.
        /// </summary>
        private async void Export()
        {
            Search();
        }
        /// <summary>
        /// Rebuilds the filter list and selects OneWeek again, recomputing both dates from the
        /// current time. The loaded configuration and lookup tables are left as they are.
        /// </summary>
        private void Reset()
        {
            Filters = new ObservableCollection<string>
            {
                OneWeek,
                HalfMonth,
                OneMonth,
                ThreeMonth,
            };
            SelectedFilter = OneWeek;
        }
        /// <summary>
        /// Order: check the SQL, put in the dates, query, reload the lookups, merge lookup values
        /// into the rows, then save. Each early exit shows a message and writes no file.
        /// </summary>
        private async void Search()
        {
            IsBusy = true;
            if (string.IsNullOrEmpty(SearchSql))
            {
                ShowMessage("配置信息错误！");
                IsBusy = false;
                return;
            }
            IsBusy = false;
            // Each token becomes raw text such as a midnight start in yyyy-MM-dd HH:mm:ss form,
            // wherever it appears in the text. Any quoting around the dates must therefore come
            // from the configured SQL itself.
            string sql = SearchSql.Replace("@DateTimeStart", DateTimeStart.ToString("yyyy-MM-dd HH:mm:ss"))
                .Replace("@DateTimeEnd", DateTimeEnd.ToString("yyyy-MM-dd HH:mm:ss"));
            IEnumerable<Dictionary<string, string>> sqldata;
            try
            {
                // An exception from the query or from a spreadsheet read lands in the catch below
                // and is shown as its message.
                sqldata = await _dataManagementService.QueryDataStatistics(sql);
                // The lookup spreadsheets are reloaded on every export; LoadExcelData never returns
                // false, so a load failure arrives as an exception and is reported by the catch below.
                if (!await LoadExcelData(excelFields))
                {
                    IsBusy = false;
                    ShowMessage("配置信息错误！");
                    return;
                }
            }
            catch (Exception ex)
            {
                IsBusy = false;
                ShowMessage(ex.Message);
                return;
            }
            if (sqldata == null)
            {
                IsBusy = false;
                ShowMessage("配置信息错误！");
                return;
            }
            // The merge loop edits each row dictionary in place, and SaveExcel enumerates sqldata
            // again. Filled values reach the workbook only if every enumeration returns the same
            // dictionary objects.
            if (sqldata.Count() <= 0)
            {
                IsBusy = false;
                ShowMessage("查询结果0！");
                return;
            }
            // For every row and every lookup field, the row's JoinColumn value is matched against
            // SelfJoinColumn in the Source table. The first matching row's Column value is then
            // stored under FieldName, replacing any SQL value with that name.
            foreach (var dItem in sqldata) //更新数据
            {
                foreach (ChildItem af in excelFields)
                {
                    string fieldName = af.FieldName;
                    string jColumn = af.JoinColumn;
                    string sJColumn = af.SelfJoinColumn;
                    string jColumnValue = string.Empty;
                    string excelFile = af.Source;
                    string column = af.Column;
                    string enumcolumnstate = af.Enumcolumnstate;
                    // If any of the four names is empty, the row lacks the join column, the source
                    // is not loaded or nothing matches, the row is left as it was. Example:
                    // JoinColumn DevId holds A7, SelfJoinColumn Id, Column Name and FieldName
                    // DevName give DevName set to Name from the sheet row where Id is A7.
                    if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(column) && !string.IsNullOrEmpty(sJColumn) && !string.IsNullOrEmpty(jColumn) && dItem.TryGetValue(jColumn, out jColumnValue))
                    {
                        DataTable dataTable;
                        _dicDataTable.TryGetValue(excelFile, out dataTable);
                        if (dataTable != null)
                        {
                            DataRow DataRow = FindRowByColumn(dataTable, sJColumn, jColumnValue);
                            if (DataRow != null)
                            {
                                // Field<string> needs the sheet column to hold strings; a DBNull
                                // cell becomes null here. A Column name that the table lacks
                                // throws.
                                string value = DataRow.Field<string>(column);
                                if (dItem.ContainsKey(fieldName))
                                {
                                    dItem[fieldName] = value;
                                }
                                else
                                {
                                    dItem.Add(fieldName, value); // 如果键不存在，则赋值
                                }
                            }
                        }
                    }
                }
            }
            // Writes every row, whether or not its lookups succeeded; unmatched lookup fields
            // become empty cells.
            SaveExcel(sqldata);
            IsBusy = false;
        }

        /// <summary>
        /// Builds a DataTable.Select filter suited to the column's type. If columnName is not in
        /// the table, Columns returns null and reading DataType throws.
        /// </summary>
        public DataRow FindRowByColumn(DataTable dataTable, string columnName, object value)
        {
            var columnType = dataTable.Columns[columnName].DataType;
            // Examples: an int column Qty with 5 gives Qty=5, and a string column Code with a'b
            // gives Code='a''b', with the quote doubled. When several rows match, only the first
            // one that Select lists is returned.
            DataRow[] rows;

            // 根据列的数据类型构造适当的查询字符串
            if (columnType == typeof(int) || columnType == typeof(long) || columnType == typeof(decimal))
            {
                // 数值型直接比较
                rows = dataTable.Select($"{columnName}={value}");
            }
            else if (columnType == typeof(string))
            {
                // 字符串型需要引号
                rows = dataTable.Select($"{columnName}='{value.ToString().Replace("'", "''")}'");
            }
            else if (columnType == typeof(DateTime))
            {
                // 日期类型
                rows = dataTable.Select($"{columnName}=#{value}#");
            }
            else
            {
                // 其他类型默认处理
                rows = dataTable.Select($"{columnName}='{value}'");
            }

            // 返回第一个匹配的行或null
            return rows.FirstOrDefault();
        }
        /// <summary>
        /// Grouping by Source reads each spreadsheet once even when several fields use it; for
        /// example, three fields from two files cause two reads. Any read error is rethrown with a
        /// prefixed message and the original as its inner exception.
        /// </summary>
        private async Task<bool> LoadExcelData(List<ChildItem> excelFields)
        {
            try
            {
                var groupedFields = excelFields.GroupBy(f => f.Source);
                foreach (var group in groupedFields)
                {
                    string excelFile = group.Key; // 文件名
                    var metadataList = group.ToList(); // 所有字段
                    // Every export reads the file again and replaces the earlier table under that
                    // key, so edits to a spreadsheet between exports are picked up.
                    DataTable dataTable = await ePPlusExcelService.ReadExcelToDataTableAsync(excelFile);
                    if (_dicDataTable.ContainsKey(excelFile))
                    {
                        _dicDataTable[excelFile] = dataTable;
                    }
                    else
                    {
                        _dicDataTable.Add(excelFile, dataTable);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Excel数据加载失败: " + ex.Message, ex);
            }
            return true;
        }

        /// <summary>
        /// The default file name carries the current time to the second, so repeated exports
        /// suggest different names. Cancelling the dialog writes nothing and shows nothing.
        /// </summary>
        private void SaveExcel(IEnumerable<Dictionary<string, string>> sqldata)
        {
            // 生成唯一的文件名，例如包含时间戳
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = $"DataStatisticsReport_{timestamp}.xlsx";
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = fileName
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                string filePath = saveFileDialog.FileName;
                try
                {
                    // Row 1 holds bold headers on light gray, in SelectItem order, and each result
                    // follows from row 2. Cells are matched by FieldName, a missing key gives an
                    // empty cell, and values are written as converted strings, so numbers appear
                    // as text.
                    using (ExcelPackage package = new ExcelPackage())
                    {
                        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("sheet1");
                        int columnIndex = 1;
                        foreach (var af in SelectItem)
                        {
                            string fieldName = af.FieldName;
                            worksheet.Cells[1, columnIndex].Value = fieldName;
                            worksheet.Cells[1, columnIndex].Style.Font.Bold = true; // 加粗
                            worksheet.Cells[1, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid; // 设置填充类型
                            worksheet.Cells[1, columnIndex].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                            columnIndex++;
                        }
                        // Worksheet row counter: the nth result goes to row n + 1.
                        int ccc = 2;
                        foreach (var dict in sqldata)
                        {
                            columnIndex = 1;
                            foreach (ChildItem af in SelectItem)
                            {
                                string fieldName = af.FieldName;
                                string conversionRules = af.Enumcolumnstate;
                                if (dict.TryGetValue(fieldName, out var value))
                                {
                                    value = ConvertEnumValue(value, conversionRules);
                                    worksheet.Cells[ccc, columnIndex].Value = value; // 设置具体的值
                                }
                                else
                                {
                                    worksheet.Cells[ccc, columnIndex].Value = ""; // 如果没有找到对应的列名，设置为空字符串
                                }
                                columnIndex++;
                            }
                            ccc++;
                        }
                        package.SaveAs(new FileInfo(filePath));
                        // Errors from building or saving the workbook are shown in the error box
                        // below, and no retry is made.
                        MessageBox.Show("数据已成功导出到 Excel 文件。", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出 Excel 文件时出错: " + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Uses one of two rule modes. Rules that contain isNull (case-sensitive) choose by
        /// emptiness; other rules are a table of key_value pairs. Empty rules return the value
        /// unchanged.
        /// </summary>
        private string ConvertEnumValue(string originalValue, string conversionRules)
        {
            if (string.IsNullOrEmpty(conversionRules))
            {
                return originalValue;
            }
            string rules = conversionRules;
            if (conversionRules.Contains("isNull"))
            {
                // Example: isNull|none|present turns an empty value into none and any other value
                // into present. With only isNull|none, non-empty values pass through unchanged.
                string[] modalities = rules.Split('|');
                if (string.IsNullOrEmpty(originalValue))
                {
                    return (modalities.Length > 1) ? modalities[1] : "";
                }
                else
                {
                    return (modalities.Length > 2) ? modalities[2] : originalValue;
                }
            }
            else
            {
                // In the mapping mode, empty and null values pass through without looking at the
                // rules.
                if (string.IsNullOrEmpty(originalValue))
                {
                    return originalValue;
                }
                var conversionDict = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(rules))
                {
                    // 分割转换规则
                    string[] pairs = rules.Split('|');

                    foreach (string pair in pairs)
                    {
                        // A pair that does not split into exactly two parts, such as a_b_c, is
                        // skipped. Keys are trimmed but the incoming value is not, so " 1" does
                        // not match the key 1. Example: 0_Off|1_On turns 1 into On.
                        string[] keyValue = pair.Split('_');
                        if (keyValue.Length == 2)
                        {
                            // Assigning through the indexer lets a later pair with the same key
                            // replace an earlier one.
                            conversionDict[keyValue[0].Trim()] = keyValue[1].Trim();
                        }
                    }
                }

                // 尝试在字典中查找原始值
                if (conversionDict.TryGetValue(originalValue, out string convertedValue))
                {
                    return convertedValue;
                }
                else
                {
                    return originalValue; // 如果没有找到转换规则，返回原始值
                }
            }
        }
        #endregion
        #region 报告开始时间 自动化
        /// <summary>
        /// Each offset is one less than the period length, so today counts as a day. ThreeMonth
        /// goes back 89 days and covers 90 days. The result is midnight of that day, and an
        /// unmatched filter gives today's midnight.
        /// </summary>
        private DateTime StartTimeForFilter(string filter)
        {
            DateTime startTime = DateTime.Now;
            int daysToAdd = 0;

            switch (filter)
            {
                case OneWeek:
                    daysToAdd = -6; // 一周前，往前推6天
                    break;
                case HalfMonth:
                    daysToAdd = -14; // 半个月前，往前推14天
                    break;
                case OneMonth:
                    daysToAdd = -29; // 一个月前，往前推29天
                    break;
                case ThreeMonth:
                    daysToAdd = -89; // 三个月前，往前推89天
                    break;
            }

            startTime = startTime.AddDays(daysToAdd);
            return startTime.Date; // 返回选定日期的日期部分
        }

        /// <summary>
        /// The argument is not read. Every filter ends at 23:59:59 on the current day.
        /// </summary>
        private DateTime EndTimeForFilter(string filter)
        {
            DateTime endTime = DateTime.Now;
            return new DateTime(endTime.Year, endTime.Month, endTime.Day, 23, 59, 59);
        }
        #endregion
        #region Json文件帮助方法
        /// <summary>
        /// Overwrites the single cache file with the whole message serialized by Json.NET. Write
        /// errors go up to the caller.
        /// </summary>
        private void SaveImportConfigToCache(WindowsMessage windowsMessage)
        {
            if (!Directory.Exists(cacheJsonPath))
            {
                Directory.CreateDirectory(cacheJsonPath);
            }
            var filePath = Path.Combine(cacheJsonPath, cacheConfigFile);

            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(windowsMessage);
            File.WriteAllText(filePath, jsonString);
        }
        /// <summary>
        /// Overload used by ExportSelf. A missing file and invalid JSON both return null, so
        /// callers cannot tell them apart. Creating the folder is a side effect of every call.
        /// </summary>
        private WindowsMessage ReadImportConfigFromCache(string fileName)
        {
            if (!Directory.Exists(cacheJsonPath))
            {
                Directory.CreateDirectory(cacheJsonPath);
            }
            var filePath = Path.Combine(cacheJsonPath, fileName);
            WindowsMessage windowsMessage = null;
            if (!File.Exists(filePath))
            {
                return windowsMessage;
            }
            try
            {
                windowsMessage = JsonConvert.DeserializeObject<WindowsMessage>(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                return windowsMessage;
            }
            return windowsMessage;
        }
        /// <summary>
        /// Same as the named overload, fixed to cacheConfigFile.
        /// </summary>
        private WindowsMessage ReadImportConfigFromCache()
        {
            if (!Directory.Exists(cacheJsonPath))
            {
                Directory.CreateDirectory(cacheJsonPath);
            }
            var filePath = Path.Combine(cacheJsonPath, cacheConfigFile);
            WindowsMessage windowsMessage = null;
            if (!File.Exists(filePath))
            {
                return windowsMessage;
            }
            try
            {
                windowsMessage = JsonConvert.DeserializeObject<WindowsMessage>(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                return windowsMessage;
            }
            return windowsMessage;
        }
        #endregion 
        #region 程序帮助方法
        /// <summary>
        /// Unattended export. It assigns GridColumns a new grid that is not part of the view, so
        /// later column rebuilds go to that grid until WinLoaded runs again.
        /// </summary>
        public async Task<string> ExportSelf(string filename,string typeName)
        {
            GridColumns = new RadGridView();
            WindowsMessage windowsMessage = ReadImportConfigFromCache(filename);
            if (windowsMessage == null)
            { return string.Empty; }
            SelectItem = windowsMessage.SelectItem;
            GridColumns.Columns.Clear();
            excelFields.Clear();
            foreach (var colName in SelectItem)
            {
                var newColumn = new GridViewDataColumn
                {
                    UniqueName = colName.FieldName,
                    Header = colName.FieldName,
                    DataMemberBinding = new Binding("1"),
                    IsFilterable = false
                };
                if (colName.Type == SourceType.EXCEL)
                {
                    excelFields.Add(colName);
                }
                GridColumns.Columns.Add(newColumn);
            }
            SearchSql = windowsMessage.SqlMsg;
            //查询
            IsBusy = true;
            if (string.IsNullOrEmpty(SearchSql))
            {
                ShowMessage("配置信息错误！");
                IsBusy = false;
                return string.Empty;
            }
            IsBusy = false;
            // Forces HalfMonth, which replaces the user's filter and both dates.
            SelectedFilter = HalfMonth;
            string sql = SearchSql.Replace("@DateTimeStart", DateTimeStart.ToString("yyyy-MM-dd HH:mm:ss"))
                .Replace("@DateTimeEnd", DateTimeEnd.ToString("yyyy-MM-dd HH:mm:ss"));
            // Unlike Search, exceptions from the query or the spreadsheet reads are not caught
            // here and go up to the caller.
            var sqldata = await _dataManagementService.QueryDataStatistics(sql);
            if (!await LoadExcelData(excelFields))
            {
                IsBusy = false;
                ShowMessage("配置信息错误！");
                return string.Empty;
            }
            if (sqldata == null)
            {
                IsBusy = false;
                ShowMessage("配置信息错误！");
                return string.Empty;
            }
            if (sqldata.Count() <= 0)
            {
                IsBusy = false;
                ShowMessage("查询结果0！");
                return string.Empty;
            }
            // Same lookup merge as in Search.
            foreach (var dItem in sqldata) //更新数据
            {
                foreach (ChildItem af in excelFields)
                {
                    string fieldName = af.FieldName;
                    string jColumn = af.JoinColumn;
                    string sJColumn = af.SelfJoinColumn;
                    string jColumnValue = string.Empty;
                    string excelFile = af.Source;
                    string column = af.Column;
                    string enumcolumnstate = af.Enumcolumnstate;
                    if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(column) && !string.IsNullOrEmpty(sJColumn) && !string.IsNullOrEmpty(jColumn) && dItem.TryGetValue(jColumn, out jColumnValue))
                    {
                        DataTable dataTable;
                        _dicDataTable.TryGetValue(excelFile, out dataTable);
                        if (dataTable != null)
                        {
                            DataRow DataRow = FindRowByColumn(dataTable, sJColumn, jColumnValue);
                            if (DataRow != null)
                            {
                                string value = DataRow.Field<string>(column);
                                if (dItem.ContainsKey(fieldName))
                                {
                                    dItem[fieldName] = value;
                                }
                                else
                                {
                                    dItem.Add(fieldName, value); // 如果键不存在，则赋值
                                }
                            }
                        }
                    }
                }
            }
            //保存
            string dateNow = DateTime.Now.ToString("yyyyMMdd");
            // The folder is a fixed root on drive C plus today's yyyyMMdd. The file name is
            // DataStatisticsReport_ plus that date plus typeName, so a second run on the same day
            // with the same typeName targets the same path.
            string YMD = DateTime.Now.ToString("yyyyMMdd");
            string directoryPath = $"C:\\ContosoHealth\\{dateNow}";
            string fileName = $"DataStatisticsReport_{YMD}_"+ typeName + ".xlsx";
            string filePath = Path.Combine(directoryPath,fileName);
            Directory.CreateDirectory(directoryPath); // 这将创建目录，如果目录已存在则不会操作
            // Same layout as SaveExcel, but with no message box and no local error handling.
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("sheet1");
                int columnIndex = 1;
                foreach (var af in SelectItem)
                {
                    string fieldName = af.FieldName;
                    worksheet.Cells[1, columnIndex].Value = fieldName;
                    worksheet.Cells[1, columnIndex].Style.Font.Bold = true; // 加粗
                    worksheet.Cells[1, columnIndex].Style.Fill.PatternType = ExcelFillStyle.Solid; // 设置填充类型
                    worksheet.Cells[1, columnIndex].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                    columnIndex++;
                }
                int ccc = 2;
                foreach (var dict in sqldata)
                {
                    columnIndex = 1;
                    foreach (ChildItem af in SelectItem)
                    {
                        string fieldName = af.FieldName;
                        string conversionRules = af.Enumcolumnstate;
                        if (dict.TryGetValue(fieldName, out var value))
                        {
                            value = ConvertEnumValue(value, conversionRules);
                            worksheet.Cells[ccc, columnIndex].Value = value; // 设置具体的值
                        }
                        else
                        {
                            worksheet.Cells[ccc, columnIndex].Value = ""; // 如果没有找到对应的列名，设置为空字符串
                        }
                        columnIndex++;
                    }
                    ccc++;
                }
                package.SaveAs(new FileInfo(filePath));
            }
            IsBusy = false;
            // Returns the full path that selfExport sends; an empty string means the export
            // stopped early.
            return filePath;
        }
        #endregion
    }
}
