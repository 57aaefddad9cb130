// Stand-in for Telerik UI for WPF (not served by any registry): the RadGridView event arguments and enums the
// screens handle (row edit ended, adding a new item, deleting, sorting).
using System.Collections.Generic;
using System.Windows;
using Telerik.Windows.Controls;

namespace Telerik.Windows.Controls.GridView
{
    public enum GridViewEditAction
    {
        Commit,
        Cancel,
    }

    public enum GridViewEditOperationType
    {
        None,
        Insert,
        Edit,
    }

    /// <summary>
    /// This stub gives only the action, operation type and edited item; Telerik's arguments also
    /// expose the edited Row.
    /// </summary>
    public class GridViewRowEditEndedEventArgs : RoutedEventArgs
    {
        public GridViewRowEditEndedEventArgs(GridViewEditAction editAction, GridViewEditOperationType editOperationType, object editedItem)
        {
            EditAction = editAction;
            EditOperationType = editOperationType;
            EditedItem = editedItem;
        }

        public GridViewEditAction EditAction { get; }

        public GridViewEditOperationType EditOperationType { get; }

        public object EditedItem { get; }
    }

    public class GridViewAddingNewEventArgs : CancelRoutedEventArgs
    {
        public object NewObject { get; set; }
    }

    public class GridViewDeletingEventArgs : CancelRoutedEventArgs
    {
        public GridViewDeletingEventArgs(IEnumerable<object> items)
        {
            Items = items;
        }

        public IEnumerable<object> Items { get; }
    }

    public class GridViewSortingEventArgs : CancelRoutedEventArgs
    {
        public GridViewSortingEventArgs(GridViewColumn column)
        {
            Column = column;
        }

        public GridViewColumn Column { get; }
    }
}
