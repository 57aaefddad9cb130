// Stand-in for the RazorEngine package (not served): the template service (RunCompile) and
// DynamicViewBag. Templates are parsed once per key; a key given another template throws, as the
// real service does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;

namespace RazorEngine.Templating
{
    public interface IRazorEngineService
    {
        string RunCompile(string templateSource, string name, Type modelType = null, object model = null, DynamicViewBag viewBag = null);
    }

    internal sealed class RazorEngineService : IRazorEngineService
    {
        private readonly ConcurrentDictionary<string, KeyValuePair<string, RazorTemplate>> _templates =
            new ConcurrentDictionary<string, KeyValuePair<string, RazorTemplate>>();

        /// <summary>
        /// modelType is not used: the template is interpreted against whatever model is passed,
        /// where the real service compiles each template to a class typed by modelType.
        /// </summary>
        public string RunCompile(string templateSource, string name, Type modelType, object model, DynamicViewBag viewBag)
        {
            var entry = _templates.GetOrAdd(name, key => new KeyValuePair<string, RazorTemplate>(templateSource, RazorTemplate.Parse(templateSource)));
            if (entry.Key != templateSource)
                throw new InvalidOperationException("The same key was used for another template!");
            return entry.Value.Render(model, viewBag);
        }
    }

    public class DynamicViewBag : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _values.TryGetValue(binder.Name, out result);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            _values[binder.Name] = value;
            return true;
        }

        internal object Get(string name) => _values.TryGetValue(name, out var value) ? value : null;
    }
}
