/*
 * Dashboard user control that only builds its XAML layout and exposes its loaded state, Loaded
 * event and DataContext through Core.Presentation.IView; unlike the view-model-driven views, it
 * neither receives nor initializes a view model itself.
 */
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Data;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for DashboardView.xaml
    /// </summary>
    public partial class DashboardView : UserControl, Core.Presentation.IView
    {
        /// <summary>
        /// DashboardView constructor.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Explicit IView members forward to the inherited UserControl ones, so code holding only
        /// the interface reads and changes the real WPF state.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
