/*
 * Code-behind for the table long-press options view; it builds the XAML content and applies the
 * font named in settings from the OBLAREX Fonts resource folder.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// TableLongPressOptionsView.xaml 的交互逻辑
    /// </summary>
    public partial class TableLongPressOptionsView : UserControl
    {
        public TableLongPressOptionsView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
