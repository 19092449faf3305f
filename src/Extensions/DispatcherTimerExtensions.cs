using System;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace solbeto.Extensions
{
    public static class DispatcherTimerExtensions
    {
        /// <summary>
        /// Holds the pending trailing action per timer; an entry keeps its timer referenced until
        /// it ticks or is cancelled.
        /// </summary>
        private static ConcurrentDictionary<DispatcherTimer, Action> _debounceInstances
            = new ConcurrentDictionary<DispatcherTimer, Action>();

        /// <summary>
        /// Debounces an action so it executes after a delay of inactivity.
        /// Restarts the delay each time the method is called.
        /// If immediate is true, executes the action first, then starts timer to block subsequent calls.
        /// </summary>
        /// <param name="timer">The timer instance</param>
        /// <param name="action">The action to execute</param>
        /// <param name="interval">The delay interval</param>
        /// <param name="immediate">If true, executes action immediately then ignores calls for the remaining interval</param>
        public static void Debounce(this DispatcherTimer timer, Action action, TimeSpan interval, bool immediate = false)
        {
            bool wasRunning = timer.IsEnabled;
            if (wasRunning)
                timer.Stop();

            // Remove old handler
            timer.Tick -= Timer_Tick;
            timer.Interval = interval;

            // Leading mode runs the action only when the timer was idle; a call during the lockout
            // is dropped but restarts the full interval, and any pending trailing action is
            // discarded.
            if (immediate)
            {
                // Execute immediately, then timer acts as lockout
                if (!wasRunning)
                    action();
                _debounceInstances.TryRemove(timer, out _);
                timer.Tick += Timer_Tick;
            }
            else
            {
                timer.Tick += Timer_Tick;
                // A later call replaces the stored action, so only the last one runs.
                _debounceInstances.AddOrUpdate(timer, action, (k, v) => action);
            }

            timer.Start();
        }

        public static void CancelDebounce(this DispatcherTimer timer)
        {
            if (timer == null) return;
            timer.Stop();
            timer.Tick -= Timer_Tick;
            _debounceInstances.TryRemove(timer, out _);
        }

        private static void Timer_Tick(object sender, EventArgs e)
        {
            var timer = sender as DispatcherTimer;
            if (timer != null)
            {
                // Detach and stop before invoking so the action can call Debounce again on the
                // same timer.
                timer.Tick -= Timer_Tick;
                timer.Stop();

                // TryRemove ensures one run per arming; in leading mode there is no entry, so the
                // tick only ends the lockout.
                if (_debounceInstances.TryRemove(timer, out Action action))
                {
                    action?.Invoke();
                }
            }
        }
    }
}
