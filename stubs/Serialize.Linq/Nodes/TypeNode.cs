// Stand-in for the Serialize.Linq package (not served): a type carried by name (full name of the
// type or of its generic definition, the assembly's simple name, generic arguments, array element).
using System;
using System.Linq;

namespace Serialize.Linq.Nodes
{
    public class TypeNode
    {
        public TypeNode()
        {
        }

        public TypeNode(Type type)
        {
            if (type.IsArray)
            {
                ElementType = new TypeNode(type.GetElementType());
                ArrayRank = type.GetArrayRank();
                return;
            }
            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            Name = definition.FullName;
            Assembly = definition.Assembly.GetName().Name;
            if (type.IsGenericType)
                GenericArguments = type.GetGenericArguments().Select(t => new TypeNode(t)).ToArray();
        }

        public string Name { get; set; }

        public string Assembly { get; set; }

        public TypeNode[] GenericArguments { get; set; }

        public TypeNode ElementType { get; set; }

        public int ArrayRank { get; set; }

        public Type ToType(ExpressionContext context)
        {
            if (ElementType != null)
            {
                var element = ElementType.ToType(context);
                return ArrayRank > 1 ? element.MakeArrayType(ArrayRank) : element.MakeArrayType();
            }
            var type = context.ResolveType(Name, Assembly);
            if (GenericArguments != null && GenericArguments.Length > 0)
                type = type.MakeGenericType(GenericArguments.Select(a => a.ToType(context)).ToArray());
            return type;
        }

        public override string ToString() => ElementType != null ? ElementType + "[]" : Name;
    }
}
