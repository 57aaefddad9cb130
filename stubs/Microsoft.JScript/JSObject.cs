// Stand-in for Microsoft.JScript: JSObject (a JScript object whose members are read as public fields)
// and Convert.ToString.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Microsoft.JScript
{
    public class JSObject
    {
        private readonly IDictionary<string, object> _members;

        public JSObject()
            : this(new Dictionary<string, object>())
        {
        }

        internal JSObject(IDictionary<string, object> members)
        {
            _members = members;
        }

        public object this[string name]
        {
            get => _members.TryGetValue(name, out var value) ? value : null;
            set => _members[name] = value;
        }

        public FieldInfo[] GetFields(BindingFlags bindingAttr)
        {
            return _members.Keys.Select(k => (FieldInfo)new JSField(k)).ToArray();
        }

        public override string ToString() => "[object Object]";

        private sealed class JSField : FieldInfo
        {
            private readonly string _name;

            public JSField(string name)
            {
                _name = name;
            }

            public override string Name => _name;

            public override Type FieldType => typeof(object);

            public override FieldAttributes Attributes => FieldAttributes.Public;

            public override RuntimeFieldHandle FieldHandle => throw new NotSupportedException();

            public override Type DeclaringType => typeof(JSObject);

            public override Type ReflectedType => typeof(JSObject);

            public override object GetValue(object obj) => ((JSObject)obj)[_name];

            public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder, CultureInfo culture) => ((JSObject)obj)[_name] = value;

            public override object[] GetCustomAttributes(bool inherit) => new object[0];

            public override object[] GetCustomAttributes(Type attributeType, bool inherit) => new object[0];

            public override bool IsDefined(Type attributeType, bool inherit) => false;
        }
    }

    public static class Convert
    {
        public static string ToString(object value, bool explicitOK)
        {
            switch (value)
            {
                case null:
                    return "null";
                case bool b:
                    return b ? "true" : "false";
                // Doubles use .NET's round-trip format, so exponents come out as 1E+21 or 1E-07,
                // where JScript gives 1e+21 and 1e-7.
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
