using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ConnectionModeHelpDialogView.xaml
    /// </summary>
    public partial class ConnectionModeHelpDialogView : UserControl
    {
        public ConnectionModeHelpDialogView()
        {
            InitializeComponent();
            // Uses the settings font family, loaded from the OBLAREX resource Fonts folder.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
