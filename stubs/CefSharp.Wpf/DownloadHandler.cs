// Stand-in for the CefSharp.Example download handler (sample code of CefSharp, in no package): the handler the EDC
// screen sets; the stand-in browser lets its own download prompt save files.
namespace CefSharp.Example.Handlers
{
    public class DownloadHandler : IDownloadHandler
    {
    }
}
