using System;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A window shown by the application, seen through its loaded/unloaded events and show/close calls.
    /// </summary>
    public interface IWindow
    {
        event EventHandler Loaded;

        event EventHandler UnLoaded;

        void Show();

        void ShowDialog();

        void Close();
    }
}
