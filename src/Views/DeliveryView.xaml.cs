/*
 * Code-behind for the delivery view. It sets the view's font from application settings and lets
 * only digits be typed into text boxes wired to NumberValidationTextBox. On load and after each
 * checkbox click it positions the host window near the primary screen's centre, using the fixed
 * SETTINGS_HEIGHT of 600 rather than the measured height.
 */
using solbeto.ViewModels;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static solbeto.Helper.Utility;
using static solbeto.Constants.OblaRexConstants;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for DeliveryView.xaml
    /// </summary>
    public partial class DeliveryView : UserControl
    {
        public Window window
        {
            get; set;
        }
        public int BORDER_WIDTH = 3;
        public Double SETTINGS_HEIGHT = 600;
        public DeliveryView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any run of non-digits matches, and setting Handled drops the typed text, so "7" is
            // kept while "a" or "-" is rejected.
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is DeliveryViewModel)
            {
                DeliveryViewModel viewModel = this.DataContext as DeliveryViewModel;
                if (viewModel == null)
                {
                    return;
                }
                var primaryScreen = WpfScreenHelper.Screen.AllScreens.Where(screen => screen.Primary == true).FirstOrDefault();

                if (primaryScreen != null)
                {
                    // The host window is captured only here, so AdjustPositionDialogView depends
                    // on Loaded having run first.
                    window = Window.GetWindow((UserControl)sender);
                    AdjustPositionDialogView(SETTINGS_HEIGHT);
                }
            }
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(SETTINGS_HEIGHT);
            // Scroll down
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 70);
        }

        private void AdjustPositionDialogView(Double actualHeight)
        {
            var primaryScreen = WpfScreenHelper.Screen.AllScreens.Where(screen => screen.Primary == true).FirstOrDefault();
            if (primaryScreen != null)
            {
                double x = primaryScreen.WpfWorkingArea.Width / 2;
                double dialog_half_width = this.Width / 2;
                double y = primaryScreen.WpfWorkingArea.Height / 2;
                double dialog_half_height = actualHeight / 2;
                // Example: a 1920 x 1040 work area, a Width of 800 and a height of 600 give Left =
                // 960 - 400 - 3 = 557 and Top = 520 - 300 - 3 = 217. Only the work area's size is
                // used, not its offset.
                window.Left = x - dialog_half_width - BORDER_WIDTH;
                window.Top = y - dialog_half_height - BORDER_WIDTH;
            }
        }
    }
}
