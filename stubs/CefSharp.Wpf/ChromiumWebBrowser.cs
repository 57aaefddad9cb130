// Stand-in for CefSharp.Wpf (not served by any registry): ChromiumWebBrowser shows the page at Address in the WPF
// WebBrowser control; downloads go through that browser's own download prompt, so DownloadHandler is kept only.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
        public static readonly DependencyProperty AddressProperty =
            DependencyProperty.Register(nameof(Address), typeof(string), typeof(ChromiumWebBrowser), new PropertyMetadata(null, OnAddressChanged));

        private readonly WebBrowser _browser = new WebBrowser();

        public ChromiumWebBrowser()
        {
            Content = _browser;
        }

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public IDownloadHandler DownloadHandler { get; set; }

        private static void OnAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var browser = ((ChromiumWebBrowser)d)._browser;
            var address = e.NewValue as string;
            if (string.IsNullOrEmpty(address) || !Uri.TryCreate(address, UriKind.Absolute, out var uri))
                browser.Navigate("about:blank");
            else
                browser.Navigate(uri);
        }
    }
}
