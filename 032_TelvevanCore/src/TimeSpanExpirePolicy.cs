/*
 * Expires once the current UTC time passes a deadline fixed at construction, so the countdown
 * starts when the policy is created.
 */
using System;

namespace Telvevan.Core
{
    public class TimeSpanExpirePolicy : ExpirePolicy
    {
        private DateTime _expired;

        public TimeSpanExpirePolicy(TimeSpan timespan)
        {
            _expired = DateTime.UtcNow + timespan;
        }

        public override bool IsExpired()
        {
            var now = DateTime.UtcNow;
            return now > _expired;
        }
    }
}
