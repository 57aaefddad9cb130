/*
 * A UserControl that builds its XAML and hands itself to its view model through Init. The explicit
 * IView members forward IsLoaded, the Loaded event and DataContext to the control, so a caller
 * holding only an IView can reach them.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// NewReportTemplateView.xaml 的交互逻辑
    /// </summary>
    public partial class NewReportTemplateView : UserControl, IView
    {
        public NewReportTemplateView(NewReportTemplateViewModel vm)
        {
            InitializeComponent();
            vm.Init(this);
        }
        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}
