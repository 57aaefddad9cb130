/*
 * Code-behind for the pass statistics report. The constructor hands the view to its injected view
 * model, check boxes flip on touch and raise Click, and the export button saves examGrid as a CSV
 * file the user picks.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvevan.FSConnect.DataManagement.View
{
    /// <summary>
    /// Interaction logic for ReportPassStatisticsView.xaml
    /// </summary>
    public partial class ReportPassStatisticsView : UserControl, IView
    {
        private ReportPassStatisticsViewModel _vm;
        public ReportPassStatisticsView(ReportPassStatisticsViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);

        }
        /// <summary>
        /// Flips the touched check box by hand: checked becomes unchecked, and unchecked or
        /// indeterminate (null) becomes checked.
        /// </summary>
        void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            // Marking the touch handled stops further routing of this touch; Click is raised
            // afterwards so handlers listening for Click still run.
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(CheckBox.ClickEvent));
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var fileExportType = "csv";
            // The suggested file name is a fixed prefix plus today's date in yyyyMMdd form.
            var sfd = new Microsoft.Win32.SaveFileDialog()
            {
                DefaultExt = fileExportType,
                FileName = string.Format("质控_{0:yyyyMMdd}", DateTime.Now),
                Filter = string.Format("CSV Files (.{0})|*.{0}", fileExportType),
                FilterIndex = 1,
            };
            // ShowDialog gives true only when the user confirms a file; on cancel nothing is
            // written.
            if (sfd.ShowDialog() == true)
            {
                using (var stream = sfd.OpenFile())
                {
                    // The using block disposes the stream after Export; output is UTF-8 CSV with
                    // column headers plus column and group footers.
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
