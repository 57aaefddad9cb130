// Stand-in for Microsoft.Owin (Katana): string collections over the OWIN header dictionaries, the query string and the form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Owin
{
    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        private IDictionary<string, string[]> Store { get; }

        public string this[string key] => Get(key);

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            return Store.TryGetValue(key, out var values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => Store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IFormCollection : IReadableStringCollection
    {
    }

    public class FormCollection : ReadableStringCollection, IFormCollection
    {
        public FormCollection(IDictionary<string, string[]> store)
            : base(store)
        {
        }
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        IList<string> GetCommaSeparatedValues(string key);
        void Append(string key, string value);
        void AppendValues(string key, params string[] values);
        void AppendCommaSeparated(string key, params string[] values);
        void Set(string key, string value);
        void SetValues(string key, params string[] values);
        void SetCommaSeparated(string key, params string[] values);
    }

    public class HeaderDictionary : IHeaderDictionary
    {
        public HeaderDictionary(IDictionary<string, string[]> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        private IDictionary<string, string[]> Store { get; }

        public string this[string key]
        {
            get => Get(key);
            set => Set(key, value);
        }

        string[] IDictionary<string, string[]>.this[string key]
        {
            get => Store[key];
            set => Store[key] = value;
        }

        public ICollection<string> Keys => Store.Keys;

        public ICollection<string[]> Values => Store.Values;

        public int Count => Store.Count;

        public bool IsReadOnly => Store.IsReadOnly;

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            return Store.TryGetValue(key, out var values) ? values : null;
        }

        public IList<string> GetCommaSeparatedValues(string key)
        {
            var values = GetValues(key);
            // Values are split at every comma, even inside quotes, unlike Katana, which keeps a
            // quoted comma within one value.
            return values?.SelectMany(v => v.Split(',')).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        /// <summary>
        /// An empty value is not appended.
        /// </summary>
        public void Append(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                AppendValues(key, value);
            }
        }

        public void AppendValues(string key, params string[] values)
        {
            Store[key] = Store.TryGetValue(key, out var existing) ? existing.Concat(values).ToArray() : values;
        }

        public void AppendCommaSeparated(string key, params string[] values)
        {
            var joined = string.Join(",", values);
            var existing = Get(key);
            Set(key, string.IsNullOrEmpty(existing) ? joined : existing + "," + joined);
        }

        public void Set(string key, string value)
        {
            // Only null removes the header here, while Katana's Set also removes it for an empty
            // or whitespace value.
            if (value == null)
            {
                Store.Remove(key);
            }
            else
            {
                Store[key] = new[] { value };
            }
        }

        public void SetValues(string key, params string[] values) => Store[key] = values;

        public void SetCommaSeparated(string key, params string[] values) => Set(key, string.Join(",", values));

        public void Add(string key, string[] value) => Store.Add(key, value);

        public bool ContainsKey(string key) => Store.ContainsKey(key);

        public bool Remove(string key) => Store.Remove(key);

        public bool TryGetValue(string key, out string[] value) => Store.TryGetValue(key, out value);

        public void Add(KeyValuePair<string, string[]> item) => Store.Add(item);

        public void Clear() => Store.Clear();

        public bool Contains(KeyValuePair<string, string[]> item) => Store.Contains(item);

        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex) => Store.CopyTo(array, arrayIndex);

        public bool Remove(KeyValuePair<string, string[]> item) => Store.Remove(item);

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => Store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
