using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvevan.Core.Connectivity;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telvevan.Core.Presentation;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// 交互逻辑
    /// </summary>
    public partial class MessagePickerView : UserControl, IView
    {
        MessagePickerViewModel _vm;
        public MessagePickerView(MessagePickerViewModel  vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        /// <summary>
        /// Touch on the checkbox is marked handled so the grid does not process it. Click is raised
        /// directly so Click handlers run on a tap.
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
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
            ComboBoxSelectedItems.HandOn(_vm.SelectedJobStatus, e, item => (JobStatus)((EnumMemberViewModel)item).Value);
        }
    }
}
