/*
 * Adapts a Telerik RadWindow to IWindow by forwarding Show, ShowDialog and Close. The window's
 * Loaded and Unloaded events are raised again as plain EventHandler events, with the wrapper as
 * sender. Dispose removes both handlers, so the window stops calling into the wrapper.
 */
using System;
using System.Windows;
using Telvevan.Core.Presentation;
using Telerik.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop
{
    public class WindowWrapper : IWindow, IDisposable
    {
        private RadWindow _window;

        public event EventHandler UnLoaded;

        public event EventHandler Loaded;

        public WindowWrapper(RadWindow window)
        {
            _window = window;
            _window.Loaded += _window_Loaded;
            _window.Unloaded += _window_Unloaded;
        }

        private void _window_Unloaded(object sender, RoutedEventArgs e)
        {
            UnLoaded?.Invoke(this, new EventArgs());
        }

        private void _window_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded?.Invoke(this, new EventArgs());
        }

        public void Close()
        {
            _window.Close();
        }

        public void Show()
        {
            _window.Show();
        }

        public void ShowDialog()
        {
            _window.ShowDialog();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path unhooks the handlers; the class has no finalizer, so
            // a false argument does nothing.
            if (!disposing) return;
            _window.Loaded -= _window_Loaded;
            _window.Unloaded -= _window_Unloaded;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
