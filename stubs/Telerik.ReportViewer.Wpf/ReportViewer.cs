// Stand-in for Telerik.ReportViewer.Wpf (not served by any registry): ReportViewer renders ReportSource as page
// images (the Telerik.Reporting stand-in's IMAGE rendering, PNG) and shows them one under the other in a scroll
// viewer. The pages sit in a LayoutTransformControl named "PageContainer" whose ScaleTransform follows ZoomPercent
// when ZoomMode is Percent and fits the page width for PageWidth, the whole page for FullPage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.Windows.Controls;

namespace Telerik.ReportViewer.Wpf
{
    public enum ZoomMode
    {
        FullPage,
        PageWidth,
        Percent,
    }

    /// <summary>
    /// Here the viewer only stacks page images in a scroll viewer. It has none of the toolbar, page
    /// navigation or parameters area of the Telerik WPF viewer. When rendering fails, the callback
    /// overload of RenderReport returns false and the viewer is simply left empty.
    /// </summary>
    public class ReportViewer : Control
    {
        public static readonly DependencyProperty ReportSourceProperty =
            DependencyProperty.Register(nameof(ReportSource), typeof(ReportSource), typeof(ReportViewer), new PropertyMetadata(null, (d, e) => ((ReportViewer)d).RefreshReport()));

        public static readonly DependencyProperty ZoomModeProperty =
            DependencyProperty.Register(nameof(ZoomMode), typeof(ZoomMode), typeof(ReportViewer), new PropertyMetadata(ZoomMode.Percent, (d, e) => ((ReportViewer)d).ApplyZoom()));

        public static readonly DependencyProperty ZoomPercentProperty =
            DependencyProperty.Register(nameof(ZoomPercent), typeof(int), typeof(ReportViewer), new PropertyMetadata(100, (d, e) => ((ReportViewer)d).ApplyZoom()));

        private readonly ScrollViewer _scrollViewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel _pages = new StackPanel();
        private readonly ScaleTransform _scale = new ScaleTransform(1, 1);
        private readonly LayoutTransformControl _pageContainer;

        public ReportViewer()
        {
            _pageContainer = new LayoutTransformControl { Name = "PageContainer", Content = _pages, LayoutTransform = _scale };
            _scrollViewer.Content = _pageContainer;
            _scrollViewer.SizeChanged += (s, e) => ApplyZoom();
            AddVisualChild(_scrollViewer);
            AddLogicalChild(_scrollViewer);
        }

        public ReportSource ReportSource
        {
            get => (ReportSource)GetValue(ReportSourceProperty);
            set => SetValue(ReportSourceProperty, value);
        }

        public ZoomMode ZoomMode
        {
            get => (ZoomMode)GetValue(ZoomModeProperty);
            set => SetValue(ZoomModeProperty, value);
        }

        public int ZoomPercent
        {
            get => (int)GetValue(ZoomPercentProperty);
            set => SetValue(ZoomPercentProperty, value);
        }

        public void RefreshReport()
        {
            _pages.Children.Clear();
            var source = ReportSource;
            if (source == null)
                return;

            var streams = new List<MemoryStream>();
            var deviceInfo = new Hashtable { ["OutputFormat"] = "PNG" };
            new ReportProcessor().RenderReport("IMAGE", source, deviceInfo, (name, extension, encoding, mimeType) =>
            {
                var stream = new MemoryStream();
                streams.Add(stream);
                return stream;
            }, out _);

            foreach (var stream in streams)
            {
                stream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                _pages.Children.Add(new Image { Source = bitmap, Stretch = Stretch.None, Margin = new Thickness(0, 0, 0, 8) });
            }
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            double factor = ZoomPercent / 100d;
            if (ZoomMode != ZoomMode.Percent && _pages.Children.Count > 0 && _pages.Children[0] is Image first && first.Source != null)
            {
                var byWidth = _scrollViewer.ActualWidth / first.Source.Width;
                var byHeight = _scrollViewer.ActualHeight / first.Source.Height;
                if (byWidth > 0)
                    factor = ZoomMode == ZoomMode.PageWidth ? byWidth : Math.Min(byWidth, byHeight);
            }
            _scale.ScaleX = _scale.ScaleY = factor > 0 ? factor : 1;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _scrollViewer;

        protected override Size MeasureOverride(Size constraint)
        {
            _scrollViewer.Measure(constraint);
            return _scrollViewer.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _scrollViewer.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }
    }
}
