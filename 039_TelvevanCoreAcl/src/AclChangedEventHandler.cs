/*
 * Signature for AclChanged subscribers, receiving the old and new ACL values.
 */
namespace Telvevan.Core.Acl
{
    public delegate void AclChangedEventHandler(object sender, AclChangedEventArgs args);
}
