/*
 * Builds the global CCTV history management view and sets the settings font on its button context
 * menu. The menu opens in its own popup tree, so it does not inherit the control's font.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// CCTVHistoryGlobalManageView.xaml 的交互逻辑
    /// </summary>
    public partial class CCTVHistoryGlobalManageView : UserControl
    {
        public CCTVHistoryGlobalManageView()
        {
            InitializeComponent();
            ButtonContextMenu.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
