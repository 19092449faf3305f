/*
 * Code-behind for a transaction detail preview that only applies the font family chosen in the
 * application settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using solbeto.Helper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewTransactionDetailView.xaml
    /// </summary>
    public partial class PreviewTransactionDetailView : UserControl
    {
        
        public PreviewTransactionDetailView()
        {
            InitializeComponent();
            // The '#' suffix selects the settings family from the Fonts folder of the pack-URI
            // assembly.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

        }
    }
}
