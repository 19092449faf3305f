/*
 * Code-behind that loads the view's XAML and applies the user-configured font from the
 * application's embedded Fonts folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ManageMAView.xaml
    /// </summary>
    public partial class ManageMAView : UserControl
    {
        public ManageMAView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
