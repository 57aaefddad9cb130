// Stand-in for the MsgPack.Cli package (not served): [MessagePackMember(id)] fixes the place of a
// property in the packed array, as MsgPack.Cli's array serialization does.
using System;

namespace MsgPack.Serialization
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class MessagePackMemberAttribute : Attribute
    {
        public MessagePackMemberAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}
