/*
 * Carries the ACL value before and after a change, for AclChanged subscribers when the value
 * differs.
 */
using System;

namespace Telvevan.Core.Acl
{
    public class AclChangedEventArgs : EventArgs
    {
        public AclChangedEventArgs(AclEnum oldAcl, AclEnum newAcl)
        {
            OldAcl = oldAcl;
            NewAcl = newAcl;
        }

        public AclEnum OldAcl { get; }

        public AclEnum NewAcl { get; }
    }
}
