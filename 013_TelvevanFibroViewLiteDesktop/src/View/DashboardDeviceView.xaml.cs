using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for DashboardDeviceView.xaml
    /// </summary>
    public partial class DashboardDeviceView : UserControl
    {
        /// <summary>
        /// DashboardDeviceView constructor.
        /// </summary>
        public DashboardDeviceView()
        {
            // This view has no view model wiring and works through XAML only.
            InitializeComponent();
        }
    }
}
