// Stand-in for Telerik UI for WPF (not served by any registry): RadTabControl is the WPF TabControl whose
// SelectionChanged handlers receive RadSelectionChangedEventArgs; RadTabItem is the WPF TabItem.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadTabControl : TabControl
    {
        public new event RadSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectionChanged?.Invoke(this, RadSelectionChangedEventArgs.From(e));
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TabItem;
        }

        protected override System.Windows.DependencyObject GetContainerForItemOverride()
        {
            return new RadTabItem();
        }
    }

    public class RadTabItem : TabItem
    {
    }
}
