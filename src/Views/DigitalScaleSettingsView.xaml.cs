/*
 * Keeps a settings dialog centered on the primary screen's working area as its expected height
 * changes. OnLoaded captures the host window and centers it using the control's current height.
 * Later selection changes and enable-button clicks recenter it using fixed height constants chosen
 * from the view model's state. Text input is limited to digits, and overscroll feedback is
 * suppressed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.Helper;
using solbeto.Properties;
using solbeto.ViewModels;
using WpfScreenHelper;
using Application = System.Windows.Forms.Application;

namespace solbeto.Views
{
    public partial class DigitalScaleSettingsView : UserControl
    {
        /// <summary>
        /// Null until OnLoaded runs, and AdjustPositionDialogView does nothing while it is null, so
        /// any earlier repositioning has no effect.
        /// </summary>
        public Window window { get; set; }

        /// <summary>
        /// Subtracted from both Left and Top when centering.
        /// </summary>
        public int BORDER_WIDTH = 3;
        /// <summary>
        /// Expected dialog heights, used only to compute Top. The code here never resizes the
        /// window with them.
        /// </summary>
        public int SETTINGS_ENABLE_HEIGHT = 300;
        public int SETTINGS_CUSTOM_HEIGHT = 660;
        public int SETTINGS_DISABLE_HEIGHT = 180;
        public DigitalScaleSettingsView()
        {
            InitializeComponent();
            // Loads the font named by the FontFamily setting from the Fonts folder in the OBLAREX
            // assembly.
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Settings.Default.FontFamily}");
        }
        /// <summary>
        /// The primary screen is looked up here only as a guard. AdjustPositionDialogView looks it
        /// up again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DigitalScaleSettingsViewModel)
            {
                var viewModel = this.DataContext as DigitalScaleSettingsViewModel;
                if (viewModel == null)
                    return;

                var mainScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();
                if (mainScreen != null)
                {
                    window = Window.GetWindow((UserControl)sender);
                    AdjustPositionDialogView(ActualHeight);
                }
            }
        }
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any run of non-digit characters, and marking the event handled
            // drops that input, so "12" passes but "1a" is rejected.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Disable the overscroll visual effect
            e.Handled = true;
        }
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataContext is DigitalScaleSettingsViewModel)
            {
                var viewModel = this.DataContext as DigitalScaleSettingsViewModel;
                if (viewModel == null)
                    return;
                // A null selection leaves the position unchanged. "Custom" uses 660, and any other
                // value uses 300.
                if(viewModel.SelectedDigitalScale != null)
                 AdjustPositionDialogView(viewModel.SelectedDigitalScale.value.Equals("Custom") ? SETTINGS_CUSTOM_HEIGHT : SETTINGS_ENABLE_HEIGHT);
            }
        }
        private void AdjustPositionDialogView(double actualHeight)
        {
            var mainScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();
            if (mainScreen != null && window != null)
            {
                // Example: a 1920x1040 working area, Width 500 and height 300 give Left = 960 -
                // 250 - 3 = 707 and Top = 520 - 150 - 3 = 367.
                double halfScreenWidth = (mainScreen.WpfWorkingArea.Width / 2);
                double halfDialogWidth = this.Width / 2;
                double halfScreenHeight = mainScreen.WpfWorkingArea.Height / 2;
                double halfDialogHeight = actualHeight / 2;
                window.Left = halfScreenWidth - halfDialogWidth - BORDER_WIDTH;
                window.Top = halfScreenHeight - halfDialogHeight - BORDER_WIDTH;
            }
        }

        private void Button_Enable_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DigitalScaleSettingsViewModel)
            {
                var viewModel = this.DataContext as DigitalScaleSettingsViewModel;
                if (viewModel == null)
                    return;
                // The flag is read at click time: true picks the 180 height and false picks 300.
                AdjustPositionDialogView(viewModel.isEnableDigitalScale ? SETTINGS_DISABLE_HEIGHT : SETTINGS_ENABLE_HEIGHT);
            }
        }

        private void Button_Help_Click(object sender, RoutedEventArgs e)
        {
            // Opens a help video page.
            Utility.OpenUrl("https://videos.example/watch?v=digital-scale-help");
        }
    }
}
