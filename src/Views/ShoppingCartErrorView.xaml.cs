/*
 * Code-behind for the shopping cart error page. It applies the configured font and stops the cart
 * grid from passing touch boundary feedback to the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using solbeto.Helper;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShoppingCartErrorView.xaml
    /// </summary>
    public partial class ShoppingCartErrorView : UserControl
    {
     
        public ShoppingCartErrorView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

        }

        private void ShoppingCartDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event keeps WPF from shifting the window when a touch pan hits the end
            // of the grid's scrollable content.
            e.Handled = true;
        }
    }
}
