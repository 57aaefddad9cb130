/*
 * Browser window that navigates to the address given at construction, or, when built from a view
 * model, to the payload of the container stored in its Tag. On load it sizes itself to 500 by 600,
 * centres itself on the screen holding the main window, and stays on top.
 */
using Telvevan.Core.Presentation;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Desktop.ViewModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;
using log4net;
using System.Net.Http;
using Autofac;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// WebView.xaml 的交互逻辑
    /// </summary>
    public partial class WebView : Window, IView
    {
        WebViewModel _viewmodel;
        string _url;
        public WebView(string url)
        {
            _url = url;
            InitializeComponent();
        }

        /// <summary>
        /// Used when the view is opened by name ("WebView") through a child-window command: the
        /// address is the command's payload, which the container puts in Tag.
        /// </summary>
        public WebView(WebViewModel vm) : this((string)null)
        {
            _viewmodel = vm;
            vm.Init(this);
        }

        private void WebBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            // The container sets Tag before Show, so it is present when the browser loads. If
            // there is neither an address nor a payload, the target is null.
            webBrowser.Navigate(_url ?? ((Tag as IViewContainer)?.Payload)?.ToString());
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Width = 500;
            this.Height = 600;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // This window's own screen is used only when there is no main window.
            var screen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
            var window = System.Windows.Application.Current.MainWindow;
            if (window != null)
            {
                screen = Screen.FromHandle(new WindowInteropHelper(window).Handle);
            }

            var width = this.Width;
            var height = this.Height;
            // Centring uses the working area, which leaves out the taskbar. For example, a
            // 1920-wide area at Left 0 gives (1920 - 500) / 2 = 710.
            this.Left = (screen.WorkingArea.Width - width) / 2 + screen.WorkingArea.Left;
            this.Top = (screen.WorkingArea.Height - height) / 2 + screen.WorkingArea.Top;
            this.Topmost = true;
        }
    }
}
