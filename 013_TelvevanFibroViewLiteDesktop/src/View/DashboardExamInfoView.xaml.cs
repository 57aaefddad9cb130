using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for DashboardExamInfoView.xaml
    /// </summary>
    public partial class DashboardExamInfoView : UserControl
    {
        /// <summary>
        /// DashboardExamInfoView constructor.
        /// </summary>
        public DashboardExamInfoView()
        {
            // This view has no view model wiring and works through XAML only.
            InitializeComponent();
        }
    }
}
