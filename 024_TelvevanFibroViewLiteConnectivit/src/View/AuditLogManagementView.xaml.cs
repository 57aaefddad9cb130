/*
 * Code-behind for the audit-log screen. It hands itself to the view model through `Init` and keeps
 * the places combo box's selected items in step with `SelectedPlaces`. It also forwards pager page
 * changes to the view model's command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// AuditLogManagementView.xaml 的交互逻辑
    /// </summary>
    public partial class AuditLogManagementView : UserControl, IView
    {
        AuditLogManagementViewModel _vm;

        public AuditLogManagementView(AuditLogManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.Init(this);
            ComboBoxSelectedItems.Sync(cbPlaces, _vm, nameof(AuditLogManagementViewModel.SelectedPlaces), () => _vm.SelectedPlaces);
        }

        private void MessagesPager_PageIndexChanged(object sender, Telerik.Windows.Controls.PageIndexChangedEventArgs e)
        {
            // If no command is set, page changes are ignored.
            _vm.PageIndexChangedCommand?.Execute(e);
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Toggles by hand, so both null and false become true and true becomes false. It then
            // raises `Click` so handlers bound to `Click` run as they would for a mouse click.
            e.Handled = true;
            CheckBox checkBox = sender as CheckBox;
            checkBox.IsChecked = checkBox.IsChecked != true;
            checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

    }

}
