// Stand-in for OxyPlot.Wpf (not served by any registry): PlotView shows an OxyPlot.Core PlotModel (Model) drawn
// with WPF, and hands mouse input to its Controller (a default PlotController when none is set), which pans,
// zooms and shows the tracker as OxyPlot does.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Key presses are not passed to the controller, because this view overrides only mouse events.
    /// OxyPlot's PlotView also forwards key input to HandleKeyDown, so keyboard pan, zoom and reset
    /// gestures do nothing here.
    /// </summary>
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register(nameof(Controller), typeof(IPlotController), typeof(PlotView), new PropertyMetadata(null));

        private IPlotController _defaultController;
        private OxyRect? _zoomRectangle;

        public PlotView()
        {
            Focusable = true;
            ClipToBounds = true;
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => Controller ?? (_defaultController ?? (_defaultController = new PlotController()));

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            (e.OldValue as IPlotModel)?.AttachPlotView(null);
            (e.NewValue as IPlotModel)?.AttachPlotView(view);
            view.InvalidatePlot(true);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => InvalidatePlot(updateData)));
                return;
            }
            (Model as IPlotModel)?.Update(updateData);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            var background = model.Background.IsVisible() ? new SolidColorBrush(DrawingRenderContext.ToColor(model.Background)) : Background;
            if (background != null)
                drawingContext.DrawRectangle(background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            ((IPlotModel)model).Render(new DrawingRenderContext(drawingContext), ClientArea);
            if (_zoomRectangle.HasValue)
            {
                var r = _zoomRectangle.Value;
                drawingContext.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0x00)), new Pen(Brushes.Black, 1), new Rect(r.Left, r.Top, r.Width, r.Height));
            }
        }

        public void HideTracker()
        {
            ToolTip = null;
        }

        /// <summary>
        /// The tracker here is only the control's ToolTip, set to the hit text. OxyPlot's PlotView
        /// instead shows a templated TrackerControl over the plot at the hit point.
        /// </summary>
        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            ToolTip = trackerHitResult?.Text;
        }

        public void SetClipboardText(string text)
        {
            Clipboard.SetText(text ?? string.Empty);
        }

        /// <summary>
        /// Cursors are fixed here. OxyPlot's PlotView takes them from its PanCursor,
        /// ZoomRectangleCursor, ZoomHorizontalCursor and ZoomVerticalCursor properties, whose
        /// defaults are these same cursors.
        /// </summary>
        public void SetCursorType(CursorType cursorType)
        {
            switch (cursorType)
            {
                case CursorType.Pan:
                    Cursor = Cursors.Hand;
                    break;
                case CursorType.ZoomRectangle:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case CursorType.ZoomHorizontal:
                    Cursor = Cursors.SizeWE;
                    break;
                case CursorType.ZoomVertical:
                    Cursor = Cursors.SizeNS;
                    break;
                default:
                    Cursor = Cursors.Arrow;
                    break;
            }
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            _zoomRectangle = rectangle;
            InvalidateVisual();
        }

        public void HideZoomRectangle()
        {
            _zoomRectangle = null;
            InvalidateVisual();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled)
                return;
            Focus();
            CaptureMouse();
            e.Handled = ActualController.HandleMouseDown(this, new OxyMouseDownEventArgs
            {
                ChangedButton = ToButton(e.ChangedButton),
                ClickCount = e.ClickCount,
                Position = Position(e),
                ModifierKeys = Modifiers(),
            });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Handled)
                return;
            e.Handled = ActualController.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled)
                return;
            ReleaseMouseCapture();
            e.Handled = ActualController.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            ActualController.HandleMouseEnter(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            ActualController.HandleMouseLeave(this, new OxyMouseEventArgs { Position = Position(e), ModifierKeys = Modifiers() });
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Handled)
                return;
            e.Handled = ActualController.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e), ModifierKeys = Modifiers() });
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new ScreenPoint(p.X, p.Y);
        }

        private static OxyModifierKeys Modifiers()
        {
            var m = OxyModifierKeys.None;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                m |= OxyModifierKeys.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                m |= OxyModifierKeys.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                m |= OxyModifierKeys.Alt;
            return m;
        }

        private static OxyMouseButton ToButton(MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    return OxyMouseButton.Left;
                case MouseButton.Middle:
                    return OxyMouseButton.Middle;
                case MouseButton.Right:
                    return OxyMouseButton.Right;
                default:
                    return OxyMouseButton.None;
            }
        }
    }
}
