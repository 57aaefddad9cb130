using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for DashboardStatisticView.xaml
    /// </summary>
    public partial class DashboardStatisticView : UserControl, Core.Presentation.IView
    {
        /// <summary>
        /// DashboardStatisticView constructor.
        /// </summary>
        public DashboardStatisticView()
        {
            // The view model is not passed in. It is taken from DataContext once the control has
            // loaded.
            InitializeComponent();
            Loaded += DashboardView_Loaded;
        }

        /// <summary>
        /// Loaded event. Initialize view model.
        /// </summary>
        /// <param name="sender">Instance that emitted the event.</param>
        /// <param name="e">Event args.</param>
        private void DashboardView_Loaded(object sender, RoutedEventArgs e)
        {
            // When DataContext is not a DashboardStatisticViewModel, Init is skipped. Loaded can
            // fire again after re-parenting, so Init can run more than once.
            if (DataContext is DashboardStatisticViewModel vm)
            {
                vm.Init(this);
            }
        }

        /// <summary>
        /// These forwarders let the view model treat this control as an IView.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
