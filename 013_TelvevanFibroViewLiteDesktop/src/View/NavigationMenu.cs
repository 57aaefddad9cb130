using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// The worklist row's action menu (WorklistView's "nav"): an expander whose content holds the
    /// actions for the selected worklist; IsMenuOpen opens it.
    /// </summary>
    public class NavigationMenu : Expander
    {
        public bool IsMenuOpen
        {
            get => IsExpanded;
            set => IsExpanded = value;
        }
    }
}
