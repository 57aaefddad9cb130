using Telvevan.Core.Presentation;
using Telvevan.FSConnect.DataManagement.Module;
using Telvevan.FSConnect.DataManagement.ViewModel;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Telvevan.FSConnect.DataManagement.View
{
    public partial class DataManagementView : IView
    {
        private DataManagementViewModel _vm;
        /// <summary>
        /// Init lets the view model wire up dgTest and channelsPager by name.
        /// </summary>
        public DataManagementView(DataManagementViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            vm.Init(this);          
            KeepInStep(lbIndications, vm.SelectedDeptName, item => ((SearchDictionary)item).Key);
            KeepInStep(lbCAP, vm.CAPSelectedItems, item => item);
            KeepInStep(lbE, vm.ESelectedItems, item => item);
        }

        /// <summary>
        /// The search criteria are selection collections of the view model, preset with the "all"
        /// entries. What a collection holds is shown selected in its list whenever the list or the
        /// collection changes, and the user's picks are added to or removed from it; an entry that
        /// left the list because the list was rebuilt was not unpicked and is left as it is.
        /// valueOf gives what the collection holds for a list item (the item, or its key).
        /// </summary>
        private static void KeepInStep(ListBox list, IList selection, Func<object, object> valueOf)
        {
            bool syncing = false;
            Action show = () =>
            {
                syncing = true;
                list.SelectedItems.Clear();
                foreach (object item in list.Items)
                {
                    if (selection.Contains(valueOf(item)))
                    {
                        list.SelectedItems.Add(item);
                    }
                }
                syncing = false;
            };
            ((INotifyCollectionChanged)list.Items).CollectionChanged += (s, e) => show();
            ((INotifyCollectionChanged)selection).CollectionChanged += (s, e) =>
            {
                if (!syncing)
                {
                    show();
                }
            };
            list.SelectionChanged += (s, e) =>
            {
                if (syncing)
                {
                    return;
                }
                syncing = true;
                foreach (object item in e.RemovedItems)
                {
                    while (list.Items.Contains(item) && selection.Contains(valueOf(item)))
                    {
                        selection.Remove(valueOf(item));
                    }
                }
                foreach (object item in e.AddedItems)
                {
                    if (!selection.Contains(valueOf(item)))
                    {
                        selection.Add(valueOf(item));
                    }
                }
                syncing = false;
            };
            show();
        }

        /// <summary>
        /// The header, cell and edit check box templates all route touch here; marking it handled
        /// and raising Click makes one touch toggle the box once.
        /// </summary>
        private void CheckBox_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            (sender as CheckBox).IsChecked = (sender as CheckBox).IsChecked != true;
            (sender as CheckBox).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        /// <summary>
        /// Attached in XAML, so it runs before the view model's own Loaded handler: the grid is
        /// handed over before OnViewLoaded builds the saved columns into it.
        /// </summary>
        private void DataManagementView_Loaded(object sender, RoutedEventArgs e)
        {
            _vm?.WinLoadedCommand?.Execute(this);
        }
    }
}
