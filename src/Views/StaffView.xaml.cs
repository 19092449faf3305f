/*
 * Code-behind for a staff selection dialog built around an editable combo box. On load it opens
 * the drop-down, focuses the combo box's inner text box, passes the confirm button to the
 * StaffViewModel, and centres the hosting window on the primary screen using the control's
 * rendered height. The search button re-centres the window for a fixed smaller height. Key presses
 * go to the view model, and typing into or focusing the combo box reopens its list.
 */
using solbeto.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfScreenHelper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for StaffView.xaml
    /// </summary>
    public partial class StaffView : UserControl
    {
        /// <summary>
        /// These are heights in device-independent pixels used to centre the window for a dialog
        /// state. BORDER_WIDTH is subtracted from both Left and Top.
        /// </summary>
        public int BORDER_WIDTH = 3;
        public double SEARCH_HEIGHT = 213;
        public double ADD_STAFF_HEIGHT = 513;
        public double SETTINGS_HEIGHT = 358;
        public StaffView()
        {
            InitializeComponent();

            // The setting must name a font family embedded under ./Fonts in the OBLAREX assembly,
            // because the family is resolved against that pack URI.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void StaffView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.DataContext is StaffViewModel)
            {
                var viewModel = this.DataContext as StaffViewModel;
                if (viewModel == null) return;

                // Every preview key press reaching this control is passed, with its event args, to
                // the view model.
                viewModel.KeyDownEventHandler(e);
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any character outside 0-9 rejects the typed text, so minus signs and decimal points
            // are also blocked.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Handling the request stops an enclosing ScrollViewer from scrolling to the combo box
        /// when it gets focus.
        /// </summary>
        private void ComboBox_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// This is assigned only on load, when the DataContext is a StaffViewModel and a primary
        /// screen exists. AdjustPositionDialogView moves this window, so it must already be set
        /// before the search button is clicked.
        /// </summary>
        public Window window { get; set; }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A Win32Exception from opening the drop-down is ignored, so the rest of loading still
            // runs.
            try
            {
                staffComboBox.IsDropDownOpen = true;
            }
            catch (Win32Exception)
            {
            }

            // PART_EditableTextBox is the named inner text box of an editable ComboBox template.
            // The cast assumes the applied template contains it.
            var textBox = (TextBox)staffComboBox.Template.FindName("PART_EditableTextBox", staffComboBox);
            textBox.Focusable = true;
            textBox.Focus();

            textBox.CaretIndex = 0;

            Keyboard.Focus(ConfirmButton);

            if (this.DataContext is StaffViewModel)
            {
                var viewModel = this.DataContext as StaffViewModel;
                if (viewModel == null) return;
                viewModel.ConfirmButton = ConfirmButton;

                Screen? primaryScreen = Screen.AllScreens
                  .Where(screen => screen.Primary)
                  .FirstOrDefault();

                if (primaryScreen != null)
                {
                    window = Window.GetWindow((UserControl)sender);
                    AdjustPositionDialogView(this.ActualHeight);
                }
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private async void SearchStaffButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The handler runs on mouse-down, so waiting 300 ms lets the press on the search
            // button complete before focus returns to the confirm button. The await resumes on the
            // UI thread, where setting focus is allowed.
            await Task.Delay(300);
            Keyboard.Focus(ConfirmButton);
        }

        private void SearchStaffButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(SEARCH_HEIGHT);
        }

        /// <summary>
        /// The method centres the window on the primary working area and needs an explicit Width on
        /// this control. For example, with a 1920x1040 area, a Width of 600 and a height of 213,
        /// Left = 960 - 300 - 3 = 657 and Top = 520 - 106.5 - 3 = 410.5.
        /// </summary>
        private void AdjustPositionDialogView(Double actualHeight)
        {
            Screen? primaryScreen = Screen.AllScreens
                 .Where(screen => screen.Primary)
                 .FirstOrDefault();

            if (primaryScreen != null)
            {
                var screenWidth = primaryScreen.WpfWorkingArea.Width / 2;
                var dialogWidth = this.Width / 2;

                var screenHeight = primaryScreen.WpfWorkingArea.Height / 2;
                var dialogHeight = actualHeight / 2;

                window.Left = screenWidth - dialogWidth - BORDER_WIDTH;
                window.Top = screenHeight - dialogHeight - BORDER_WIDTH;
            }
        }

        private void staffComboBox_TextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                staffComboBox.IsDropDownOpen = true;
            }
            catch (Win32Exception)
            {
            }

            var textBox = (TextBox)staffComboBox.Template.FindName("PART_EditableTextBox", staffComboBox);
            // Putting the caret at the end makes further typed characters append to the text
            // instead of landing at the start.
            textBox.CaretIndex = textBox.Text.Length;
        }

        private void staffComboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                staffComboBox.IsDropDownOpen = true;
            }
            catch (Win32Exception)
            {
            }
        }

        private void staffComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Moving focus to the grid takes it out of the combo box. The next time focus returns,
            // PreviewGotKeyboardFocus fires again and reopens the list.
            StaffViewGrid.Focus();
        }
    }
}
