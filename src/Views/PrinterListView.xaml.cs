/*
 * Code-behind for the printer list view; beyond loading its markup it only replaces the font
 * family with the embedded font named in application settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrinterListView.xaml
    /// </summary>
    public partial class PrinterListView : UserControl
    {
        public PrinterListView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }
    }
}
