/*
 * Combinable flags for Visibility and Enability; both together give 3.
 */
using System;

namespace Telvevan.Core.Acl
{
    [Flags]
    public enum AclUsage
    {
        None = 0,
        Visibility = 1,
        Enability = 2
    }
}
