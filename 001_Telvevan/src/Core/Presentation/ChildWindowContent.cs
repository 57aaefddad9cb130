using System;
using System.Windows;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A view to show in the child-window container, with the payload handed to its view model and
    /// the callback run when it closes. Width and Height left null take the container's default.
    /// </summary>
    public class ChildWindowContent
    {
        public IView View { get; set; }

        public object Payload { get; set; }

        public string Title { get; set; }

        public double? Width { get; set; }

        public double? Height { get; set; }

        public bool FullScreen { get; set; }

        public bool CanClose { get; set; }

        public bool Modal { get; set; }

        public bool HiddenHeader { get; set; }

        public bool CanMaximize { get; set; }

        public Thickness Margin { get; set; }

        public Action<ChildWindowResult> Callback { get; set; }
    }
}
