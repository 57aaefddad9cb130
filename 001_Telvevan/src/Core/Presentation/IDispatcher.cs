using System;
using System.Windows.Threading;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// The UI thread of a window or container, so view models can queue work on it without
    /// holding the WPF element itself.
    /// </summary>
    public interface IDispatcher
    {
        DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method, object arg);
    }
}
