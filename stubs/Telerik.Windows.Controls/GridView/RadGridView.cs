// Stand-in for Telerik UI for WPF (not served by any registry): RadGridView is the WPF DataGrid with Telerik's
// surface: Columns found by unique name, ShowInsertRow, SortDescriptors, column distinct filters, CSV export,
// the RadGridViewCommands (begin edit, commit, cancel, delete) and the Telerik events RowEditEnded,
// AddingNewDataItem, Deleting (cancellable, before the rows are removed) and Sorting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Only Csv is defined in this stub; Telerik's ExportFormat also offers Html, ExcelML and Text.
    /// </summary>
    public enum ExportFormat
    {
        Csv,
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }

        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public bool ShowColumnHeaders { get; set; } = true;

        public bool ShowColumnFooters { get; set; }

        public bool ShowGroupFooters { get; set; }
    }

    public static class RadGridViewCommands
    {
        public static RoutedUICommand BeginEdit { get; } = new RoutedUICommand("Edit", nameof(BeginEdit), typeof(RadGridViewCommands));

        public static RoutedUICommand CommitEdit { get; } = new RoutedUICommand("Save", nameof(CommitEdit), typeof(RadGridViewCommands));

        public static RoutedUICommand CancelRowEdit { get; } = new RoutedUICommand("Cancel", nameof(CancelRowEdit), typeof(RadGridViewCommands));

        public static RoutedUICommand Delete { get; } = new RoutedUICommand("Delete", nameof(Delete), typeof(RadGridViewCommands));
    }

    /// <summary>The grid's columns; the string indexer finds a column by UniqueName (null when none has it).</summary>
    public class GridViewColumnCollection : Collection<DataGridColumn>
    {
        public GridViewColumnCollection(ObservableCollection<DataGridColumn> columns) : base(columns)
        {
        }

        public GridViewColumn this[string uniqueName] =>
            Items.OfType<GridViewColumn>().FirstOrDefault(c => string.Equals(c.UniqueName, uniqueName, StringComparison.Ordinal));
    }

    public class RadGridView : DataGrid
    {
        public static readonly DependencyProperty ShowInsertRowProperty =
            DependencyProperty.Register(nameof(ShowInsertRow), typeof(bool), typeof(RadGridView),
                new PropertyMetadata(false, (d, e) => ((RadGridView)d).CanUserAddRows = (bool)e.NewValue));

        private readonly GridViewColumnCollection _columns;
        private readonly ObservableCollection<ColumnSortDescriptor> _sortDescriptors = new ObservableCollection<ColumnSortDescriptor>();

        public RadGridView()
        {
            _columns = new GridViewColumnCollection(base.Columns);
            CanUserAddRows = false;
            base.Columns.CollectionChanged += Columns_CollectionChanged;
            _sortDescriptors.CollectionChanged += (s, e) => ApplySort();

            CommandBindings.Add(new CommandBinding(RadGridViewCommands.BeginEdit, (s, e) =>
            {
                if (e.Parameter != null)
                {
                    SelectedItem = e.Parameter;
                    CurrentCell = new DataGridCellInfo(e.Parameter, Columns.FirstOrDefault(c => !c.IsReadOnly) ?? Columns.FirstOrDefault());
                }
                BeginEdit();
            }));
            CommandBindings.Add(new CommandBinding(RadGridViewCommands.CommitEdit, (s, e) => CommitEdit(DataGridEditingUnit.Row, true)));
            CommandBindings.Add(new CommandBinding(RadGridViewCommands.CancelRowEdit, (s, e) => CancelEdit(DataGridEditingUnit.Row)));
            CommandBindings.Add(new CommandBinding(RadGridViewCommands.Delete, (s, e) =>
                DeleteItems(e.Parameter != null ? new[] { e.Parameter } : SelectedItems.Cast<object>().ToArray())));
            // The Delete key goes through Deleting as well.
            CommandManager.AddPreviewExecutedHandler(this, (s, e) =>
            {
                if (e.Command == DataGrid.DeleteCommand)
                {
                    e.Handled = true;
                    DeleteItems(SelectedItems.Cast<object>().ToArray());
                }
            });
        }

        public new GridViewColumnCollection Columns => _columns;

        public bool ShowInsertRow
        {
            get => (bool)GetValue(ShowInsertRowProperty);
            set => SetValue(ShowInsertRowProperty, value);
        }

        public ObservableCollection<ColumnSortDescriptor> SortDescriptors => _sortDescriptors;

        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;

        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;

        public event EventHandler<GridViewDeletingEventArgs> Deleting;

        public new event EventHandler<GridViewSortingEventArgs> Sorting;

        protected override void OnAddingNewItem(AddingNewItemEventArgs e)
        {
            var args = new GridViewAddingNewEventArgs();
            AddingNewDataItem?.Invoke(this, args);
            if (args.NewObject != null)
                e.NewItem = args.NewObject;
            base.OnAddingNewItem(e);
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            if (e.Cancel)
                return;
            var item = e.Row.Item;
            var operation = e.Row.IsNewItem ? GridViewEditOperationType.Insert : GridViewEditOperationType.Edit;
            var action = e.EditAction == DataGridEditAction.Commit ? GridViewEditAction.Commit : GridViewEditAction.Cancel;
            // Raised once the row has left edit mode, as RowEditEnded is.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                RowEditEnded?.Invoke(this, new GridViewRowEditEndedEventArgs(action, operation, item))));
        }

        protected override void OnSorting(DataGridSortingEventArgs eventArgs)
        {
            var column = eventArgs.Column as GridViewColumn;
            if (column != null && Sorting != null)
            {
                var args = new GridViewSortingEventArgs(column);
                Sorting(this, args);
                if (args.Cancel)
                {
                    eventArgs.Handled = true;
                    return;
                }
            }
            base.OnSorting(eventArgs);
        }

        /// <summary>
        /// Writes the rows as the grid shows them (filtered and sorted) as CSV: one line per row, the visible
        /// columns separated by commas, values quoted where needed.
        /// </summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            // Format, ShowColumnFooters and ShowGroupFooters are not read in this stub, so every
            // export is CSV with no footers; Telerik's Export honours all three options.
            options = options ?? new GridViewExportOptions();
            const string separator = ",";
            var columns = base.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            var writer = new StreamWriter(stream, options.Encoding ?? Encoding.UTF8);
            if (options.ShowColumnHeaders)
                writer.WriteLine(string.Join(separator, columns.Select(c => Quote(c.Header, separator))));
            foreach (var item in Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder))
                writer.WriteLine(string.Join(separator, columns.Select(c => Quote((c as GridViewColumn)?.GetCellValue(item), separator))));
            writer.Flush();
        }

        private static string Quote(object value, string separator)
        {
            var text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (text.Contains(separator) || text.Contains("\"") || text.Contains("\n") || text.Contains("\r"))
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }

        private void DeleteItems(IList<object> items)
        {
            items = items.Where(i => i != null && i != CollectionView.NewItemPlaceholder).ToList();
            if (items.Count == 0)
                return;
            var args = new GridViewDeletingEventArgs(items);
            Deleting?.Invoke(this, args);
            if (args.Cancel)
                return;
            CommitEdit(DataGridEditingUnit.Row, true);
            var editable = (IEditableCollectionView)Items;
            foreach (var item in items)
            {
                if (editable.CanRemove)
                    editable.Remove(item);
                else if (ItemsSource is IList list && !list.IsReadOnly && !list.IsFixedSize)
                    list.Remove(item);
            }
        }

        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (var c in e.OldItems.OfType<GridViewColumn>())
                    c.Filter.Changed -= Filter_Changed;
            if (e.NewItems != null)
                foreach (var c in e.NewItems.OfType<GridViewColumn>())
                    c.Filter.Changed += Filter_Changed;
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            ApplyFilters();
        }

        internal void ApplyFilters()
        {
            var active = base.Columns.OfType<GridViewColumn>().Where(c => c.Filter.IsActive).ToList();
            Items.Filter = active.Count == 0 ? (Predicate<object>)null : item => active.All(c => c.Filter.Passes(c.GetCellValue(item)));
        }

        private void ApplySort()
        {
            Items.SortDescriptions.Clear();
            foreach (var c in base.Columns)
                c.SortDirection = null;
            foreach (var d in _sortDescriptors)
            {
                var path = d.Column?.SortMemberPath;
                if (string.IsNullOrEmpty(path))
                    continue;
                Items.SortDescriptions.Add(new SortDescription(path, d.SortDirection));
                d.Column.SortDirection = d.SortDirection;
            }
        }
    }
}
