/*
 * Hosts a CefSharp WPF browser whose page follows a bindable Address dependency property, with
 * each change pushed into the browser by the property-changed callback. When the browser loads,
 * the address comes from the "EDCUrl" configuration value, or a local default when that is null or
 * empty. A download handler is attached at construction.
 */
using System.Windows;
using System.Windows.Controls;
using Telvevan.Core;
using Telvevan.Core.Presentation;

using CefSharp;
using CefSharp.Example.Handlers;
using CefSharp.Wpf;

namespace Telvevan.FibroViewLite.ClinicalResearch.View
{
    /// <summary>
    /// Interaction logic for EDCView.xaml
    /// </summary>
    public partial class EDCView : UserControl, BrowserView
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(EDCView),
                new PropertyMetadata(AddressPropertyChanged));

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        private static void AddressPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as EDCView;
            if (control != null)
            {
                // A non-string new value arrives here as null.
                control.EDCBrowser.Address = e.NewValue as string;
            }
        }

        private IConfiguration _configuration;

        public EDCView(IConfiguration configuration)
        {
            InitializeComponent();
            _configuration = configuration;
            EDCBrowser.DownloadHandler = new DownloadHandler();
        }

        private void EDCBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            var value = _configuration.GetValue<string>("EDCUrl");
            // An empty configured value counts as unset, so it falls through to the default below.
            if (!string.IsNullOrEmpty(value))
            {
                Address = value;
                return;
            }

            Address = "http://localhost:5000/edc";
        }
        public void Refresh(string url)
        {
            // WPF raises the changed callback only when the value actually differs, so clearing
            // first forces the browser to navigate again even when url equals the current address.
            Address = string.Empty;
            Address = url;
        }
    }
}
