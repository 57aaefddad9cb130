// Stand-in for Telerik UI for WPF (not served by any registry): routed event arguments a handler can cancel.
using System.Windows;

namespace Telerik.Windows.Controls
{
    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }
}
