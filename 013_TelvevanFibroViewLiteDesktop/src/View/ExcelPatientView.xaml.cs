/*
 * Patient spreadsheet user control driven by an ExcelPatientViewModel passed to its constructor,
 * which builds the XAML first and then calls the view model's Init with this control as a
 * Core.Presentation.IView.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Data;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for ExcelPatientView.xaml
    /// </summary>
    public partial class ExcelPatientView : UserControl, Core.Presentation.IView
    {
        private readonly ViewModel.ExcelPatientViewModel vm;
        /// <summary>
        /// ExcelPatientView constructor.
        /// </summary>
        public ExcelPatientView(ViewModel.ExcelPatientViewModel vm)
        {
            InitializeComponent();
            // The view model is kept for the control's lifetime before Init is called.
            this.vm = vm;
            vm.Init(this);
        }

        /// <summary>
        /// Explicit IView implementations simply forward to the UserControl members, so Loaded
        /// subscriptions made through the interface attach to the real WPF event.
        /// </summary>
        bool Core.Presentation.IView.IsLoaded => IsLoaded;
        event RoutedEventHandler Core.Presentation.IView.Loaded {add {Loaded += value;} remove {Loaded -= value;}}
        object Core.Presentation.IView.DataContext { get => DataContext; set => DataContext = value; }
    }
}
