/*
 * Code-behind for the statistics report screen. The constructor builds the XAML, keeps the view
 * model and hands it this view through Init. When the view is loaded, it passes itself to the view
 * model's WinLoadedCommand. A touch on a check box is turned into the same toggle and Click that a
 * mouse would produce.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.FSConnect.DataManagement.Utils;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telvevan.FSConnect.DataManagement.View
{
    public partial class DataStatisticsReportView : IView
    {
        private DataStatisticsReportViewModel _vm;
        public DataStatisticsReportView(DataStatisticsReportViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }

        private void btnSelectColumns_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSelectAllColumns_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnClearColumns_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnApplyColumns_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled keeps WPF from also promoting it to mouse input. The next
            // lines flip IsChecked (true to false, false or null to true) and raise Click so the
            // handlers bound to the box run.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Attached in XAML, so it runs before the view model's own Loaded handler: examGrid is
        /// handed over before OnViewLoaded builds the cached columns into it.
        /// </summary>
        private void DataStatisticsReportView_Loaded(object sender, RoutedEventArgs e)
        {
            // Both accesses are null-conditional, so if no view model or command is set, loading
            // does nothing.
            _vm?.WinLoadedCommand?.Execute(this);
        }
    }
}
