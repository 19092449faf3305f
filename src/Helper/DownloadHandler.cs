using CefSharp;

namespace solbeto.Helper
{
    /// <summary>
    /// The web view's handler for files that a page downloads.
    /// </summary>
    public class DownloadHandler : IDownloadHandler
    {
    }
}
