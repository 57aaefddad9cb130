// Stand-in for Telerik UI for WPF (not served by any registry): RadDataPager pages its Source. PagedSource holds
// the items of the current page (PageSize items from PageIndex * PageSize; all items when PageSize is 0), ItemCount
// the number of items to page over (the Source's count unless set), and buttons move between pages. Each change of
// PageIndex raises PageIndexChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class PageIndexChangedEventArgs : EventArgs
    {
        public PageIndexChangedEventArgs(int oldPageIndex, int newPageIndex)
        {
            OldPageIndex = oldPageIndex;
            NewPageIndex = newPageIndex;
        }

        public int OldPageIndex { get; }

        public int NewPageIndex { get; }
    }

    public class RadDataPager : Control
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(IEnumerable), typeof(RadDataPager), new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty PageSizeProperty =
            DependencyProperty.Register(nameof(PageSize), typeof(int), typeof(RadDataPager), new PropertyMetadata(0, (d, e) => ((RadDataPager)d).Refresh()));

        public static readonly DependencyProperty PageIndexProperty =
            DependencyProperty.Register(nameof(PageIndex), typeof(int), typeof(RadDataPager),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPageIndexChanged));

        public static readonly DependencyProperty ItemCountProperty =
            DependencyProperty.Register(nameof(ItemCount), typeof(int), typeof(RadDataPager), new PropertyMetadata(-1, (d, e) => ((RadDataPager)d).Refresh()));

        private static readonly DependencyPropertyKey PagedSourcePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(PagedSource), typeof(IEnumerable), typeof(RadDataPager), new PropertyMetadata(null));

        public static readonly DependencyProperty PagedSourceProperty = PagedSourcePropertyKey.DependencyProperty;

        private readonly StackPanel _panel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TextBlock _pageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };

        public RadDataPager()
        {
            // Four buttons around a "page / pages" text are the whole pager here. Telerik's
            // default display also shows numbered page buttons.
            _panel.Children.Add(NewButton("|<", () => PageIndex = 0));
            _panel.Children.Add(NewButton("<", () => PageIndex = Math.Max(0, PageIndex - 1)));
            _panel.Children.Add(_pageText);
            _panel.Children.Add(NewButton(">", () => PageIndex = Math.Min(PageCount - 1, PageIndex + 1)));
            _panel.Children.Add(NewButton(">|", () => PageIndex = PageCount - 1));
            AddVisualChild(_panel);
            AddLogicalChild(_panel);
            Refresh();
        }

        public IEnumerable Source
        {
            get => (IEnumerable)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public int PageSize
        {
            get => (int)GetValue(PageSizeProperty);
            set => SetValue(PageSizeProperty, value);
        }

        public int PageIndex
        {
            get => (int)GetValue(PageIndexProperty);
            set => SetValue(PageIndexProperty, value);
        }

        public int ItemCount
        {
            get
            {
                var count = (int)GetValue(ItemCountProperty);
                return count >= 0 ? count : Source?.Cast<object>().Count() ?? 0;
            }
            set => SetValue(ItemCountProperty, value);
        }

        public int PageCount => PageSize <= 0 ? 1 : Math.Max(1, (ItemCount + PageSize - 1) / PageSize);

        public IEnumerable PagedSource => (IEnumerable)GetValue(PagedSourceProperty);

        /// <summary>
        /// This is the only page event in this stub. Telerik also raises a cancellable
        /// PageIndexChanging before the index moves.
        /// </summary>
        public event EventHandler<PageIndexChangedEventArgs> PageIndexChanged;

        private Button NewButton(string text, Action onClick)
        {
            var b = new Button { Content = text, MinWidth = 28, Margin = new Thickness(2, 0, 2, 0) };
            b.Click += (s, e) =>
            {
                if (PageCount > 0)
                    onClick();
            };
            return b;
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pager = (RadDataPager)d;
            if (e.OldValue is INotifyCollectionChanged oldSource)
                oldSource.CollectionChanged -= pager.Source_CollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newSource)
                newSource.CollectionChanged += pager.Source_CollectionChanged;
            pager.Refresh();
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        private static void OnPageIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pager = (RadDataPager)d;
            pager.Refresh();
            pager.PageIndexChanged?.Invoke(pager, new PageIndexChangedEventArgs((int)e.OldValue, (int)e.NewValue));
        }

        private void Refresh()
        {
            var items = Source?.Cast<object>() ?? Enumerable.Empty<object>();
            // A source that is itself one page of a larger set (ItemCount set above its count) is shown whole.
            var paged = PageSize > 0 && (int)GetValue(ItemCountProperty) < 0
                ? items.Skip(PageIndex * PageSize).Take(PageSize)
                : items;
            SetValue(PagedSourcePropertyKey, new List<object>(paged));
            _pageText.Text = $"{PageIndex + 1} / {PageCount}";
        }

        protected override int VisualChildrenCount => 1;

        protected override System.Windows.Media.Visual GetVisualChild(int index) => _panel;

        protected override Size MeasureOverride(Size constraint)
        {
            _panel.Measure(constraint);
            return _panel.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _panel.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
