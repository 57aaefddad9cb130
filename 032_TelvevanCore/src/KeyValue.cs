namespace Telvevan.Core
{
    /// <summary>
    /// A settable key and value pair; unlike KeyValuePair it serializes both ways, so services
    /// return it through the HTTP API (e.g. success flag and message).
    /// </summary>
    public class KeyValue<TKey, TValue>
    {
        public TKey Key { get; set; }

        public TValue Value { get; set; }

        public KeyValue()
        {
        }

        public KeyValue(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public override string ToString()
        {
            return $"[{Key}, {Value}]";
        }
    }
}
