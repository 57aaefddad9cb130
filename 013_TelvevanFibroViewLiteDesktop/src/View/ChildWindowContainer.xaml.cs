/*
 * Hosts child windows as items of an in-control list, wrapping each content in a
 * ChildWindowViewmodel with a process-wide increasing id. Whenever the ChildWindowService property
 * changes, the old service is detached and the new one attached, so the service can call Add,
 * Remove and CloseWhere. Every list change recomputes a dark backdrop. Content whose view is
 * itself a Window is shown as a separate owned window and never enters the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.View
{
    /// <summary>
    /// ChildWindowContainer.xaml 的交互逻辑
    /// </summary>
    public partial class ChildWindowContainer : UserControl, IChildWindowContainer
    {
        public ChildWindowContainer()
        {
            InitializeComponent();
        }

        public IChildWindowService ChildWindowService
        {
            get { return (IChildWindowService)GetValue(ChildWindowServiceProperty); }
            set { SetValue(ChildWindowServiceProperty, value); }
        }

        public static readonly DependencyProperty ChildWindowServiceProperty =
            DependencyProperty.Register("ChildWindowService", typeof(IChildWindowService), typeof(ChildWindowContainer), new PropertyMetadata(null, ChildWindowChanged));

        /// <summary>
        /// Detaching before attaching keeps only the current service tied to this container, and
        /// setting null just detaches.
        /// </summary>
        private static void ChildWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                (e.OldValue as IChildWindowService).Detach(d as IChildWindowContainer);
            }

            if (e.NewValue != null)
            {
                (e.NewValue as IChildWindowService).Attach(d as IChildWindowContainer);
            }
        }

        IDispatcher _dispatcher;

        IDispatcher IChildWindowContainer.Dispatcher
        {
            get
            {
                if (_dispatcher == null)
                {
                    _dispatcher = new DispatcherWrapper(this.Dispatcher);
                }
                return _dispatcher;
            }
        }

        private static int windowid = 0;

        public IViewContainer Add(ChildWindowContent content)
        {
            // The counter is static, so Interlocked keeps ids unique across threads and
            // containers; the first window gets 1.
            int windowID = Interlocked.Increment(ref windowid);
            // Full-screen content keeps its sizes. Otherwise a missing size falls back to the 800
            // by 600 default, so Width 400 with no Height becomes 400 by 600.
            if (!content.FullScreen)
            {
                content.Height = content.Height ?? _default.Height;
                content.Width = content.Width ?? _default.Width;
            }

            var window = new ChildWindowViewmodel(windowID, content, this);

            // A view that is a window of its own (WebView) cannot sit inside the container: it opens
            // as a window owned by the main window, and its Tag carries its container (payload).
            if (content.View is Window ownWindow)
            {
                ownWindow.Tag = window;
                ownWindow.Owner = Window.GetWindow(this);
                // Closing the separate window also closes its container object. Such windows never
                // reach the list, so Remove skips them and the backdrop is left alone.
                ownWindow.Closed += (s, e) => window.Close(null);
                ownWindow.Show();
                return window;
            }

            contentContainer.Items.Add(window);

            UpdateBackgroundMask();

            return window;
        }

        public void Remove(IViewContainer window)
        {
            if (contentContainer.Items.Contains(window))
            {
                contentContainer.Items.Remove(window);
                UpdateBackgroundMask();
            }
        }

        public void CloseWhere(Func<ChildWindowViewmodel, bool> match)
        {
            // ToList takes a snapshot of the matches first, because closing a window may remove it
            // from Items during the loop.
            foreach (var window in contentContainer.Items.OfType<ChildWindowViewmodel>().Where(match).ToList())
            {
                window.Close(null);
            }
        }

        private static readonly Brush maskBrush = new SolidColorBrush(Colors.Black) { Opacity = 0.75 };

        private void UpdateBackgroundMask()
        {
            int count = contentContainer.Items.Count;

            // Any listed window gives a black backdrop at 75% opacity, and an empty list clears
            // it.
            if (count >= 1)
            {
                Background = maskBrush;
            }
            else
            {
                Background = null;
            }
        }

        private static ChildWindowContent _default = new ChildWindowContent
        {
            Width = 800,
            Height = 600,
            Title = string.Empty,
            Callback = null,
        };
    }
}
