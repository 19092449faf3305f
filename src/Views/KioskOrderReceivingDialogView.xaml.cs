using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for KioskOrderReceivingDialogView.xaml
    /// </summary>
    public partial class KioskOrderReceivingDialogView
    {
        public KioskOrderReceivingDialogView()
        {
            InitializeComponent();
            // Loads the font named in settings from the Fonts folder in the OBLAREX resources.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
