/*
 * Abstract factory; subclasses implement Create to supply an ExpirePolicy.
 */
namespace Telvevan.Core
{
    public abstract class ExpirePolicyFactory
    {
        public abstract ExpirePolicy Create();
    }
}
