// Stand-in for the Serialize.Linq package (not served): a method carried by its declaring type, name,
// generic arguments and parameter types.
using System;
using System.Linq;
using System.Reflection;

namespace Serialize.Linq.Nodes
{
    public class MethodInfoNode
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public MethodInfoNode()
        {
        }

        public MethodInfoNode(MethodInfo method)
        {
            DeclaringType = new TypeNode(method.DeclaringType);
            Name = method.Name;
            if (method.IsGenericMethod)
                GenericArguments = method.GetGenericArguments().Select(t => new TypeNode(t)).ToArray();
            ParameterTypes = method.GetParameters().Select(p => new TypeNode(p.ParameterType)).ToArray();
        }

        public TypeNode DeclaringType { get; set; }

        public string Name { get; set; }

        public TypeNode[] GenericArguments { get; set; }

        public TypeNode[] ParameterTypes { get; set; }

        public MethodInfo ToMethodInfo(ExpressionContext context)
        {
            var type = DeclaringType.ToType(context);
            var genericArguments = (GenericArguments ?? new TypeNode[0]).Select(a => a.ToType(context)).ToArray();
            var parameterTypes = (ParameterTypes ?? new TypeNode[0]).Select(p => p.ToType(context)).ToArray();
            foreach (var candidate in type.GetMethods(Flags).Where(m => m.Name == Name && m.GetParameters().Length == parameterTypes.Length))
            {
                var method = candidate;
                if (genericArguments.Length > 0)
                {
                    if (!method.IsGenericMethodDefinition || method.GetGenericArguments().Length != genericArguments.Length)
                        continue;
                    method = method.MakeGenericMethod(genericArguments);
                }
                else if (method.IsGenericMethodDefinition)
                {
                    continue;
                }
                if (method.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes))
                    return method;
            }
            throw new MissingMethodException(type.FullName, Name);
        }
    }
}
