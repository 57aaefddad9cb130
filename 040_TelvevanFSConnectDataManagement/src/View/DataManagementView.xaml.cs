using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FSConnect.DataManagement.View
{
    public partial class DataManagementView : IView
    {
        private DataManagementViewModel _vm;
        /// <summary>
        /// Init lets the view model wire up dgTest and channelsPager by name.
        /// </summary>
        public DataManagementView(DataManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);          
        }

        /// <summary>
        /// The header, cell and edit check box templates all route touch here; marking it handled
        /// and raising Click makes one touch toggle the box once.
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Attached in XAML, so it runs before the view model's own Loaded handler: the grid is
        /// handed over before OnViewLoaded builds the saved columns into it.
        /// </summary>
        private void DataManagementView_Loaded(object sender, RoutedEventArgs e)
        {
            _vm?.WinLoadedCommand?.Execute(this);
        }
    }
}
