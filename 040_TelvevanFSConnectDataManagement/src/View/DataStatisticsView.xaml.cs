/*
 * Code-behind for the statistics chart screen. After building the XAML and calling Init on the
 * view model, it gives the four OxyPlot views one shared controller that shows the tracker on
 * hover and ignores right-button presses.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.FSConnect.DataManagement.ViewModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Telvevan.Core.Presentation;
using Telvevan.FibroView.ChartsPlugin.Controls;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.Core.Presentation.Listener.Observer;
using OxyPlot;
using OxyPlot.Wpf;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Telvevan.FSConnect.DataManagement.View
{
    public partial class DataStatisticsView : Telvevan.Core.Presentation.IView
    {
        public DataStatisticsView(DataStatisticsViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);

            var pc = new PlotController();     
            // Chained assignment: all four plot views share one controller, so the bindings below
            // apply to each of them.
            _Plotview.Controller = _Yearplotview.Controller = _EBarPlotView.Controller = _CAPBarPlotView.Controller = pc;
            // Hovering alone shows the tracker for the point under the cursor, with no button
            // held.
            pc.BindMouseEnter(PlotCommands.HoverPointsOnlyTrack);
            // Binding a null command removes the right-button binding, so a right drag no longer
            // pans the plot.
            pc.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, null);

        }

        private void pieGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void deptPieGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
