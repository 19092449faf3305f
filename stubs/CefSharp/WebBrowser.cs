// Stand-in for CefSharp (the Chromium Embedded Framework wrapper, core assembly): the browser
// interfaces and event arguments the program uses. No browser engine is here: no page loads, no
// script runs, and every script call answers that it did not run.
using System;
using System.Threading.Tasks;
using CefSharp.DevTools;

namespace CefSharp
{
    /// <summary>
    /// A web browser control.
    /// </summary>
    public interface IWebBrowser
    {
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;

        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        string Address { get; }

        bool IsBrowserInitialized { get; }

        bool CanExecuteJavascriptInMainFrame { get; }

        IJavascriptObjectRepository JavascriptObjectRepository { get; }

        IDownloadHandler DownloadHandler { get; set; }

        /// <summary>
        /// The browser behind the control; null while none has been created.
        /// </summary>
        IBrowser GetBrowser();

        /// <summary>
        /// The main frame of the loaded page; null while no page is loaded.
        /// </summary>
        IFrame GetMainFrame();

        DevToolsClient GetDevToolsClient();

        Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null);

        void ExecuteScriptAsync(string script);

        void Reload(bool ignoreCache);
    }

    /// <summary>
    /// One browser instance, with its history.
    /// </summary>
    public interface IBrowser
    {
        void GoBack();

        void GoForward();
    }

    /// <summary>
    /// One frame of a loaded page.
    /// </summary>
    public interface IFrame
    {
        bool IsMain { get; }

        bool IsValid { get; }

        void ExecuteJavaScriptAsync(string code);
    }

    /// <summary>
    /// Handles downloads that a page starts.
    /// </summary>
    public interface IDownloadHandler
    {
    }

    /// <summary>
    /// The result of evaluating a script.
    /// </summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool canGoBack, bool canGoForward)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
        }

        public bool CanGoBack { get; private set; }

        public bool CanGoForward { get; private set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }
}
