namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// A view that shows a web page and can be pointed at another address.
    /// </summary>
    public interface BrowserView : IView
    {
        void Refresh(string url);
    }
}
