// Stand-in for Telerik UI for WPF (not served by any registry): a column's filter. Its DistinctFilter keeps the
// rows whose column value is one of the distinct values added; an empty distinct filter keeps every row.
// Changes are applied to the grid at once, or at ResumeNotifications when suspended.
using System;
using System.Collections.Generic;

namespace Telerik.Windows.Controls.GridView
{
    public interface IColumnFilterDescriptor
    {
        IDistinctValuesFilterDescriptor DistinctFilter { get; }

        bool IsActive { get; }

        void SuspendNotifications();

        void ResumeNotifications();
    }

    public interface IDistinctValuesFilterDescriptor
    {
        void AddDistinctValue(object value);

        void RemoveDistinctValue(object value);

        void Clear();
    }

    internal class ColumnFilterDescriptor : IColumnFilterDescriptor, IDistinctValuesFilterDescriptor
    {
        private readonly HashSet<object> _values = new HashSet<object>();
        private int _suspended;
        private bool _dirty;

        internal event EventHandler Changed;

        public IDistinctValuesFilterDescriptor DistinctFilter => this;

        public bool IsActive => _values.Count > 0;

        public void SuspendNotifications()
        {
            _suspended++;
        }

        public void ResumeNotifications()
        {
            if (_suspended > 0 && --_suspended == 0 && _dirty)
                OnChanged();
        }

        public void AddDistinctValue(object value)
        {
            _values.Add(value);
            OnChanged();
        }

        public void RemoveDistinctValue(object value)
        {
            _values.Remove(value);
            OnChanged();
        }

        public void Clear()
        {
            _values.Clear();
            OnChanged();
        }

        internal bool Passes(object value)
        {
            if (_values.Count == 0)
                return true;
            foreach (var v in _values)
            {
                if (Equals(v, value) || (v != null && value != null && string.Equals(v.ToString(), value.ToString(), StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        private void OnChanged()
        {
            if (_suspended > 0)
            {
                _dirty = true;
                return;
            }
            _dirty = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
