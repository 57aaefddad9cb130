namespace Telvevan.Core
{
    /// <summary>
    /// A constructor parameter supplied by name when resolving a service (IServiceContainer).
    /// </summary>
    public class NamedParameter
    {
        public string Name { get; }

        public object Value { get; }

        public NamedParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
