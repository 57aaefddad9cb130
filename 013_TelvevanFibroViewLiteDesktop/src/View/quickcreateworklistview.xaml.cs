/*
 * Code-behind for a WPF view that builds its XAML, then hands itself to
 * QuickCreateWorklistViewModel.Init, and forwards IsLoaded, DataContext and the Loaded event
 * through explicit IView members so code holding only an IView can set the data context and react
 * to loading.
 */
using Telvevan.Core.Presentation;
using System.Windows;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// Interaction logic for QuickCreateWorklistView.xaml
    /// </summary>
    public partial class QuickCreateWorklistView : IView
    {
        public QuickCreateWorklistView(ViewModel.QuickCreateWorklistViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
        }
        bool IView.IsLoaded => IsLoaded;

        object IView.DataContext { get => DataContext; set => DataContext = value; }

        event RoutedEventHandler IView.Loaded { add => Loaded += value; remove => Loaded -= value; }
    }
}
