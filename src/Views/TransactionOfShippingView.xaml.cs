/*
 * Shipping transaction view that uses the settings-chosen embedded font.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class TransactionOfShippingView : UserControl
    {
        public TransactionOfShippingView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        /// <summary>
        /// Marking boundary feedback as handled stops the window from shifting when a touch pan
        /// hits the grid's scroll limit.
        /// </summary>
        private void TransactionDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
