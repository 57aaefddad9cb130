using System;
using System.Windows;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// How a ChildWindowCommand opens its view: View is the name the view is registered under, Size
    /// the window size (an empty or zero size takes the container's default), Callback receives
    /// the result when the window closes.
    /// </summary>
    public class OpenWindowOptions
    {
        public string View { get; set; }

        public Size Size { get; set; }

        public string Title { get; set; }

        public bool OpenModal { get; set; }

        public bool CanClose { get; set; }

        public bool FullScreen { get; set; }

        public bool HiddenHeader { get; set; }

        public bool CanMaximize { get; set; }

        public Thickness Margin { get; set; }

        /// <summary>
        /// When set, executing the command while a window of the same view is open opens no
        /// second one.
        /// </summary>
        public bool ReuseWindowIfOpened { get; set; }

        public Func<bool> CanExecute { get; set; }

        public Action<ChildWindowResult> Callback { get; set; }
    }
}
