/*
 * Time-stamping view with the settings-chosen embedded font and a toolbar whose overflow area and
 * inner margin are stripped once it loads.
 */
using solbeto.Helper;
using solbeto.ViewModels;
using System.Windows.Controls;
using System;
using solbeto.Properties;
using System.Windows;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class TimeStampingView : UserControl
    {
        public TimeStampingView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            var toolBar = sender as ToolBar;
            // Template parts can only be found after the template is applied, hence Loaded, and
            // either part may be absent, so each lookup is null-checked.
            var overflowGrid = toolBar.Template.FindName("OverflowGrid", toolBar) as FrameworkElement;
            if (overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = toolBar.Template.FindName("MainPanelBorder", toolBar) as FrameworkElement;
            if (mainPanelBorder != null)
            {
                mainPanelBorder.Margin = new Thickness(0.0);
            }
        }
    }
}
