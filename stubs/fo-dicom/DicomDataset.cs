// Stand-in for fo-dicom 4 (Dicom.Core): DicomDataset (tag -> values: strings, numbers, raw bytes,
// sequences), its items, sequences, UIDs, transfer syntaxes, date ranges and the JSON form in which the
// stand-in device keeps datasets (tag keyword -> value; raw bytes as base64; sequences as arrays).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dicom.IO.Buffer;
using Newtonsoft.Json.Linq;

namespace Dicom
{
    public class DicomDataException : Exception
    {
        public DicomDataException(string message)
            : base(message)
        {
        }
    }

    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag)
        {
            Tag = tag;
        }

        public DicomTag Tag { get; }
    }

    public class DicomElement : DicomItem
    {
        public DicomElement(DicomTag tag, IByteBuffer buffer)
            : base(tag)
        {
            Buffer = buffer;
        }

        public IByteBuffer Buffer { get; }
    }

    public class DicomPersonName : DicomElement
    {
        public DicomPersonName(DicomTag tag, IByteBuffer buffer)
            : base(tag, buffer)
        {
        }
    }

    public class DicomSequence : DicomItem, IEnumerable<DicomDataset>
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items)
            : base(tag)
        {
            Items = new List<DicomDataset>(items ?? new DicomDataset[0]);
        }

        public IList<DicomDataset> Items { get; }

        public IEnumerator<DicomDataset> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DicomDateRange
    {
        public DicomDateRange(DateTime minimum, DateTime maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public DateTime Minimum { get; }

        public DateTime Maximum { get; }

        public bool Contains(DateTime value) => value >= Minimum && value <= Maximum;

        public override string ToString() => $"{Minimum:yyyyMMdd}-{Maximum:yyyyMMdd}";
    }

    public class DicomUID
    {
        private DicomUID(string uid)
        {
            UID = uid;
        }

        public string UID { get; }

        public static DicomUID Parse(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid) || uid.Trim().Any(c => c != '.' && !char.IsDigit(c)))
                throw new DicomDataException($"Invalid UID '{uid}'.");
            return new DicomUID(uid.Trim());
        }

        public override string ToString() => UID;
    }

    public class DicomTransferSyntax
    {
        private DicomTransferSyntax(DicomUID uid)
        {
            UID = uid;
        }

        public DicomUID UID { get; }

        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.Parse("1.2.840.10008.1.2.1"));

        public static DicomTransferSyntax Parse(string uid) => new DicomTransferSyntax(DicomUID.Parse(uid));

        public override string ToString() => UID.UID;
    }

    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, object> _values = new SortedDictionary<DicomTag, object>();

        public DicomDataset()
        {
        }

        public bool Contains(DicomTag tag) => _values.ContainsKey(tag);

        /// <summary>Adds the tag; throws when it is already there, as fo-dicom does.</summary>
        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            if (Contains(tag))
                throw new DicomDataException($"A DICOM item with tag {tag} already exists in the dataset.");
            return AddOrUpdate(tag, values);
        }

        /// <summary>
        /// Assigns over an existing tag in this stub, where fo-dicom's Add throws a
        /// DicomDataException for a tag already in the dataset; each element also keeps only its
        /// buffer's bytes, not its value representation.
        /// </summary>
        public DicomDataset Add(params DicomItem[] items)
        {
            foreach (var item in items)
            {
                if (item is DicomSequence sequence)
                    _values[item.Tag] = sequence.Items.ToList();
                else if (item is DicomElement element)
                    _values[item.Tag] = element.Buffer?.Data;
            }
            return this;
        }

        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
        {
            if (values == null || values.Length == 0)
                _values[tag] = string.Empty;
            else if (values.Length == 1)
                _values[tag] = (object)values[0] ?? string.Empty;
            else if (typeof(T) == typeof(string))
                _values[tag] = string.Join("\\", values.Cast<object>());
            else
                _values[tag] = values;
            return this;
        }

        /// <summary>Strings are kept as the bytes of <paramref name="encoding"/>.</summary>
        public DicomDataset AddOrUpdate(DicomTag tag, Encoding encoding, params string[] values)
        {
            var text = values == null ? string.Empty : string.Join("\\", values.Select(v => v ?? string.Empty));
            _values[tag] = (encoding ?? Encoding.UTF8).GetBytes(text);
            return this;
        }

        public DicomDataset Remove(params DicomTag[] tags)
        {
            foreach (var tag in tags)
                _values.Remove(tag);
            return this;
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            if (!_values.TryGetValue(tag, out var value) || value == null)
                return defaultValue;
            try
            {
                return Convert<T>(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// For a non-string T, an entry holding several values yields its first one here (the first
        /// array item, or the text before the first backslash), while fo-dicom throws unless the
        /// element has exactly one value.
        /// </summary>
        public T GetSingleValue<T>(DicomTag tag)
        {
            if (!_values.TryGetValue(tag, out var value) || value == null)
                throw new DicomDataException($"Tag: {tag} not found in dataset");
            return Convert<T>(value);
        }

        public T GetString<T>(DicomTag tag) => GetSingleValue<T>(tag);

        public string GetString(DicomTag tag) => GetSingleValue<string>(tag);

        /// <summary>For T byte: the value's raw bytes (strings as UTF-8, the stand-in device's character set).</summary>
        public T[] GetValues<T>(DicomTag tag)
        {
            if (!_values.TryGetValue(tag, out var value) || value == null)
                throw new DicomDataException($"Tag: {tag} not found in dataset");
            if (typeof(T) == typeof(byte))
                return (T[])(object)RawBytes(value);
            if (value is Array array && !(value is byte[]))
                return array.Cast<object>().Select(Convert<T>).ToArray();
            if (value is string text && typeof(T) != typeof(string))
                return text.Split('\\').Select(v => Convert<T>(v)).ToArray();
            return new[] { Convert<T>(value) };
        }

        /// <summary>
        /// Builds a new item from the stored value on each call, typed only through T's (tag,
        /// buffer) constructor, where fo-dicom hands back the item it stored.
        /// </summary>
        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem
        {
            if (!_values.TryGetValue(tag, out var value))
                return null;
            if (value is List<DicomDataset> items)
                return new DicomSequence(tag, items.ToArray()) as T;
            return (T)Activator.CreateInstance(typeof(T), tag, (IByteBuffer)new MemoryByteBuffer(RawBytes(value)));
        }

        public DicomSequence GetSequence(DicomTag tag)
        {
            if (_values.TryGetValue(tag, out var value) && value is List<DicomDataset> items)
                return new DicomSequence(tag, items.ToArray());
            throw new DicomDataException($"Tag: {tag} not found in dataset");
        }

        public DicomDataset AddOrUpdate(DicomSequence sequence)
        {
            _values[sequence.Tag] = sequence.Items.ToList();
            return this;
        }

        internal IEnumerable<KeyValuePair<DicomTag, object>> Values => _values;

        internal object GetRaw(DicomTag tag) => _values.TryGetValue(tag, out var value) ? value : null;

        internal void SetRaw(DicomTag tag, object value) => _values[tag] = value;

        /// <summary>
        /// Yields a plain DicomElement holding the value's bytes for every non-sequence entry,
        /// where fo-dicom yields each stored item in its own value-representation class, such as
        /// DicomPersonName.
        /// </summary>
        public IEnumerator<DicomItem> GetEnumerator()
        {
            foreach (var pair in _values)
            {
                if (pair.Value is List<DicomDataset> items)
                    yield return new DicomSequence(pair.Key, items.ToArray());
                else
                    yield return new DicomElement(pair.Key, new MemoryByteBuffer(RawBytes(pair.Value)));
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static byte[] RawBytes(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                case IFormattable formattable:
                    return Encoding.UTF8.GetBytes(formattable.ToString(null, CultureInfo.InvariantCulture));
                default:
                    return Encoding.UTF8.GetBytes(value?.ToString() ?? string.Empty);
            }
        }

        private static T Convert<T>(object value)
        {
            if (value is T typed)
                return typed;
            if (value is byte[] bytes)
                value = Encoding.UTF8.GetString(bytes);
            if (value is Array array && array.Length > 0)
                value = array.GetValue(0);
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(string))
                return (T)(object)(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString());
            if (value is string text)
                value = text.Split('\\')[0].Trim();
            return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>The dataset as JSON: keyword (or "(gggg,eeee)") -> value.</summary>
        internal JObject ToJson()
        {
            var json = new JObject();
            foreach (var pair in _values)
            {
                var name = pair.Key.Name;
                switch (pair.Value)
                {
                    case List<DicomDataset> items:
                        json[name] = new JArray(items.Select(i => i.ToJson()));
                        break;
                    case byte[] bytes when pair.Key.Equals(DicomTag.PixelData):
                        json[name] = System.Convert.ToBase64String(bytes);
                        break;
                    case byte[] bytes:
                        json[name] = Encoding.UTF8.GetString(bytes);
                        break;
                    case Array array:
                        json[name] = new JArray(array.Cast<object>().Select(v => JToken.FromObject(v)));
                        break;
                    default:
                        json[name] = JToken.FromObject(pair.Value);
                        break;
                }
            }
            return json;
        }

        internal static DicomDataset FromJson(JObject json)
        {
            var dataset = new DicomDataset();
            foreach (var property in json.Properties())
            {
                var tag = DicomTag.FromKeyword(property.Name);
                if (tag == null)
                    continue;
                if (property.Value is JArray array && array.All(t => t is JObject))
                    dataset._values[tag] = array.Cast<JObject>().Select(FromJson).ToList();
                else if (property.Value.Type == JTokenType.Null)
                    dataset._values[tag] = string.Empty;
                else
                    dataset._values[tag] = property.Value is JValue v ? System.Convert.ToString(v.Value, CultureInfo.InvariantCulture) : property.Value.ToString();
            }
            return dataset;
        }
    }
}
