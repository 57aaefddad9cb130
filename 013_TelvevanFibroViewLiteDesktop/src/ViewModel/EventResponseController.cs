using System;

namespace Telvevan.FibroViewLite.Desktop.ViewModel
{
    /// <summary>
    /// Guards save buttons against repeated clicks: CanExecute is true for the first call and then
    /// false until the interval has passed since the last accepted call.
    /// </summary>
    public class EventResponseController
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

        private readonly object _lock = new object();
        private DateTime _lastAccepted = DateTime.MinValue;

        public static EventResponseController Instance { get; } = new EventResponseController();

        public bool CanExecute()
        {
            lock (_lock)
            {
                var now = DateTime.Now;
                if (now - _lastAccepted < Interval)
                    return false;
                _lastAccepted = now;
                return true;
            }
        }
    }
}
