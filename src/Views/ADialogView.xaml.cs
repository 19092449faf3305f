using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ADialogView.xaml
    /// </summary>
    public partial class ADialogView
    {
        public ADialogView()
        {
            InitializeComponent();
            // Font is taken from settings and loaded from the OBLAREX resource Fonts folder.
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
