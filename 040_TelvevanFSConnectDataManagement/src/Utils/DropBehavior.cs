/*
 * Defines the data carried by a list drop (target collection, dragged item, old and new positions,
 * allowed and chosen effects) and a helper that reads the cursor position from the operating
 * system instead of from WPF mouse state. The drop arguments are filled in when they are created
 * and are read-only afterwards, except Effects. A drop handler sets Effects to report which of the
 * allowed effects it applied.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace Telvevan.FSConnect.DataManagement.Utils
{
    public class ProcessDropEventArgs<ItemType> : EventArgs where ItemType : class
    {
        private ObservableCollection<ItemType> itemsSource;
        private ItemType dataItem;
        private int oldIndex;
        private int newIndex;
        private DragDropEffects allowedEffects;
        private DragDropEffects effects;

        /// <summary>
        /// Effects is not assigned here, so it stays at the enum default, DragDropEffects.None,
        /// until a handler sets it.
        /// </summary>
        internal ProcessDropEventArgs(ObservableCollection<ItemType> itemsSource, ItemType dataItem, int oldIndex, int newIndex, DragDropEffects allowedEffects)
        {
            this.itemsSource = itemsSource;
            this.dataItem = dataItem;
            this.oldIndex = oldIndex;
            this.newIndex = newIndex;
            this.allowedEffects = allowedEffects;
        }

        public ObservableCollection<ItemType> ItemsSource
        {
            get { return this.itemsSource; }
        }

        public ItemType DataItem
        {
            get { return this.dataItem; }
        }

        public int OldIndex
        {
            get { return this.oldIndex; }
        }

        public int NewIndex
        {
            get { return this.newIndex; }
        }

        public DragDropEffects AllowedEffects
        {
            get { return this.allowedEffects; }
        }

        /// <summary>
        /// This is the only writable member, so a handler can report its chosen effect back through
        /// the same instance.
        /// </summary>
        public DragDropEffects Effects
        {
            get { return this.effects; }
            set { this.effects = value; }
        }
    }

    public class MouseUtilities
    {
        /// <summary>
        /// Sequential layout keeps X before Y as two 32-bit integers, which matches the native
        /// POINT that the user32 calls fill by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public Int32 X;
            public Int32 Y;
        };
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point pt);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hwnd, ref Win32Point pt);

        /// <summary>
        /// GetCursorPos gives screen pixels, and PointFromScreen maps them into relativeTo's
        /// coordinates. PointFromScreen throws InvalidOperationException if the visual is not
        /// connected to a presentation source.
        /// </summary>
        public static Point GetMousePosition(Visual relativeTo)
        {
            Win32Point mouse = new Win32Point();
            GetCursorPos(ref mouse);
            return relativeTo.PointFromScreen(new Point(mouse.X, mouse.Y));
        }

    }

}
