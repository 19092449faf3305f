/*
 * Code-behind for a user control that only loads its XAML and then applies a font family, named in
 * the application settings, from the assembly's embedded Fonts folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CheckCreateMemberView.xaml
    /// </summary>
    public partial class CheckCreateMemberView : UserControl
    {
        public CheckCreateMemberView()
        {
            InitializeComponent();

            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
