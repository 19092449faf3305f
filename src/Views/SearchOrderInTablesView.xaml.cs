/*
 * Displays the order search across tables, loading the font named in settings from the OBLAREX
 * assembly's Fonts folder.
 */
using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class SearchOrderInTablesView : UserControl
    {
        public SearchOrderInTablesView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
