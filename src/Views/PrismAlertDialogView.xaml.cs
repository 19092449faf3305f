/*
 * Sets up a Prism alert dialog view and gives it the embedded font named by the FontFamily
 * setting.
 */
using solbeto.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{

    public partial class PrismAlertDialogView : UserControl
    {
        public PrismAlertDialogView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Settings.Default.FontFamily}");
        }
    }
}
