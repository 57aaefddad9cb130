/*
 * Abstract policy; subclasses decide through IsExpired whether expiry has occurred.
 */
namespace Telvevan.Core
{
    public abstract class ExpirePolicy
    {
        public abstract bool IsExpired();
    }
}
