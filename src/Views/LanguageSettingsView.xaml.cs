using solbeto.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class LanguageSettingsView : UserControl
    {
        public LanguageSettingsView()
        {
            InitializeComponent();
            // The text after '#' is a font family name looked up in the Fonts folder of the
            // OBLAREX assembly.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        /// <summary>
        /// Opens the language help video through Utility.OpenUrl.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=klmpmH6tTfs");
        }
    }
}
