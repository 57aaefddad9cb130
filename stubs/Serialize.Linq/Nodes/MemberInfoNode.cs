// Stand-in for the Serialize.Linq package (not served): a property or field carried by its declaring
// type and name.
using System;
using System.Reflection;

namespace Serialize.Linq.Nodes
{
    public class MemberInfoNode
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public MemberInfoNode()
        {
        }

        public MemberInfoNode(MemberInfo member)
        {
            DeclaringType = new TypeNode(member.DeclaringType);
            Name = member.Name;
            MemberType = member.MemberType;
        }

        public TypeNode DeclaringType { get; set; }

        public string Name { get; set; }

        public MemberTypes MemberType { get; set; }

        public MemberInfo ToMemberInfo(ExpressionContext context)
        {
            var type = DeclaringType.ToType(context);
            MemberInfo member = MemberType == MemberTypes.Field
                ? (MemberInfo)type.GetField(Name, Flags)
                : type.GetProperty(Name, Flags);
            if (member == null)
                throw new MissingMemberException(type.FullName, Name);
            return member;
        }
    }
}
