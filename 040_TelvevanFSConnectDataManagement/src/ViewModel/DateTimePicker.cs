/*
 * Backs a dialog that loads an export configuration from a JSON file, shows its fields grouped by
 * source table with check boxes, and turns the checked fields into a SQL query. Import reads the
 * file into _exportConfig and rebuilds the parent groups and the selected-item list. Each child's
 * PropertyChanged handler keeps that list in step as the user checks or unchecks items. Confirm
 * builds SQL from the config's export fields, keeping only the columns that are still selected. It
 * wraps the selection and the SQL in a WindowsMessage, sets that as the view container's payload
 * and closes the view. Clear and Confirm both read the config that Import set.
 */
using Telvevan.Core;
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.Common;
using Telvevan.FSConnect.DataManagement.Grid;
using Telvevan.FSConnect.DataManagement.Grid.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using ChildItem = Telvevan.FSConnect.DataManagement.Grid.Data.ChildItem;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// Pairs a display label with a DateTime value; nothing in this class formats or checks either
    /// one.
    /// </summary>
    public class DateTimePicker
    {
        public string Label { get; set; }
        public DateTime Predicate { get; set; }
    }

    /// <summary>
    /// Key/text pair whose ToString returns DisplayValue, so a control that shows items through
    /// ToString displays the text rather than the type name.
    /// </summary>
    public class SearchDictionary
    {
        public string Key { get; set; }

        public string DisplayValue { get; set; }

        public override string ToString()
        {
            return DisplayValue;
        }
    }




    /// <summary>
    /// 表达式模板视图模型
    /// </summary>
    public class ExpressionTempleteViewModel : ViewModelBase
    {
        private IServiceContainer _serviceContainer;

        private readonly IServiceContainer _container;
        /// <summary>
        /// 父项集合
        /// </summary>
        private ObservableCollection<ParentItem> _data;

        /// <summary>
        /// 选择的子项集合
        /// </summary>
        private ObservableCollection<ChildItem> _selectedItems;
        /// <summary>
        /// Parent groups keyed by Source, filled while rebuilding from a config so that every
        /// export field with the same Source lands in one group; after the loop its values are
        /// copied into Data.
        /// </summary>
        private Dictionary<string, ParentItem> _dicParetItems;
        /// <summary>
        /// 导出配置
        /// </summary>
        private ExportConfig _exportConfig;

        /// <summary>
        /// 总项目数
        /// </summary>
        private int _totalItems;

        /// <summary>
        /// 已选中项目数
        /// </summary>
        private int _selectedCount;


        #region Commands

        /// <summary>
        /// 导入命令
        /// </summary>
        public RelayCommand ImportCommand { get; set; }

        /// <summary>
        /// 清空命令
        /// </summary>
        public RelayCommand ClearCommand { get; set; }

        /// <summary>
        /// 确认命令
        /// </summary>
        public RelayCommand SureCommand { get; set; }

        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        public ExpressionTempleteViewModel(IServiceContainer container, IServiceContainer service) : base(container)
        {
            _serviceContainer = service;
            _container = container;
            _dicParetItems = new Dictionary<string, ParentItem>();
            InitializeCommands();
        }

        /// <summary>
        /// 父项集合
        /// </summary>
        public ObservableCollection<ParentItem> Data
        {
            get
            {
                // Creates an empty collection on first read, so bindings and
                // UpdateUIFromExportConfig always have a collection to work on.
                if (_data == null)
                {
                    GenerateMockData();
                }
                return _data;
            }
            set { SetField(ref _data, value); }
        }

        /// <summary>
        /// 选择的子项集合
        /// </summary>
        public ObservableCollection<ChildItem> SelectedItems
        {
            get
            {
                // Created empty on first read; the import code relies on this through its first
                // Clear.
                if (_selectedItems == null)
                {
                    _selectedItems = GenerateSelectedItems();
                }
                return _selectedItems;
            }
            set { SetField(ref _selectedItems, value); }
        }

        /// <summary>
        /// 总项目数
        /// </summary>
        public int TotalItems
        {
            get => _totalItems;
            set => SetField(ref _totalItems, value);
        }

        /// <summary>
        /// 已选中项目数
        /// </summary>
        public int SelectedCount
        {
            get => _selectedCount;
            set => SetField(ref _selectedCount, value);
        }

        /// <summary>
        /// 初始化命令
        /// </summary>
        private void InitializeCommands()
        {
            ImportCommand = new RelayCommand(ExecuteImportCommand);
            ClearCommand = new RelayCommand(ExecuteClearCommand);
            SureCommand = new RelayCommand(ExecuteSureCommand);
        }

        /// <summary>
        /// 执行导入命令
        /// </summary>
        private void ExecuteImportCommand()
        {
            try
            {
                // 创建文件选择对话框
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "JSON文件 (*.json)|*.json|所有文件 (*.*)|*.*",
                    Title = "选择导出配置JSON文件"
                };

                // ShowDialog returns a nullable bool; only an explicit true, meaning a file was
                // picked, goes on, and a cancel leaves the current config and lists as they were.
                if (openFileDialog.ShowDialog() == true)
                {
                    // 读取文件内容
                    string jsonContent = File.ReadAllText(openFileDialog.FileName);
                    // 解析JSON数据
                    _exportConfig = JsonConvert.DeserializeObject<ExportConfig>(jsonContent);
                    // 更新UI
                    UpdateUIFromExportConfig();
                }
            }
            catch (Exception ex)
            {
                // File read and JSON parse errors arrive here; a parse failure leaves the previous
                // config in place because the assignment is never reached.
                ShowErrorMessage(ex);
            }
        }

        private void ExecuteClearCommand()
        {
            try
            {
                // Nothing changes unless the user answers Yes.
                if (MessageBox.Show("确定要清空所有已选择的项目吗？", "确认清空",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The list is emptied first, so any RemoveSelectItem calls that unchecking the
                    // children below sets off through OnChildPropertyChanged find nothing left to
                    // remove.
                    SelectedItems.Clear();
                    foreach (var parentItem in Data)
                    {
                        foreach (var childItem in parentItem.Children)
                        {
                            childItem.IsSelected = false;
                        }
                    }
                    // Emptying the config's export fields also empties what BuildSqlQuery works
                    // from, until the next import.
                    _exportConfig.ExportFields.Clear();
                    // SelectedCount is reset by hand here; no other method in this class updates
                    // it.
                    SelectedCount = 0;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }

        private void ExecuteSureCommand()
        {
            try
            {

                // Confirm only warns and stays open when no child is checked, so the SQL is built
                // only when at least one item is selected.
                if (SelectedItems.Count == 0)
                {
                    MessageBox.Show("请至少选择一个项目后再保存。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Every '*' in the finished SQL becomes '.', including any in the text copied from
                // the config's MainTable, Condition, Temporary and Endsql.
                string sql = BuildSqlQuery().Replace("*", ".");
                // The message keeps the same SelectedItems instance, not a copy.
                WindowsMessage element = new WindowsMessage(SelectedItems, sql);

                // The payload is set before Close(true), so it is already in place when the view
                // closes.
                base.ViewContainer.Payload = element;
                base.ViewContainer.Close(true);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex);
            }
        }
        private void UpdateUIFromExportConfig()
        {
            try
            {
                // Clearing through the property here is the read that creates _selectedItems
                // before any AddSelectItem call below uses the field.
                SelectedItems.Clear();
                _dicParetItems.Clear();
                Data.Clear();
                // 从ExportFields更新选中项
                foreach (ChildItem field in _exportConfig.ExportFields)
                {
                    // Null parts of a field are treated as empty strings, so a field with no
                    // Source is grouped under the empty key.
                    string source = field.Source ?? string.Empty;
                    string fieldname = field.FieldName ?? string.Empty;
                    string column = field.Column ?? string.Empty;
                    string enumState = field.Enumcolumnstate ?? string.Empty;
                    // Blanks the description on the imported field object itself, which stays in
                    // _exportConfig.ExportFields for BuildSqlQuery to read later.
                    field.Description = "";
                    // Fields missing a Column or a FieldName are skipped entirely: they produce no
                    // group and no children.
                    if (!string.IsNullOrEmpty(column) && !string.IsNullOrEmpty(fieldname))
                    {
                        // First field with this Source: create the group, then add one child per
                        // '*'-separated column.
                        if (!_dicParetItems.ContainsKey(source))
                        {
                            _dicParetItems[source] = new ParentItem
                            {
                                Name = source,
                                IsExpanded = true,
                                Children = new ObservableCollection<ChildItem>()
                            };
                            // Column, FieldName and Enumcolumnstate are parallel '*'-separated
                            // lists matched by index, and Column sets the count; e.g. Column
                            // "id*name" with FieldName "Code*Name" gives two checked children,
                            // id/Code and name/Name.
                            var q = column.Split('*');
                            var fs = fieldname.Split('*');
                            var es = enumState.Split('*');
                            for (int i = 0; i < q.Length; i++)
                            {
                                ChildItem childItem = new ChildItem();
                                var childColumn = q[i] ?? string.Empty;
                                childItem.FieldName = fs[i] ?? string.Empty;
                                childItem.Source = source;
                                childItem.Column = childColumn;
                                childItem.Type = field.Type;
                                childItem.JoinColumn = field.JoinColumn;
                                childItem.SelfJoinColumn = field.SelfJoinColumn;
                                childItem.Childsource = field.Childsource;
                                childItem.Childsource = field.Childsource;
                                // IsSelected is set before the handler is attached a few lines
                                // down, so the change raises no handler call and the explicit
                                // AddSelectItem adds the child once.
                                childItem.IsSelected = true;
                                // Enum states are copied only when the field has any; otherwise
                                // the child's Enumcolumnstate keeps its default.
                                if (!string.IsNullOrEmpty(enumState))
                                {
                                    childItem.Enumcolumnstate = es[i] ?? string.Empty;
                                }
                                childItem.PropertyChanged += OnChildPropertyChanged;

                                _dicParetItems[source].Children.Add(childItem);

                                AddSelectItem(childItem);
                            }
                        }
                        else
                        {
                            // A later field with a Source already seen replaces that group's
                            // children: the old ones are detached and taken out of the selection,
                            // then the group is rebuilt from this field alone.
                            var item = _dicParetItems[source];
                            foreach (var oldChild in item.Children)
                            {
                                // Detaching first stops old children from changing the selection
                                // after they leave the group.
                                oldChild.PropertyChanged -= OnChildPropertyChanged;
                                RemoveSelectItem(oldChild);
                            }
                            item.Children.Clear();
                            var q = column.Split('*');
                            var fs = fieldname.Split('*');
                            var es = enumState.Split('*');
                            for (int i = 0; i < q.Length; i++)
                            {
                                ChildItem childItem = new ChildItem();
                                var childColumn = q[i] ?? string.Empty;
                                childItem.FieldName = fs[i] ?? string.Empty;
                                childItem.Source = source;
                                childItem.Type = field.Type;
                                childItem.Column = childColumn;
                                childItem.JoinColumn = field.JoinColumn;
                                childItem.SelfJoinColumn = field.SelfJoinColumn;
                                childItem.Childsource = field.Childsource;
                                childItem.IsSelected = true;
                                if (!string.IsNullOrEmpty(enumState))
                                {
                                    childItem.Enumcolumnstate = es[i] ?? string.Empty;
                                }
                                childItem.PropertyChanged += OnChildPropertyChanged;
                                item.Children.Add(childItem);
                                AddSelectItem(childItem);
                            }
                        }
                    }
                }
                // Groups are copied into Data only after all fields are processed; TotalItems then
                // counts these groups, not the child columns.
                foreach (var item in _dicParetItems)
                {
                    Data.Add(item.Value);
                }
                // 更新统计
                TotalItems = Data.Count;
            }
            catch (Exception ex)
            {
                // The error is written to the console and then shown; whatever was rebuilt before
                // the failure stays in the lists.
                Console.WriteLine("更新UI时出错：" + ex.Message);
                ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// 子项状态变化处理
        /// </summary>
        private void OnChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsSelected changes matter; the handler copies the new state into SelectedItems.
            if (e.PropertyName == nameof(ChildItem.IsSelected) && sender is ChildItem changedItem)
            {
                if (changedItem.IsSelected)
                {
                    AddSelectItem(changedItem);
                }
                else
                {
                    RemoveSelectItem(changedItem);
                }
            }
        }
        /// <summary>
        /// 添加选择项
        /// </summary>
        /// <param name="childItem"></param>
        private void AddSelectItem(ChildItem childItem)
        {
            // Writes to the backing field, not the property, so SelectedItems must have been read
            // at least once before this runs.
            _selectedItems.Add(childItem);
        }

        /// <summary>
        /// 移除选择项
        /// </summary>
        /// <param name="childItem"></param>
        private void RemoveSelectItem(ChildItem childItem)
        {
            // Remove returns false and changes nothing when the item is not in the list, so
            // unchecking an item that is not selected does nothing.
            _selectedItems.Remove(childItem);
        }

        /// <summary>
        /// 生成模拟数据
        /// </summary>
        private void GenerateMockData()
        {
            // Creates an empty collection and adds no items to it.
            if (_data == null)
            {
                _data = new ObservableCollection<ParentItem>();
            }
        }

        /// <summary>
        /// 生成选中项数据
        /// </summary>
        /// <returns></returns>
        private ObservableCollection<ChildItem> GenerateSelectedItems()
        {
            return new ObservableCollection<ChildItem>();
        }



        /// <summary>
        /// 设置字段值并触发属性更改通知
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Equal values return false and raise no notification, so bindings hear only about
            // real changes; CallerMemberName fills in the calling property's name.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #region SQL构建方法

        /// <summary>
        /// 构建SQL查询语句
        /// </summary>
        private string BuildSqlQuery()
        {
            // 从ExportConfig获取基础配置
            string mainTableSQL = _exportConfig.MainTable;
            // Condition becomes a WHERE clause only when it is non-empty; Temporary is placed
            // before SELECT and Endsql after everything else.
            string condition = _exportConfig.Condition;
            string temporary = _exportConfig.Temporary;
            string endsql = _exportConfig.Endsql;

            // 获取选中的字段配置
            var fieldConfigs = new List<FieldConfig>();
            // Works from the config's original export fields, not from the per-column children
            // built for the UI; BuildSelectClause later filters the columns against SelectedItems.
            foreach (var childItem in _exportConfig.ExportFields)
            {
                var type = childItem.Type;
                // Fields whose Type is 0 are left out of both the select list and the joins.
                if (type != 0)
                {
                    fieldConfigs.Add(new FieldConfig
                    {
                        Id = childItem.Id,
                        FieldName = childItem.FieldName,
                        Source = childItem.Source,
                        Column = childItem.Column,
                        Type = (int)childItem.Type,
                        JoinId = childItem.JoinID,
                        JoinColumn = childItem.JoinColumn,
                        SelfJoinColumn = childItem.SelfJoinColumn,
                        ChildSource = childItem.Childsource,
                    });
                }


            }
            return BuildDynamicQuery(mainTableSQL, fieldConfigs, condition, temporary, endsql);
        }

        /// <summary>
        /// 构建动态SQL查询
        /// </summary>
        private string BuildDynamicQuery(string mainTableSQL, List<FieldConfig> fields, string condition, string temporary, string endsql)
        {
            // 构建SELECT子句
            string selectClause = BuildSelectClause(fields);
            // 构建FROM子句和JOIN
            string fromClause = BuildFromClause(mainTableSQL, fields);

            string whereClause = string.IsNullOrEmpty(condition) ? "" : $"WHERE {condition}";

            // E.g. with empty Temporary and Endsql, select "t.name AS 'Name'", from "Orders t "
            // and condition "t.x=1", the result reads SELECT t.name AS 'Name' FROM Orders t WHERE
            // t.x=1, with extra spaces and line breaks between the parts.
            return $" {temporary}  SELECT  {selectClause}\r\n                        FROM {fromClause}\r\n                        {whereClause}  {endsql}";
        }

        /// <summary>
        /// 构建SELECT子句
        /// </summary>
        private string BuildSelectClause(List<FieldConfig> fields)
        {
            var selectColumns = new List<string>();
            foreach (var field in fields)
            {
                // Splits Column and FieldName on '*' just as the import does; when FieldName has
                // fewer parts, the column name also serves as its alias.
                var columns = field.Column.Split('*');
                var fields1 = field.FieldName.Split('*');

                for (int i = 0; i < columns.Length; i++)
                {
                    var tableSource = field.Source;
                    var column = columns[i].Trim();
                    var alias = i < fields1.Length ? fields1[i].Trim() : column;
                    // Only the columns left checked, and those a checked Excel field joins on (by alias).
                    if (!SelectedItems.Any(s => s.Source == tableSource && s.Column?.Trim() == column || s.Type == SourceType.EXCEL && s.JoinColumn == alias))
                        continue;

                    // Each kept column is qualified by the field's Source and aliased with the
                    // quoted display name; e.g. Source t, Column name and FieldName Name give
                    // t.name AS 'Name'.
                    selectColumns.Add($"{tableSource}.{column} AS '{alias}'");
                }
            }

            // Columns from all fields are joined in field order.
            return string.Join(", ", selectColumns);
        }

        /// <summary>
        /// 构建FROM子句
        /// </summary>
        private string BuildFromClause(string mainTableSQL, List<FieldConfig> fields)
        {
            var joinClauses = new List<string>();
            var mainSQL = mainTableSQL;
            // 处理JOIN
            foreach (var field in fields)
            {
                // 跳过主表字段
                if (field.JoinId != -1)
                {
                    // Source serves as the table alias; ChildSource, when present, is the real
                    // table behind it.
                    var alias = field.Source;
                    var tableName = field.ChildSource;

                    var joinCondition = BuildJoinCondition(field, fields);

                    // With a ChildSource the join is written as JOIN table alias ON condition;
                    // without one, the Source itself is joined, and only when a condition was
                    // found.
                    if (tableName != string.Empty)
                    {
                        // Type 1 gives LEFT JOIN; any other Type that got past the filter gives
                        // INNER JOIN.
                        string query = field.Type == 1 ? "LEFT JOIN" : "INNER JOIN";
                        joinClauses.Add($"{query} {tableName} {alias}  ON {joinCondition}");
                    }
                    else if (!string.IsNullOrEmpty(joinCondition))
                    {
                        string query = field.Type == 1 ? "LEFT JOIN" : "INNER JOIN";
                        joinClauses.Add($"{query} {alias}  ON {joinCondition}");
                    }


                }

            }

            // The main table SQL comes first as given, followed by the joins in field order,
            // separated by spaces.
            return $"{mainSQL} {string.Join(" ", joinClauses)}";
        }

        /// <summary>
        /// 构建JOIN条件
        /// </summary>
        private string BuildJoinCondition(FieldConfig field, List<FieldConfig> allFields)
        {
            // 找到JOIN的目标表配置
            var joinTargetField = allFields.FirstOrDefault(f => f.Id == field.JoinId);
            // JoinId names the Id of another field in the same list; with no match no condition is
            // built, and when Ids repeat the first match is used.
            if (joinTargetField == null) return "";

            // 解析JOIN字段
            var currentTableAlias = field.Source;
            var joinTableAlias = joinTargetField.Source;
            string current = currentTableAlias;

            string join = joinTableAlias;

            var conditions = new List<string>();

            // 动态构建连接条件
            if (!string.IsNullOrEmpty(field.JoinColumn) && !string.IsNullOrEmpty(field.SelfJoinColumn))
            {
                // Comma-separated columns are paired by position, and extras on the longer side
                // are ignored; e.g. JoinColumn "a,b", SelfJoinColumn "x,y", Source S and target T
                // give "S.x  = T.a AND S.y  = T.b".
                var joinColumns = field.JoinColumn.Split(',');
                var selfJoinColumns = field.SelfJoinColumn.Split(',');

                for (int i = 0; i < Math.Min(joinColumns.Length, selfJoinColumns.Length); i++)
                {
                    var joinCol = joinColumns[i].Trim();
                    var selfJoinCol = selfJoinColumns[i].Trim();
                    conditions.Add($"{current}.{selfJoinCol}  = {join}.{joinCol}");
                }
            }
            else if (!string.IsNullOrEmpty(field.JoinColumn))
            {
                // Without a SelfJoinColumn the same column name is used on both sides.
                conditions.Add($"{current}.{field.JoinColumn}  = {join}.{field.JoinColumn}");
            }

            // Returns an empty string when JoinColumn is empty.
            return string.Join(" AND ", conditions);
        }



        /// <summary>
        /// 字段配置类
        /// </summary>
        private class FieldConfig
        {
            /// <summary>
            /// Flattened copy of one export field, used only by the SQL builders.
            /// </summary>
            public int Id { get; set; }
            public string FieldName { get; set; }    // 中文字段名
            public string Source { get; set; }              // 表名
            public string Column { get; set; }             // 表字段
            /// <summary>
            /// 1 selects LEFT JOIN; fields with Type 0 are filtered out before a FieldConfig is
            /// built.
            /// </summary>
            public int Type { get; set; }              // 连接类别
            /// <summary>
            /// -1 means no join; any other value is the Id of the field being joined to.
            /// </summary>
            public int JoinId { get; set; }                // 连接主键ID
            public string JoinColumn { get; set; }       // 连接主键
            public string SelfJoinColumn { get; set; } // 连接自己主键
            public string ChildSource { get; set; } // 数据表
            
        }

        #endregion

    }


    /// <summary>
    /// 返回组件
    /// </summary>
    public class WindowsMessage
    {

        /// <summary>
        /// Keeps the reference it was given, so later changes to that collection show through
        /// SelectItem.
        /// </summary>
        private ObservableCollection<ChildItem> _selectItem;
        string sqlMsg;

        public WindowsMessage(ObservableCollection<ChildItem> selectItem, string sql)
        {
            _selectItem = selectItem;
            sqlMsg = sql;
        }

        public ObservableCollection<ChildItem> SelectItem
        {
            get { return _selectItem; }
            set { _selectItem = value; }
        }

        public string SqlMsg
        {
            get { return sqlMsg; }
            set { sqlMsg = value; }
        }

    }



}
