/*
 * Code-behind for the institution editor. It passes itself to the view model's `Init` and keeps
 * the device combo box's selected items in step with `SelectedDevice`. Selection changes are
 * handed to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Connectivity.ViewModel;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// EditInstitutionView.xaml 的交互逻辑
    /// </summary>
    public partial class EditInstitutionView : UserControl, IView
    {
        readonly EditInstitutionViewModel vm;

        public EditInstitutionView(EditInstitutionViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;
            this.vm.Init(this);
            ComboBoxSelectedItems.Sync(cbDevices, this.vm, nameof(EditInstitutionViewModel.SelectedDevice), () => this.vm.SelectedDevice);
            
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Toggles by hand (null or false becomes true, true becomes false), then raises
            // `Click` so `Click` handlers run as for a mouse click.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void RadComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes the original sender and arguments on, so the view model sees which combo box
            // changed.
            vm.RadComboBox_SelectionChanged(sender, e);
        }
    }
}
