using System;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// Opens child windows in the container the main window attaches; Ready fires once a
    /// container is attached.
    /// </summary>
    public interface IChildWindowService
    {
        bool IsReady { get; }

        event EventHandler Ready;

        void Attach(IChildWindowContainer childWindowContainer);

        void Detach(IChildWindowContainer childWindowContainer);

        IViewContainer Show(ChildWindowContent content);
    }
}
