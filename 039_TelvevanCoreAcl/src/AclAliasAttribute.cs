/*
 * Attribute that tags an enum field with the short alias AclParser maps back to that field's
 * value.
 */
using System;

namespace Telvevan.Core.Acl
{
    [AttributeUsage(AttributeTargets.Field)]
    class AclAliasAttribute : Attribute
    {
        public AclAliasAttribute(string alias)
        {
            Alias = alias;
        }

        public string Alias { get; }
    }
}
