using System;
using System.Collections;
using System.ComponentModel;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Connectivity.View
{
    /// <summary>
    /// Keeps the SelectedItems of a multiple-selection RadComboBox and a view model's selection
    /// collection in step: the view model's collection is shown when its property changes, and
    /// the user's picks are added to or removed from it.
    /// </summary>
    internal static class ComboBoxSelectedItems
    {
        public static void Sync(RadComboBox combo, INotifyPropertyChanged vm, string propertyName, Func<IList> selection)
        {
            bool syncing = false;
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != propertyName)
                {
                    return;
                }
                syncing = true;
                try
                {
                    combo.SelectedItems.Clear();
                    foreach (object item in new ArrayList((ICollection)selection() ?? new object[0]))
                    {
                        combo.SelectedItems.Add(item);
                    }
                }
                finally
                {
                    syncing = false;
                }
            };
            combo.SelectionChanged += (s, e) =>
            {
                IList target = selection();
                if (syncing || target == null)
                {
                    return;
                }
                HandOn(target, e, item => item);
            };
        }

        /// <summary>
        /// The picks and unpicks of a selection change go into the view model's collection, each as
        /// valueOf gives what the collection holds for a list item.
        /// </summary>
        public static void HandOn(IList target, System.Windows.Controls.SelectionChangedEventArgs e, Func<object, object> valueOf)
        {
            foreach (object item in e.RemovedItems)
            {
                target.Remove(valueOf(item));
            }
            foreach (object item in e.AddedItems)
            {
                if (!target.Contains(valueOf(item)))
                {
                    target.Add(valueOf(item));
                }
            }
        }
    }
}
