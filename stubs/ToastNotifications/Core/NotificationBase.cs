// Stand-in for ToastNotifications (ToastNotifications.Core): NotificationBase, one toast: a coloured
// box with the message text, frozen while hovered (per its options), closed by Close().
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ToastNotifications.Core
{
    public class NotificationBase
    {
        private bool _closed;

        internal NotificationBase(string message, Brush background, MessageOptions options)
        {
            Message = message;
            Options = options ?? new MessageOptions();

            var border = new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(4),
                Width = 320,
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            border.MouseEnter += (s, e) => { if (Options.FreezeOnMouseEnter) IsFrozen = true; };
            border.MouseLeave += (s, e) => { if (Options.UnfreezeOnMouseLeave) IsFrozen = false; };
            border.MouseLeftButtonUp += (s, e) => Options.NotificationClickAction?.Invoke(this);
            DisplayPart = border;
        }

        public string Message { get; }

        internal MessageOptions Options { get; }

        internal FrameworkElement DisplayPart { get; }

        /// <summary>True while the lifetime supervisor must not close this toast.</summary>
        internal bool IsFrozen { get; private set; }

        internal event EventHandler Closed;

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
