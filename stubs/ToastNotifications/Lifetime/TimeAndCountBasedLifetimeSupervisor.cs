// Stand-in for ToastNotifications (ToastNotifications.Lifetime): TimeAndCountBasedLifetimeSupervisor.
// Closes each toast when its lifetime has passed (a frozen toast waits another lifetime) and closes
// the oldest toasts when more than the maximum count stand.
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using ToastNotifications.Core;

namespace ToastNotifications.Lifetime
{
    public class TimeAndCountBasedLifetimeSupervisor
    {
        private readonly TimeSpan _notificationLifetime;
        private readonly MaximumNotificationCount _maximumNotificationCount;

        public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
        {
            _notificationLifetime = notificationLifetime;
            _maximumNotificationCount = maximumNotificationCount;
        }

        /// <summary>Takes a toast just shown; <paramref name="shown"/> lists all standing toasts, oldest first.</summary>
        internal void PushNotification(NotificationBase notification, IList<NotificationBase> shown)
        {
            while (_maximumNotificationCount != null && shown.Count > _maximumNotificationCount.Count)
            {
                shown[0].Close();
            }

            var timer = new DispatcherTimer { Interval = _notificationLifetime };
            timer.Tick += (s, e) =>
            {
                if (notification.IsFrozen) return;
                timer.Stop();
                notification.Close();
            };
            notification.Closed += (s, e) => timer.Stop();
            timer.Start();
        }
    }
}
