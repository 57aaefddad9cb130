/*
 * WPF control that builds its XAML, keeps the view model it is given and then passes itself to
 * that model's Init. The IView members forward IsLoaded, DataContext and Loaded to the control's
 * own members.
 */
using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FSConnect.DataManagement.View
{
    /// <summary>
    /// Interaction logic for DataExportView.xaml
    /// </summary>
    public partial class DataExportView : UserControl, IView
    {
        private DataExportViewModel _vm;

        public DataExportView(DataExportViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            // Init runs only after InitializeComponent, so the view it receives is already built.
            vm.Init(this);
        }

        bool IView.IsLoaded { get { return IsLoaded; } }
        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
        event RoutedEventHandler IView.Loaded { add { Loaded += value; } remove { Loaded -= value; } }
    }
}
