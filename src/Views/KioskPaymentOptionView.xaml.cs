/*
 * Code-behind for the kiosk payment option page. On load it finds the hosting window, shows a
 * white background and the back button, and fades and scales the content in. It also hooks the
 * window's Closing event: the first close request is cancelled, a short fade-out and shrink plays,
 * and the window is closed again once the fade ends. The hook is removed on Unloaded.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using solbeto.ViewModels;
using WpfScreenHelper;

namespace solbeto.Views
{
    /// <summary>
    /// Kiosk 模式的支付选项页面
    /// </summary>
    public partial class KioskPaymentOptionView : UserControl
    {
        /// <summary>
        /// Set only when the fade-out finishes; while it is false, every close request is cancelled
        /// and starts the exit animation again.
        /// </summary>
        private bool _closeAnimationDone;

        public KioskPaymentOptionView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        public Window window { get; set; }

        public int BORDER_WIDTH = 3;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // window stays null when the control is not hosted in a window, and then no Closing
            // hook is added.
            window = Window.GetWindow(sender as UserControl);
            RootLayoutGrid.Background = new SolidColorBrush(Colors.White);
            KioskBackButton.Visibility = Visibility.Visible;
            if (window != null)
            {
                window.Closing += OnWindowClosing;
            }

            PlayOpenAnimation();
        }

        private void PlayOpenAnimation()
        {
            // Content starts invisible at 94% size and eases out to full opacity and 100% size
            // over 260 ms.
            var duration = TimeSpan.FromMilliseconds(260);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            ContentRoot.Opacity = 0;
            ContentScale.ScaleX = 0.94;
            ContentScale.ScaleY = 0.94;

            var opacityAnimation = new DoubleAnimation(0, 1, duration) { EasingFunction = easing };
            var scaleAnimation = new DoubleAnimation(0.94, 1, duration) { EasingFunction = easing };

            ContentRoot.BeginAnimation(OpacityProperty, opacityAnimation);
            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The second Close, issued from the completion handler, finds the flag set and lets
            // the window shut.
            if (_closeAnimationDone)
            {
                return;
            }

            e.Cancel = true;
            var duration = TimeSpan.FromMilliseconds(180);
            var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
            // The fade starts from the current opacity, so closing halfway through the open
            // animation at 0.5 fades from 0.5 to 0 in 180 ms instead of jumping back to 1.
            var opacityAnimation = new DoubleAnimation(ContentRoot.Opacity, 0, duration) { EasingFunction = easing };
            var scaleAnimation = new DoubleAnimation(1, 0.94, duration) { EasingFunction = easing };

            // Only the opacity animation ends the close; the scale animations run the same 180 ms
            // alongside it.
            opacityAnimation.Completed += (s, args) =>
            {
                _closeAnimationDone = true;
                window.Close();
            };

            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
            ContentRoot.BeginAnimation(OpacityProperty, opacityAnimation);
        }

        private void AdjustPositionDialogView(double actualHeight)
        {
            Screen primaryScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();
            if (primaryScreen != null)
            {
                // 屏幕工作区的宽度的一半
                var primaryScreenWorkAreaWidth = primaryScreen.WpfWorkingArea.Width / 2;
                // 当前窗口的宽度的一半
                var windowWidth = window.ActualWidth / 2;
                // 屏幕工作区的高度的一半
                var primaryScreenWorkAreaHeigth = primaryScreen.WpfWorkingArea.Height / 2;
                // 当前窗口的高度的一半
                var windowHeigth = actualHeight / 2;

                // 更新窗口在屏幕上的位置并使界面居中
                window.Left = primaryScreenWorkAreaWidth - windowWidth - BORDER_WIDTH;
                window.Top = primaryScreenWorkAreaHeigth - windowHeigth - BORDER_WIDTH;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (window != null)
            {
                window.Closing -= OnWindowClosing;
            }
        }
    }
}
