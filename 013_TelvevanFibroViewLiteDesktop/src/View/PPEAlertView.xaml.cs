/*
 * Builds its XAML and hands itself to its view model through Init; the IView members forward
 * IsLoaded, Loaded and DataContext to the element.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using Telvevan.FSConnect.Localization;
using System.Windows;


namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// PPEAlertView.xaml 的交互逻辑
    /// </summary>
    public partial class PPEAlertView : IView
    {
        PPEAlertViewModel _vm;
        

        public PPEAlertView(PPEAlertViewModel vm)
        {
            this.InitializeComponent();
            // The view model is stored before Init is called on it.
            _vm = vm;
            _vm.Init(this);
          
        }
        bool IView.IsLoaded => this.IsLoaded;
        event RoutedEventHandler IView.Loaded
        {
            add { this.Loaded += value; }
            remove { this.Loaded -= value; }
        }
        object IView.DataContext
        {
            // Setting DataContext through IView sets the element's own DataContext, so the XAML
            // bindings resolve against that object.
            get => this.DataContext;
            set => this.DataContext = value;
        }
    }
}
