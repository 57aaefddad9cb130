/*
 * Institution check view for the login flow: it receives a LoginCheckInstitutionViewModel, builds
 * its XAML, stores the view model and passes itself to Init, after which the view model reaches
 * the control only through Core.Presentation.IView.
 */
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Login institution check view.
    /// </summary>
    public partial class LoginCheckInstitutionView : UserControl, Core.Presentation.IView
    {
        private readonly LoginCheckInstitutionViewModel _vm;
        /// <summary>
        /// View constructor.
        /// </summary>
        /// <param name="vm">View model to set on this view.</param>
        public LoginCheckInstitutionView(LoginCheckInstitutionViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            // Called last, once the XAML tree is built and _vm is set.
            _vm.Init(this);
        }

        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        /// <summary>
        /// Add and remove both go to the inherited Loaded event, so handlers added via the
        /// interface can be detached the same way.
        /// </summary>
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
