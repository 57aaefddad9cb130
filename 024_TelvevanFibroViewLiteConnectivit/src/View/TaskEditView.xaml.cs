/*
 * Drives a step-by-step task editor built on a tab control. The previous and next buttons move the
 * selected tab by one, then GetSelectedBorder highlights the matching step border and GetEnableBtn
 * turns the buttons on or off at the ends. Other handlers copy UI choices into the injected view
 * model: checked device names into SelectedDevices, and the trigger kind, schedule type and
 * weekday into TaskEditInfo. The trigger kind comes from radio button names, and the schedule type
 * and weekday come from the selected combo item's text. The view model receives this view before
 * the XAML tree is built.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using IView = Telvevan.Core.Presentation.IView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    ///     Interaction logic for TaskEditView.xaml
    /// </summary>
    public partial class TaskEditView : UserControl, IView
    {
        /// <summary>
        /// The injected view model. Every handler writes into this field, except the data type
        /// handler, which reads its source from DataContext.
        /// </summary>
        private readonly TaskEditViewModel _vm;

        public TaskEditView(TaskEditViewModel vm)
        {
            _vm = vm;
            // Init runs before InitializeComponent, so the named controls are still null when the
            // view model receives the view.
            _vm.Init(this);
            InitializeComponent();
            // This call must follow InitializeComponent because it reads radTabControl and both
            // buttons. It sets the starting button state and highlights the first step border.
            GetEnableBtn();
        }

        /// <summary>
        /// 上一步、下一步按钮是否可用
        /// </summary>
        private void GetEnableBtn()
        {
            // SelectedIndex is -1 when no tab is selected, so the <= 0 test also covers that case
            // and leaves the previous button disabled.
            if (radTabControl.SelectedIndex <= 0)
            {
                prveBtn.IsEnabled = false;
                taskBorder1.Background =
                    new SolidColorBrush(
                        (Color) ColorConverter.ConvertFromString("#FF304F7D"));
                // Only the first step border is restyled in this branch. The other borders keep
                // whatever colors GetSelectedBorder last gave them.
                var firstTextBlock = taskBorder1.Child as TextBlock;
                if (firstTextBlock != null)
                    firstTextBlock.Foreground =
                        new SolidColorBrush(
                            (Color) ColorConverter.ConvertFromString("#E1E1E1"));
            }
            else
            {
                prveBtn.IsEnabled = true;
            }

            // With three tabs the last index is 2, so the next button is disabled once
            // SelectedIndex reaches 2. With no items, Count - 1 is -1 and any index disables it.
            if (radTabControl.SelectedIndex >= radTabControl.Items.Count - 1)
            {
                NextByn.IsEnabled = false;
            }
            else
            {
                NextByn.IsEnabled = true;
            }
        }

        /// <summary>
        ///     选取边框
        /// </summary>
        /// <param name="index"></param>
        private void GetSelectedBorder(int index)
        {
            // Each panel child's Tag is converted by ToInt and compared with the tab index. The
            // match gets the highlighted background and text colors, and every other border gets
            // the plain pair. For example, index 1 highlights the border tagged 1 and resets the
            // borders tagged 0 and 2.
            foreach (Border tb in taskBorderStackPanel.Children)
                if (index == tb.Tag.ToInt())
                {
                    tb.Background =
                        new SolidColorBrush(
                            (Color) ColorConverter.ConvertFromString("#FF304F7D"));
                    // Only a TextBlock child is recolored; child content of any other type keeps
                    // its colors.
                    var firstTextBlock = tb.Child as TextBlock;
                    if (firstTextBlock != null)
                        firstTextBlock.Foreground =
                            new SolidColorBrush(
                                (Color) ColorConverter.ConvertFromString("#E1E1E1"));
                }
                else
                {
                    tb.Background =
                        new SolidColorBrush(
                            (Color) ColorConverter.ConvertFromString("#E1E1E1"));
                    var firstTextBlock = tb.Child as TextBlock;
                    if (firstTextBlock != null)
                        firstTextBlock.Foreground =
                            new SolidColorBrush(
                                (Color) ColorConverter.ConvertFromString("#000000"));
                }
        }

        /// <summary>
        ///     上一步
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // GetEnableBtn disables this button on the first tab, which keeps the UI from stepping
            // below index 0. The borders and buttons are refreshed after the index changes so that
            // they reflect the new step.
            radTabControl.SelectedIndex--;
            GetSelectedBorder(radTabControl.SelectedIndex);
            GetEnableBtn();
        }

        /// <summary>
        ///     接收端/命令
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBoxDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The source view model is taken from DataContext, and its ActionDataType is copied
            // into _vm.SelectedActionDataType. Nothing happens if DataContext is not a
            // TaskEditViewModel or has no TaskEditInfo.
            var tevm = DataContext as TaskEditViewModel;
            if (tevm != null && tevm.TaskEditInfo != null) _vm.SelectedActionDataType = tevm.TaskEditInfo.ActionDataType;
        }


        /// <summary>
        ///     下一步
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextByn_OnClick(object sender, RoutedEventArgs e)
        {
            // This mirrors the previous-step handler. GetEnableBtn disables this button on the
            // last tab, so the UI cannot step past the final index.
            radTabControl.SelectedIndex++;
            GetSelectedBorder(radTabControl.SelectedIndex);
            GetEnableBtn();
        }


        /// <summary>
        ///     CheckBox Touch触屏事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marks the touch as handled, toggles IsChecked and raises Click by hand so one tap
            // toggles the check box.
            e.Handled = true;
            var checkBox = sender as CheckBox;
            checkBox.IsChecked = checkBox.IsChecked != true;
            checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        /// <summary>
        ///     选择设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                // The check box content text is the device key. The Contains test keeps
                // SelectedDevices free of duplicates if Checked fires again for the same box.
                var tag = checkBox.Content.ToString();
                if (!_vm.SelectedDevices.Contains(tag))
                    _vm.SelectedDevices.Add(tag);
            }
        }

        /// <summary>
        ///     取消选择设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                var tag = checkBox.Content.ToString();
                // Removes the same content-text key that CheckBox_Checked added. Unchecking a
                // device that was never added does nothing.
                if (_vm.SelectedDevices.Contains(tag))
                    _vm.SelectedDevices.Remove(tag);
            }
        }

        private void RadioScript_OnChecked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null)
                if (_vm?.TaskEditInfo != null)
                {
                    // The trigger kind is chosen by the radio button's Name, so renaming
                    // RadioScript or RadioTrigger in XAML stops this update. Any other name leaves
                    // TaskTriggerEnum unchanged.
                    if (rb.Name == "RadioScript")
                        _vm.TaskEditInfo.TaskTriggerEnum = TaskTriggerEnum.Script;
                    else if (rb.Name == "RadioTrigger")
                        _vm.TaskEditInfo.TaskTriggerEnum = TaskTriggerEnum.Trigger;
                }
        }

        private void DateCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as RadComboBox;
            if (comboBox != null)
            {
                var comboBoxItem = comboBox.SelectedItem as ComboBoxItem;
                if (comboBoxItem != null)
                    if (_vm?.TaskEditInfo != null)
                        switch (comboBoxItem.Content)
                        {
                            case "每天":
                                _vm.TaskEditInfo.ScheduleType = ScheduleType.Daily;
                                break;
                            case "每周":
                                _vm.TaskEditInfo.ScheduleType = ScheduleType.Weekly;
                                break;
                            case "每月":
                                _vm.TaskEditInfo.ScheduleType = ScheduleType.Monthly;
                                break;
                        }
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as RadComboBox;
            if (comboBox != null)
            {
                var comboBoxItem = comboBox.SelectedItem as ComboBoxItem;
                if (comboBoxItem != null)
                    if (_vm?.TaskEditInfo != null)
                        switch (comboBoxItem.Content)
                        {
                            case "周一":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Monday;
                                break;
                            case "周二":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Tuesday;
                                break;
                            case "周三":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Wednesday;
                                break;
                            case "周四":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Thursday;
                                break;
                            case "周五":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Friday;
                                break;
                            case "周六":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Saturday;
                                break;
                            case "周日":
                                _vm.TaskEditInfo.WeekDay = DayOfWeek.Sunday;
                                break;
                        }
            }
        }
    }
}
