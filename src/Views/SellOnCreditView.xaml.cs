/*
 * Code-behind for a sell-on-credit view that applies the configured font, suppresses touch-panning
 * bounce on its grid and records its host window once loaded.
 */
using Prism.Regions;
using System;
using System.CodeDom;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for SellOnCreditView.xaml
    /// </summary>
    public partial class SellOnCreditView : UserControl
    {
        public SellOnCreditView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }

        /// <summary>
        /// Stays null until the Loaded handler sets it.
        /// </summary>
        public System.Windows.Window window { get; set; }

        private void TransactionDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Window.GetWindow returns null if the control is not hosted in a window.
            window = System.Windows.Window.GetWindow((UserControl)sender);
           
        }
    }
}
