/*
 * Code-behind for the shop display style page. Its only logic loads the font family named in the
 * application settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using solbeto.Helper;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopDisplayStyleView.xaml
    /// </summary>
    public partial class ShopDisplayStyleView : UserControl
    {
      
        public ShopDisplayStyleView()
        {
            InitializeComponent();
            // The '#' suffix selects the settings family from the Fonts folder of the pack-URI
            // assembly.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

        }
    }
}
