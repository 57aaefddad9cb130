/*
 * Each Create starts a new countdown of the same length from the moment it is called, so each
 * policy gets its own deadline.
 */
using System;

namespace Telvevan.Core
{
    public class TimeSpanExpirePolicyFactory : ExpirePolicyFactory
    {
        private TimeSpan _timeSpan;

        public TimeSpanExpirePolicyFactory(TimeSpan timeSpan)
        {
            _timeSpan = timeSpan;
        }

        public override ExpirePolicy Create()
        {
            return new TimeSpanExpirePolicy(_timeSpan);
        }
    }
}
