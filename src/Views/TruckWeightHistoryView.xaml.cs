/*
 * Code-behind for the truck weight history view. It applies the configured font and suppresses
 * touch boundary feedback on the data grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for TruckWeightHistoryView.xaml
    /// </summary>
    public partial class TruckWeightHistoryView : UserControl
    {
        public TruckWeightHistoryView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void TruckWeightHistoryDataGrid_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking this handled keeps the window from shifting when touch panning reaches the
            // end of the grid.
            e.Handled = true;
        }


    }
}
