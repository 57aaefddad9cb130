/*
 * Code-behind for the exam list and report editing screen, linking Telerik multi-select boxes, a
 * sort button and the exam list to ExamReportDetailViewModel. Selections flow both ways:
 * ShowSelections copies view-model changes into the boxes while the showingSelections flag is set,
 * and the boxes' SelectionChanged handlers pass user picks back through HandOn only while that
 * flag is clear. Pages of 30 exams are fetched on background tasks through LoadExamWithPage, and
 * each result is applied to vm.Exams through the application dispatcher because the bound
 * collection must change on the UI thread. Other handlers adapt touch to checkboxes, edit the
 * comment text from a dictionary picker and open help links.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.MessageEvent;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Telerik.Windows.Controls;
using Control = System.Windows.Controls.Control;
using UserControl = System.Windows.Controls.UserControl;
using MessageBox = Telvevan.Core.Presentation.CustomMessageBox;
using Telvevan.Core.Messaging;
using System.Threading.Tasks;
using static Telvevan.FibroViewLite.Desktop.View.DictionaryPicker;
namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ExamReportDetailView.xaml 的交互逻辑
    /// </summary>
    public partial class ExamReportDetailView : UserControl, IView
    {
     
        /// <summary>
        /// Kept so the event handlers can reach the view model given to the constructor; the view
        /// reaches it the other way through Init.
        /// </summary>
        ExamReportDetailViewModel vm;

        public ExamReportDetailView(ExamReportDetailViewModel vm)
        {
            this.InitializeComponent();
            vm.Init(this);
            this.vm = vm;
            // Each change is forwarded with its property name, so only the matching box is
            // refreshed; Loaded passes null, so all three boxes are filled once the controls
            // exist.
            vm.PropertyChanged += (s, e) => ShowSelections(e.PropertyName);
            Loaded += (s, e) => ShowSelections(null);
        }

        /// <summary>
        /// True only while ShowSelections writes into the boxes; the SelectionChanged handlers
        /// return early on it, so copying the view model's state into a box is not fed back into
        /// the same collections.
        /// </summary>
        bool showingSelections;

        /// <summary>
        /// The multi-select boxes show what the view model holds (the devices filtered on, the exam's
        /// indications and position); their SelectionChanged handlers hand the user's picks back.
        /// </summary>
        private void ShowSelections(string propertyName)
        {
            // BeginInvoke queues the work on the UI thread, so a PropertyChanged raised off that
            // thread can still touch the controls, and the update runs after the current handler
            // has returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                showingSelections = true;
                // The finally clears the flag even if a box throws; if it stayed set, every later
                // user pick would be ignored.
                try
                {
                    if (propertyName == null || propertyName == nameof(vm.SelectedDevices))
                        Show(cbDeviceFilters, vm.SelectedDevices);
                    if (propertyName == null || propertyName == nameof(vm.SelectedIndications))
                        Show(multbox, vm.SelectedIndications);
                    // The position is a single nullable value, so it is wrapped in a one-element
                    // array, or passed as null, which Show treats as empty and so clears the box.
                    if (propertyName == null || propertyName == nameof(vm.SelectedIntercostaleSpace))
                        Show(mulPostbox, vm.SelectedIntercostaleSpace == null ? null : new object[] { vm.SelectedIntercostaleSpace.Value });
                }
                finally
                {
                    showingSelections = false;
                }
            }));
        }

        private static void Show(RadComboBox box, System.Collections.IEnumerable items)
        {
            // Clearing first makes the box mirror the collection exactly, so a collection {A, B}
            // over a box showing {B, C} leaves {A, B}; a null collection leaves the box empty.
            box.SelectedItems.Clear();
            foreach (object item in items ?? new object[0])
                box.SelectedItems.Add(item);
        }

        private void MessageReceived(MessageEventModel model)
        {

        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            TouchSupport.SupportTouch(this.rvReportList1);
        }

        private void CommentDictPicker_ItemsPicked(object sender, DictionaryItemsPickedEventArgs args)
        {
            var newNames = args.NewItemsValue;
            var oldNames = args.OldItemsValue;

            // When the text still ends with the values picked last time, only that tail is swapped
            // for the new picks, so repeated picking edits the same entry: "note\nA" with old "A"
            // and new "C" becomes "note\nC".
            if (!string.IsNullOrEmpty(oldNames) && !string.IsNullOrEmpty(tbComments.Text) && tbComments.Text.EndsWith(oldNames))
            {
                tbComments.Text = tbComments.Text.Substring(0, tbComments.Text.Length - oldNames.Length) + newNames;
                return;
            }

            // Otherwise the picks go on a new line; Trim drops the leading line break when the box
            // was empty, so an empty box given "A" holds just "A".
            tbComments.Text = string.Concat(tbComments.Text, Environment.NewLine, newNames).Trim();
        }
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled keeps WPF from promoting it to mouse input, which could
            // toggle the box a second time.
            e.Handled = true;
            CheckBox checkBox = sender as CheckBox;
            // Null or unchecked becomes checked and checked becomes unchecked; raising ClickEvent
            // then runs the same Click handlers that a mouse click would.
            checkBox.IsChecked = checkBox.IsChecked != true;
            checkBox.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// 检测检查列表是否滚动到最底部
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lbExamList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Loading more exams by scrolling applies only when the view model enables lazy
            // loading.
            if (!vm.EnableExamLazyLoad) return;
            if (sender is ListBox)
            {
                var innerListBox = sender as ListBox;
                // The ListBox's own ScrollViewer is found by walking down first children from the
                // ListBox.
                var scrollViewer = FindSimpleVisualChild<ScrollViewer>(innerListBox);
                if (scrollViewer != null && isBottomScrollView(scrollViewer))
                {
                    // The collection instance is captured here, and the fetched page is appended
                    // to this same instance when it arrives.
                    var oldExams = vm.Exams;
                    int count = oldExams.Count;
                    var pageSize = 30;
                    // The next page index is the exam count divided by the page size, rounded up:
                    // 60 exams give page 2, and 45 exams give 1, then 2 after the remainder check.
                    var pageIndex = count / pageSize;
                    if (count % pageSize != 0)
                        pageIndex++;
                    // The fetch runs on a thread-pool task after a 100 ms pause; the append goes
                    // back through the dispatcher so the bound collection changes on the UI
                    // thread, and a null result adds nothing.
                    Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        var evm = await vm.LoadExamWithPage(30, pageIndex);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (evm != null)
                            {
                                oldExams.AddRange(evm);
                            }
                        });
                    });
                }
            }
        }
        /// <summary>
        /// 搜索滚动条是否在最库底部
        /// </summary>
        /// <returns></returns>
        private bool isBottomScrollView(ScrollViewer view)
        {
            bool result = false;
            double verticalOffset = view.VerticalOffset;

            double viewportHeight = view.ViewportHeight;

            double extentHeight = view.ExtentHeight;

            // A zero offset always yields false, so a list at the top, including one whose content
            // fits without scrolling, never counts as scrolled to the bottom.
            if (verticalOffset != 0)
            {
                // The end test is exact: an offset of 700 with a viewport of 300 and an extent of
                // 1000 counts as the bottom, while 699.5 does not.
                if (verticalOffset + viewportHeight == extentHeight)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                result = false;
            }
            return result;
        }
        /// <summary>
        /// 沿首个子元素查找指定类型的可视元素
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <returns></returns>
        private T FindSimpleVisualChild<T>(DependencyObject element) where T : class
        {
            // The element itself is tested first, then only the child at index 0 on each level, so
            // sibling branches are never examined.
            while (element != null)
            {
                if (element is T)
                {
                    return element as T;
                }
                element = VisualTreeHelper.GetChild(element, 0);
            }
            return null;
        }

        private void TopTriangle_Click(object sender, RoutedEventArgs e)
        {
        }



        private void BottomTriangle_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 更改视图侧边拉伸箭头的颜色
        /// </summary>
        /// <param name="button"></param>
        /// <param name="color"></param>
        private void ChangeTriangleColor(Button button, Brush color)
        {
            Path path = FindSimpleVisualChild<Path>(button);
            if (path != null) path.Fill = color;
        }

        /// <summary>
        /// 筛选查询下拉框筛选选项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!vm.IsLoading) return;
            Task.Run(async () =>
            {
                // A filter change starts over from page 0 with 30 exams, and the result replaces
                // vm.Exams instead of extending it.
                var evm = await vm.LoadExamWithPage(30, 0);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (evm != null)
                    {
                        vm.Exams = new ObservableCollection<Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel>(evm);
                        // IndexOf gives -1 when the exam being handled is not in the new page, and
                        // Math.Max turns that into 0, so the selection falls back to the first
                        // row.
                        var index = vm.Exams.IndexOf(vm.HandledExam);
                        lbExamList.SelectedIndex = Math.Max(0, index);
                    }
                    else
                    {
                        // A null page leaves the list empty.
                        vm.Exams.Clear();
                    }
                });
            });
        }

        /// <summary>
        /// 在可视树中查找指定名称的文本块
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="textName"></param>
        /// <returns></returns>
        private TextBlock FindTextBlockInVisualTree(DependencyObject parent, string textName)
        {


            // The search is depth-first: each child is checked by name before its own subtree is
            // searched, and the first match in that order is returned; null means no TextBlock of
            // that name was found.
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is TextBlock textBlock && textBlock.Name == textName)
                {
                    return textBlock;
                }


                TextBlock result = FindTextBlockInVisualTree(child, textName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private void LoadExam()
        {
            Task.Run(async () =>
            {
                var evm = await vm.LoadExamWithPage(30, 0);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (evm != null)
                    {
                        vm.Exams = new ObservableCollection<Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel>(evm);
                    }
                });
            });
        }

        /// <summary>
        /// 排序方式
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void siftButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sort direction is read from which of the button's two text blocks carries
                // the highlight colour; a click moves the highlight to the other block, sets
                // IsDesc to match and reloads page 0.
                RadButton button = (RadButton)sender;
                TextBlock leftTopTextBlock = FindTextBlockInVisualTree(button, "leftTopTextBlock");
                TextBlock rightDownTextBlock = FindTextBlockInVisualTree(button, "rightDownTextBlock");
                // Color.ToString gives the #AARRGGBB form, so the literal must include the alpha
                // part for the comparison to match.
                if (leftTopTextBlock != null && leftTopTextBlock.Foreground is SolidColorBrush solidColor && solidColor.Color.ToString() == "#FF676792")
                {
                    // Highlight on the top block switches to ascending order and moves the
                    // highlight to the bottom block.
                    vm.IsDesc = false;
                    leftTopTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                    rightDownTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF676792"));
                    Task.Run(async () =>
                    {
                        var evm = await vm.LoadExamWithPage(30, 0);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (evm != null)
                            {
                                vm.Exams = new ObservableCollection<Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel>(evm);
                            }
                        });
                    });
                    // This return is needed: after the swap the bottom block carries the
                    // highlight, so falling through would match the second test and flip the order
                    // straight back.
                    return;
                }
                if (rightDownTextBlock != null && rightDownTextBlock.Foreground is SolidColorBrush solidColor1 && solidColor1.Color.ToString() == "#FF676792")
                {
                    // Highlight on the bottom block switches to descending order and moves the
                    // highlight back to the top block.
                    vm.IsDesc = true;
                    rightDownTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                    leftTopTextBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF676792"));
                    Task.Run(async () =>
                    {
                        var evm = await vm.LoadExamWithPage(30, 0);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (evm != null)
                            {
                                vm.Exams = new ObservableCollection<Telvevan.FibroViewLite.Desktop.ViewModel.ExamViewModel>(evm);
                            }
                        });
                    });
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 业务编辑和报告视图的切换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void businessTabControl_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            // The second tab control follows the first: tab 1 selects its tab 1, and any other
            // index selects its tab 0.
            if (this.businessTabControl.SelectedIndex == 1)
            {
                this.businessTabControl1.SelectedIndex = 1;
            }
            else
            {
                this.businessTabControl1.SelectedIndex = 0;
            }
        }

        private void multbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (showingSelections)
                return;
            // The picks reach the view model's list, which the save writes to the exam. A pick
            // undone below comes back here as a removal.
            HandOn(vm.SelectedIndications, e);
            // The limit is two indications when new indication values and indication reports are
            // both enabled, otherwise one; with a limit of one and A already picked, adding B
            // makes two, so B is taken back and the message is shown.
            if (vm.IsEnableNewIndicationValue && vm.IsEnableIndicationReport)
            {
                //报告是否忽略适应症和新适应症共存状态,可编辑情况下选择两种适应症
                //多选框不为空且大于两个情况下
                if (multbox != null && multbox.SelectedItems.Count > 2)
                {
                    // The item just added is the one removed, so the earlier picks stay.
                    var addedItem = e.AddedItems[0] as DictionaryItem;
                    multbox.SelectedItems.Remove(addedItem);
                    vm.ViewShowMessage("只可选择两种适应症");
                }
            }
            else
            {
                //多选框不为空且大于一个情况下
                if (multbox != null && multbox.SelectedItems.Count > 1)
                {
                    var addedItem = e.AddedItems[0] as DictionaryItem;
                    multbox.SelectedItems.Remove(addedItem);
                    vm.ViewShowMessage("只可选择一种适应症");
                }
            }
        }

        private void mulPostbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (showingSelections)
                return;
            // The position kept is the box's first pick, so a second pick undone below leaves it
            // in place.
            if (vm.SelectedExam != null)
                vm.SelectedIntercostaleSpace = mulPostbox.SelectedItems.Count > 0 ? (IntercostaleSpace?)mulPostbox.SelectedItems[0] : null;
            if (mulPostbox != null && mulPostbox.SelectedItems.Count > 1)
            {
                var addedItem = e.AddedItems[0];
                mulPostbox.SelectedItems.Remove(addedItem);
                vm.ViewShowMessage("只可选择一种位置");
            }
        }

        private void cbDeviceFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (showingSelections)
                return;
            // The view model's device list filters the exams, saves the user setting and reloads.
            HandOn(vm.SelectedDevices, e);
        }

        /// <summary>
        /// A multi-select box's picks and unpicks go into the view model's collection.
        /// </summary>
        internal static void HandOn<T>(ICollection<T> target, SelectionChangedEventArgs e)
        {
            // Removals are applied before additions, and an item already present is skipped, so
            // the box never adds duplicates to the target. Each item is cast to T, so the box must
            // hold items of the collection's type.
            foreach (T item in e.RemovedItems)
                target.Remove(item);
            foreach (T item in e.AddedItems)
                if (!target.Contains(item))
                    target.Add(item);
        }

        private void ScoreIllustrateCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A checked box runs the select command and an unchecked or indeterminate box runs the
            // unselect command, each given the checkbox's DataContext as its parameter.
            CheckBox checkBox = sender as CheckBox;
            (checkBox.IsChecked == true ? vm.SelectedScoreIllustrateCommand : vm.UnSelectedScoreIllustrateCommand).Execute(checkBox.DataContext);
        }

        private void ScoreValueCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Score values follow the same pattern as the score illustrations above, with their
            // own pair of commands.
            CheckBox checkBox = sender as CheckBox;
            (checkBox.IsChecked == true ? vm.SelectScoreCommand : vm.UnSelectedScoreCommand).Execute(checkBox.DataContext);
        }

        /// <summary>
        /// 编辑器中点击超链接跳转指定的网页（帮助）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URI to the system's default handler, so a web address
                // opens in the associated program instead of being started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                e.Handled = true; // 标记事件已处理，防止重复触发
            }
            catch (Exception ex)
            {
                // A failure is shown to the user with the exception text instead of propagating,
                // and the event is then left unhandled.
                MessageBox.Show("无法打开链接：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }
    }
}
