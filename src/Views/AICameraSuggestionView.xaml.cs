/*
 * Tells a short press from a long press on the retry button. A press starts an 800 ms timer.
 * Releasing before it fires runs the view model's RetryCommand; letting it fire opens an
 * AIDebugImageWindow on a freshly captured raw frame instead. _longPressTriggered is reset on each
 * press and set by the tick, so the Click that follows a long press does nothing.
 */
using solbeto.ViewModels;
using PelteVo;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// AICameraSuggestionView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AICameraSuggestionView : UserControl
    {
        private const int LONG_PRESS_MS = 800;
        private DispatcherTimer _longPressTimer;
        private bool _longPressTriggered;

        public AICameraSuggestionView()
        {
            InitializeComponent();
            // The font family name comes from application settings and is resolved against the
            // application's embedded font resources.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void RetryButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _longPressTriggered = false;
            // The timer is created on the first press and reused afterwards, so Tick gets only one
            // handler however many presses happen.
            if (_longPressTimer == null)
            {
                _longPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LONG_PRESS_MS) };
                _longPressTimer.Tick += OnLongPressTick;
            }
            _longPressTimer.Start();
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Stop();
            }

            // Click still fires on release after a long press; this flag keeps that release from
            // also running a retry.
            if (_longPressTriggered)
            {
                return;
            }

            var vm = this.DataContext as AICameraSuggestionViewModel;
            if (vm != null && vm.RetryCommand.CanExecute())
            {
                vm.RetryCommand.Execute();
            }
        }

        /// <summary>
        /// Dragging off the button cancels a pending long press, so no debug window opens for it.
        /// </summary>
        private void RetryButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Stop();
            }
        }

        private void OnLongPressTick(object sender, EventArgs e)
        {
            // DispatcherTimer repeats until stopped, so stopping first makes each press open at
            // most one window.
            _longPressTimer.Stop();
            _longPressTriggered = true;

            try
            {
                var engine = ImageRecognitionEngine.Instance;
                if (engine == null) return;

                var rawImageBytes = engine.CaptureRawFrame(false);
                // A missing engine or an empty capture ends the long press silently, and no window
                // opens.
                if (rawImageBytes == null || rawImageBytes.Length == 0) return;

                var debugWindow = new AIDebugImageWindow(rawImageBytes);
                debugWindow.Owner = Window.GetWindow(this);
                debugWindow.Show();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open debug image window: " + ex.Message);
            }
        }

    }
}
