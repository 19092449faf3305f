using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CustomConfirmDeleteDialogView.xaml
    /// </summary>
    public partial class CustomConfirmDeleteDialogView : UserControl
    {
        public CustomConfirmDeleteDialogView()
        {
            InitializeComponent();

            // The setting must name a font family embedded under ./Fonts in the OBLAREX assembly.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
