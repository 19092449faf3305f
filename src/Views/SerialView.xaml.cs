/*
 * Code-behind for a view that applies the font from settings and opens its combo box's drop-down
 * whenever it gains keyboard focus.
 */
using System;
using OpenCvSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbeto.ViewModels;
using System.ComponentModel;

namespace solbeto.Views
{
    public partial class SerialView : UserControl
    {
        public SerialView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");;
        }

        private void SerialDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops the window from bouncing when a touch pan reaches
            // the grid's scroll limit.
            e.Handled = true;
        }

        private void SerialComboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // Any Win32Exception thrown while opening the drop-down is swallowed, so gaining
                // focus never fails.
                SerialComboBox.IsDropDownOpen = true;
            }
            catch (Win32Exception)
            {
                // Intentionally left empty.
            }
        }
        private void SerialComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Moving focus off the combo box lets the next focus into it raise
            // PreviewGotKeyboardFocus again and reopen the list.
            SerialViewGrid.Focus();
        }
    }
}
