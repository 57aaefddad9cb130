namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// The element in the main window that shows child windows over the shell.
    /// </summary>
    public interface IChildWindowContainer
    {
        IDispatcher Dispatcher { get; }

        IViewContainer Add(ChildWindowContent content);

        void Remove(IViewContainer window);
    }
}
