/*
 * Hands out increasing long ids taken from DateTime.Now.Ticks, sharing static state under one lock
 * across all instances.
 */
using System;

namespace Telvevan.FibroViewLite.Data
{
    public class IdGenerator : IIdGenerator
    {
        private static object _lock = new object();
        private static long _last;
        public IdGenerator()
        {

        }

        public long Get()
        {
            lock (_lock)
            {
                long ticks = DateTime.Now.Ticks;
                // If the clock has not moved forward, the id becomes the last one plus 1, so ids
                // stay strictly increasing.
                _last = ticks > _last ? ticks : _last + 1;
                return _last;
            }
        }
    }
}
