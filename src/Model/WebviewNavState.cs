namespace solbeto.Model
{
    public class WebviewNavState
    {
        public string CanGoBack { get; set; }
        public string CanGoForward { get; set; }
    }
}
