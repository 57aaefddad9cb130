/*
 * Message management view that links its view model to the channel picker, the pager and the
 * status picker. It also makes touch taps on checkboxes toggle and click them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.Core.Presentation;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class MessageManagementView : UserControl, IView
    {
        MessageManagementViewModel _vm;
        public MessageManagementView(MessageManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
            // Keeps the channel combo box selection and the view model's SelectedChannels in sync
            // in both directions, using the property name for change notification.
            ComboBoxSelectedItems.Sync(cbChannels, _vm, nameof(MessageManagementViewModel.SelectedChannels), () => _vm.SelectedChannels);
        }

        private void MessagesPager_PageIndexChanged(object sender, PageIndexChangedEventArgs e)
        {
            if(_vm.PageIndexChangedCommand!=null)
            {
                // The pager's event args are passed unchanged to the view model command, which
                // carries out the page change.
                _vm.PageIndexChangedCommand.Execute(e);
            }
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled stops further routing; the box is then toggled by hand,
            // with null or false becoming true and true becoming false.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));
        }

        /// <summary>
        /// The status picker lists EnumMemberViewModel items while the view model keeps the
        /// JobStatus values, so the picked statuses are added to or removed from its list here.
        /// </summary>
        private void JobStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Converts each added or removed picker item back to its JobStatus value before
            // updating the view model list.
            ComboBoxSelectedItems.HandOn(_vm.SelectedJobStatus, e, item => (JobStatus)((EnumMemberViewModel)item).Value);
        }
    }
}
