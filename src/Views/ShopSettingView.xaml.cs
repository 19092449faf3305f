/*
 * Code-behind for a shop settings panel. It loads a packaged font, filters typed input down to
 * digits, and lets the user step a product column width or height with buttons that keep repeating
 * while held. Pressing either button records the press time and starts that button's own
 * DispatcherTimer at _timerSpeed. Each tick calls PerformIncrease or PerformDecrease, and once
 * more than a second has passed, the tick switches the interval to _fastSpeed; mouse up or leave
 * stops the timer. A printer-speed ComboBox either writes a preset JSON string into
 * ShopSettingViewModel or calls its copy or reset methods, and Loaded builds a title from three
 * translated keys.
 */
using solbeto.Extensions;
using solbeto.Properties;
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopSettingView.xaml
    /// </summary>
    public partial class ShopSettingView : UserControl
    {
        private int _timerSpeed = 200;  // Initial speed for increasing/decreasing values
        private int _fastSpeed = 50;    // Fast speed after 1 second of holding button
        
        // Using System.Windows.Threading.DispatcherTimer for better WPF thread management
        private System.Windows.Threading.DispatcherTimer _increaseTimer;
        private System.Windows.Threading.DispatcherTimer _decreaseTimer;
        /// <summary>
        /// Shared by both timers and overwritten on every PreviewMouseDown, so the one-second
        /// switch to fast speed is always measured from the latest press.
        /// </summary>
        private DateTime _buttonPressedTime;

        public ShopSettingView()
        {
            // Named controls such as ColumnProductWidthTextBox are only assigned by
            // InitializeComponent, so the timers and handlers depend on it running first.
            InitializeComponent();
            
            // Loads the font from the Fonts folder in the OBLAREX assembly. The part after "#" is
            // the family name taken from settings.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"),
                "./Fonts/#" + Settings.Default.FontFamily);
                
            // Initialize timers in the constructor
            InitializeTimers();
        }
        
        /// <summary>
        /// Both timers run on the dispatcher thread, so their Tick handlers can read and write the
        /// TextBoxes directly. The timers only start on mouse down, not here.
        /// </summary>
        private void InitializeTimers()
        {
            // Use DispatcherTimer for more reliable UI thread execution
            _increaseTimer = new System.Windows.Threading.DispatcherTimer();
            _increaseTimer.Interval = TimeSpan.FromMilliseconds(_timerSpeed);
            _increaseTimer.Tick += IncreaseTimer_Tick;
            
            _decreaseTimer = new System.Windows.Threading.DispatcherTimer();
            _decreaseTimer.Interval = TimeSpan.FromMilliseconds(_timerSpeed);
            _decreaseTimer.Tick += DecreaseTimer_Tick;
        }
        
        /// <summary>
        /// Example while holding: ticks come every 200 ms until the first tick more than one second
        /// after the press, at about 1.2 s. From then on the interval is 50 ms, so roughly 20 steps
        /// per second.
        /// </summary>
        private void IncreaseTimer_Tick(object sender, EventArgs e)
        {
            // Check if one second has passed since button press
            if ((DateTime.Now - _buttonPressedTime).TotalSeconds > 1)
            {
                _increaseTimer.Interval = TimeSpan.FromMilliseconds(_fastSpeed);
            }
            
            // A step happens on every tick, including the one that changes the interval.
            PerformIncrease();
        }
        
        private void DecreaseTimer_Tick(object sender, EventArgs e)
        {
            // Check if one second has passed since button press
            if ((DateTime.Now - _buttonPressedTime).TotalSeconds > 1)
            {
                _decreaseTimer.Interval = TimeSpan.FromMilliseconds(_fastSpeed);
            }
            
            PerformDecrease();
        }

        /// <summary>
        /// Marking the input as handled cancels any typed text that contains a character other than
        /// 0–9, so only digits reach the box from the keyboard.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Handling this stops the window from bouncing when a touch pan reaches the end of the
        /// ScrollViewer.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedFont = (sender as ComboBox).SelectedItem as string;
            // Same pack URI scheme as the constructor, but it uses the selected item text as the
            // family name instead of the saved setting.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + selectedFont);
        }

        /// <summary>
        /// Steps whichever of the two size boxes has focus. The guard means a value already at 1000
        /// or above does not grow, so increments stop at 1000. Text that does not parse, such as an
        /// empty box, is left unchanged.
        /// </summary>
        private void PerformIncrease()
        {
            if (ColumnProductWidthTextBox.IsFocused)
            {
                if (int.TryParse(ColumnProductWidthTextBox.Text, out int width) && width < 1000)
                {
                    width++;
                    ColumnProductWidthTextBox.Text = width.ToString();
                }
            }
            else if (ColumnProductHeightTextBox.IsFocused)
            {
                if (int.TryParse(ColumnProductHeightTextBox.Text, out int height) && height < 1000)
                {
                    height++;
                    ColumnProductHeightTextBox.Text = height.ToString();
                }
            }
            else
            {
                // With neither box focused, focus moves to width and width is stepped, so the
                // following timer ticks take the IsFocused branch for width.
                ColumnProductWidthTextBox.Focus();
                if (int.TryParse(ColumnProductWidthTextBox.Text, out int width) && width < 1000)
                {
                    width++;
                    ColumnProductWidthTextBox.Text = width.ToString();
                }
            }
        }

        /// <summary>
        /// Mirror of PerformIncrease with a lower bound: only values above 1 are decremented, so
        /// the floor is 1. For example, 2 becomes 1, and 1 stays 1.
        /// </summary>
        private void PerformDecrease()
        {
            if (ColumnProductWidthTextBox.IsFocused)
            {
                if (int.TryParse(ColumnProductWidthTextBox.Text, out int width) && width > 1)
                {
                    width--;
                    ColumnProductWidthTextBox.Text = width.ToString();
                }
            }
            else if (ColumnProductHeightTextBox.IsFocused)
            {
                if (int.TryParse(ColumnProductHeightTextBox.Text, out int height) && height > 1)
                {
                    height--;
                    ColumnProductHeightTextBox.Text = height.ToString();
                }
            }
            else
            {
                ColumnProductWidthTextBox.Focus();
                if (int.TryParse(ColumnProductWidthTextBox.Text, out int width) && width > 1)
                {
                    width--;
                    ColumnProductWidthTextBox.Text = width.ToString();
                }
            }
        }

        /// <summary>
        /// The timer is started in PreviewMouseDown, so a press produces one step from Click plus
        /// any ticks that fire while the button is held past 200 ms.
        /// </summary>
        private void IncreaseColumnProductSizeTextBox_Click(object sender, RoutedEventArgs e)
        {
            PerformIncrease();
        }

        private void DecreaseColumnProductSizeTextBox_Click(object sender, RoutedEventArgs e)
        {
            PerformDecrease();
        }

        // Increase button events
        private void IncreaseColumnProductSizeTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _buttonPressedTime = DateTime.Now;
            // Resets the interval to the slow speed, because an earlier hold may have left it at
            // _fastSpeed.
            _increaseTimer.Interval = TimeSpan.FromMilliseconds(_timerSpeed);
            _increaseTimer.Start();
        }

        private void IncreaseColumnProductSizeTextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _increaseTimer.Stop();
        }

        /// <summary>
        /// Leaving the button while still holding stops repeating, because PreviewMouseUp would not
        /// reach this button if released elsewhere.
        /// </summary>
        private void IncreaseColumnProductSizeTextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            _increaseTimer.Stop();
        }

        // Decrease button events
        private void DecreaseColumnProductSizeTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _buttonPressedTime = DateTime.Now;
            _decreaseTimer.Interval = TimeSpan.FromMilliseconds(_timerSpeed);
            _decreaseTimer.Start();
        }

        private void DecreaseColumnProductSizeTextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _decreaseTimer.Stop();
        }

        private void DecreaseColumnProductSizeTextBox_MouseLeave(object sender, MouseEventArgs e)
        {
            _decreaseTimer.Stop();
        }

        private void TechnicalPrinterSpeedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens unless the DataContext is a ShopSettingViewModel.
            if (this.DataContext is ShopSettingViewModel viewModel)
            {
                if (TechnicalPrinterSpeedComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    var selectedTag = selectedItem.Tag.ToString();
                    // Each item's Tag must hold an integer string; int.Parse throws on anything
                    // else. Values 0–4 select a preset or command, and any other number does
                    // nothing.
                    int speedSetting = int.Parse(selectedTag);
                    
                    // Update the debounce settings based on selection
                    if (speedSetting == 0) // Slower
                    {
                        viewModel.TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
                    }
                    else if (speedSetting == 1) // Faster
                    {
                        viewModel.TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":true,\"initialDelay\":0,\"mediumDelay\":0,\"microDelay\":0,\"debounce\":0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
                    }
                    else if (speedSetting == 2) // Custom
                    {
                        viewModel.TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":true,\"initialDelay\":0,\"mediumDelay\":0,\"microDelay\":0,\"debounce\":0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
                    }
                    else if (speedSetting == 3) // Copy to Clipboard
                    {
                        // Tags 3 and 4 call viewModel methods instead of assigning a preset
                        // string.
                        viewModel.CopyTechnicalConfigurationToClipboard();
                    }
                    else if (speedSetting == 4) // Reset
                    {
                        viewModel.ResetTechnicalConfiguration();
                    }
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The three translated strings are joined with no separator between them, and this
            // runs each time the control is loaded.
            QueueSettingTitle.Text = "SalesDisplayQueueInRecipt".Translate() +
                                     "SalesUseQueueNumberFromHeldListKitchenSlip".Translate() +
                                     "QueueReceiptPrefix".Translate();
        }
    }
}
