/*
 * Connects the worklist control to its view model: the constructor hands the control over, and
 * handlers turn schedule, pager, touch and click events into view model commands. Appointment
 * dialogs from the schedule view are cancelled and replaced by NewAppointmentCommand or
 * MakeAppointmentCommand, depending on whether the exam appointment already has a Worklist.
 */
using System.Windows;
using Telvevan.Core.Presentation;
using System;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Runtime.Remoting.Messaging;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// WorklistView.xaml 的交互逻辑
    /// </summary>
    public partial class WorklistView : UserControl, IView
    {
        public WorklistView(WorklistViewModel vm)
        {
            this.InitializeComponent();

            this._vm = vm;
            vm.Init(this);
        }

        #region private method

        private void RadScheduleView_ShowDialog(object sender, ShowDialogEventArgs e)
        {

            // For an appointment dialog, Cancel is set whatever happens below, including rejected
            // dates and non-exam appointments, so the built-in dialog never opens; other dialogs
            // proceed.
            if (e.DialogViewModel is AppointmentDialogViewModel)
            {
                var appointment = ((AppointmentDialogViewModel)e.DialogViewModel).Occurrence?.Appointment;
                // Compares dates only, so a start earlier today is still accepted; past days show
                // an error and nothing is created.
                if (appointment.Start.Date < DateTime.Today)
                {
                    this._vm?.ShowNotification(NotificationType.Error, "只能预约今天及以后的检查.");
                }
                else
                {
                    if (appointment is ExamAppointment examAppointment)
                    {
                        //创建新预约并进入修改状态
                        if (examAppointment.Worklist == null)
                        {
                            // An appointment without a Worklist is a new booking; the command
                            // receives the result of Copy, not the schedule's instance.
                            this._vm?.NewAppointmentCommand?.Execute(examAppointment.Copy());
                        }
                        else  //开始修改
                        {
                           ExamAppointment examAppointment1 = new ExamAppointment()
                            {
                               Worklist = examAppointment.Worklist
                            };
                            // Worklist is set first, then CopyFrom copies the schedule's
                            // appointment into the new instance passed to the command.
                            examAppointment1.CopyFrom(examAppointment);
                            this._vm?.MakeAppointmentCommand?.Execute(examAppointment1);

                        }
                    }
                }
                ((CancelRoutedEventArgs)e).Cancel = true;
                return;
            }

            return;
        }

        private void MessagesPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            this._vm.PageIndexChangedCommand?.Execute(e);
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            //防止触模屏幕时 连续触发
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Edits whatever SelectedWorklist is at click time.
            this._vm?.EditWorklistCommand.Execute(this._vm.SelectedWorklist);
        }

        private void RadWatermarkTextBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OpenMenu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the nav menu before running the checkout command on the selected worklist.
            nav.IsMenuOpen = true;
            _vm?.CheckOutExamCommand?.Execute(_vm.SelectedWorklist);

        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Queries only when a view model exists, CanSearch returns true and
            // EnableScanKeyBoardModelPatientArriver is set; otherwise the click does nothing.
            if (this._vm != null && this._vm.CanSearch() && this._vm.EnableScanKeyBoardModelPatientArriver)
            {
                this._vm?.QueryHisCommand.Execute(null);
            }

        }

        #endregion

        #region private properties
        private WorklistViewModel _vm;


        #endregion
    }
}
