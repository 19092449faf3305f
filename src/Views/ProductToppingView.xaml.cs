/*
 * Code-behind for the topping selection page. It commits pending notes through
 * ProductToppingViewModel when the user clicks the control's surface or presses Return or Tab in a
 * note box, and it adapts the layout to portrait or landscape on load. While loaded, it keeps
 * ToppingListView's MaxHeight sized to the space left in ToppingLeftBorder, recomputing it on each
 * layout pass of ToppingLeftGrid. Loaded subscribes that recalculation and Unloaded removes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ProductToppingView.xaml
    /// </summary>
    public partial class ProductToppingView : UserControl
    {
        public ProductToppingView() {
            InitializeComponent();
            // LayoutUpdated is raised after every layout pass, so the handler is detached on
            // unload. UserControl_Loaded attaches it again.
            this.Unloaded += (s, e) => {
                ToppingLeftGrid.LayoutUpdated -= ToppingLeftGrid_LayoutUpdated;
            };
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext is solbeto.ViewModels.ProductToppingViewModel)
            {
                var viemodel = this.DataContext as ViewModels.ProductToppingViewModel;
                if (viemodel != null)
                {
                    // Both the plain note and the favorite note are committed, since a click on
                    // the surface ends editing of either.
                    viemodel.OnAddNoteForClickOutside();
                    viemodel.OnAddNoteFavoriteForClickOutside();
                }
            }
        }

        private void TextBox_KeyDown_Note(object sender, KeyEventArgs e)
        {
            // Return or Tab is treated like a click outside, but commits only the plain note.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (this.DataContext is solbeto.ViewModels.ProductToppingViewModel)
                {
                    var viemodel = this.DataContext as ViewModels.ProductToppingViewModel;
                    if (viemodel != null)
                    {
                        viemodel.OnAddNoteForClickOutside();
                    }
                }
            }
        }

        private void TextBox_KeyDown_NoteFavorite(object sender, KeyEventArgs e)
        {
            // Same as the plain note handler, but commits only the favorite note.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (this.DataContext is solbeto.ViewModels.ProductToppingViewModel)
                {
                    var viemodel = this.DataContext as ViewModels.ProductToppingViewModel;
                    if (viemodel != null)
                    {
                        viemodel.OnAddNoteFavoriteForClickOutside();
                    }
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ListView_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ToppingLeftGrid_LayoutUpdated(object sender, EventArgs e)
        {
            var rows = ToppingLeftGrid.RowDefinitions;
            // Rows 0 and 2 to 4 are treated as fixed; whatever height is left in the border goes
            // to the list.
            double fixedHeight = rows[2].ActualHeight + rows[3].ActualHeight + rows[4].ActualHeight;
            // ActualHeight includes the border's padding, so both vertical paddings are removed to
            // get the usable height.
            double borderHeight = ToppingLeftBorder.ActualHeight - ToppingLeftBorder.Padding.Top - ToppingLeftBorder.Padding.Bottom;
            // A zero or negative height means the border has no usable size yet, so the current
            // MaxHeight is kept.
            if (borderHeight <= 0) return;
            // Example: a border of 900 with padding 24 on each side leaves 852; with row 0 at 200
            // and rows 2 to 4 totalling 300, the list gets 352. If the rows took 800, the result
            // of 52 is raised to the 100 floor.
            double newMaxHeight = Math.Max(100, borderHeight - rows[0].ActualHeight - fixedHeight);
            // An infinite MaxHeight, the WPF default, is always replaced. After that, only changes
            // over half a pixel are written, because each write triggers another layout pass and
            // this handler again, and rounding jitter would keep that cycle going.
            if (double.IsInfinity(ToppingListView.MaxHeight) ||
                Math.Abs(ToppingListView.MaxHeight - newMaxHeight) > 0.5)
                ToppingListView.MaxHeight = newMaxHeight;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe before subscribing to prevent accumulation across navigations
            ToppingLeftGrid.LayoutUpdated -= ToppingLeftGrid_LayoutUpdated;
            ToppingLeftGrid.LayoutUpdated += ToppingLeftGrid_LayoutUpdated;

            // Portrait uses a 180 by 180 image and a 48 top margin for the quantity grid. The
            // elements changed in the landscape branch keep their current values.
            if (Helper.Utility.Instance.isPortraitDisplay())
            {
                ProductImageBorder.Height = 180;
                ProductImageBorder.Width = 180;
                QtyGrid.Margin = new Thickness(0, 48, 0, 0);
            }
            else
            {
                // Landscape shrinks the image to 60 and rearranges the footer: the price moves
                // from the right text to the left one, and the cart button is placed alone in
                // column 1, 300 wide and right-aligned.
                ProductImageBorder.Height = 60;
                ProductImageBorder.Width = 60;
                QtyGrid.Margin = new Thickness(0, 35, 0, 0);

                // This padding feeds the borderHeight calculation in
                // ToppingLeftGrid_LayoutUpdated, so changing it changes the list's MaxHeight.
                ToppingLeftBorder.Padding = new Thickness(24);
                RightImagePanel.Padding = new Thickness(48, 96, 48, 24);
                // NaN lets the image width size automatically instead of keeping a fixed value.
                RightImage.Width = Double.NaN;
                // Hidden, unlike Collapsed, keeps the right price's layout space reserved.
                PriceRightText.Visibility = Visibility.Hidden;
                PriceLeftText.Visibility = Visibility.Visible;
                CartButton.SetValue(Grid.ColumnProperty, 1);
                CartButton.SetValue(Grid.ColumnSpanProperty, 1);
                CartButton.Width = 300;
                CartButton.Margin = new Thickness(0);
                FooterGrid.Margin = new Thickness(0, 16, 0, 0);
                CartButton.HorizontalAlignment = HorizontalAlignment.Right;
            }
        }
    }
}
