// Stand-in for Telerik UI for WPF (not served by any registry): RadListBox, RadDatePicker and Label are the WPF
// ListBox, DatePicker and Label; LayoutTransformControl is a ContentControl whose content is laid out with
// LayoutTransform.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadListBox : ListBox
    {
    }

    public class RadDatePicker : DatePicker
    {
    }

    public class Label : System.Windows.Controls.Label
    {
    }

    public class LayoutTransformControl : ContentControl
    {
    }
}
