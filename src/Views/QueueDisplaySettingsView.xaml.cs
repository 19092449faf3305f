namespace solbeto.Views
{
    using System;
    using System.Windows.Controls;

    public partial class QueueDisplaySettingsView : UserControl
    {
        public QueueDisplaySettingsView()
        {
            InitializeComponent();
            // The text after '#' is a font family name looked up in the font files packed under
            // Fonts in the OBLAREX assembly.
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
