// Stand-in for ToastNotifications (ToastNotifications.Position): Corner, where toasts stand.
namespace ToastNotifications.Position
{
    public enum Corner
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft
    }
}
