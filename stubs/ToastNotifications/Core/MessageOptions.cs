// Stand-in for ToastNotifications (ToastNotifications.Core): MessageOptions, per-message behaviour.
using System;

namespace ToastNotifications.Core
{
    public class MessageOptions
    {
        /// <summary>While the mouse is over the toast its lifetime does not run out.</summary>
        public bool FreezeOnMouseEnter { get; set; }

        /// <summary>Leaving the toast with the mouse lets its lifetime run again.</summary>
        public bool UnfreezeOnMouseLeave { get; set; }

        /// <summary>Runs when the toast is clicked.</summary>
        public Action<NotificationBase> NotificationClickAction { get; set; }
    }
}
