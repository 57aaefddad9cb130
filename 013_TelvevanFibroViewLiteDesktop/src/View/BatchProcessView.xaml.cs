/*
 * Code-behind for a batch processing screen with two tabs of grids, one for exam reports and one
 * for score reports. At construction it wires itself to its view model: select-all messages set
 * the two select-all check boxes, and changes to SelectedDevices are copied into the device
 * filter. Tab changes, paging, resizing, searching and combo selection all go through
 * RadTabControl_SelectionChanged, which clears the select-all state. On a real tab change it also
 * retitles the enclosing heading and shows print and export only on the first tab. Loaded applies
 * the view model's saved sort to both grids, and Unloaded unsubscribes and closes the view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// 批量处理界面
    /// </summary>
    public partial class BatchProcessView : IView
    {
        private readonly BatchProcessViewModel _vm;

        private bool _isInitSort = false;

        /// <summary>
        /// Heading TextBlock found once by walking the visual tree and then reused; it stays null
        /// if the expected layout is missing, and the lookup is tried again on the next tab change.
        /// </summary>
        private TextBlock title;

        /// <summary>
        /// 批量处理界面
        /// </summary>
        /// <param name="vm"></param>
        public BatchProcessView(BatchProcessViewModel vm)
        {
            InitializeComponent();
            this._vm = vm;
            _vm.Init(this);
            // The filter refresh is queued on the dispatcher rather than run inside the
            // property-change notification itself.
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(_vm.SelectedDevices))
                    Dispatcher.BeginInvoke(new Action(ShowSelectedDevices));
            };
            // This second Loaded handler fills the filter once the control is in the tree,
            // covering devices set before the view was shown.
            Loaded += (s, e) => ShowSelectedDevices();

            this.Unloaded += BatchProcessView_Unloaded;
            this.Loaded += BatchProcessView_Loaded;

            // This subscription is removed again in BatchProcessView_Unloaded.
            _vm.NotifyAllControlStateChanged += _vm_NotifyAllControlStateChanged;
        }

        private void _vm_NotifyAllControlStateChanged(object sender, string e)
        {
            // Only the two message strings below are acted on; any other value is ignored.
            switch (e)
            {
                case "SelectAllOK":
                    this.cbExamAll.IsChecked = true;
                    this.cbScoreAll.IsChecked = true;
                    break;
                case "SelectAllCancel":
                    // Clearing a box raises CheckBox_Unchecked, which forwards false to CheckAll
                    // only while IsSelectAllInvalid is false.
                    if (this.cbExamAll.IsChecked == true)
                    {
                        this.cbExamAll.IsChecked = false;
                    }
                    if (this.cbScoreAll.IsChecked == true)
                    {
                        this.cbScoreAll.IsChecked = false;
                    }
                    break;
            }
        }



        /// <summary>
        /// Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BatchProcessView_Loaded(object sender, RoutedEventArgs e)
        {
            ColumnSortDescriptor descriptor = new ColumnSortDescriptor();
            // OrderField is used as a key into examGrid's columns; the same descriptor, holding an
            // examGrid column, is added to socreGrid too.
            descriptor.Column = examGrid.Columns[_vm.SelectedFilter.OrderField];
            // IsDesc true gives Descending; false gives Ascending.
            descriptor.SortDirection = _vm.SelectedFilter.IsDesc ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
            examGrid.SortDescriptors.Add(descriptor);
            socreGrid.SortDescriptors.Add(descriptor);
        }


        /// <summary>
        /// Unloaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void BatchProcessView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unsubscribing before Close ends the select-all link to the view model once the view
            // leaves the tree.
            _vm.NotifyAllControlStateChanged -= _vm_NotifyAllControlStateChanged;
            _vm.Close();
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Touch is marked handled; the check box is toggled and a Click raised so it toggles
            // once on touch screens.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));

        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                if (cb.IsChecked.HasValue)
                {
                    // Checking either select-all box sets CheckAll and clears IsSelectAllInvalid,
                    // so a later uncheck is forwarded again.
                    this._vm.CheckAll = cb.IsChecked.Value;
                    this._vm.IsSelectAllInvalid = false;
                 }
            }

        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                // An uncheck reaches CheckAll only while IsSelectAllInvalid is false; otherwise
                // the current row selection is left as it is.
                if (cb.IsChecked.HasValue && !this._vm.IsSelectAllInvalid)
                {
                    this._vm.CheckAll = cb.IsChecked.Value;
                }
            }
        }

        private void RadTabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            cbExamAll.IsChecked = false;
            cbScoreAll.IsChecked = false;
            // CheckAll is set directly because the Unchecked handlers raised above may skip it
            // while IsSelectAllInvalid is still true.
            this._vm.CheckAll = false;
            this._vm.IsSelectAllInvalid = false;

            // When called with null arguments from the pager, search and combo handlers, only the
            // reset above runs; the title and buttons keep their state.
            if (e != null && e.AddedItems.Count > 0)
            {
                RadTabItem radTab = e.AddedItems[0] as RadTabItem;
                if (radTab != null)
                {
                    // The tab is identified by its header text: the fixed exam-report label gives
                    // 0, and any other header gives 1.
                    int radTabIndex = radTab.Header.ToString() == "检查报告" ? 0 : 1;

                    ChangedWithSetTitle(radTabIndex);
                    ChangedWithDisableButton(radTabIndex);
                }
            }
        }

        private void RadGridView_Sorting(object sender, GridViewSortingEventArgs e)
        {
        }

        private void dataPager_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Resizing the pager is treated like a page change: the select-all state is reset.
            RadTabControl_SelectionChanged(null, null);
        }


        private void dataPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            RadTabControl_SelectionChanged(null, null);
        }

        private void SearchButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RadTabControl_SelectionChanged(null, null);
        }

        private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RadTabControl_SelectionChanged(null, null);
        }

        bool showingDevices;

        /// <summary>
        /// The device filter shows the devices the view model searches with.
        /// </summary>
        private void ShowSelectedDevices()
        {
            // While the flag is set, the SelectionChanged events raised by Clear and Add are
            // ignored, so they do not write back into SelectedDevices; finally resets it even if
            // an add throws.
            showingDevices = true;
            try
            {
                cbDeviceFilters.SelectedItems.Clear();
                // A null SelectedDevices leaves the filter empty.
                foreach (string device in _vm.SelectedDevices ?? new ObservableCollection<string>())
                    cbDeviceFilters.SelectedItems.Add(device);
            }
            finally
            {
                showingDevices = false;
            }
        }

        private void cbDeviceFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (showingDevices)
                return;
            // The search reads the view model's device list, so the picks are mirrored into it.
            ExamReportDetailView.HandOn(_vm.SelectedDevices, e);
        }


        private void ChangedWithDisableButton(int selectedIndex)
        {
            if (selectedIndex == 0)
            {
                // Index 0 shows print and export; any other index collapses both.
                btnPrint.Visibility = System.Windows.Visibility.Visible;
                btnExport.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                btnPrint.Visibility = System.Windows.Visibility.Collapsed;
                btnExport.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        private void ChangedWithSetTitle(int selectedIndex)
        {
            if (title == null)
            {
                // Heading lookup: the nearest ContentControl ancestor, then its nearest Grid
                // ancestor, whose second child must be a Grid whose first child is a TextBlock.
                ContentControl contentControl = FindParent<ContentControl>(this);
                if (contentControl != null)
                {
                    System.Windows.Controls.Grid rootGrid = FindParent<Grid>(contentControl);
                    if (rootGrid != null)
                    {
                        System.Windows.Controls.Grid mainGrid;
                        if ((mainGrid = rootGrid.Children[1] as System.Windows.Controls.Grid) != null)
                        {
                            TextBlock textblock;
                            if ((textblock = mainGrid.Children[0] as TextBlock) != null)
                            {
                                title = textblock;
                            }
                        }
                    }
                }
            }

            if (title != null)
            {
                if (selectedIndex == 0)
                {
                    title.Text = "批量处理检查报告";
                }
                else
                {
                    title.Text = "批量处理评分报告";
                }
            }
        }


        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the first ancestor of type T,
        /// excluding child itself, or null at the root.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

        /// <summary>
        /// Depth-first search: each child is tested before its descendants, then the next sibling;
        /// the first match is returned, or null if none is found.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T findChild = child as T;
                if (findChild != null)
                    return findChild;

                findChild = FindChild<T>(child);
                if (findChild != null)
                    return findChild;
            }
            return null;
        }
    }
}
