/*
 * Warning control that loads its XAML and then applies the font family named in application
 * settings from the embedded Fonts folder.
 */
using System;
using System.Windows.Controls;
using solbeto.Properties;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for WarningOverDataSizeView.xaml
    /// </summary>
    public partial class WarningOverDataSizeView : UserControl
    {
        public WarningOverDataSizeView()
        {
            InitializeComponent();
            // Set after InitializeComponent, so it overrides any FontFamily the XAML gives this
            // control.
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Settings.Default.FontFamily}");
        }
    }
}
