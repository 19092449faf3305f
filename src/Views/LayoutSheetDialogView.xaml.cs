/*
 * Saves the layout sheets when the hosting window closes. Loaded subscribes to the parent window's
 * Closing event, while Unloaded removes the subscription and drops the reference. On closing, the
 * view model's LayoutSheets are copied into the shared Utility instance.
 */
using solbeto.Helper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using solbeto.ViewModels;


namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for LayoutSheetDialogView.xaml
    /// </summary>
    public partial class LayoutSheetDialogView : UserControl
    {
        private Window _parentWindow;

        public LayoutSheetDialogView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

            // Register event handlers
            this.Loaded += LayoutSheetDialogView_Loaded;
            this.Unloaded += LayoutSheetDialogView_Unloaded;
        }

        private void LayoutSheetDialogView_Loaded(object sender, RoutedEventArgs e)
        {
            // Get reference to parent window
            _parentWindow = Window.GetWindow(this);
            // Window.GetWindow returns null when the control is not in a window; in that case no
            // handler is attached and nothing is saved on close.
            if (_parentWindow != null)
            {
                _parentWindow.Closing += ParentWindow_Closing;
            }
        }

        private void LayoutSheetDialogView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unregister event handler
            if (_parentWindow != null)
            {
                _parentWindow.Closing -= ParentWindow_Closing;
                _parentWindow = null;
            }
        }

        private void ParentWindow_Closing(object sender, CancelEventArgs e)
        {
            // Try to update utility through ViewModel
            if (this.DataContext is LayoutSheetDialogViewModel viewModel)
            {
                // First, update utility with current data
                solbeto.Helper.Utility.Instance.TableLayoutSheets = viewModel.LayoutSheets.ToList();
            }

        }
    }
}
