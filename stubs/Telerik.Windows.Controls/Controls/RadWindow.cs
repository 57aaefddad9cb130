// Stand-in for Telerik UI for WPF (not served by any registry): RadWindow is a WPF Window (Show, ShowDialog, Close,
// Loaded, Unloaded).
using System.Windows;

namespace Telerik.Windows.Controls
{
    public class RadWindow : Window
    {
    }
}
