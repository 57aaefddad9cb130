using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Telvevan.FSConnect.DataManagement.Utils
{
    /// <summary>
    /// Lets the user reorder the items of a ListView bound to an ObservableCollection&lt;ItemType&gt; by
    /// dragging them (ExpressionView's field order). Without a ProcessDrop handler the dragged item is
    /// moved to the drop position; with one, the handler decides (ProcessDropEventArgs, DropBehavior.cs).
    /// </summary>
    public class ListViewDragDropManager<ItemType> where ItemType : class
    {
        private ListView _listView;
        private int _indexToSelect = -1;
        private Point _ptMouseDown;
        private bool _canInitiateDrag;
        private DragAdorner _dragAdorner;

        public ListViewDragDropManager(ListView listView)
        {
            ShowDragAdorner = true;
            DragAdornerOpacity = 0.7;
            ListView = listView;
        }

        public event EventHandler<ProcessDropEventArgs<ItemType>> ProcessDrop;

        /// <summary>Whether a translucent copy of the dragged row follows the mouse.</summary>
        public bool ShowDragAdorner { get; set; }

        public double DragAdornerOpacity { get; set; }

        public ListView ListView
        {
            get { return _listView; }
            set
            {
                // Handlers are detached from the old list first, so replacing or clearing ListView
                // never leaves a list that still reorders through this manager.
                if (_listView != null)
                {
                    _listView.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                    _listView.PreviewMouseMove -= OnPreviewMouseMove;
                    _listView.DragOver -= OnDragOver;
                    _listView.DragLeave -= OnDragLeave;
                    _listView.Drop -= OnDrop;
                }
                _listView = value;
                if (_listView != null)
                {
                    // Without AllowDrop the list raises no DragOver or Drop events.
                    _listView.AllowDrop = true;
                    _listView.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                    _listView.PreviewMouseMove += OnPreviewMouseMove;
                    _listView.DragOver += OnDragOver;
                    _listView.DragLeave += OnDragLeave;
                    _listView.Drop += OnDrop;
                }
            }
        }

        /// <summary>
        /// Preview events see the press before child controls can handle it. A press outside every
        /// row gives -1, which blocks the drag.
        /// </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // GetPosition is passed as a delegate so each row is tested in its own coordinates.
            _indexToSelect = IndexUnderMouse(e.GetPosition);
            _canInitiateDrag = _indexToSelect >= 0;
            _ptMouseDown = e.GetPosition(_listView);
        }

        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_canInitiateDrag || e.LeftButton != MouseButtonState.Pressed)
                return;
            var offset = e.GetPosition(_listView) - _ptMouseDown;
            // The drag starts only once the mouse has moved at least the system drag distance
            // along either axis; smaller jitter stays a click.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Cleared before DoDragDrop so one press starts at most one drag.
            _canInitiateDrag = false;
            var item = _listView.Items[_indexToSelect] as ItemType;
            if (item == null)
                return;
            _listView.SelectedIndex = _indexToSelect;
            var container = _listView.ItemContainerGenerator.ContainerFromIndex(_indexToSelect) as ListViewItem;
            if (ShowDragAdorner && container != null)
            {
                var layer = AdornerLayer.GetAdornerLayer(_listView);
                if (layer != null)
                {
                    _dragAdorner = new DragAdorner(_listView, container, DragAdornerOpacity);
                    layer.Add(_dragAdorner);
                }
            }
            try
            {
                // DoDragDrop blocks until the drop or cancel; the finally removes the adorner on
                // either outcome.
                DragDrop.DoDragDrop(_listView, item, DragDropEffects.Move | DragDropEffects.None);
            }
            finally
            {
                RemoveAdorner();
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            if (_dragAdorner != null)
                _dragAdorner.Position = e.GetPosition(_listView);
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer crosses between child elements, so the adorner
            // is removed only when the pointer is outside the list's bounds.
            if (!IsMouseOver(_listView, e.GetPosition(_listView)))
                RemoveAdorner();
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            var item = e.Data.GetData(typeof(ItemType)) as ItemType;
            // Reordering works only when ItemsSource is an ObservableCollection<ItemType>;
            // otherwise a drop changes nothing.
            var items = _listView.ItemsSource as ObservableCollection<ItemType>;
            if (item == null || items == null)
                return;

            var oldIndex = items.IndexOf(item);
            var newIndex = IndexUnderMouse(e.GetPosition);
            // A drop below the last row or on empty space moves the item to the end: with 5 items,
            // index 4.
            if (newIndex < 0)
                newIndex = items.Count - 1;
            // Items dragged in from elsewhere are not in the collection and are ignored.
            if (oldIndex < 0 || oldIndex == newIndex)
                return;

            if (ProcessDrop != null)
            {
                var args = new ProcessDropEventArgs<ItemType>(items, item, oldIndex, newIndex, e.AllowedEffects);
                ProcessDrop(this, args);
                e.Effects = args.Effects;
            }
            else
            {
                items.Move(oldIndex, newIndex);
                e.Effects = DragDropEffects.Move;
            }
            _listView.SelectedIndex = newIndex;
        }

        private int IndexUnderMouse(Func<IInputElement, Point> position)
        {
            for (int i = 0; i < _listView.Items.Count; ++i)
            {
                // Rows without a generated container, such as virtualized ones, are never hit.
                if (_listView.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem container && IsMouseOver(container, position(container)))
                    return i;
            }
            return -1;
        }

        private static bool IsMouseOver(FrameworkElement target, Point mouse)
        {
            return new Rect(new Point(0, 0), new Size(target.ActualWidth, target.ActualHeight)).Contains(mouse);
        }

        private void RemoveAdorner()
        {
            if (_dragAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(_listView)?.Remove(_dragAdorner);
                _dragAdorner = null;
            }
        }

        /// <summary>A translucent picture of the dragged row, drawn at the mouse position.</summary>
        private class DragAdorner : Adorner
        {
            private readonly Rectangle _child;
            private Point _position;

            public DragAdorner(UIElement adornedElement, FrameworkElement dragged, double opacity) : base(adornedElement)
            {
                // Not hit-testable, so the adorner never sits between the pointer and the rows it
                // is dragged over.
                IsHitTestVisible = false;
                _child = new Rectangle
                {
                    Width = dragged.ActualWidth,
                    Height = dragged.ActualHeight,
                    Fill = new VisualBrush(dragged) { Opacity = opacity },
                };
                AddVisualChild(_child);
            }

            public Point Position
            {
                get { return _position; }
                set
                {
                    // Update makes the layer ask GetDesiredTransform again, which moves the
                    // picture.
                    _position = value;
                    (Parent as AdornerLayer)?.Update(AdornedElement);
                }
            }

            protected override int VisualChildrenCount => 1;

            protected override Visual GetVisualChild(int index) => _child;

            protected override Size MeasureOverride(Size constraint)
            {
                _child.Measure(constraint);
                return _child.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                _child.Arrange(new Rect(_child.DesiredSize));
                return finalSize;
            }

            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                var result = new GeneralTransformGroup();
                result.Children.Add(base.GetDesiredTransform(transform));
                // Centres the picture vertically on the mouse: a 20-high row with the mouse at
                // (50, 100) is drawn from (50, 90).
                result.Children.Add(new TranslateTransform(_position.X, _position.Y - _child.Height / 2));
                return result;
            }
        }
    }
}
