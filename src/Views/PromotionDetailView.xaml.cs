/*
 * Code-behind for the promotion detail page. It applies the configured font and resets the
 * discount combo box whenever a selection change reaches its handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using solbeto.Helper;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PromotionDetailView.xaml
    /// </summary>
    public partial class PromotionDetailView : UserControl
    {
      
        public PromotionDetailView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection change sends PromotionDiscountComboBox back to its first item. Setting
            // index 0 when it is already 0 raises no new SelectionChanged, so the reset does not
            // repeat.
            this.PromotionDiscountComboBox.SelectedIndex = 0;
        }
    }
}
