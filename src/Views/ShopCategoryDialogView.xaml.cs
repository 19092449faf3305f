using solbeto.Helper;
using solbeto.ViewModels;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System;
using solbeto.Properties;

namespace solbeto.Views
{

    public partial class ShopCategoryDialogView : UserControl
    {
        public ShopCategoryDialogView()
        {
            InitializeComponent();
            // Loads the font family named in user settings from fonts embedded in the OBLAREX
            // assembly; "#Name" picks the family by name.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        /// <summary>
        /// Marks boundary feedback handled so touch panning past the end does not shift the whole
        /// window.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
