// Stand-in for Telerik UI for WPF (not served by any registry): RadButton and RadToggleButton are the WPF buttons.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadToggleButton : ToggleButton
    {
    }
}
