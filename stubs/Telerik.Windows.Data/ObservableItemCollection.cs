// Stand-in for Telerik UI for WPF (Telerik.Windows.Data): ObservableItemCollection<T>, an
// ObservableCollection that also raises ItemChanged (and a Reset CollectionChanged) when a property of
// an item that implements INotifyPropertyChanged changes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Telerik.Windows.Data
{
    public class ObservableItemCollection<T> : ObservableCollection<T>
    {
        public ObservableItemCollection()
        {
        }

        public ObservableItemCollection(IEnumerable<T> collection)
            : base(collection)
        {
            foreach (var item in this)
                Watch(item);
        }

        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        protected override void InsertItem(int index, T item)
        {
            Watch(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            Unwatch(this[index]);
            Watch(item);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            Unwatch(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                Unwatch(item);
            base.ClearItems();
        }

        private void Watch(T item)
        {
            if (item is INotifyPropertyChanged notifying)
                notifying.PropertyChanged += OnItemPropertyChanged;
        }

        private void Unwatch(T item)
        {
            if (item is INotifyPropertyChanged notifying)
                notifying.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>((T)sender, e.PropertyName));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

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
}
