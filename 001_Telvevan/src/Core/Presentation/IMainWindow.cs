using System;
using System.ComponentModel;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// The shell window the desktop resolves and shows at start.
    /// </summary>
    public interface IMainWindow : IView
    {
        IDispatcher Dispatcher { get; }

        void Show();

        bool Activate();

        void Close();

        event CancelEventHandler Closing;

        event EventHandler Closed;

        event EventHandler Activated;
    }
}
