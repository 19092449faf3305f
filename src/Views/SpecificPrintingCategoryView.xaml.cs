using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class SpecificPrintingCategoryView : UserControl
    {
        public SpecificPrintingCategoryView()
        {
            InitializeComponent();
            // Font comes from the OBLAREX assembly's embedded fonts, with the family name taken
            // from user settings.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        /// <summary>
        /// Handled stops the window bouncing when touch scrolling hits the list's end.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
