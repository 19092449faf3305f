/*
 * Code-behind for a small topping dialog. It applies the configured font and commits the note and
 * favourite-note entries through the view model. This happens on a click anywhere in the control,
 * or on Return or Tab in the matching text box. It also scrolls the view manually on the mouse
 * wheel and suppresses touch boundary feedback.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ProductToppingSmallView.xaml
    /// </summary>
    public partial class ProductToppingSmallView : UserControl
    {
        public ProductToppingSmallView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moving focus to RootLayout takes it away from any note text box before the view
            // model commits the entries.
            RootLayout.Focus();

            if (this.DataContext is ProductToppingViewModel)
            {
                var vm = this.DataContext as ProductToppingViewModel;

                if (vm == null)
                    return;

                vm.OnAddNoteForClickOutside();
                // A click outside commits both entries, whereas each key handler below commits
                // only its own.
                vm.OnAddNoteFavoriteForClickOutside();
            }
        }

        private void TextBox_KeyDown_Note(object sender, KeyEventArgs e)
        {
            // Return and Tab both act as "done" for the regular note box.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (this.DataContext is ProductToppingViewModel)
                {
                    var vm = this.DataContext as ProductToppingViewModel;

                    if (vm == null)
                        return;

                    // Commits the regular note only.
                    vm.OnAddNoteForClickOutside();
                }
            }
        }

        private void TextBox_KeyDown_NoteFavorite(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (this.DataContext is ProductToppingViewModel)
                {
                    var vm = this.DataContext as ProductToppingViewModel;

                    if (vm == null)
                        return;

                    // Commits the favourite note only.
                    vm.OnAddNoteFavoriteForClickOutside();
                }
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Wheel-up Delta is positive, so the offset decreases and the view scrolls up by the
            // wheel amount. Handled keeps parent scroll containers from also scrolling.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling this stops the window from bouncing when touch panning reaches the end of
            // the content.
            e.Handled = true;
        }
    }
}
