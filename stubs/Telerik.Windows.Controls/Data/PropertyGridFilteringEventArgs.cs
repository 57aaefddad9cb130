// Stand-in for Telerik UI for WPF (not served by any registry): the filter text of a property grid filter
// request, which a handler can cancel.
using System.ComponentModel;

namespace Telerik.Windows.Controls.Data.PropertyGrid
{
    public class PropertyGridFilteringEventArgs : CancelEventArgs
    {
        public PropertyGridFilteringEventArgs(string filterText)
        {
            FilterText = filterText;
        }

        public string FilterText { get; }
    }
}
