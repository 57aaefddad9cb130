// Stand-in for Telerik UI for WPF (not served by any registry): desktop alerts. RadDesktopAlertManager shows each
// RadDesktopAlert in a small topmost window at a corner of the work area (moved by the offset), stacks up to the
// given number of alerts and closes each after its ShowDuration; clicking an alert runs its Command.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Telerik.Windows.Controls
{
    public enum AlertScreenPosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }

    public class RadDesktopAlert : HeaderedContentControl
    {
        public int ShowDuration { get; set; } = 5000;

        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }
    }

    public class RadDesktopAlertManager
    {
        private readonly AlertScreenPosition _position;
        private readonly Point _offset;
        private readonly int _maxAlerts;
        private readonly List<Window> _open = new List<Window>();

        public RadDesktopAlertManager(AlertScreenPosition position, Point offset, int maxAlerts)
        {
            _position = position;
            _offset = offset;
            _maxAlerts = maxAlerts;
        }

        /// <summary>
        /// useAnimation is ignored, so the window simply appears and closes. Telerik animates the
        /// alert in and out when it is true.
        /// </summary>
        public void ShowAlert(RadDesktopAlert alert, bool useAnimation)
        {
            if (alert == null)
                throw new ArgumentNullException(nameof(alert));

            while (_maxAlerts > 0 && _open.Count >= _maxAlerts)
                _open[0].Close();

            var body = new StackPanel { Margin = new Thickness(10) };
            if (alert.Header != null)
                body.Children.Add(new TextBlock { Text = alert.Header.ToString(), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            // The alert's content is moved into the new window and the alert's own Content is left
            // null; the alert control itself is never shown. Telerik displays the RadDesktopAlert
            // itself and leaves its Content in place.
            var content = alert.Content;
            alert.Content = null;
            body.Children.Add(content as UIElement ?? new TextBlock { Text = Convert.ToString(content), TextWrapping = TextWrapping.Wrap });

            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                Width = double.IsNaN(alert.Width) ? 320 : alert.Width,
                Height = double.IsNaN(alert.Height) ? 100 : alert.Height,
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Content = body,
            };
            window.MouseLeftButtonUp += (s, e) =>
            {
                if (alert.Command != null && alert.Command.CanExecute(alert.CommandParameter))
                    alert.Command.Execute(alert.CommandParameter);
                window.Close();
            };
            window.Closed += (s, e) =>
            {
                _open.Remove(window);
                Arrange();
            };
            _open.Add(window);
            Arrange();
            window.Show();

            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, alert.ShowDuration)) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                window.Close();
            };
            timer.Start();
        }

        private void Arrange()
        {
            var area = SystemParameters.WorkArea;
            double y = 0;
            foreach (var w in _open)
            {
                var top = _position <= AlertScreenPosition.TopRight;
                switch (_position)
                {
                    case AlertScreenPosition.TopLeft:
                    case AlertScreenPosition.BottomLeft:
                        w.Left = area.Left - _offset.X;
                        break;
                    case AlertScreenPosition.TopCenter:
                    case AlertScreenPosition.BottomCenter:
                        w.Left = area.Left + (area.Width - w.Width) / 2 + _offset.X;
                        break;
                    default:
                        w.Left = area.Right - w.Width + _offset.X;
                        break;
                }
                w.Top = top ? area.Top - _offset.Y + y : area.Bottom - w.Height + _offset.Y - y;
                y += w.Height + 4;
            }
        }
    }
}
