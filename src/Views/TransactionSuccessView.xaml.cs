/*
 * Code-behind for a transaction success view that animates its content in and out only when the
 * view model's isKioskMode is set. On load in that mode it paints the background white, hooks the
 * host window's Closing event and plays a 260 ms fade-and-scale-in. The first close attempt is
 * cancelled so that a fade-out can play. When the fade-out completes, it sets a flag and closes
 * the window again.
 */
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace solbeto.Views
{
    public partial class TransactionSuccessView : UserControl
    {
        public Window window { get; set; }

        /// <summary>
        /// Set only after the fade-out finishes, so the second Close call passes straight through
        /// OnWindowClosing.
        /// </summary>
        private bool _closeAnimationDone = false;
        private bool _isKioskTransition = false;

        public TransactionSuccessView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            window = Window.GetWindow((UserControl)sender);

            _isKioskTransition = DataContext is TransactionSuccessViewModel vm && vm.isKioskMode;

            // Outside kiosk mode no animation or closing hook is installed, so the window closes
            // at once.
            if (!_isKioskTransition) return;

            RootLayoutGrid.Background = new SolidColorBrush(Colors.White);

            if (window != null)
                window.Closing += OnWindowClosing;

            PlayOpenAnimation();
        }

        private void PlayOpenAnimation()
        {
            var duration = TimeSpan.FromMilliseconds(260);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            ContentRoot.Opacity = 0;
            ContentScale.ScaleX = 0.94;
            ContentScale.ScaleY = 0.94;

            var fadeIn = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
            var scaleIn = new DoubleAnimation(0.94, 1, duration) { EasingFunction = ease };

            ContentRoot.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_closeAnimationDone) return;

            // Cancelling keeps the window open while the 180 ms fade-out plays. A close request
            // before it ends restarts the animations.
            e.Cancel = true;

            var duration = TimeSpan.FromMilliseconds(180);
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };

            // Starting from the current opacity avoids a jump if the open animation is still
            // running.
            var fadeOut = new DoubleAnimation(ContentRoot.Opacity, 0, duration) { EasingFunction = ease };
            var scaleOut = new DoubleAnimation(1, 0.94, duration) { EasingFunction = ease };

            fadeOut.Completed += (s, args) =>
            {
                _closeAnimationDone = true;
                window.Close();
            };

            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
            ContentRoot.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
    }
}
