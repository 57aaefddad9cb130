using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Telvevan.Core.Presentation;
using Telvevan.FSConnect.PPEManagement.ViewModel;

using Telerik.Windows;

namespace Telvevan.FSConnect.PPEManagement.View
{
    /// <summary>
    /// Interaction logic for PPEManagementView.xaml
    /// </summary>
    public partial class PPEManagementView : UserControl, IView
    {
        private PPEManagementViewModel _vm;
        public PPEManagementView(PPEManagementViewModel vm)
        {
            this.InitializeComponent();
            _vm = vm;
            _vm.Init(this);
        }

        bool IView.IsLoaded => IsLoaded;

        object IView.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IView.Loaded { add => Loaded += value; remove => Loaded -= value; }

        /// <summary>
        /// Touch input on a grid cell checkbox would otherwise not toggle it, so the touch is
        /// consumed and turned into a click.
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled stops it from also reaching the grid, which would
            // otherwise act on it a second time.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        /// <summary>
        /// The view model's device selection is a collection it watches (each change reloads the
        /// PPE list), so the user's picks are added to or removed from that same collection. A
        /// device that left the list because the list was reloaded was not unpicked by the user and
        /// is left as it is.
        /// </summary>
        private void lbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (string device in e.RemovedItems)
            {
                if (lbDevices.Items.Contains(device))
                {
                    _vm.SelectedDevices.Remove(device);
                }
            }
            foreach (string device in e.AddedItems)
            {
                if (!_vm.SelectedDevices.Contains(device))
                {
                    _vm.SelectedDevices.Add(device);
                }
            }
        }
    }
}
