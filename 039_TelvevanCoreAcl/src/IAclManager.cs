/*
 * Contract for applying an ACL string, querying features, and observing changes.
 */
namespace Telvevan.Core.Acl
{
    public interface IAclManager
    {
        void ApplyAcl(string aclString);

        AclEnum CurrentAcl { get; }

        bool CanAccess(AclEnum acl);

        event AclChangedEventHandler AclChanged;
    }
}
