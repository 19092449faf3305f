using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class LocalWebServerSettingView : UserControl
    {
        public LocalWebServerSettingView()
        {
            InitializeComponent();
            // The text after '#' is a font family name looked up in the font files packed under
            // Fonts in the OBLAREX assembly.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
