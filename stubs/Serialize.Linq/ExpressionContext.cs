// Stand-in for the Serialize.Linq package (not served): what turning nodes back into an expression
// needs: the types named in the nodes, and one ParameterExpression per parameter name.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Serialize.Linq
{
    public class ExpressionContext
    {
        private static readonly ConcurrentDictionary<string, Type> TypeCache = new ConcurrentDictionary<string, Type>();

        private readonly Dictionary<string, ParameterExpression> _parameters = new Dictionary<string, ParameterExpression>();

        public virtual Type ResolveType(string name, string assembly)
        {
            return TypeCache.GetOrAdd(name + ", " + assembly, key =>
                Type.GetType(key, false)
                ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name, false))
                    .FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException($"Type '{key}' could not be found."));
        }

        public ParameterExpression GetParameterExpression(Type type, string name)
        {
            var key = name + ":" + type.FullName;
            if (!_parameters.TryGetValue(key, out var parameter))
                _parameters[key] = parameter = Expression.Parameter(type, name);
            return parameter;
        }
    }
}
