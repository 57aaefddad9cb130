using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// The data a job message carries through a channel: a dictionary with dotted KeyPaths that
    /// scripts, templates and processors read and fill.
    /// </summary>
    public class MessageData : DynamicObject
    {
        public MessageData()
        {
        }

        /// <summary>
        /// The given dictionary is used as-is, not copied.
        /// </summary>
        public MessageData(IDictionary<string, object> value) : base(value)
        {
        }

        /// <summary>
        /// Takes the public properties of an object (e.g. an anonymous filter), a single key/value
        /// pair, or a list of rows, which is kept under "items" as a JSON array message is.
        /// </summary>
        public MessageData(object value) : base(ToDictionary(value))
        {
        }

        /// <summary>
        /// Copies the entries of data into this one; with overwrite false a key already present
        /// keeps its value.
        /// </summary>
        public void Merge(IDictionary<string, object> data, bool overwrite = true)
        {
            if (data == null)
            {
                return;
            }

            foreach (var item in data)
            {
                if (overwrite || !Value.ContainsKey(item.Key))
                {
                    Value[item.Key] = item.Value;
                }
            }
        }

        protected override object CloneInternal(IDictionary<string, object> value)
        {
            // Each clone gets its own dictionaries, so data merged into one message does not
            // reach the others.
            return new MessageData(value.DeepenClone());
        }

        private static IDictionary<string, object> ToDictionary(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case IDictionary<string, object> dic:
                    return dic;
                case KeyValuePair<string, object> pair:
                    return new Dictionary<string, object> { { pair.Key, pair.Value } };
                case IEnumerable list when !(value is string):
                    return new Dictionary<string, object> { { "items", list } };
                default:
                    return value.GetType().GetProperties()
                        .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                        .ToDictionary(p => p.Name, p => p.GetValue(value));
            }
        }
    }
}
