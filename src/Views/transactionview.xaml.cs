/*
 * Transaction view code-behind that handles keyboard shortcuts through its host window. While
 * loaded it listens to that window's PreviewKeyDown: Escape closes the window, and Y with no
 * modifiers runs the view model's sync-all command. Unloading detaches the listener. The column
 * chooser popup is reopened by one button and closed by another.
 */
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for TransactionView.xaml
    /// </summary>
    public partial class TransactionView : UserControl
    {
        /// <summary>
        /// Set on Loaded and cleared on Unloaded, so handler removal always targets the window the
        /// handler was added to.
        /// </summary>
        private Window _hostWindow;
        public TransactionView()
        {
            InitializeComponent();

            // Set default font family for the entire view
            this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not inside a window, and then no
            // shortcuts are attached.
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown += OnHostWindowPreviewKeyDown;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                // Detaching stops the window from calling back into this view after it has been
                // unloaded.
                _hostWindow.PreviewKeyDown -= OnHostWindowPreviewKeyDown;
                _hostWindow = null;
            }
        }

        private void OnHostWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the host window and is marked handled, so the key goes no further.
            if (e.Key == Key.Escape)
            {
                _hostWindow?.Close();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.None)
            {
                // A Y typed into any text box is left alone so that it reaches the text as normal
                // input.
                if (Keyboard.FocusedElement is TextBoxBase)
                {
                    return;
                }

                // The key is marked handled only when the command exists and CanExecute returns
                // true; otherwise Y passes through unchanged.
                if (DataContext is TransactionViewModel viewModel &&
                    viewModel.SyncTransactionAllCommand != null &&
                    viewModel.SyncTransactionAllCommand.CanExecute())
                {
                    viewModel.SyncTransactionAllCommand.Execute();
                    e.Handled = true;
                }
            }
        }

        private void TransactionDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling this event stops the window from bouncing when touch scrolling in the grid
            // reaches its end.
            e.Handled = true;
        }


        private void ChooseColumnHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing before opening makes the button reopen the popup even when it is already
                // open; any Win32Exception is caught and ignored.
                ChooseColumnHeaderPopup.IsOpen = false;
                ChooseColumnHeaderPopup.IsOpen = true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {

            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ChooseColumnHeaderPopup.IsOpen = false;
        }
    }
}
