/*
 * Code-behind that builds the XAML content and then gives the button context menu a font from the
 * application's embedded font resources, using the family name stored in the FontFamily user
 * setting.
 */
using solbeto.Properties;
using solbeto.ViewModels;
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.Views
{
    public partial class CCTVHistoryManageView : UserControl
    {
        public CCTVHistoryManageView()
        {
            InitializeComponent();
            ButtonContextMenu.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), ("./Fonts/#" + Properties.Settings.Default.FontFamily));
        }
    }
}
