// Stand-in for ToastNotifications (ToastNotifications.Lifetime): MaximumNotificationCount, how many
// toasts may stand at once.
namespace ToastNotifications.Lifetime
{
    public class MaximumNotificationCount
    {
        private MaximumNotificationCount(int count)
        {
            Count = count;
        }

        public int Count { get; }

        public static MaximumNotificationCount FromCount(int count)
        {
            return new MaximumNotificationCount(count);
        }
    }
}
