using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static solbeto.Constants.OblaRexConstants;
using UserControl = System.Windows.Controls.UserControl;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for LockScreenSettingsDialogView.xaml
    /// </summary>
    public partial class LockScreenSettingsDialogView : UserControl
    {
        public LockScreenSettingsDialogView()
        {
            InitializeComponent();
            // The font family is resolved from the Fonts folder in the OBLAREX assembly. Its name
            // is read from settings once, at construction.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }
    }
}
