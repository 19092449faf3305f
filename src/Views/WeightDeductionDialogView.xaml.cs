/*
 * Code-behind for the weight deduction dialog that builds its XAML content and sets the settings
 * font from the OBLAREX Fonts folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class WeightDeductionDialogView : UserControl
    {
        public WeightDeductionDialogView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
