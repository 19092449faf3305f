using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// The payload holds both navigation flags, so one publish updates both buttons.
    /// </summary>
    public class WebviewNavStateEvent : PubSubEvent<WebviewNavState> { }

    public class WebviewNavState
    {
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
    }
}
