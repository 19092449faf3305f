// Stand-in for ToastNotifications (ToastNotifications.Position): EjectDirection, the way a stack of
// toasts grows from its corner.
namespace ToastNotifications.Position
{
    public enum EjectDirection
    {
        ToTop,
        ToBottom
    }
}
