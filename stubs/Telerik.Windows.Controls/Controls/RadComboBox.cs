// Stand-in for Telerik UI for WPF (not served by any registry): RadComboBox is the WPF ComboBox with Telerik's
// multiple selection. With AllowMultipleSelection a click on an item adds it to or removes it from SelectedItems
// (the drop-down stays open) and each RadComboBoxItem's IsSelected follows SelectedItems, so check boxes bound to
// it show the selection; SelectionChanged then reports the items added and removed.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    public class RadComboBox : ComboBox
    {
        public static readonly DependencyProperty AllowMultipleSelectionProperty =
            DependencyProperty.Register(nameof(AllowMultipleSelection), typeof(bool), typeof(RadComboBox),
                new PropertyMetadata(false, (d, e) => ((RadComboBox)d).RefreshItemSelection()));

        private readonly ObservableCollection<object> _selectedItems = new ObservableCollection<object>();

        public RadComboBox()
        {
            _selectedItems.CollectionChanged += SelectedItems_CollectionChanged;
        }

        public bool AllowMultipleSelection
        {
            get => (bool)GetValue(AllowMultipleSelectionProperty);
            set => SetValue(AllowMultipleSelectionProperty, value);
        }

        /// <summary>The selected items: all checked items in multiple selection, else the selected item.</summary>
        public IList SelectedItems => _selectedItems;

        public new event RadSelectionChangedEventHandler SelectionChanged;

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new RadComboBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is RadComboBoxItem;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (AllowMultipleSelection)
                return;

            _syncing = true;
            try
            {
                foreach (var item in e.RemovedItems)
                    _selectedItems.Remove(item);
                foreach (var item in e.AddedItems)
                    if (!_selectedItems.Contains(item))
                        _selectedItems.Add(item);
            }
            finally
            {
                _syncing = false;
            }
            SelectionChanged?.Invoke(this, RadSelectionChangedEventArgs.From(e));
        }

        private bool _syncing;

        private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_syncing || !AllowMultipleSelection)
                return;

            RefreshItemSelection();
            var removed = e.Action == NotifyCollectionChangedAction.Reset ? new object[0] : (IList)(e.OldItems ?? new object[0]);
            var added = (IList)(e.NewItems ?? new object[0]);
            SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, removed, added) { Source = this });
        }

        internal void ToggleItem(object item)
        {
            if (_selectedItems.Contains(item))
                _selectedItems.Remove(item);
            else
                _selectedItems.Add(item);
        }

        internal bool IsItemSelected(object item)
        {
            return _selectedItems.Contains(item);
        }

        private void RefreshItemSelection()
        {
            foreach (var item in Items.Cast<object>().ToList())
            {
                if (ItemContainerGenerator.ContainerFromItem(item) is RadComboBoxItem container)
                    container.CoerceValue(IsSelectedProperty);
            }
        }
    }

    public class RadComboBoxItem : ComboBoxItem
    {
        static RadComboBoxItem()
        {
            IsSelectedProperty.OverrideMetadata(typeof(RadComboBoxItem),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal, null, CoerceIsSelected));
        }

        private RadComboBox Owner => ItemsControl.ItemsControlFromItemContainer(this) as RadComboBox;

        private static object CoerceIsSelected(DependencyObject d, object baseValue)
        {
            var item = (RadComboBoxItem)d;
            var owner = item.Owner;
            if (owner == null || !owner.AllowMultipleSelection)
                return baseValue;
            return owner.IsItemSelected(owner.ItemContainerGenerator.ItemFromContainer(item));
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var owner = Owner;
            if (owner != null && owner.AllowMultipleSelection)
            {
                owner.ToggleItem(owner.ItemContainerGenerator.ItemFromContainer(this));
                e.Handled = true;
                return;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }
    }
}
