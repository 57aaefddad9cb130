// Stand-in for the MicroOrm.Dapper.Repositories package (not served): [Identity] marks the column the
// database numbers itself; Insert leaves it out and reads the new number back into it.
using System;

namespace MicroOrm.Dapper.Repositories.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IdentityAttribute : Attribute
    {
    }
}
