/*
 * Code-behind for a credit-sale success view. It applies the font from settings and, once loaded,
 * stores the hosting window in the window property.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class TransactionSuccessSellOnCreditView : UserControl
    {
        public Window window { get; set; }

        public TransactionSuccessSellOnCreditView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // window stays null until Loaded runs, and also when the view has no host window.
            window = Window.GetWindow((UserControl)sender);
        }
    }
}
