/*
 * Code-behind for a user control that only loads its XAML and then applies the settings-named font
 * family from the assembly's embedded Fonts folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for EnterIPAdressView.xaml
    /// </summary>
    public partial class EnterIPAdressView : UserControl
    {
        public EnterIPAdressView()
        {
            InitializeComponent();

            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
