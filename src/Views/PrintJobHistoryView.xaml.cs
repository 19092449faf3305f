/*
 * Code-behind for the print job history view, which sets the font from settings after loading
 * markup and absorbs touch boundary feedback from its data grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrintJobHistoryView.xaml
    /// </summary>
    public partial class PrintJobHistoryView : UserControl
    {
        public PrintJobHistoryView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + solbeto.Properties.Settings.Default.FontFamily);
        }

        /// <summary>
        /// Marking the feedback handled keeps the window from being dragged when a touch scroll
        /// hits the grid's end.
        /// </summary>
        private void DataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
