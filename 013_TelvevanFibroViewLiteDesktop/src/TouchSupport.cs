/*
 * Adds pinch zoom and swipe scrolling to a Telerik ReportViewer through TouchManager, and enlarges
 * the Office2016 palette for touch. SupportTouch attaches both handlers and takes the inner
 * ScrollViewer out of touch handling, but only while touch is enabled. The handlers then scroll
 * that ScrollViewer and change the viewer's zoom percentage.
 */
using System;
using Telerik.ReportViewer.Wpf;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Primitives;
using Telerik.Windows.Input.Touch;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvevan.FibroViewLite.Desktop
{
    public static class TouchSupport
    {
        /// <summary>
        /// Reads and writes TouchManager's global setting, so the value applies beyond this class.
        /// </summary>
        public static bool IsTouchEnabled
        {
            get { return TouchManager.IsTouchEnabled; }
            set { TouchManager.IsTouchEnabled = value; }
        }

        public static void SupportTouch(this ReportViewer reportViewer)
        {
            if (IsTouchEnabled)
            {
                // Removing each handler before adding it keeps repeated calls from attaching it
                // twice.
                TouchManager.RemovePinchEventHandler(reportViewer, OnReportViewerPinch);
                TouchManager.AddPinchEventHandler(reportViewer, OnReportViewerPinch);
                TouchManager.RemoveSwipeEventHandler(reportViewer, OnReportViewerSwipe);
                TouchManager.AddSwipeEventHandler(reportViewer, OnReportViewerSwipe);

                var scrollViewer = reportViewer.FindChildByType<ScrollViewer>();

                if (scrollViewer != null)
                {
                    // The ScrollViewer's own manipulation is turned off and it is hidden from
                    // touch hit testing, which leaves swipes to OnReportViewerSwipe.
                    scrollViewer.IsManipulationEnabled = false;
                    TouchManager.SetTouchMode(scrollViewer, TouchMode.HitTestHidden);
                }
            }
        }

        private static void OnReportViewerSwipe(object sender, SwipeEventArgs e)
        {
            var reportViewer = sender as ReportViewer;

            if (reportViewer != null)
            {
                var scrollViewer = reportViewer.FindChildByType<ScrollViewer>();

                if (scrollViewer != null)
                {
                    // Offsets move opposite to the finger, so the content follows it. For example,
                    // an offset of 200 with a swipe change of 50 scrolls to 150.
                    var horizontalOffset = scrollViewer.HorizontalOffset - e.HorizontalChange;
                    var verticalOffset = scrollViewer.VerticalOffset - e.VerticalChange;
                    scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                    scrollViewer.ScrollToVerticalOffset(verticalOffset);
                }

                e.Handled = true;
            }
        }

        private static void OnReportViewerPinch(object sender, PinchEventArgs e)
        {
            var reportViewer = sender as ReportViewer;

            if (reportViewer != null)
            {
                reportViewer.ZoomMode = Telerik.ReportViewer.Wpf.ZoomMode.Percent;
                var layoutTransformElement = reportViewer.ChildrenOfType<LayoutTransformControl>().FirstOrDefault(c => c.Name == "PageContainer");

                if (layoutTransformElement != null)
                {
                    // Only a ScaleTransform on the layout control named PageContainer is
                    // recentred, at the midpoint between the two touch points.
                    if (layoutTransformElement.LayoutTransform is ScaleTransform)
                    {
                        var touchPosition1 = e.GetTouchPoint1(layoutTransformElement).Position;
                        var touchPosition2 = e.GetTouchPoint2(layoutTransformElement).Position;
                        var scaleTransform = (ScaleTransform)layoutTransformElement.LayoutTransform;
                        scaleTransform.CenterX = (touchPosition1.X + touchPosition2.X) / 2;
                        scaleTransform.CenterY = (touchPosition1.Y + touchPosition2.Y) / 2;
                    }
                }

                // be carreful, these sizes and the calculations are very sensitive!
                const int maxZoom = 600;
                const int minZoom = 10;
                const int zoomIncrement = 10;

                // Example: a Factor of 1.35 gives 3.5, which truncates to 3, so a zoom of 100
                // becomes 103. A Factor of 0.95 gives -0.5, which truncates to 0, leaving the zoom
                // unchanged.
                var factor = e.Factor - 1;
                var zoom = reportViewer.ZoomPercent;
                zoom += (int)(factor * zoomIncrement); // this int cast is important
                reportViewer.ZoomPercent = Math.Min(Math.Max(minZoom, zoom), maxZoom);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets the shared Office2016 palette font sizes to 12, 14 and 16 and its focus thickness
        /// to 6.
        /// </summary>
        internal static void ApplyTouchTheme()
        {
            Office2016Palette.Palette.FontSizeS = 12d;
            Office2016Palette.Palette.FontSize = 14d;
            Office2016Palette.Palette.FontSizeL = 16d;
            Office2016Palette.Palette.FocusThickness = new Thickness(6);
        }
    }
}
