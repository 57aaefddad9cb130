/*
 * Hosts the pie chart zoom UI: the constructor builds the XAML elements first, stores the injected
 * view model, then passes itself to that model's Init.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FSConnect.DataManagement.View
{
    /// <summary>
    /// PieChartZoomView.xaml 的交互逻辑
    /// </summary>
    public partial class PieChartZoomView : UserControl, IView
    {
        private readonly PieChartZoomViewModel vm;
        public PieChartZoomView(PieChartZoomViewModel vm)
        {
            InitializeComponent();
            this.vm = vm;

            vm.Init(this);
        }
    }
}
