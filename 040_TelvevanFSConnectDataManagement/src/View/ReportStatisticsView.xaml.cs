/*
 * Code-behind for the statistics report view. Construction builds the XAML, stores the injected
 * view model and registers the view with it via Init. Touch on a check box toggles it and raises
 * Click, and the export button writes examGrid to a CSV file chosen in a save dialog.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.ViewModel;
using Telvevan.FSConnect.Localization;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvevan.FSConnect.DataManagement.View
{
    /// <summary>
    /// Interaction logic for ReportStatisticsView.xaml
    /// </summary>
    public partial class ReportStatisticsView : UserControl, IView
    {
        private ReportStatisticsViewModel _vm;
        public ReportStatisticsView(ReportStatisticsViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);
        }
        /// <summary>
        /// Touch input toggles the box here: IsChecked true turns to false, and false or null turns
        /// to true, then a Click event is raised on it.
        /// </summary>
        void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Setting Handled keeps this touch from routing further.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var fileExportType = "csv";
            // The default file name uses the localized report tab header as prefix, followed by
            // the current date as yyyyMMdd.
            var sfd = new Microsoft.Win32.SaveFileDialog()
            {
                DefaultExt = fileExportType,
                FileName = string.Format("{0}_{1:yyyyMMdd}", Telvevan.FSConnect.Localization.Resources.MainWindow_TabHeader_ReportStatistics, DateTime.Now),
                Filter = string.Format("CSV Files (.{0})|*.{0}", fileExportType),
                FilterIndex = 1,
            };
            // A nullable bool comes back; only true means a file was chosen, so cancel skips the
            // export.
            if (sfd.ShowDialog() == true)
            {
                using (var stream = sfd.OpenFile())
                {
                    // Writes the grid as UTF-8 CSV including headers and footers; the stream
                    // closes when the using block ends.
                    examGrid.Export(stream, new Telerik.Windows.Controls.GridViewExportOptions
                    {
                        Format = Telerik.Windows.Controls.ExportFormat.Csv,
                        Encoding = System.Text.Encoding.UTF8,
                        ShowColumnHeaders = true,
                        ShowColumnFooters = true,
                        ShowGroupFooters = true
                    });
                }
            }
        }
    }
}
