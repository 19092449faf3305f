using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// AddDecoratorDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class AddDecoratorDialogView : UserControl
    {
        public AddDecoratorDialogView()
        {
            InitializeComponent();
            // Applies the settings font family from the OBLAREX resource Fonts folder.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
