// Stand-in for Telerik UI for WPF (not served by any registry): RadUniformGrid is the WPF UniformGrid panel.
using System.Windows.Controls.Primitives;

namespace Telerik.Windows.Controls.Primitives
{
    public class RadUniformGrid : UniformGrid
    {
    }
}
