// Stand-in for ToastNotifications (ToastNotifications.Messages): the message kinds, shown as toasts
// coloured by kind.
using System.Windows.Media;
using ToastNotifications.Core;

namespace ToastNotifications.Messages
{
    public static class NotifierExtensions
    {
        private static readonly Brush SuccessBrush = Freeze(Color.FromRgb(0x2E, 0x7D, 0x32));
        private static readonly Brush InformationBrush = Freeze(Color.FromRgb(0x15, 0x65, 0xC0));
        private static readonly Brush WarningBrush = Freeze(Color.FromRgb(0xEF, 0x6C, 0x00));
        private static readonly Brush ErrorBrush = Freeze(Color.FromRgb(0xC6, 0x28, 0x28));

        public static void ShowSuccess(this Notifier notifier, string message, MessageOptions displayOptions)
        {
            notifier.Notify(() => new NotificationBase(message, SuccessBrush, displayOptions));
        }

        public static void ShowInformation(this Notifier notifier, string message, MessageOptions displayOptions)
        {
            notifier.Notify(() => new NotificationBase(message, InformationBrush, displayOptions));
        }

        public static void ShowWarning(this Notifier notifier, string message, MessageOptions displayOptions)
        {
            notifier.Notify(() => new NotificationBase(message, WarningBrush, displayOptions));
        }

        public static void ShowError(this Notifier notifier, string message, MessageOptions displayOptions)
        {
            notifier.Notify(() => new NotificationBase(message, ErrorBrush, displayOptions));
        }

        private static Brush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
