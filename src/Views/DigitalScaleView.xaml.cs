using System;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for DigitalScaleView.xaml
    /// </summary>
    public partial class DigitalScaleView : UserControl
    {
        public DigitalScaleView()
        {
            InitializeComponent();

            // The setting must name a font family embedded under ./Fonts in the OBLAREX assembly.
            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
