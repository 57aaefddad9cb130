// Stand-in for Telerik UI for WPF (not served by any registry): a sort on a grid column, applied by RadGridView
// through its SortDescriptors.
using System.ComponentModel;
using Telerik.Windows.Controls;

namespace Telerik.Windows.Controls.GridView
{
    public class ColumnSortDescriptor
    {
        public GridViewColumn Column { get; set; }

        public ListSortDirection SortDirection { get; set; }
    }
}
