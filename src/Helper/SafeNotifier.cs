using System;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;

namespace solbeto.Helper
{
    /// <summary>
    /// Thin wrapper around toastnotifications' Notifier whose messages freeze while hovered and, when clicked,
    /// close and open the full message in an alert dialog.
    /// </summary>
    public class SafeNotifier : Notifier
    {
        public SafeNotifier(Action<NotifierConfiguration> configurationAction) : base(configurationAction)
        {
        }

        /// <summary>
        /// Options are built per message so the click action captures that message's text.
        /// </summary>
        private static MessageOptions DefaultOptions(string message) => new MessageOptions
        {
            FreezeOnMouseEnter = true,
            UnfreezeOnMouseLeave = true,
            NotificationClickAction = notification =>
            {
                // The toast closes before the alert opens. The alert task is not awaited.
                notification.Close();
                Utility.Instance.ShowAlertDialogAsync("", message, "", "RootDialogHost", null);
            }
        };

        /// <summary>
        /// The two-argument call resolves to the library's extension overload, not back to this
        /// method.
        /// </summary>
        public void ShowSuccess(string message) => this.ShowSuccess(message, DefaultOptions(message));

        public void ShowWarning(string message) => this.ShowWarning(message, DefaultOptions(message));

        public void ShowError(string message) => this.ShowError(message, DefaultOptions(message));

        public void ShowInformation(string message) => this.ShowInformation(message, DefaultOptions(message));
    }
}
