// Stand-in for CefSharp.Wpf: the WPF browser control the program places in its web views. No
// browser engine is here: the control shows nothing, no page loads (so no load events come), the
// browser never reports itself initialized, and script calls answer that they did not run.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CefSharp.DevTools;

namespace CefSharp.Wpf
{
    /// <summary>
    /// A web browser hosted in WPF.
    /// </summary>
    public interface IWpfWebBrowser : IWebBrowser
    {
    }

    public class ChromiumWebBrowser : Control, IWpfWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            "Address", typeof(string), typeof(ChromiumWebBrowser), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty WebBrowserProperty = DependencyProperty.Register(
            "WebBrowser", typeof(IWpfWebBrowser), typeof(ChromiumWebBrowser), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private readonly JavascriptObjectRepository _javascriptObjectRepository = new JavascriptObjectRepository();

        public ChromiumWebBrowser()
        {
            // A binding of WebBrowser (OneWayToSource) hands this control to its view model.
            SetCurrentValue(WebBrowserProperty, this);
        }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        /// <summary>
        /// The address asked for; nothing loads it.
        /// </summary>
        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public IWpfWebBrowser WebBrowser
        {
            get { return (IWpfWebBrowser)GetValue(WebBrowserProperty); }
            set { SetValue(WebBrowserProperty, value); }
        }

        /// <summary>
        /// No engine creates a browser, so this stays false and IsBrowserInitializedChanged never
        /// comes.
        /// </summary>
        public bool IsBrowserInitialized
        {
            get { return false; }
        }

        public bool CanExecuteJavascriptInMainFrame
        {
            get { return false; }
        }

        public IJavascriptObjectRepository JavascriptObjectRepository
        {
            get { return _javascriptObjectRepository; }
        }

        public IDownloadHandler DownloadHandler { get; set; }

        public IBrowser GetBrowser()
        {
            return null;
        }

        public IFrame GetMainFrame()
        {
            return null;
        }

        public DevToolsClient GetDevToolsClient()
        {
            return new DevToolsClient();
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "No browser engine: the script did not run." });
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        /// <summary>
        /// No page is loaded, so there is nothing to reload.
        /// </summary>
        public void Reload(bool ignoreCache)
        {
        }
    }
}
