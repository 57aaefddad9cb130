using System;
using System.Windows.Threading;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// IDispatcher over a WPF Dispatcher.
    /// </summary>
    public class DispatcherWrapper : IDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherWrapper(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method, object arg)
        {
            return _dispatcher.BeginInvoke(priority, method, arg);
        }
    }
}
