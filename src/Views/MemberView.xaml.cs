/*
 * Runs the member dialog's user control. On load it finds the host window, places it, opens the
 * member drop-down and passes several controls to MemberViewModel. A window-level PreviewKeyDown
 * handler tries F2/F5 shortcuts first, then drop-down navigation keys, and passes all other keys
 * to the view model. In non-kiosk mode the window is centered on the main window's screen and
 * re-centered when its height changes. In kiosk mode AdjustPositionDialogView sets the position
 * from a fixed height chosen by each button. Input handlers keep number fields digit-only and
 * format one field into dash-separated groups.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.ViewModels;
using WpfScreenHelper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for MemberView.xaml
    /// </summary>
    public partial class MemberView : UserControl
    {
        public Window window { get; set; }
        /// <summary>
        /// Subtracted from both the left and top positions that AdjustPositionDialogView computes.
        /// </summary>
        public int BORDER_WIDTH = 3;
        /// <summary>
        /// Heights passed to AdjustPositionDialogView by the button handlers below; the dialog's
        /// own height is not used for these placements.
        /// </summary>
        public double SEARCH_HEIGHT = 300;
        public double ADD_MEMBER_HEIGHT = 330;
        public double SETTINGS_HEIGHT = 350;
        public double HELP_POPUP_HEIGHT = 350;
        /// <summary>
        /// Set only in non-kiosk mode; once true, AdjustPositionDialogView returns without moving
        /// the window.
        /// </summary>
        private bool _isFittedToScreen = false;
        /// <summary>
        /// NaN until CenterWindowOnMainWindowScreen first runs; OnDialogSizeChanged reads NaN as
        /// "never centered" and re-centers.
        /// </summary>
        private double _centeredLeft = double.NaN;
        private double _centeredTop = double.NaN;
        /// <summary>
        /// Number of rows PageUp/PageDown move the drop-down highlight.
        /// </summary>
        private const int MEMBER_SEARCH_PAGE_STEP = 10;
        public MemberView()
        {
            InitializeComponent();
            // Loads the font from the assembly's pack resources; the family name comes from user
            // settings and is appended after the "./Fonts/#" prefix.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MemberViewModel viewModel)
            {
                // The window must be known before centering, the size subscription and key hook
                // below, which all skip a null window.
                window = Window.GetWindow((UserControl)sender);
                if (!viewModel.isKioskMode)
                {
                    _isFittedToScreen = true;
                    CenterWindowOnMainWindowScreen();
                    if (window != null)
                    {
                        // Removing the handler before adding it keeps a repeated Loaded event from
                        // attaching it twice.
                        window.SizeChanged -= OnDialogSizeChanged;
                        window.SizeChanged += OnDialogSizeChanged;
                    }
                }
                // In non-kiosk mode this returns at once because _isFittedToScreen was just set,
                // so only kiosk mode is placed by height here.
                AdjustPositionDialogView(ActualHeight);
                if (!viewModel.isKioskMode)
                {
                    try
                    {
                        memberComboBox.IsDropDownOpen = true;
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Programmatic drop-down toggling can throw
                    }
                    // The combo box's editable text part is taken from its template; the view
                    // model keeps it so it can focus the search box later.
                    var memberComboBoxTextBox = (TextBox)memberComboBox.Template.FindName("PART_EditableTextBox", memberComboBox);
                    if (memberComboBoxTextBox != null)
                    {
                        memberComboBoxTextBox.Focusable = true;
                        memberComboBoxTextBox.Focus();
                        memberComboBoxTextBox.CaretIndex = 0;
                        viewModel.MemberTextBox = memberComboBoxTextBox;
                    }
                }
                // Keyboard focus ends on ConfirmButton in both modes, after the non-kiosk branch
                // above.
                Keyboard.Focus(ConfirmButton);
                viewModel.ConfirmButton = ConfirmButton;
                viewModel.HiddenButton = HiddenButton;
                viewModel.MemberComboBox = memberComboBox;
                if (window != null)
                {
                    window.PreviewKeyDown += Window_PreviewKeyDown;
                }
            }
        }

        /// <summary>
        /// Steps run in order and stop at the first that handles the key. Shortcuts win over
        /// drop-down navigation, and anything left goes to KeyDownEventHandler.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(DataContext is MemberViewModel viewModel)) return;

            if (TryHandleMemberSearchShortcut(viewModel, e)) return;
            if (TryHandleMemberSearchKey(viewModel, e)) return;

            viewModel.KeyDownEventHandler(e);
        }

        private bool TryHandleMemberSearchShortcut(MemberViewModel viewModel, KeyEventArgs e)
        {
            // Returning false in kiosk mode passes the key on to the view model's own handler.
            if (viewModel.isKioskMode) return false;
            // Ignoring auto-repeat makes a held F2 or F5 act once.
            if (e.IsRepeat) return false;

            // F2 works from any tab because it switches to tab 0 itself; F5 below only works while
            // tab 0 is shown.
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                FocusMemberSearchBox(viewModel);
                return true;
            }

            if (viewModel.SelectedTabIndex != 0) return false;

            if (e.Key == Key.F5)
            {
                e.Handled = true;
                viewModel.RefreshMemberListCommand.Execute();
                return true;
            }

            return false;
        }

        private void FocusMemberSearchBox(MemberViewModel viewModel)
        {
            viewModel.SelectedTabIndex = 0;
            // The tab's visual tree may not be there yet right after switching;
            // wait until it is loaded, then put the caret in the editable search box.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Applying the template first makes sure PART_EditableTextBox can be found even if
                // the tab content was only just created.
                memberComboBox.ApplyTemplate();
                if (memberComboBox.Template?.FindName("PART_EditableTextBox", memberComboBox) is TextBox searchTextBox)
                {
                    viewModel.MemberTextBox = searchTextBox;
                }
                viewModel.FocusSearchBox();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Acts only outside kiosk mode, on tab 0, with the member drop-down open; otherwise every
        /// key falls through. A true return means the key was consumed.
        /// </summary>
        private bool TryHandleMemberSearchKey(MemberViewModel viewModel, KeyEventArgs e)
        {
            if (viewModel.isKioskMode) return false;
            if (viewModel.SelectedTabIndex != 0) return false;
            if (!memberComboBox.IsDropDownOpen) return false;

            switch (e.Key)
            {
                case Key.Down:
                    viewModel.MoveHighlight(1);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    e.Handled = true;
                    return true;
                case Key.Up:
                    viewModel.MoveHighlight(-1);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    e.Handled = true;
                    return true;
                case Key.PageDown:
                    // PageUp/PageDown are consumed even with no highlighted row, so the drop-down
                    // never receives them.
                    e.Handled = true;
                    if (!viewModel.HasMemberHighlight) return true;
                    viewModel.MoveHighlight(MEMBER_SEARCH_PAGE_STEP);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    return true;
                case Key.PageUp:
                    e.Handled = true;
                    if (!viewModel.HasMemberHighlight) return true;
                    viewModel.MoveHighlight(-MEMBER_SEARCH_PAGE_STEP);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    return true;
                case Key.Home:
                    // With no highlighted row, Home/End go to the search box
                    // start/end instead of jumping the highlight to an edge row.
                    e.Handled = true;
                    if (!viewModel.HasMemberHighlight)
                    {
                        MoveMemberSearchCaret(toStart: true);
                        return true;
                    }
                    viewModel.MoveHighlightToEdge(toLast: false);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    return true;
                case Key.End:
                    e.Handled = true;
                    if (!viewModel.HasMemberHighlight)
                    {
                        MoveMemberSearchCaret(toStart: false);
                        return true;
                    }
                    viewModel.MoveHighlightToEdge(toLast: true);
                    ScrollMemberHighlightIntoView(viewModel.HighlightedMemberIndex);
                    return true;
                case Key.Enter:
                    // A held Enter would otherwise commit once per key-repeat.
                    if (e.IsRepeat)
                    {
                        e.Handled = true;
                        return true;
                    }
                    // When the view model has nothing to commit, the key is left unhandled and
                    // reaches KeyDownEventHandler.
                    if (!viewModel.TryCommitHighlightedMember()) return false;
                    e.Handled = true;
                    return true;
                case Key.Escape:
                    // Escape is consumed only when there was search text to clear. With an empty
                    // box it falls through, for example to the view model's own Escape handling.
                    if (!viewModel.ClearSearchTextIfAny()) return false;
                    e.Handled = true;
                    return true;
            }

            return false;
        }

        private void MoveMemberSearchCaret(bool toStart)
        {
            // Does nothing if the template part is missing. The caret goes to 0 or to Text.Length,
            // for example 5 for "Smith".
            if (memberComboBox.Template?.FindName("PART_EditableTextBox", memberComboBox) is not TextBox tb) return;
            tb.CaretIndex = toStart ? 0 : tb.Text.Length;
        }

        /// <summary>
        /// Negative indexes are ignored. Scrolling is deferred to Background priority, so the index
        /// is checked again against the current item count when the callback runs.
        /// </summary>
        private void ScrollMemberHighlightIntoView(int index)
        {
            if (index < 0) return;
            memberComboBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (index >= memberComboBox.Items.Count) return;
                var panel = FindMemberDropDownPanel();
                if (panel == null) return;
                try
                {
                    // BringIndexIntoViewPublic lets the virtualizing panel realize and scroll to a
                    // row that may not have a container yet.
                    panel.BringIndexIntoViewPublic(index);
                }
                catch (Exception)
                {
                    // Failures are harmless; the next key press will retry.
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns null when the popup part or its child is absent, for example before the template
        /// exists.
        /// </summary>
        private VirtualizingStackPanel FindMemberDropDownPanel()
        {
            if (!(memberComboBox.Template.FindName("PART_Popup", memberComboBox) is Popup popup)) return null;
            if (popup.Child == null) return null;
            return FindVisualChild<VirtualizingStackPanel>(popup.Child);
        }

        /// <summary>
        /// Depth-first search in child order: the element itself is returned if it matches,
        /// otherwise the first match found in any subtree, or null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject element)
            where T : DependencyObject
        {
            if (element is T match) return match;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Marks the input handled, so it is blocked, when the typed text contains any
            // character other than 0-9. "7" passes and "7a" is rejected.
            Regex _regex = new Regex("[^0-9]+");
            e.Handled = _regex.IsMatch(e.Text);
        }

        private void TaxIdTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no Unicode text, such as images or files, are cancelled outright.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.CancelCommand();
                return;
            }

            string paste = e.DataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
            // Keeps only ASCII digits: "12 34-56" becomes "123456". Text with no digits cancels
            // the paste. Otherwise the data object is replaced, so only the digits are inserted.
            string digits = new string(paste.Where(c => c >= '0' && c <= '9').ToArray());
            if (digits.Length == 0)
            {
                e.CancelCommand();
                return;
            }

            e.DataObject = new DataObject(DataFormats.UnicodeText, digits);
        }

        private void ComboBox_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // Do nothing to prevent the ScrollViewer from scrolling
            e.Handled = true;
        }

        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MemberViewModel viewModel)
            {
                // Clicking the text box switches the view model's tag display on.
                viewModel.isShowMemberTags = true;
            }
        }

        private void MemberInfoButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled first, so the button's own click processing never runs.
            // The command receives the clicked element's DataContext, its row item.
            e.Handled = true;
            if (DataContext is not MemberViewModel viewModel) return;
            if (sender is not FrameworkElement element) return;
            viewModel.ShowMemberDetailCommand.Execute(element.DataContext);
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Swallowing boundary feedback stops touch panning past a scroll edge from shifting
            // the whole window.
            e.Handled = true;
        }

        /// <summary>
        /// Nothing awaits this async void handler. About 300 ms after the press it moves keyboard
        /// focus back to ConfirmButton.
        /// </summary>
        private async void SearchMemberButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            await Task.Delay(300);
            Keyboard.Focus(ConfirmButton);
        }

        private void SearchMemberButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MemberViewModel viewModel)
            {
                // An ID-card result uses the taller add-member height (330); otherwise the search
                // height (300) is used.
                if (viewModel.IdCardInfo != null)
                {
                    AdjustPositionDialogView(ADD_MEMBER_HEIGHT);
                }
                else
                {
                    AdjustPositionDialogView(SEARCH_HEIGHT);
                }
            }
            
        }

        private async void AddMemberButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(ADD_MEMBER_HEIGHT);

            if (DataContext is MemberViewModel viewModel && viewModel.allowRegisterMemberOnlyPhone)
            {
                // The short delay gives the phone field time to become available before it is
                // focused. This happens only when phone-only registration is allowed.
                await Task.Delay(100);
                QuickRegisterPhoneTextBox.Focus();
            }
        }

        private void SettingsMemberButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(SETTINGS_HEIGHT);
        }

        /// <summary>
        /// Reacts only to height changes. If the window is more than 2 px from where it was last
        /// centered, the user has moved it and it stays put. For example, a centered top of 200 now
        /// at 203 means no re-centering.
        /// </summary>
        private void OnDialogSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged && window != null)
            {
                bool userMovedWindow = !double.IsNaN(_centeredTop)
                                       && (Math.Abs(window.Top - _centeredTop) > 2
                                           || Math.Abs(window.Left - _centeredLeft) > 2);
                if (userMovedWindow) return;

                CenterWindowOnMainWindowScreen();
                // After re-centering, an open drop-down would stay at its old screen position, so
                // it is nudged to recompute.
                RepositionMemberDropDown();
            }
        }

        // Nudging the horizontal offset makes the open drop-down popup
        // recompute its position after the dialog has been resized.
        private void RepositionMemberDropDown()
        {
            var popup = memberComboBox.Template?.FindName("PART_Popup", memberComboBox) as Popup;
            if (popup == null || !popup.IsOpen) return;
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 1;
            popup.HorizontalOffset = offset;
        }

        private void CenterWindowOnMainWindowScreen()
        {
            if (window == null) return;

            // Uses the main window's screen only if that window exists, is not this dialog, and is
            // loaded and visible; otherwise the primary screen is used.
            var mainWindow = Application.Current?.MainWindow;
            var targetScreen = mainWindow != null
                               && !ReferenceEquals(mainWindow, window)
                               && mainWindow.IsLoaded
                               && mainWindow.IsVisible
                               ? Screen.FromWindow(mainWindow)
                               : Screen.PrimaryScreen;
            var workingArea = targetScreen.WpfWorkingArea;

            // Centers within the working area using the current actual size. For example, left 0,
            // width 1920 and a window width of 800 give Left 560. The result is recorded for the
            // moved-window check.
            window.Left = workingArea.Left + (workingArea.Width - window.ActualWidth) / 2;
            window.Top = workingArea.Top + (workingArea.Height - window.ActualHeight) / 2;
            _centeredLeft = window.Left;
            _centeredTop = window.Top;
        }

        private void AdjustPositionDialogView(double actualHeight)
        {
            // Always uses the primary screen. Its working-area width and height are halved, and
            // the supplied height stands in for the dialog's height.
            var primaryScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();

            if (_isFittedToScreen) return;

            if (primaryScreen != null && window != null)
            {
                double centerX = primaryScreen.WpfWorkingArea.Width / 2;
                double centerY = primaryScreen.WpfWorkingArea.Height / 2;
                double halfDialogWidth = window.ActualWidth / 2;
                double halfDialogHeight = actualHeight / 2;

                // Example: a 1920x1040 working area, a width of 600 and a height of 300 give Left
                // 960-300-3=657 and Top 520-150-3=367.
                double desiredLeft = centerX - halfDialogWidth - BORDER_WIDTH;
                double desiredTop = centerY - halfDialogHeight - BORDER_WIDTH;

                window.Left = desiredLeft;
                window.Top = desiredTop;
            }
        }

        private void memberComboBox_TextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Typing reopens the list; the caret then moves to the end so the next character
                // appends.
                memberComboBox.IsDropDownOpen = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Programmatic drop-down toggling can throw
            }
            TextBox memberComboBoxTextBox = (TextBox)memberComboBox.Template.FindName("PART_EditableTextBox", memberComboBox);
            memberComboBoxTextBox.CaretIndex = memberComboBoxTextBox.Text.Length;
        }

        private void HiddenButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(ADD_MEMBER_HEIGHT);
        }

        private void IdCardButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustPositionDialogView(HELP_POPUP_HEIGHT);
        }

        private void memberComboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                // Focusing any of these three combo boxes opens its list at once.
                memberComboBox.IsDropDownOpen = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Programmatic drop-down toggling can throw
            }
        }

        private void vatTypeComboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                vatTypeComboBox.IsDropDownOpen = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Programmatic drop-down toggling can throw
            }
        }

        private void MemberTagsListView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            try
            {
                MemberTagsListView.IsDropDownOpen = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Programmatic drop-down toggling can throw
            }
        }

        private void memberComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // Focus moves to the grid so it does not stay in the closed combo box.
            MemberViewGrid.Focus();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Strips all non-digits, then groups them 3-3-rest: "1234567890" becomes
            // "123-456-7890", "12345" becomes "123-45", and "123" stays unchanged.
            var textBox = sender as TextBox;

            // Allow only numeric input
            string numericInput = new string(textBox.Text.Where(char.IsDigit).ToArray());

            // Format the input with dashes
            if (numericInput.Length > 3 && numericInput.Length <= 6)
            {
                textBox.Text = $"{numericInput.Substring(0, 3)}-{numericInput.Substring(3)}";
            }
            else if (numericInput.Length > 6)
            {
                textBox.Text = $"{numericInput.Substring(0, 3)}-{numericInput.Substring(3, 3)}-{numericInput.Substring(6)}";
            }
            else
            {
                // Setting Text raises TextChanged again; the nested call sees the same digits and
                // produces the same string, so the text settles.
                textBox.Text = numericInput; // Handle partial input
            }

            // Move the caret to the end of the text
            textBox.CaretIndex = textBox.Text.Length;
        }

    }
}
