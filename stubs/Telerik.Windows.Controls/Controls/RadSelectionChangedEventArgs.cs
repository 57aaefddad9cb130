// Stand-in for Telerik UI for WPF (not served by any registry): the selection-changed arguments and handler of the
// Telerik selectors (tab control, combo box).
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems)
            : base(routedEvent, removedItems, addedItems)
        {
        }

        internal static RadSelectionChangedEventArgs From(SelectionChangedEventArgs e)
        {
            return new RadSelectionChangedEventArgs(e.RoutedEvent, (IList)e.RemovedItems, (IList)e.AddedItems) { Source = e.Source };
        }
    }
}
