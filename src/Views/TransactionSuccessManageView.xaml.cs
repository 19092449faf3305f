/*
 * Successful-transaction view where only the button context menu gets the settings-chosen embedded
 * font, and the rest of the control keeps its inherited font.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class TransactionSuccessManageView : UserControl
    {
        public TransactionSuccessManageView()
        {
            InitializeComponent();
            ButtonContextMenu.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }
    }
}
