/*
 * Calendar user control for a new appointment that shares the AppointmentViewModel type with the
 * make-appointment calendar; the constructor builds the XAML and passes the view to the view
 * model's Init as a Core.Presentation.IView.
 */
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Data;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// New appointment calendar.
    /// </summary>
    public partial class NewAppointmentView : UserControl, Core.Presentation.IView
    {
        /// <summary>
        /// View constructor.
        /// </summary>
        public NewAppointmentView(AppointmentViewModel vm)
        {
            InitializeComponent();
            // No field stores the view model; only this Init call uses it.
            vm.Init(this);
        }

        /// <summary>
        /// Forwarded to the UserControl's IsLoaded, Loaded and DataContext.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
