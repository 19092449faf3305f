/*
 * Wires a WPF restaurant table view to a RestaurantViewModel, turning raw mouse input into calls
 * on that view model. On load it sizes the host window from the primary screen, sizes the detail
 * popup from settings and subscribes to table-position changes; closing the window removes that
 * subscription. Clicking a table first runs the selection command and then reads ActionType to
 * decide whether to open the popup. Press-and-hold buttons use DispatcherTimers to tell short
 * presses from long ones, and the cell-size buttons repeat while held. In designer edit mode,
 * tables and decorators are dragged and resized under mouse capture and saved to the view model on
 * release.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.ViewModels;
using WpfScreenHelper;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for RestaurantView.xaml
    /// </summary>
    public partial class RestaurantView : UserControl
    {
        /// <summary>
        /// Timer for the QR code button, created anew on every press; its Tick marks the press as
        /// long and runs the long-press action.
        /// </summary>
        private DispatcherTimer longPressTimer;
        /// <summary>
        /// Set only by the QR timer's Tick and read on mouse up to choose between the short-press
        /// action and nothing; cleared at the start of every press.
        /// </summary>
        private bool isLongPressTriggered = false;

        public RestaurantView()
        {
            InitializeComponent();
            // The font comes from a pack URI rooted at the assembly's component folder; the
            // relative part "./Fonts/#" plus the family name from settings makes WPF search the
            // embedded Fonts folder for that family.
            FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/OBLAREX;component"),
                @"./Fonts/#" + Properties.Settings.Default.FontFamily);
        }


        /// <summary>
        /// Table button click. The button's Tag must hold a boxed int table number, because it is
        /// unboxed with (int) for the lookup. The popup is anchored to this button, the matching
        /// PauseSale goes to SelectedPauseSaleCommand, and the popup opens only if the command
        /// leaves ActionType at FoundPauseSale and the amount and mode checks pass.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }

                Button button = sender as Button;
                // The popup is anchored before any decision is made, so if it opens below it
                // appears beside this button rather than beside the previous target.
                PauseSaleDetailPopup.PlacementTarget = button;

                // Takes the first entry whose table_no equals the Tag; with tables 3, 5, 5 in the
                // list and Tag 5, the first 5 is used, and with no match the command receives
                // null.
                PauseSale pauseSale = vm.PauseSaleList
                    .Where(item => item.table_no == (int)button.Tag)
                    .FirstOrDefault();
                // As in HandleTableClick, the command runs before ActionType is read.
                vm.SelectedPauseSaleCommand.Execute(pauseSale);
                ActionPauseSaleType action = vm.ActionType;


                // Only FoundPauseSale can open the popup; every other action value falls to
                // default and leaves the popup as it is.
                switch (action)
                {
                    case ActionPauseSaleType.FoundPauseSale:
                        // Needs a positive amount or customer_amount: amount 0 with
                        // customer_amount 2 opens the popup, while both at 0 keeps it shut.
                        if (pauseSale.amount > 0 || pauseSale.customer_amount > 0)
                        {
                            // At least one of the three mode checks on the view model must return
                            // true as well.
                            if (vm.isOBLAREXParentMode() || vm.isPrivateParentMode() || vm.isEnableNormalMode())
                            {
                                try
                                {
                                    // Setting IsOpen to true while it is already true does
                                    // nothing, so closing first makes a popup already open for
                                    // another table reopen at the new placement target.
                                    this.PauseSaleDetailPopup.IsOpen = false;
                                    this.PauseSaleDetailPopup.IsOpen = true;
                                    // isOpenPopup is set only after the popup opens without a
                                    // Win32Exception; when the exception is caught the flag keeps
                                    // its old value.
                                    vm.isOpenPopup = true;
                                }
                                catch (System.ComponentModel.Win32Exception)
                                {
                                    // Do nothing
                                }
                            }

                        }
                        break;
                    default:
                        // Do nothing
                        break;
                }
            }
        }

        /// <summary>
        /// Host window, found on load only when a primary screen is reported; LoadWindowSizeConfig,
        /// CenterWindow and ExpandButton_Click all work on it.
        /// </summary>
        public Window window {  get; set; }
        /// <summary>
        /// Runs only when the DataContext is a RestaurantViewModel. Window width goes in tiers by
        /// primary-screen width: up to 1024 gives 1000, up to 1366 gives 1280, wider gives the
        /// default 1400; a 1280-wide screen, for example, gets a 1280-wide window.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is RestaurantViewModel)
            {
                // Uses the primary screen, not the one the window is on; WpfBounds and
                // WpfWorkingArea are already in WPF device-independent units.
                var primaryScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();
                if (primaryScreen != null)
                {
                    window = Window.GetWindow((UserControl)sender);
                    window.Width = 1400;
                    // Height is capped by the working area, which leaves out the taskbar, while
                    // the width tiers use the full screen bounds.
                    window.MaxHeight = primaryScreen.WpfWorkingArea.Height;

                    if (primaryScreen.WpfBounds.Width <= 1024)
                    {
                        window.Width = 1000;
                    }
                    else if (primaryScreen.WpfBounds.Width <= 1366)
                    {
                        window.Width = 1280;
                    }
                    // Pairs with Window_Closing, which removes the TablePositionChanged handler
                    // subscribed at the end of this method.
                    window.Closing += Window_Closing; // Register window closing event
                }

                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }

                // LoadWindowSizeConfig is async void and is not awaited, so the popup sizing below
                // finishes before the window state is applied about 200 ms later.
                LoadWindowSizeConfig(vm);

                // Hands the popup to the view model so it can reach the same Popup instance.
                vm.PauseSaleDetailPopup = this.PauseSaleDetailPopup;
                // Popup size starts at 450 by 350. Each of the two width flags adds 80, a buffet
                // time limit adds 80 to the height, and payBeforeTableSelection takes away 70;
                // with both width flags, a time limit and pay-before set, the popup is 610 by 360.
                this.PauseSaleDetailPopup.Width = 450;
                // Both conditions are needed: the QR code type must be the string "Dynamic" and
                // the MQTT setting must be enabled.
                if (vm.EMenuQRCodeType == "Dynamic" && vm.SolveNorettings.isEnableMQTTPOSPOS)
                {
                    this.PauseSaleDetailPopup.Width += 80;
                }

                if (vm.SolveNorettings.isShowResetAlertStatusButton)
                {
                    this.PauseSaleDetailPopup.Width += 80;
                }

                this.PauseSaleDetailPopup.Height = 350;

                // Any one of three sources turns on the extra height: a positive default buffet
                // time limit, dynamic buffet time, or the shared Utility flag for tables with a
                // time limit.
                if(vm.SolveNorettings.DefaultBuffetTimeLimit > 0 || vm.SolveNorettings.allowDynamicBuffetTime || Utility.Instance.foundTableHasTimeLimit)
                {
                    this.PauseSaleDetailPopup.Height += 80;
                }

                if(vm.SolveNorettings.payBeforeTableSelection)
                {
                    this.PauseSaleDetailPopup.Height -= 70;
                }
                // Subscribed on every Loaded that reaches this point; Window_Closing is the only
                // place the handler is removed.
                vm.TablePositionChanged += OnTablePositionChanged;
            }
        }

        /// <summary>
        /// Applies the stored fullscreen flag after a short delay: true maximizes the window and
        /// shows the restore icon, while false, or a null settings object or ExtraSettingsObj read
        /// through ?. and ?? false, gives a normal window with the maximize icon.
        /// </summary>
        private async void LoadWindowSizeConfig(RestaurantViewModel viewModel)
        {
            // The await resumes on the UI thread, so the WindowState and icon changes after it run
            // on the dispatcher about 200 ms after Loaded.
            await System.Threading.Tasks.Task.Delay(200);

            if (viewModel.SolveNorettings?.ExtraSettingsObj?.isShowRestViewFullscreen ?? false)
            {
                window.WindowState = WindowState.Maximized;
                ExpandButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowRestore;
            }
            else
            {
                window.WindowState = WindowState.Normal;
                ExpandButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowMaximize;
            }
        }

        /// <summary>
        /// Centers the window in the working area of whichever screen holds it. For a working area
        /// at left 0 that is 1920 wide and a 1280-wide window, Left = 0 + (1920 - 1280) / 2 = 320;
        /// Top is worked out the same way from the heights.
        /// </summary>
        private void CenterWindow()
        {
            if (window != null)
            {
                // Forces a layout pass so ActualWidth and ActualHeight show the current size; if
                // they are still 0, the Width and Height properties are used instead.
                window.UpdateLayout();
                var screen = WpfScreenHelper.Screen.FromWindow(window);
                if (screen != null)
                {
                    var screenWidth = screen.WpfWorkingArea.Width;
                    var screenHeight = screen.WpfWorkingArea.Height;
                    var windowWidth = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                    var windowHeight = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

                    window.Left = screen.WpfWorkingArea.Left + (screenWidth - windowWidth) / 2;
                    window.Top = screen.WpfWorkingArea.Top + (screenHeight - windowHeight) / 2;
                }
            }
        }

        /// <summary>
        /// Only unsubscribes from TablePositionChanged; it never cancels the close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }
                vm.TablePositionChanged -= OnTablePositionChanged;
            }
        }

        /// <summary>
        /// Moves one table's item container on the canvas when the view model reports a new
        /// position. The index counts every item in ItemsSource, PauseSale or not, so it lines up
        /// with the ItemsControl's container indices. Only the first matching table_no is moved.
        /// </summary>
        private void OnTablePositionChanged(int tableNo, double x, double y)
        {
            if (DesignerItemsControl == null)
                return;

            var itemsSource = DesignerItemsControl.ItemsSource;
            if (itemsSource == null)
                return;

            int index = 0;
            foreach (var item in itemsSource)
            {
                if (item is PauseSale pauseSale && pauseSale.table_no == tableNo)
                {
                    // ContainerFromIndex gives null when no container has been generated for that
                    // index; the loop then stops and nothing is moved.
                    var container = DesignerItemsControl.ItemContainerGenerator.ContainerFromIndex(index) as ContentPresenter;
                    if (container == null)
                        break;
                    // SetCurrentValue keeps the container's binding to TablePositions in the view.
                    container.SetCurrentValue(Canvas.LeftProperty, x);
                    container.SetCurrentValue(Canvas.TopProperty, y);
                    return;
                }
                index++;
            }
        }

        /// <summary>
        /// Closes the popup; PauseSaleDetailPopup_Closed then resets the view-model flags.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.PauseSaleDetailPopup.IsOpen = false;
        }

        /// <summary>
        /// Runs however the popup closes. It clears isOpenPopup, and it resets ActionType to None
        /// only when it is still FoundPauseSale, leaving any other value unchanged.
        /// </summary>
        private void PauseSaleDetailPopup_Closed(object sender, EventArgs e)
        {
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }

                vm.isOpenPopup = false;
                if (vm.ActionType == ActionPauseSaleType.FoundPauseSale)
                {
                    vm.ActionType = ActionPauseSaleType.None;
                }
            }
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event stops WPF's default boundary feedback, which otherwise moves the
            // whole window when a touch pan goes past the end of the scroll range.
            e.Handled = true;
        }

        /// <summary>
        /// QR button press: holding for 3 seconds copies the URL through the long-press path, and
        /// releasing earlier prints the QR code through the short-press path on mouse up.
        /// </summary>
        private void EMenuQRCodeButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isLongPressTriggered = false;
            longPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3) // Long press duration
            };
            longPressTimer.Tick += (s, args) =>
            {
                longPressTimer.Stop();
                isLongPressTriggered = true;
                // The sender captured from the press is passed on, although the long-press handler
                // reads only the DataContext.
                OnLongPressEMenuQRCode(sender);
            };
            longPressTimer.Start();
        }

        /// <summary>
        /// Acts only after a press has created a timer. Stopping an already-fired timer is
        /// harmless, and because the flag is then true, a release after a long press does nothing
        /// more.
        /// </summary>
        private void EMenuQRCodeButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (longPressTimer != null)
            {
                longPressTimer.Stop();

                if (!isLongPressTriggered)
                {
                    // Short press detected
                    OnShortPressEMenuQRCode(sender);
                }
            }
        }

        /// <summary>
        /// Only stops the timer; isLongPressTriggered keeps its value until the next press.
        /// </summary>
        private void EMenuQRCodeButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Stop any ongoing timer if the user moves the mouse away
            longPressTimer?.Stop();
        }

        /// <summary>
        /// The copy command runs with no parameter, and only when the DataContext is a
        /// RestaurantViewModel.
        /// </summary>
        private void OnLongPressEMenuQRCode(object sender)
        {
            // Handle long press action: copy URL to clipboard
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                vm?.CopyURLToClipboardCommand.Execute();
            }
        }

        /// <summary>
        /// Print command with no parameter, reached from mouse up only when the 3-second timer has
        /// not fired.
        /// </summary>
        private void OnShortPressEMenuQRCode(object sender)
        {
            // Handle short press action: print QR code
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                vm?.PrintImageQRCodeCommand.Execute();
            }
        }

        private void ClearStatusButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        // Long press support for table items
        private bool isPauseSaleLongPressTriggered = false;
        /// <summary>
        /// Timer for holding a table item button; it is set to null again on mouse up or mouse
        /// leave.
        /// </summary>
        private DispatcherTimer pauseSaleLongPressTimer;
        /// <summary>
        /// The button under the current press; the Tick reads its DataContext to find the PauseSale
        /// for the long-press command.
        /// </summary>
        private Button _longPressButton;

        /// <summary>
        /// A 500 ms hold runs OnLongPressedPauseSaleCommand with the button's PauseSale; the
        /// null-conditional call skips it when the command is null, and a button without a
        /// PauseSale DataContext runs nothing.
        /// </summary>
        private void TableItemButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isPauseSaleLongPressTriggered = false;
            _longPressButton = sender as Button;
            pauseSaleLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            pauseSaleLongPressTimer.Tick += (s, args) =>
            {
                pauseSaleLongPressTimer.Stop();
                isPauseSaleLongPressTriggered = true;

                RestaurantViewModel viewModel1 = this.DataContext as RestaurantViewModel;
                PauseSale pauseSale1 = _longPressButton?.DataContext as PauseSale;
                if (viewModel1 != null && pauseSale1 != null)
                {
                    viewModel1.OnLongPressedPauseSaleCommand?.Execute(pauseSale1);
                }
            };
            pauseSaleLongPressTimer.Start();
        }

        private void TableItemButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clean up timer
            if (pauseSaleLongPressTimer != null)
            {
                pauseSaleLongPressTimer.Stop();
                // Setting the field to null means a later mouse up with no new press finds no
                // timer to stop.
                pauseSaleLongPressTimer = null;
            }

            // Prevent the click event if long press was triggered
            if (isPauseSaleLongPressTriggered)
            {
                // The flag is not cleared here; it stays true until the next press on a table
                // button sets it back to false.
                e.Handled = true;
            }
        }

        private void TableItemButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clean up timer when mouse leaves the button
            pauseSaleLongPressTimer?.Stop();
            // Leaving stops and drops the timer, but a long press that already fired stays
            // recorded in isPauseSaleLongPressTriggered.
            pauseSaleLongPressTimer = null;
        }

        /// <summary>
        /// Makes CenterWindow run at most once for each instance of this control.
        /// </summary>
        private bool isInitialCenter = false;

        /// <summary>
        /// Size changes before the collection view has any item do nothing. The first one with at
        /// least one item centers the window, and later ones never center it again.
        /// </summary>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.DataContext is RestaurantViewModel)
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }

                // Center window when ListView has loaded and has items for the first time
                if (!isInitialCenter && vm.PauseSaleListCollectionView != null && vm.PauseSaleListCollectionView.Count > 0)
                {
                    isInitialCenter = true;
                    CenterWindow();
                }
            }
        }

        // Decrease Cell Width Button - Click and Long Press
        private DispatcherTimer decreaseCellWidthLongPressTimer;
        /// <summary>
        /// Repeat timer that starts once the 500 ms hold timer fires and steps the cell width down
        /// every 50 ms until mouse up or mouse leave.
        /// </summary>
        private DispatcherTimer decreaseCellWidthContinuousTimer;
        private bool isDecreaseCellWidthLongPressTriggered = false;
        private int decreaseCellWidthStepsRemaining = 0;

        /// <summary>
        /// Hold handling for the width-decrease button. A release within 500 ms makes one step on
        /// mouse up; holding longer starts repeating at 50 ms, so a 1.5 s hold gives about (1500 -
        /// 500) / 50 = 20 steps and none on release.
        /// </summary>
        private void DecreaseCellWidthButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDecreaseCellWidthLongPressTriggered = false;
            decreaseCellWidthLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            decreaseCellWidthLongPressTimer.Tick += (s, args) =>
            {
                decreaseCellWidthLongPressTimer.Stop();
                isDecreaseCellWidthLongPressTriggered = true;
                StartContinuousDecreaseCellWidth();
            };
            decreaseCellWidthLongPressTimer.Start();
        }

        /// <summary>
        /// Both timers are stopped first. The single step runs on release, not on press, and only
        /// when the hold timer never fired.
        /// </summary>
        private void DecreaseCellWidthButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (decreaseCellWidthLongPressTimer != null)
            {
                decreaseCellWidthLongPressTimer.Stop();
            }
            if (decreaseCellWidthContinuousTimer != null)
            {
                decreaseCellWidthContinuousTimer.Stop();
            }

            if (!isDecreaseCellWidthLongPressTriggered)
            {
                // Single click - decrease cell width once
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    vm.DecreaseCellWidthCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Stops both timers but leaves the long-press flag unchanged.
        /// </summary>
        private void DecreaseCellWidthButton_MouseLeave(object sender, MouseEventArgs e)
        {
            decreaseCellWidthLongPressTimer?.Stop();
            decreaseCellWidthContinuousTimer?.Stop();
        }

        /// <summary>
        /// A new repeat timer is made for each long press; each tick reads the DataContext again,
        /// so a view model swapped during the hold receives the later steps.
        /// </summary>
        private void StartContinuousDecreaseCellWidth()
        {
            decreaseCellWidthContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            decreaseCellWidthContinuousTimer.Tick += (s, args) =>
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    // During long press, decrease once per tick
                    vm.DecreaseCellWidthCommand.Execute();
                }
            };
            decreaseCellWidthContinuousTimer.Start();
        }

        // Increase Cell Width Button - Click and Long Press
        private DispatcherTimer increaseCellWidthLongPressTimer;
        private DispatcherTimer increaseCellWidthContinuousTimer;
        private bool isIncreaseCellWidthLongPressTriggered = false;
        private int increaseCellWidthStepsRemaining = 0;

        /// <summary>
        /// Same pattern as the width-decrease button: one step on a release within 500 ms,
        /// otherwise steps every 50 ms while held.
        /// </summary>
        private void IncreaseCellWidthButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isIncreaseCellWidthLongPressTriggered = false;
            increaseCellWidthLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            increaseCellWidthLongPressTimer.Tick += (s, args) =>
            {
                increaseCellWidthLongPressTimer.Stop();
                isIncreaseCellWidthLongPressTriggered = true;
                StartContinuousIncreaseCellWidth();
            };
            increaseCellWidthLongPressTimer.Start();
        }

        /// <summary>
        /// A single increase step runs on release only when the 500 ms hold timer never fired; both
        /// timers are stopped either way.
        /// </summary>
        private void IncreaseCellWidthButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (increaseCellWidthLongPressTimer != null)
            {
                increaseCellWidthLongPressTimer.Stop();
            }
            if (increaseCellWidthContinuousTimer != null)
            {
                increaseCellWidthContinuousTimer.Stop();
            }

            if (!isIncreaseCellWidthLongPressTriggered)
            {
                // Single click - increase cell width once
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    vm.IncreaseCellWidthCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Stops both timers; no step is made here.
        /// </summary>
        private void IncreaseCellWidthButton_MouseLeave(object sender, MouseEventArgs e)
        {
            increaseCellWidthLongPressTimer?.Stop();
            increaseCellWidthContinuousTimer?.Stop();
        }

        /// <summary>
        /// Fires every 50 ms, so a 1 s hold after the 500 ms delay gives about 20 increase steps.
        /// </summary>
        private void StartContinuousIncreaseCellWidth()
        {
            increaseCellWidthContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            increaseCellWidthContinuousTimer.Tick += (s, args) =>
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    // During long press, increase once per tick
                    vm.IncreaseCellWidthCommand.Execute();
                }
            };
            increaseCellWidthContinuousTimer.Start();
        }

        // Decrease Cell Height Button - Click and Long Press
        private DispatcherTimer decreaseCellHeightLongPressTimer;
        private DispatcherTimer decreaseCellHeightContinuousTimer;
        private bool isDecreaseCellHeightLongPressTriggered = false;
        private int decreaseCellHeightStepsRemaining = 0;

        /// <summary>
        /// Same hold pattern as for width, but the repeat timer for height ticks every 100 ms.
        /// </summary>
        private void DecreaseCellHeightButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isDecreaseCellHeightLongPressTriggered = false;
            decreaseCellHeightLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            decreaseCellHeightLongPressTimer.Tick += (s, args) =>
            {
                decreaseCellHeightLongPressTimer.Stop();
                isDecreaseCellHeightLongPressTriggered = true;
                StartContinuousDecreaseCellHeight();
            };
            decreaseCellHeightLongPressTimer.Start();
        }

        /// <summary>
        /// One decrease step on a release within 500 ms; after a long press, releasing only stops
        /// the repeat.
        /// </summary>
        private void DecreaseCellHeightButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (decreaseCellHeightLongPressTimer != null)
            {
                decreaseCellHeightLongPressTimer.Stop();
            }
            if (decreaseCellHeightContinuousTimer != null)
            {
                decreaseCellHeightContinuousTimer.Stop();
            }

            if (!isDecreaseCellHeightLongPressTriggered)
            {
                // Single click - decrease cell height once
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    vm.DecreaseCellHeightCommand.Execute();
                }
            }
        }

        private void DecreaseCellHeightButton_MouseLeave(object sender, MouseEventArgs e)
        {
            decreaseCellHeightLongPressTimer?.Stop();
            decreaseCellHeightContinuousTimer?.Stop();
        }

        /// <summary>
        /// At 100 ms a tick, a 1.5 s hold gives about (1500 - 500) / 100 = 10 height steps.
        /// </summary>
        private void StartContinuousDecreaseCellHeight()
        {
            decreaseCellHeightContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            decreaseCellHeightContinuousTimer.Tick += (s, args) =>
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    // During long press, decrease once per tick
                    vm.DecreaseCellHeightCommand.Execute();
                }
            };
            decreaseCellHeightContinuousTimer.Start();
        }

        // Increase Cell Height Button - Click and Long Press
        private DispatcherTimer increaseCellHeightLongPressTimer;
        private DispatcherTimer increaseCellHeightContinuousTimer;
        private bool isIncreaseCellHeightLongPressTriggered = false;
        private int increaseCellHeightStepsRemaining = 0;

        /// <summary>
        /// Height increase: one step on a short release, or steps every 100 ms after a 500 ms hold.
        /// </summary>
        private void IncreaseCellHeightButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isIncreaseCellHeightLongPressTriggered = false;
            increaseCellHeightLongPressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            increaseCellHeightLongPressTimer.Tick += (s, args) =>
            {
                increaseCellHeightLongPressTimer.Stop();
                isIncreaseCellHeightLongPressTriggered = true;
                StartContinuousIncreaseCellHeight();
            };
            increaseCellHeightLongPressTimer.Start();
        }

        /// <summary>
        /// Stops the hold and repeat timers, then makes one step only if no long press fired.
        /// </summary>
        private void IncreaseCellHeightButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (increaseCellHeightLongPressTimer != null)
            {
                increaseCellHeightLongPressTimer.Stop();
            }
            if (increaseCellHeightContinuousTimer != null)
            {
                increaseCellHeightContinuousTimer.Stop();
            }

            if (!isIncreaseCellHeightLongPressTriggered)
            {
                // Single click - increase cell height once
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    vm.IncreaseCellHeightCommand.Execute();
                }
            }
        }

        private void IncreaseCellHeightButton_MouseLeave(object sender, MouseEventArgs e)
        {
            increaseCellHeightLongPressTimer?.Stop();
            increaseCellHeightContinuousTimer?.Stop();
        }

        /// <summary>
        /// New 100 ms repeat timer for each long press; each tick reads the DataContext again.
        /// </summary>
        private void StartContinuousIncreaseCellHeight()
        {
            increaseCellHeightContinuousTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            increaseCellHeightContinuousTimer.Tick += (s, args) =>
            {
                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
                if (vm != null)
                {
                    // During long press, increase once per tick
                    vm.IncreaseCellHeightCommand.Execute();
                }
            };
            increaseCellHeightContinuousTimer.Start();
        }

        /// <summary>
        /// Toggles fullscreen and saves the choice. The first block flips WindowState, but when a
        /// view model is present the second block sets WindowState again from the stored flag:
        /// stored true gives Normal and saves false, otherwise Maximized and saves true. Without a
        /// view model only the first flip takes place.
        /// </summary>
        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (window != null)
            {
                if (window.WindowState == WindowState.Maximized)
                {
                    // Switch to normal size first
                    window.WindowState = WindowState.Normal;
                }
                else
                {
                    // Switch to maximized (fullscreen) mode
                    window.WindowState = WindowState.Maximized;
                }

                RestaurantViewModel vm = this.DataContext as RestaurantViewModel;

                if (vm == null)
                {
                    return;
                }

                if (vm.SolveNorettings?.ExtraSettingsObj?.isShowRestViewFullscreen ?? false)
                {
                    window.WindowState = WindowState.Normal;
                    // The copy returned by ObjectCopier.Clone is changed and assigned back to
                    // ExtraSettingsObj as a new value, and then the settings are written to the
                    // database.
                    ExtraSettings ExtraSettingsObj = ObjectCopier.Clone(vm.SolveNorettings.ExtraSettingsObj);
                    ExtraSettingsObj.isShowRestViewFullscreen = false;
                    vm.SolveNorettings.ExtraSettingsObj = ExtraSettingsObj;
                    vm.SaveCurrentSolveNorettingsInDatabase();
                    ExpandButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowMaximize;
                }
                else
                {
                    window.WindowState = WindowState.Maximized;
                    // With no ExtraSettingsObj the window is maximized without saving, so
                    // LoadWindowSizeConfig will treat the flag as false next time.
                    if (vm.SolveNorettings?.ExtraSettingsObj != null)
                    {
                        ExtraSettings ExtraSettingsObj = ObjectCopier.Clone(vm.SolveNorettings.ExtraSettingsObj);
                        ExtraSettingsObj.isShowRestViewFullscreen = true;
                        vm.SolveNorettings.ExtraSettingsObj = ExtraSettingsObj;
                        vm.SaveCurrentSolveNorettingsInDatabase();
                    }
                    ExpandButtonIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowRestore;
                }
            }
        }

        #region Draggable Tables

        /// <summary>
        /// Long-press timer for designer tables; a 500 ms hold toggles the table in the
        /// multi-selection.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer tableLongPressTimer;
        private bool isTableLongPressTriggered = false;
        /// <summary>
        /// The border pressed for the long press, read by the Tick to find its PauseSale.
        /// </summary>
        private System.Windows.Controls.Border _longPressBorder;

        private bool _isDragging = false;
        /// <summary>
        /// Set when a table is pressed outside designer edit mode; the press is then treated as a
        /// possible click on release instead of a drag.
        /// </summary>
        private bool _isClickMode = false;
        /// <summary>
        /// Pointer position at press in DesignerCanvas coordinates; mouse moves are measured from
        /// it.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// The container's Canvas.Left and Canvas.Top at press, with NaN turned into 0; offsets are
        /// added to it.
        /// </summary>
        private Point _dragStartPosition;
        /// <summary>
        /// Nearest ContentPresenter above the pressed border; Canvas.Left and Canvas.Top are read
        /// and set on it.
        /// </summary>
        private ContentPresenter _dragContainer;
        private System.Windows.Controls.Border _dragBorder;

        /// <summary>
        /// Two paths. Outside edit mode, or without a view model, the border captures the mouse and
        /// waits to be judged as a click on release. In edit mode a 500 ms long-press timer starts,
        /// then a drag begins on the nearest ContentPresenter ancestor, with its Canvas offsets as
        /// the start position.
        /// </summary>
        private void DraggableTable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border == null) return;

            var viewModel = this.DataContext as RestaurantViewModel;

            if (viewModel == null || !viewModel.IsDesignerEditMode)
            {
                // Record as click candidate; resolve on MouseUp (no reset after capture)
                _isClickMode = true;
                _dragBorder = border;
                // Capture keeps MouseLeftButtonUp coming to this border even when the pointer is
                // released outside it, which the hit test on release depends on.
                border.CaptureMouse();
                e.Handled = true;
                return;
            }

            // Start long press for ctrl+multi-select
            isTableLongPressTriggered = false;
            _longPressBorder = border;
            tableLongPressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            // The Tick uses the view model captured at press time, not the DataContext current
            // when it fires.
            tableLongPressTimer.Tick += (s, args) =>
            {
                tableLongPressTimer.Stop();
                isTableLongPressTriggered = true;

                // On long press, toggle this table in multi-selection
                PauseSale longPressedPauseSale = _longPressBorder?.DataContext as PauseSale;
                if (longPressedPauseSale != null)
                {
                    viewModel.ToggleTableInSelection(longPressedPauseSale.table_no);
                }
            };
            tableLongPressTimer.Start();

            // Start drag (no reset yet - resolve on MouseUp)
            _dragContainer = FindAncestor<ContentPresenter>(border);
            // With no ContentPresenter ancestor the method returns with the long-press timer
            // already running but without a drag or mouse capture.
            if (_dragContainer == null) return;

            _dragBorder = border;
            _isDragging = true;
            _dragStartPoint = e.GetPosition(DesignerCanvas);

            double left = Canvas.GetLeft(_dragContainer);
            double top = Canvas.GetTop(_dragContainer);
            // Canvas.GetLeft gives NaN when no value is set, and NaN would spread through every
            // later offset sum, so it is replaced with 0.
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            _dragStartPosition = new Point(left, top);

            // Notify view model that dragging started for connection lines
            var pauseSale = border.DataContext as PauseSale;
            if (pauseSale != null)
            {
                // Sends the start position to the view model as soon as the drag begins, before
                // any movement.
                viewModel.UpdateDraggingPosition(pauseSale.table_no, left, top);
            }

            // Capturing keeps MouseMove and MouseLeftButtonUp coming to this border while the
            // pointer moves off it during the drag.
            border.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dragged container by the pointer's offset from the press point. For a start at
        /// (100, 40) and a pointer offset of (-130, 20), the sums give (-30, 60), and the clamp
        /// makes that (0, 60). There is no limit on the right or bottom.
        /// </summary>
        private void DraggableTable_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _dragContainer == null)
                return;

            var currentPoint = e.GetPosition(DesignerCanvas);
            double deltaX = currentPoint.X - _dragStartPoint.X;
            double deltaY = currentPoint.Y - _dragStartPoint.Y;

            // Cancel long press if user moves more than threshold (converting to normal drag)
            if (Math.Abs(deltaX) > 5 || Math.Abs(deltaY) > 5)
            {
                if (tableLongPressTimer != null)
                {
                    tableLongPressTimer.Stop();
                    tableLongPressTimer = null;
                }
            }

            double newLeft = _dragStartPosition.X + deltaX;
            double newTop = _dragStartPosition.Y + deltaY;

            // Constrain to canvas bounds
            newLeft = Math.Max(0, newLeft);
            newTop = Math.Max(0, newTop);

            // SetCurrentValue keeps the container's binding to TablePositions in the view.
            _dragContainer.SetCurrentValue(Canvas.LeftProperty, newLeft);
            _dragContainer.SetCurrentValue(Canvas.TopProperty, newTop);

            // Notify view model for real-time connection line updates
            var viewModel = this.DataContext as RestaurantViewModel;
            var pauseSale = _dragBorder?.DataContext as PauseSale;
            if (viewModel != null && pauseSale != null)
            {
                // Each move reports the new position to the view model, while the position is
                // saved only on release.
                viewModel.UpdateDraggingPosition(pauseSale.table_no, newLeft, newTop);
            }
        }

        /// <summary>
        /// Ends a press on a table. It releases capture, drops the long-press timer, and then
        /// handles a click outside edit mode, a drag to save, or a click in edit mode that changes
        /// the selection; afterwards the drag state is reset.
        /// </summary>
        private void DraggableTable_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border == null) return;

            border.ReleaseMouseCapture();

            // Stop long press timer
            if (tableLongPressTimer != null)
            {
                tableLongPressTimer.Stop();
                tableLongPressTimer = null;
            }

            // Handle click mode (designer not active)
            if (_isClickMode)
            {
                _isClickMode = false;
                if (_dragBorder != null)
                {
                    var releasePoint = e.GetPosition(_dragBorder);
                    // Hit test in the border's own coordinates: the release counts only if it lies
                    // within 0 to ActualWidth and 0 to ActualHeight, edges included.
                    bool releasedOnBorder = releasePoint.X >= 0 && releasePoint.X <= _dragBorder.ActualWidth
                                            && releasePoint.Y >= 0 && releasePoint.Y <= _dragBorder.ActualHeight;

                    if (releasedOnBorder)
                    {
                        // The border passed on is the event sender, while the hit test above used
                        // _dragBorder from the press.
                        HandleTableClick(border);
                    }
                    // If released outside, do nothing - no selection
                }
                _dragBorder = null;
                e.Handled = true;
                return;
            }

            // Handle drag end
            if (_isDragging && _dragContainer != null)
            {
                var currentPoint = e.GetPosition(DesignerCanvas);
                // The threshold compares the release point with the press point only, so a pointer
                // that ends within 5 px of where it started counts as a click even if it travelled
                // further in between.
                double deltaX = Math.Abs(currentPoint.X - _dragStartPoint.X);
                double deltaY = Math.Abs(currentPoint.Y - _dragStartPoint.Y);

                // If moved more than threshold, it was a drag - save new position
                if (deltaX > 5 || deltaY > 5)
                {
                    var viewModel = this.DataContext as RestaurantViewModel;
                    var pauseSale = border.DataContext as PauseSale;
                    if (viewModel != null && pauseSale != null)
                    {
                        // The saved position is read back from the container, so it is the clamped
                        // value set during the last MouseMove.
                        double left = Canvas.GetLeft(_dragContainer);
                        double top = Canvas.GetTop(_dragContainer);
                        if (double.IsNaN(left)) left = 0;
                        if (double.IsNaN(top)) top = 0;

                        viewModel.UpdateTablePosition(pauseSale.table_no, left, top);
                        // Saved right after the position update, and the table is then selected
                        // for adjustment.
                        viewModel.SaveTablePosition();
                        // Auto-select the table being repositioned to show its connection lines
                        viewModel.SelectTableForPositionAdjustment(pauseSale.table_no);
                    }
                }
                else if (!isTableLongPressTriggered)
                {
                    // It was a click (not a long press) - handle multi-select logic
                    var viewModel = this.DataContext as RestaurantViewModel;
                    var pauseSale = border.DataContext as PauseSale;
                    if (viewModel != null && pauseSale != null)
                    {
                        // Either Ctrl key adds or removes this table in the multi-selection and
                        // leaves the single selection as it is.
                        if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) ||
                            System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
                        {
                            viewModel.ToggleTableInSelection(pauseSale.table_no);
                        }
                        else
                        {
                            // Without Ctrl the multi-selection is always cleared, then pressing
                            // the selected table again deselects it, and pressing any other table
                            // selects it.
                            viewModel.ClearMultiSelection();
                            // Toggle: if already selected, unselect it
                            if (viewModel.SelectedTableNo.HasValue && viewModel.SelectedTableNo.Value == pauseSale.table_no)
                            {
                                viewModel.ClearTableSelection();
                            }
                            else
                            {
                                viewModel.SelectTableForPositionAdjustment(pauseSale.table_no);
                            }
                        }
                    }
                }
            }

            // From here on, the reset runs after both the drag path and the click path in edit
            // mode.
            isTableLongPressTriggered = false;
            _longPressBorder = null;

            // Only clear the drag visual state
            var currentViewModel = this.DataContext as RestaurantViewModel;
            if (currentViewModel != null)
            {
                // The dragging position is cleared after every edit-mode release, whether or not
                // anything was saved.
                currentViewModel.ClearDraggingPosition();
            }

            _isDragging = false;
            _dragContainer = null;
            _dragBorder = null;

            e.Handled = true;
        }

        /// <summary>
        /// Click handling for designer tables outside edit mode, the same as Button_Click except
        /// that the PauseSale comes from the border's DataContext and the popup is anchored to the
        /// border. Any ActionType other than FoundPauseSale matches no case.
        /// </summary>
        private void HandleTableClick(System.Windows.Controls.Border border)
        {
            RestaurantViewModel vm = this.DataContext as RestaurantViewModel;
            if (vm != null)
            {
                PauseSale pauseSale = border.DataContext as PauseSale;
                if (pauseSale != null)
                {
                    vm.SelectedPauseSaleCommand.Execute(pauseSale);
                    ActionPauseSaleType action = vm.ActionType;

                    switch (action)
                    {
                        case ActionPauseSaleType.FoundPauseSale:
                            if (pauseSale.amount > 0 || pauseSale.customer_amount > 0)
                            {
                                if (vm.isOBLAREXParentMode() || vm.isPrivateParentMode() || vm.isEnableNormalMode())
                                {
                                    try
                                    {
                                        this.PauseSaleDetailPopup.PlacementTarget = border;
                                        this.PauseSaleDetailPopup.IsOpen = false;
                                        this.PauseSaleDetailPopup.IsOpen = true;
                                        vm.isOpenPopup = true;
                                    }
                                    catch (System.ComponentModel.Win32Exception) { }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the nearest T, starting with current itself, so an element that is already a T
        /// is returned as it is. It walks up through VisualTreeHelper.GetParent and gives null when
        /// it reaches the root without a match.
        /// </summary>
        private T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T ancestor)
                {
                    return ancestor;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Passes the scroll viewer's new size to the view model as the designer canvas size.
        /// </summary>
        private void DesignerScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var viewModel = this.DataContext as RestaurantViewModel;
            if (viewModel != null)
            {
                viewModel.DesignerCanvasWidth = e.NewSize.Width;
                viewModel.DesignerCanvasHeight = e.NewSize.Height;
            }
        }

        // Panning support
        private bool _isPanning = false;
        /// <summary>
        /// Pointer position at the start of a pan, in DesignerScrollViewer coordinates.
        /// </summary>
        private Point _panStartPoint;
        /// <summary>
        /// Scroll offsets at the start of a pan; each move sets absolute offsets from these values
        /// rather than adding to the current ones.
        /// </summary>
        private double _panStartHorizontalOffset;
        private double _panStartVerticalOffset;

        /// <summary>
        /// A pan starts only when the press hits the canvas itself or a Rectangle. Table and
        /// decorator handlers mark their presses handled. In edit mode a background press also
        /// clears the single and multi selections; panning itself works in both modes.
        /// </summary>
        private void DesignerCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == sender || e.OriginalSource is System.Windows.Shapes.Rectangle)
            {
                var viewModel = this.DataContext as RestaurantViewModel;
                if (viewModel != null && viewModel.IsDesignerEditMode)
                {
                    viewModel.ClearTableSelection();
                    viewModel.ClearMultiSelection();
                }

                _isPanning = true;
                _panStartPoint = e.GetPosition(DesignerScrollViewer);
                _panStartHorizontalOffset = DesignerScrollViewer.HorizontalOffset;
                _panStartVerticalOffset = DesignerScrollViewer.VerticalOffset;
                DesignerCanvas.CaptureMouse();
                DesignerCanvas.Cursor = Cursors.ScrollAll;
                e.Handled = true;
            }
        }

        private void DesignerCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning)
                return;

            var currentMousePosition = e.GetPosition(DesignerScrollViewer);
            double deltaX = currentMousePosition.X - _panStartPoint.X;
            double deltaY = currentMousePosition.Y - _panStartPoint.Y;

            // The delta is subtracted so the content follows the pointer: dragging 50 px right
            // lowers HorizontalOffset by 50, bringing content from the left into view.
            DesignerScrollViewer.ScrollToHorizontalOffset(_panStartHorizontalOffset - deltaX);
            DesignerScrollViewer.ScrollToVerticalOffset(_panStartVerticalOffset - deltaY);
        }

        /// <summary>
        /// Ends a pan and restores the arrow cursor; releases are ignored when no pan is running.
        /// </summary>
        private void DesignerCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning)
            {
                _isPanning = false;
                DesignerCanvas.ReleaseMouseCapture();
                DesignerCanvas.Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        // Resize handle support
        private bool _isTableResizing = false;
        /// <summary>
        /// Nearest Border above the resize grip, taken to be the table being resized.
        /// </summary>
        private System.Windows.Controls.Border _resizingTableBorder;
        private Point _tableResizeStartPoint;
        private double _tableResizeStartWidth;
        private double _tableResizeStartHeight;

        /// <summary>
        /// Starts a table resize only in edit mode. It records the pointer on the canvas and the
        /// border's actual size, then captures the mouse on the grip so the moves reach it.
        /// </summary>
        private void TableResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var grip = sender as Grid;
            if (grip == null) return;

            var viewModel = this.DataContext as RestaurantViewModel;
            if (viewModel == null || !viewModel.IsDesignerEditMode) return;

            _resizingTableBorder = FindAncestor<System.Windows.Controls.Border>(grip);
            if (_resizingTableBorder == null) return;

            _isTableResizing = true;
            _tableResizeStartPoint = e.GetPosition(DesignerCanvas);
            _tableResizeStartWidth = _resizingTableBorder.ActualWidth;
            _tableResizeStartHeight = _resizingTableBorder.ActualHeight;

            grip.CaptureMouse();
            e.Handled = true;
        }

        private void TableResizeGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isTableResizing || _resizingTableBorder == null)
                return;

            var currentPoint = e.GetPosition(DesignerCanvas);
            double deltaX = currentPoint.X - _tableResizeStartPoint.X;
            double deltaY = currentPoint.Y - _tableResizeStartPoint.Y;

            // Width never goes below 80 and height never below 60: from a 120-wide start, dragging
            // 60 px left gives max(80, 60) = 80.
            double newWidth = Math.Max(80, _tableResizeStartWidth + deltaX);
            double newHeight = Math.Max(60, _tableResizeStartHeight + deltaY);

            // SetCurrentValue keeps the table's size binding to TablePositions in the view.
            _resizingTableBorder.SetCurrentValue(WidthProperty, newWidth);
            _resizingTableBorder.SetCurrentValue(HeightProperty, newHeight);

            e.Handled = true;
        }

        /// <summary>
        /// Saves the border's ActualWidth and ActualHeight, which come from the last layout pass,
        /// then clears the resize state whether or not anything was saved.
        /// </summary>
        private void TableResizeGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var grip = sender as Grid;
            if (grip == null) return;

            grip.ReleaseMouseCapture();

            if (_isTableResizing && _resizingTableBorder != null)
            {
                var viewModel = this.DataContext as RestaurantViewModel;
                var pauseSale = _resizingTableBorder.DataContext as PauseSale;
                if (viewModel != null && pauseSale != null)
                {
                    double newWidth = _resizingTableBorder.ActualWidth;
                    double newHeight = _resizingTableBorder.ActualHeight;
                    viewModel.UpdateTableSize(pauseSale.table_no, newWidth, newHeight);
                    viewModel.SaveTablePosition();
                }
            }

            _isTableResizing = false;
            _resizingTableBorder = null;

            e.Handled = true;
        }
        #endregion

        #region Decorator Drag & Resize

        /// <summary>
        /// Decorator drag state, kept apart from the table drag fields so the two drags do not
        /// share start points or containers.
        /// </summary>
        private bool _isDecoratorDragging = false;
        private Point _decoratorDragStartPoint;
        private Point _decoratorDragStartPosition;
        private ContentPresenter _decoratorDragContainer;
        private System.Windows.Controls.Border _decoratorDragBorder;

        /// <summary>
        /// Starts a decorator drag only in edit mode. It has no long-press timer; it records the
        /// start point and the container's Canvas offsets (NaN becomes 0) and sends the start
        /// position to the view model.
        /// </summary>
        private void DraggableDecorator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border == null) return;

            var viewModel = this.DataContext as RestaurantViewModel;
            if (viewModel == null || !viewModel.IsDesignerEditMode) return;

            _decoratorDragContainer = FindAncestor<ContentPresenter>(border);
            if (_decoratorDragContainer == null) return;

            _decoratorDragBorder = border;
            _isDecoratorDragging = true;
            _decoratorDragStartPoint = e.GetPosition(DesignerCanvas);

            double left = Canvas.GetLeft(_decoratorDragContainer);
            double top = Canvas.GetTop(_decoratorDragContainer);
            if (double.IsNaN(left)) left = 0;
            if (double.IsNaN(top)) top = 0;

            _decoratorDragStartPosition = new Point(left, top);

            // Notify view model that dragging started
            var decoratorModel = border.DataContext as TableLayoutDecorator;
            if (decoratorModel != null)
            {
                viewModel.UpdateDraggingDecoratorPosition(decoratorModel.id, left, top);
            }

            border.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the decorator container by the pointer's offset from the press point, with Left
        /// and Top clamped at 0. Unlike the table drag, it sets them with Canvas.SetLeft and
        /// Canvas.SetTop.
        /// </summary>
        private void DraggableDecorator_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDecoratorDragging || _decoratorDragContainer == null)
                return;

            var currentPoint = e.GetPosition(DesignerCanvas);
            double deltaX = currentPoint.X - _decoratorDragStartPoint.X;
            double deltaY = currentPoint.Y - _decoratorDragStartPoint.Y;

            double newLeft = _decoratorDragStartPosition.X + deltaX;
            double newTop = _decoratorDragStartPosition.Y + deltaY;

            newLeft = Math.Max(0, newLeft);
            newTop = Math.Max(0, newTop);

            Canvas.SetLeft(_decoratorDragContainer, newLeft);
            Canvas.SetTop(_decoratorDragContainer, newTop);

            // Notify view model for real-time connection line updates
            var viewModel = this.DataContext as RestaurantViewModel;
            var decoratorModel = _decoratorDragBorder?.DataContext as TableLayoutDecorator;
            if (viewModel != null && decoratorModel != null)
            {
                viewModel.UpdateDraggingDecoratorPosition(decoratorModel.id, newLeft, newTop);
            }
        }

        /// <summary>
        /// A release more than 5 px from the press point on either axis saves the container's final
        /// offsets; a smaller move saves nothing. The dragging position is cleared and the drag
        /// state reset every time.
        /// </summary>
        private void DraggableDecorator_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border == null) return;

            border.ReleaseMouseCapture();

            if (_isDecoratorDragging && _decoratorDragContainer != null)
            {
                var currentPoint = e.GetPosition(DesignerCanvas);
                double deltaX = Math.Abs(currentPoint.X - _decoratorDragStartPoint.X);
                double deltaY = Math.Abs(currentPoint.Y - _decoratorDragStartPoint.Y);

                if (deltaX > 5 || deltaY > 5)
                {
                    var viewModel = this.DataContext as RestaurantViewModel;
                    var decoratorModel = border.DataContext as TableLayoutDecorator;
                    if (viewModel != null && decoratorModel != null)
                    {
                        double left = Canvas.GetLeft(_decoratorDragContainer);
                        double top = Canvas.GetTop(_decoratorDragContainer);
                        if (double.IsNaN(left)) left = 0;
                        if (double.IsNaN(top)) top = 0;

                        viewModel.UpdateDecoratorPosition(decoratorModel.id, left, top);
                        viewModel.SaveTablePosition();
                    }
                }
            }

            // Clear the dragging decorator state
            var currentViewModel = this.DataContext as RestaurantViewModel;
            if (currentViewModel != null)
            {
                currentViewModel.ClearDraggingDecoratorPosition();
            }

            _isDecoratorDragging = false;
            _decoratorDragContainer = null;
            _decoratorDragBorder = null;

            e.Handled = true;
        }

        /// <summary>
        /// Decorator resize state; the start size comes from the border's actual size at press.
        /// </summary>
        private bool _isDecoratorResizing = false;
        private System.Windows.Controls.Border _resizingDecoratorBorder;
        private Point _resizeStartPoint;
        private double _resizeStartWidth;
        private double _resizeStartHeight;

        /// <summary>
        /// Starts a decorator resize only in edit mode, on the nearest Border above the grip, and
        /// captures the mouse on the grip.
        /// </summary>
        private void DecoratorResizeGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var grip = sender as Grid;
            if (grip == null) return;

            var viewModel = this.DataContext as RestaurantViewModel;
            if (viewModel == null || !viewModel.IsDesignerEditMode) return;

            _resizingDecoratorBorder = FindAncestor<System.Windows.Controls.Border>(grip);
            if (_resizingDecoratorBorder == null) return;

            _isDecoratorResizing = true;
            _resizeStartPoint = e.GetPosition(DesignerCanvas);
            _resizeStartWidth = _resizingDecoratorBorder.ActualWidth;
            _resizeStartHeight = _resizingDecoratorBorder.ActualHeight;

            grip.CaptureMouse();
            e.Handled = true;
        }

        private void DecoratorResizeGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDecoratorResizing || _resizingDecoratorBorder == null)
                return;

            var currentPoint = e.GetPosition(DesignerCanvas);
            double deltaX = currentPoint.X - _resizeStartPoint.X;
            double deltaY = currentPoint.Y - _resizeStartPoint.Y;

            // Decorators keep a minimum of 40 by 40: from a 60-wide start, dragging 30 px left
            // gives max(40, 30) = 40.
            double newWidth = Math.Max(40, _resizeStartWidth + deltaX);
            double newHeight = Math.Max(40, _resizeStartHeight + deltaY);

            // Width and Height are set directly here, whereas the table resize uses
            // SetCurrentValue.
            _resizingDecoratorBorder.Width = newWidth;
            _resizingDecoratorBorder.Height = newHeight;

            e.Handled = true;
        }

        /// <summary>
        /// Saves the decorator's actual size after the last layout pass and then clears the resize
        /// state.
        /// </summary>
        private void DecoratorResizeGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var grip = sender as Grid;
            if (grip == null) return;

            grip.ReleaseMouseCapture();

            if (_isDecoratorResizing && _resizingDecoratorBorder != null)
            {
                var viewModel = this.DataContext as RestaurantViewModel;
                var decoratorModel = _resizingDecoratorBorder.DataContext as TableLayoutDecorator;
                if (viewModel != null && decoratorModel != null)
                {
                    double newWidth = _resizingDecoratorBorder.ActualWidth;
                    double newHeight = _resizingDecoratorBorder.ActualHeight;
                    viewModel.UpdateDecoratorSize(decoratorModel.id, newWidth, newHeight);
                    viewModel.SaveTablePosition();
                }
            }

            _isDecoratorResizing = false;
            _resizingDecoratorBorder = null;

            e.Handled = true;
        }

        #endregion

        #region Reset Layout ComboBox

        /// <summary>
        /// Runs the reset command with the selected item's string Tag as its parameter; items with
        /// no Tag or an empty Tag do nothing.
        /// </summary>
        private void ResetLayoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null || comboBox.SelectedItem == null)
                return;

            var selectedItem = comboBox.SelectedItem as ComboBoxItem;
            if (selectedItem == null)
                return;

            string resetType = selectedItem.Tag as string;
            if (string.IsNullOrEmpty(resetType))
                return;

            var viewModel = this.DataContext as RestaurantViewModel;
            if (viewModel != null)
            {
                viewModel.ResetTableLayoutCommand.Execute(resetType);
            }

            // Reset ComboBox back to placeholder
            comboBox.SelectedIndex = -1;
        }

        #endregion
    }
}
