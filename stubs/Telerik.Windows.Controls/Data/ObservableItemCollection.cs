// Stand-in for Telerik UI for WPF (not served by any registry): ObservableItemCollection is an
// ObservableCollection that also reports property changes of its items (ItemChanged).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Telerik.Windows.Data
{
    public class ItemChangedEventArgs<T> : EventArgs
    {
        public ItemChangedEventArgs(T item, string propertyName)
        {
            Item = item;
            PropertyName = propertyName;
        }

        public T Item { get; }

        public string PropertyName { get; }
    }

    public class ObservableItemCollection<T> : ObservableCollection<T>
    {
        public ObservableItemCollection()
        {
        }

        public ObservableItemCollection(IEnumerable<T> items) : base(items)
        {
            foreach (var item in this)
                Attach(item);
        }

        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (T item in e.OldItems)
                    Detach(item);
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                    Attach(item);
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                Detach(item);
            base.ClearItems();
        }

        private void Attach(T item)
        {
            if (item is INotifyPropertyChanged n)
                n.PropertyChanged += Item_PropertyChanged;
        }

        private void Detach(T item)
        {
            if (item is INotifyPropertyChanged n)
                n.PropertyChanged -= Item_PropertyChanged;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>((T)sender, e.PropertyName));
        }
    }
}
