// Stand-in for Telerik UI for WPF (not served by any registry): the touch gestures. TouchManager follows the touch
// points on an element that has pinch or swipe handlers: two moving points raise Pinch with the change of their
// distance as Factor, one moving point raises Swipe with the move since the last report. IsTouchEnabled switches
// the gestures off for every element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Telerik.Windows.Input.Touch
{
    public enum TouchMode
    {
        Normal,
        None,
        HitTestHidden,
        HitTestVisible,
    }

    public delegate void PinchEventHandler(object sender, PinchEventArgs e);

    public delegate void SwipeEventHandler(object sender, SwipeEventArgs e);

    public class PinchEventArgs : RoutedEventArgs
    {
        private readonly TouchDevice _device1;
        private readonly TouchDevice _device2;

        internal PinchEventArgs(TouchDevice device1, TouchDevice device2, double factor)
        {
            _device1 = device1;
            _device2 = device2;
            Factor = factor;
        }

        /// <summary>The distance of the two points now divided by their distance at the last report.</summary>
        public double Factor { get; }

        public TouchPoint GetTouchPoint1(IInputElement relativeTo) => _device1.GetTouchPoint(relativeTo);

        public TouchPoint GetTouchPoint2(IInputElement relativeTo) => _device2.GetTouchPoint(relativeTo);
    }

    public class SwipeEventArgs : RoutedEventArgs
    {
        internal SwipeEventArgs(double horizontalChange, double verticalChange)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
        }

        public double HorizontalChange { get; }

        public double VerticalChange { get; }
    }

    public static class TouchManager
    {
        /// <summary>
        /// This stub stores TouchMode but never reads it, so pinch and swipe run whatever mode is
        /// set, whereas in Telerik's TouchManager the mode decides how the element takes part in
        /// touch hit testing.
        /// </summary>
        public static readonly DependencyProperty TouchModeProperty =
            DependencyProperty.RegisterAttached("TouchMode", typeof(TouchMode), typeof(TouchManager), new PropertyMetadata(TouchMode.Normal));

        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(GestureState), typeof(TouchManager), new PropertyMetadata(null));

        public static bool IsTouchEnabled { get; set; } = true;

        public static void SetTouchMode(UIElement element, TouchMode mode) => element.SetValue(TouchModeProperty, mode);

        public static TouchMode GetTouchMode(UIElement element) => (TouchMode)element.GetValue(TouchModeProperty);

        public static void AddPinchEventHandler(UIElement element, PinchEventHandler handler) => GetState(element).Pinch += handler;

        public static void RemovePinchEventHandler(UIElement element, PinchEventHandler handler) => GetState(element).Pinch -= handler;

        public static void AddSwipeEventHandler(UIElement element, SwipeEventHandler handler) => GetState(element).Swipe += handler;

        public static void RemoveSwipeEventHandler(UIElement element, SwipeEventHandler handler) => GetState(element).Swipe -= handler;

        private static GestureState GetState(UIElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));
            var state = (GestureState)element.GetValue(StateProperty);
            if (state == null)
            {
                state = new GestureState(element);
                element.SetValue(StateProperty, state);
            }
            return state;
        }

        private class GestureState
        {
            private readonly UIElement _element;
            private readonly Dictionary<TouchDevice, Point> _points = new Dictionary<TouchDevice, Point>();

            public GestureState(UIElement element)
            {
                _element = element;
                element.AddHandler(UIElement.TouchDownEvent, new EventHandler<TouchEventArgs>(OnTouchDown), true);
                element.AddHandler(UIElement.TouchMoveEvent, new EventHandler<TouchEventArgs>(OnTouchMove), true);
                element.AddHandler(UIElement.TouchUpEvent, new EventHandler<TouchEventArgs>(OnTouchUp), true);
                element.AddHandler(UIElement.LostTouchCaptureEvent, new EventHandler<TouchEventArgs>(OnTouchUp), true);
            }

            public event PinchEventHandler Pinch;

            public event SwipeEventHandler Swipe;

            private void OnTouchDown(object sender, TouchEventArgs e)
            {
                _points[e.TouchDevice] = e.GetTouchPoint(_element).Position;
            }

            private void OnTouchUp(object sender, TouchEventArgs e)
            {
                _points.Remove(e.TouchDevice);
            }

            private void OnTouchMove(object sender, TouchEventArgs e)
            {
                if (!_points.TryGetValue(e.TouchDevice, out var last))
                    return;
                var now = e.GetTouchPoint(_element).Position;
                if (IsTouchEnabled)
                {
                    if (_points.Count >= 2)
                    {
                        var other = _points.Keys.First(d => d != e.TouchDevice);
                        var otherPoint = _points[other];
                        var before = (last - otherPoint).Length;
                        var after = (now - otherPoint).Length;
                        if (before > 0 && Pinch != null)
                        {
                            var args = new PinchEventArgs(e.TouchDevice, other, after / before);
                            Pinch(_element, args);
                            e.Handled |= args.Handled;
                        }
                    }
                    else if (Swipe != null)
                    {
                        var args = new SwipeEventArgs(now.X - last.X, now.Y - last.Y);
                        Swipe(_element, args);
                        e.Handled |= args.Handled;
                    }
                }
                _points[e.TouchDevice] = now;
            }
        }
    }
}
