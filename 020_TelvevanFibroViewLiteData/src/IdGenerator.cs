using System;

namespace Telvevan.FibroViewLite.Data
{
    public class IdGenerator : IIdGenerator
    {
        private static object _lock = new object();
        public IdGenerator()
        {

        }

        public long Get()
        {
            lock (_lock)
            {
                return DateTime.Now.Ticks;
            }
        }
    }
}
