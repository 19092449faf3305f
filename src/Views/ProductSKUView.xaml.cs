/*
 * Code-behind for the product SKU view that arranges portrait or landscape layout on Loaded and
 * keeps the attribute list's maximum height matched to the space left in the left grid. The height
 * handler is attached to the grid's LayoutUpdated on Loaded and detached on Unloaded.
 */
using solbeto.Helper;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ProductSKUView.xaml
    /// </summary>
    public partial class ProductSKUView : UserControl
    {
        public System.Windows.Window window { get; set; }

        public ProductSKUView()
        {
            InitializeComponent();
            // Pairs with the attach in UserControl_Loaded so a removed view stops recomputing on
            // every layout pass.
            this.Unloaded += (s, e) => { SkuLeftGrid.LayoutUpdated -= SkuLeftGrid_LayoutUpdated; };
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Scrolls by the raw wheel delta in pixels, so one notch of +120 moves the offset up
            // by 120; handling the event stops the built-in wheel scroll.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ListView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Max height is the larger of 100 and the border's inner height minus rows 0, 2, 3 and 4,
        /// leaving row 1 the rest. Example: 800 high with 24 padding each side, row 0 at 200 and
        /// the others totalling 150 gives 752 - 350 = 402.
        /// </summary>
        private void SkuLeftGrid_LayoutUpdated(object sender, EventArgs e)
        {
            var rows = SkuLeftGrid.RowDefinitions;
            double otherRowsHeight = rows[2].ActualHeight + rows[3].ActualHeight + rows[4].ActualHeight;
            double availableHeight = SkuLeftBorder.ActualHeight - SkuLeftBorder.Padding.Top - SkuLeftBorder.Padding.Bottom;

            if (availableHeight <= 0) return;

            double computedMaxHeight = Math.Max(100, availableHeight - rows[0].ActualHeight - otherRowsHeight);

            // MaxHeight starts as infinity; after that it is rewritten only on a change over half
            // a pixel, since each change causes another layout pass and another call here.
            if (double.IsInfinity(ProductAttributeListView.MaxHeight) || Math.Abs(ProductAttributeListView.MaxHeight - computedMaxHeight) > 0.5)
            {
                ProductAttributeListView.MaxHeight = computedMaxHeight;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing first keeps the handler attached once when Loaded fires again after the
            // view is re-added.
            SkuLeftGrid.LayoutUpdated -= SkuLeftGrid_LayoutUpdated;
            SkuLeftGrid.LayoutUpdated += SkuLeftGrid_LayoutUpdated;

            if (Utility.Instance.isPortraitDisplay())
            {
                ProductImageBorder.Height = 180;
                ProductImageBorder.Width = 180;
                QtyGrid.Margin = new Thickness(0, 48, 0, 0);
            }
            else
            {
                ProductImageBorder.Height = 60;
                ProductImageBorder.Width = 60;
                QtyGrid.Margin = new Thickness(0, 35, 0, 0);
                SkuLeftBorder.Padding = new Thickness(24);
                RightImagePanel.Padding = new Thickness(48, 96, 48, 24);
                RightImage.Width = Double.NaN;
                PriceStockGrid.Visibility = Visibility.Hidden;
                FooterInfoPanel.Visibility = Visibility.Visible;
                CartButton.SetValue(Grid.ColumnProperty, 1);
                CartButton.SetValue(Grid.ColumnSpanProperty, 1);
                CartButton.Width = 300;
                CartButton.Margin = new Thickness(0); // clear margin
                FooterGrid.Margin = new Thickness(0, 16, 0, 0);
                CartButton.HorizontalAlignment = HorizontalAlignment.Right;
            }
        }
    }
}
