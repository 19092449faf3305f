// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): SnackbarMessageQueue. Messages
// enqueued from any thread are shown one after another, three seconds each, on the Snackbar whose
// MessageQueue is this queue; they wait while no Snackbar shows the queue.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private static readonly TimeSpan MessageDuration = TimeSpan.FromSeconds(3);

        private readonly Queue<object> _pending = new Queue<object>();
        private Snackbar _snackbar;
        private bool _showing;

        /// <summary>
        /// Null content is queued in this stub; MaterialDesign's Enqueue throws
        /// ArgumentNullException.
        /// </summary>
        public void Enqueue(object content)
        {
            lock (_pending)
            {
                _pending.Enqueue(content);
            }
            _snackbar?.Dispatcher.BeginInvoke(new Action(ShowNext));
        }

        internal void Pair(Snackbar snackbar)
        {
            _snackbar = snackbar;
            snackbar.Dispatcher.BeginInvoke(new Action(ShowNext));
        }

        internal void Unpair(Snackbar snackbar)
        {
            if (_snackbar == snackbar) _snackbar = null;
        }

        private void ShowNext()
        {
            var snackbar = _snackbar;
            if (_showing || snackbar == null) return;

            object content;
            lock (_pending)
            {
                if (_pending.Count == 0) return;
                content = _pending.Dequeue();
            }

            _showing = true;
            snackbar.Message = content;
            snackbar.IsActive = true;

            var timer = new DispatcherTimer(DispatcherPriority.Normal, snackbar.Dispatcher) { Interval = MessageDuration };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                snackbar.IsActive = false;
                snackbar.Message = null;
                _showing = false;
                ShowNext();
            };
            timer.Start();
        }
    }
}
