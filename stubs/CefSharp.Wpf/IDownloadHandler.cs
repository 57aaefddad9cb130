// Stand-in for CefSharp (not served by any registry): the handler a browser consults for downloads.
namespace CefSharp
{
    public interface IDownloadHandler
    {
    }
}
