// Stand-in for ToastNotifications: Notifier. Shows its toasts in one borderless, topmost window that
// its position provider places; its lifetime supervisor closes them. Runs on the configured Dispatcher.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Position;

namespace ToastNotifications
{
    public class Notifier
    {
        private readonly NotifierConfiguration _configuration = new NotifierConfiguration();
        private readonly List<NotificationBase> _shown = new List<NotificationBase>();
        private readonly StackPanel _panel = new StackPanel();
        private Window _window;

        public Notifier(Action<NotifierConfiguration> configurationAction)
        {
            configurationAction(_configuration);

            var provider = _configuration.PositionProvider;
            if (provider != null)
            {
                provider.UpdatePositionRequested += OnUpdatePositionRequested;
                provider.UpdateHeightRequested += OnUpdateHeightRequested;
            }
        }

        private Dispatcher Dispatcher => _configuration.Dispatcher ?? Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>Shows a notification; called by the message methods (ToastNotifications.Messages).</summary>
        internal void Notify(Func<NotificationBase> createNotification)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureWindow();

                // Made here, so its display part belongs to the dispatcher's thread.
                var notification = createNotification();
                notification.Closed += OnNotificationClosed;
                _shown.Add(notification);
                // Toasts eject away from the corner: new ones go next to the corner.
                if (_configuration.PositionProvider?.EjectDirection == EjectDirection.ToBottom)
                    _panel.Children.Insert(0, notification.DisplayPart);
                else
                    _panel.Children.Add(notification.DisplayPart);

                if (!_window.IsVisible) _window.Show();
                UpdatePosition();

                _configuration.LifetimeSupervisor?.PushNotification(notification, _shown);
            }));
        }

        private void OnNotificationClosed(object sender, EventArgs e)
        {
            var notification = (NotificationBase)sender;
            _shown.Remove(notification);
            _panel.Children.Remove(notification.DisplayPart);
            if (_shown.Count == 0)
                _window?.Hide();
            else
                UpdatePosition();
        }

        private void EnsureWindow()
        {
            if (_window != null) return;

            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = _panel
            };
            _window.SizeChanged += (s, e) => UpdatePosition();
            _window.Closed += OnWindowClosed;

            var parent = _configuration.PositionProvider?.ParentWindow;
            if (parent != null && parent.IsVisible)
                _window.Owner = parent;
            UpdateMaxHeight();
        }

        /// <summary>The window closes with its owner; the toasts it showed close with it.</summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            var window = _window;
            _window = null;
            window.Content = null;
            foreach (var notification in _shown.ToArray())
                notification.Close();
        }

        private void OnUpdatePositionRequested(object sender, EventArgs e) => UpdatePosition();

        private void OnUpdateHeightRequested(object sender, EventArgs e) => UpdateMaxHeight();

        private void UpdateMaxHeight()
        {
            if (_window == null || _configuration.PositionProvider == null) return;
            // A parent window not laid out yet has no height; the toasts then keep theirs.
            var height = _configuration.PositionProvider.GetHeight();
            _window.MaxHeight = height > 0 ? height : double.PositiveInfinity;
        }

        private void UpdatePosition()
        {
            if (_window == null || !_window.IsVisible || _configuration.PositionProvider == null) return;
            _window.UpdateLayout();
            var position = _configuration.PositionProvider.GetPosition(_window.ActualWidth, _window.ActualHeight);
            _window.Left = position.X;
            _window.Top = position.Y;
        }
    }
}
