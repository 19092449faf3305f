/*
 * When the control loads, moves its hosting window onto the screen whose device name is saved in
 * the extra settings. If no name is set or no attached screen matches, it uses the primary screen.
 * That screen's bounds are passed to WindowHelper.SetWindowPosition as the window's position and
 * size.
 */
using solbeto.Helper;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WpfScreenHelper;

namespace solbeto.Views
{
    public partial class QueueDisplayView : UserControl
    {
        public QueueDisplayView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            // Window.GetWindow returns null when the control is not hosted in a Window, and then
            // nothing is moved.
            if (window == null) return;

            var settings = Utility.Instance.SolveNorettings;
            Screen targetScreen = null;

            if (settings != null && settings.ExtraSettingsObj != null)
            {
                var screenName = settings.ExtraSettingsObj.queueDisplayScreenName;
                if (!string.IsNullOrWhiteSpace(screenName))
                {
                    // Names must match exactly and with the same case, so a name saved for a
                    // monitor that is no longer attached gives null here.
                    targetScreen = Screen.AllScreens.Where(s => s.DeviceName.Equals(screenName)).FirstOrDefault();
                }
            }

            if (targetScreen == null)
            {
                targetScreen = Screen.PrimaryScreen;
            }

            // The bounds are cast to int, so fractions are cut toward zero; for example, 1919.5
            // becomes 1919.
            WindowHelper.SetWindowPosition(window, (int)targetScreen.Bounds.X, (int)targetScreen.Bounds.Y, (int)targetScreen.Bounds.Width, (int)targetScreen.Bounds.Height);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
