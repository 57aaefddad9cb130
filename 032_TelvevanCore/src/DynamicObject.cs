/*
 * Wraps a string-keyed dictionary, by default a ConcurrentDictionary, and exposes it both as an
 * IDictionary and through KeyPath reads and writes that delegate to DictionaryExtension. Typed
 * reads swallow failures and return the type's default, and int is read as a long and then
 * narrowed. Writes create plain nested dictionaries as needed. Clone wraps the same dictionary
 * instance rather than copying it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;

namespace Telvevan.Core
{
    public class DynamicObject : INotifyPropertyChanged, IDictionary<string, object>, IDynamicObject
    {
        private IDictionary<string, object> _value;

        public IDictionary<string, object> Value { get => _value; protected set => _value = value; }

        public object this[string key]
        {
            get
            {
                // The string key converts to a KeyPath, and a failed read gives null instead of
                // throwing.
                return GetValue<object>(key);
            }
            set
            {
                SetValue<object>(key, value);
            }
        }

        public DynamicObject()
        {
            Value = new ConcurrentDictionary<string, object>();
        }

        public DynamicObject(IDictionary<string,object> value=null)
        {
            // A supplied dictionary is kept by reference, so changes through either the caller's
            // reference or this object are seen by both.
            Value = value ?? new ConcurrentDictionary<string, object>();
        }

        public T GetValue<T>(KeyPath key)
        {
            try
            {
                // int is routed through GetIntValue, so a stored long or int both read correctly.
                if (typeof(T).Name=="Int32")
                {
                    object rtnval = GetIntValue(key);
                    return (T)rtnval;
                }
                return Value.GetValue<T>(key);
            }
            catch (Exception)
            {
                // Any failure, including an unresolved intermediate key, gives default(T).
                return default;
            }
        }

        public virtual void SetValue<T>(KeyPath key, T value)
        {
            // New intermediate levels are plain Dictionary instances even under the concurrent
            // root.
            _value.SetValue(key, value);
        }



        public TEnum GetEnumValue<TEnum>(KeyPath key) where TEnum : struct
        {
            // This read has no catch, so an unresolved intermediate key throws here.
            return _value.GetEnumValue<TEnum>(key);
        }

       
        public string GetStringValue(KeyPath key)
        {
            return GetValue<string>(key);
        }

        public int GetIntValue(KeyPath key)
        {
            // A missing key gives 0. Called directly, a long outside the int range makes
            // Convert.ToInt32 throw OverflowException; inside GetValue<int> that exception is
            // caught and 0 is returned.
            return Convert.ToInt32(GetValue<long>(key));
        }

        public long GetLongValue(KeyPath key)
        {
            return GetValue<long>(key);
        }


        public object Clone()
        {
            return CloneInternal(Value);
        }

        protected virtual object CloneInternal(IDictionary<string, object> value)
        {
            // The new object wraps the same dictionary, so writes through either object show in
            // both; a subclass can override this to return its own type.
            return new DynamicObject(value);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propName)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propName));
            }
        }


        public bool Contains(KeyPath key)
        {
            return _value.ContainsKeyPath(key);
        }

        public ICollection<string> Keys => Value.Keys;

        public ICollection<object> Values => Value.Values;

        public int Count => Value.Count;

        public bool IsReadOnly => Value.IsReadOnly;

        public void Add(string key, object value)
        {
            Value.Add(key, value);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Value.Add(item);
        }

        public void Clear()
        {
            Value.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return Value.Contains(item);
        }

        public bool ContainsKey(string key)
        {
            return Value.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            Value.CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return Value.GetEnumerator();
        }

        public bool Remove(string key)
        {
            return Value.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return Value.Remove(item);
        }

        public bool TryGetValue(string key, out object value)
        {
            return Value.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Value.GetEnumerator();
        }
    }
}
