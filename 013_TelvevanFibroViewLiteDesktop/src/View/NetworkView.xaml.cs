/*
 * Builds the view's XAML and passes the view to its view model through Init. No reference to the
 * view model is kept, so the view never calls back into it; IView forwards IsLoaded, Loaded and
 * DataContext.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;


namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// NetworkView.xaml 的交互逻辑
    /// </summary>
    public partial class NetworkView : IView
    {
        public NetworkView(NetworkViewModel vm)
        {
            this.InitializeComponent();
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
