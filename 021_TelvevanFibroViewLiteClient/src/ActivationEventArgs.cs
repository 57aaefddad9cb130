/*
 * Carries one activation's ActivationInfo as event data; it is set at construction and cannot be
 * changed afterwards.
 */
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    public class ActivationEventArgs
    {
        public ActivationEventArgs(ActivationInfo info)
        {
            ActivationInfo = info;
        }
        public ActivationInfo ActivationInfo { get; }

    }
}
