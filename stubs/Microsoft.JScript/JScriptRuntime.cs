// Stand-in for Microsoft.JScript: runs a compiled function on Jint and turns its result into what
// JScript .NET returns: strings, numbers (double), booleans, null, and JSObject for objects and arrays.
using System.Collections.Generic;
using System.Linq;
using Jint;
using Jint.Native;

namespace Microsoft.JScript
{
    public static class JScriptRuntime
    {
        public static object Invoke(string script, string function, object[] arguments)
        {
            var engine = new Engine();
            engine.Execute(script);
            var result = engine.Invoke(function, arguments);
            return ToClr(result.ToObject());
        }

        private static object ToClr(object value)
        {
            switch (value)
            {
                case IDictionary<string, object> members:
                    return new JSObject(members.ToDictionary(m => m.Key, m => ToClr(m.Value)));
                case object[] items:
                    return new JSObject(items.Select((v, i) => new KeyValuePair<string, object>(i.ToString(), ToClr(v))).ToDictionary(p => p.Key, p => p.Value));
                default:
                    return value;
            }
        }
    }
}
