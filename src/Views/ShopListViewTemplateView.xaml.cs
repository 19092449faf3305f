using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Printing;
using solbeto.DatabaseServices;
using System.Windows.Controls.Primitives;
using solbeto.Converter;
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;
using System.Windows.Data;
using solbeto.Extensions;
using System.Windows.Media;
using System.Collections.Specialized;
using System.Windows.Input;
using Image = System.Windows.Controls.Image;

namespace solbeto.Views;

/// <summary>
/// Interaction logic for ShopListViewTemplateView.xaml
/// </summary>
public partial class ShopListViewTemplateView : UserControl
{
    private System.Windows.Threading.DispatcherTimer _debounceTimer;

    /// <summary>
    /// Used only through the debounce helper for the group style. _debounceTimer is created on the
    /// first Add.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer debounceEvent = new();
    
    /// <summary>Silence after the last OrderProductList change before the grid scrolls to the last item.</summary>
    private const int DebounceDelayMilliseconds = 200;

    /// <summary>Number of columns the product-search grid lays out at once. ↑ / ↓ jump by this.</summary>
    private const int PRODUCT_SEARCH_GRID_COLUMNS = 3;

    /// <summary>Number of rows visible at once inside the product-search grid viewport.</summary>
    private const int PRODUCT_SEARCH_PAGE_ROWS = 3;

    /// <summary>Number of columns in the pinned-product popup.</summary>
    private const int PIN_PRODUCT_COLUMNS = 3;

    /// <summary>Number of rows visible at once inside the pinned-product popup.</summary>
    private const int PIN_PRODUCT_PAGE_ROWS = 3;

    /// <summary>
    /// Set when ENTER commits a highlighted suggestion (we close the dropdown
    /// ourselves); makes DropDownClosed skip its auto-reopen and keyboard focus.
    /// </summary>
    private bool _suppressDropDownReopen;

    public ShopListViewTemplateView()
    {
        InitializeComponent();
    }

    private void ShopDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        // The grid never keeps a selection. Clicks are picked up in the row's
        // PreviewMouseLeftButtonDown, which runs before selection.
        ShopDataGrid.UnselectAll();
    }

    private void ShopDataGridRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Retrieve the DataGridRow from the sender (which is the DataGridRow itself)
        if (sender is DataGridRow viewModelDataGridRow && viewModelDataGridRow.Item is Product product)
        {
            // Remember the clicked product as the latest order line
            if (this.DataContext is ShopTabsViewModel viewModel)
            {
                viewModel.OrderLatest = product;
            }
        }
    }

    private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Moving focus off the combo raises its LostKeyboardFocus, which clears the highlight.
        ShopListViewGrid.Focus();
    }
    
    private void BestSellerProduct_Click(object sender, RoutedEventArgs e)
    {
        var productName = (sender as FrameworkElement)?.DataContext as Product;
        if (productName == null) return;
        if (this.DataContext is ShopTabsViewModel)
        {
            var viewModel = this.DataContext as ShopTabsViewModel;
            // CanExecute is honoured, so a pinned product the command rejects is not added.
            if (viewModel.AddProductToOrderCommand.CanExecute(productName))
            {
                viewModel.AddProductToOrderCommand.Execute(productName);
            }
        }
    }

    private void ProductComboBox_DropDownClosed(object sender, EventArgs e)
    {
        // The dropdown closes for one of two reasons:
        //   - (a) the cashier used the mouse on the list → reopen it while the
        //         mouse is still over the combo box.
        //   - (b) the cashier hit ENTER on a highlighted suggestion
        //         → it is already committed, so we must NOT reopen the dropdown.
        if (_suppressDropDownReopen)
        {
            // (b) ENTER committed a suggestion — close cleanly, leave focus on the grid.
            _suppressDropDownReopen = false;
            // The grid takes focus so the combo box loses it and the cashier can keep scanning.
            ShopListViewGrid.Focus();
            return;
        }

        // Mouse position relative to the combo box; edges count as inside.
        var mousePos = Mouse.GetPosition(ProductComboBox);
        var isHoveringOverItem = mousePos.X >= 0 && mousePos.Y >= 0 && mousePos.X <= ProductComboBox.ActualWidth &&
                                 mousePos.Y <= ProductComboBox.ActualHeight;

        // Case (a): mouse hovering over the combo box → reopen at Input priority so
        // the next list click still feels responsive.
        if (isHoveringOverItem)
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try
                    {
                        ProductComboBox.IsDropDownOpen = true;
                    }
                    catch (Win32Exception exception)
                    {
                        // ignored
                    }
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            // Closed without a commit (e.g. ESC) → hand focus back to the grid
            // so the cashier can keep ringing up items.
            ShopListViewGrid.Focus();
        }
    }

    private void ShopDataGrid_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
    {
        // Marking this handled stops the window from bouncing when a touch pan reaches the grid's
        // end.
        e.Handled = true;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        var currentSetting = Utility.Instance.SolveNorettings;
        var extraSettings = currentSetting.ExtraSettingsObj;
        double savedWidth = extraSettings.orderCartWidth;
        // An out-of-range saved width keeps the 400 from the XAML.
        if (savedWidth >= OrderCartColumn.MinWidth && savedWidth <= OrderCartColumn.MaxWidth)
        {
            OrderCartColumn.Width = new GridLength(savedWidth);
        }

        if (this.DataContext is ShopTabsViewModel)
        {
            var viewModel = this.DataContext as ShopTabsViewModel;
            if (viewModel == null) return;
            viewModel.DropdownMenuPopup = DropdownMenuPopup;
            // Loaded can fire more than once for one instance. Removing before adding keeps a
            // single subscription, so one insert never starts the timer twice.
            viewModel.OrderProductList.CollectionChanged -= OrderProductList_CollectionChanged;
            viewModel.OrderProductList.CollectionChanged += OrderProductList_CollectionChanged;
            
            // Hands the view model the same CollectionViewSource that both the grid and the hidden
            // ListBox bind to.
            viewModel.OrderProductListViewSource = (CollectionViewSource)FindResource("OrderProductListViewSource");
            
            if (viewModel.CCTVSetting != null)
            {
                // The player is attached only when CCTV is enabled and live view is on. Otherwise
                // the VideoView stays empty.
                if (viewModel.CCTVSetting.isEnable && viewModel.CCTVSetting.showLiveCamera)
                {
                    vlcPlayer.MediaPlayer = viewModel.videoPlayer;
                }
            }
        }
        TintProductSearchChevron();
    }

    /// <summary>
    /// Gives the product-search combo box's arrow toggle button the "Primary" brush
    /// as its Foreground. Called from Loaded.
    /// </summary>
    private void TintProductSearchChevron()
    {
        try
        {
            // Builds the template so the toggle exists at Loaded time. Errors are only logged.
            ProductComboBox.ApplyTemplate();
            var toggle = FindVisualChild<ToggleButton>(ProductComboBox);
            if (toggle == null) return;
            // If there is no "Primary" resource, the default foreground stays.
            var primary = TryFindResource("Primary") as System.Windows.Media.Brush;
            if (primary == null) return;
            toggle.Foreground = primary;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[ProductSearch] TintProductSearchChevron: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Runs once per burst of adds: the timer stops itself, and the scroll is queued at Background
    /// priority so the grid has laid out the new row first. Three adds 50 ms apart give one scroll
    /// 200 ms after the third.
    /// </summary>
    private void DebounceTimer_Tick(object sender, EventArgs e)
    {
        _debounceTimer?.Stop();
        ShopDataGrid.Dispatcher.InvokeAsync(
            () =>
            {
                var lastIndex = ShopDataGrid.Items.Count - 1;
                if (lastIndex >= 0)
                {
                    ShopDataGrid.ScrollIntoView(ShopDataGrid.Items[lastIndex]);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OrderProductList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && this.DataContext is ShopTabsViewModel)
        {
            var viewModel = this.DataContext as ShopTabsViewModel;
            if (viewModel == null) return;
            // Only Add actions scroll. Removes and resets never do. The comparison is
            // case-sensitive, so only exactly "Down" takes this path.
            if (viewModel.SolveNorettings.SortOrderInCart.Equals("Down"))
            {
                // This debounce technique ensures the scroll is not triggered multiple times
                // in quick succession; the grid scrolls to the last item once inserts settle.
                if (_debounceTimer == null)
                {
                    // Initialize the timer
                    _debounceTimer = new();
                    _debounceTimer.Interval = TimeSpan.FromMilliseconds(DebounceDelayMilliseconds);
                    _debounceTimer.Tick += DebounceTimer_Tick;
                }

                // Reset the timer on each insert
                _debounceTimer?.Stop();
                _debounceTimer?.Start();
            }
        }
    }

    /// <summary>
    /// Raised by the hidden ListBox, which binds to the same CollectionViewSource with
    /// NotifyOnTargetUpdated only to get this event when its ItemsSource value is transferred. The
    /// checks use ShopDataGrid's items, not the sender's.
    /// </summary>
    private void ShopDataGrid_TargetUpdated(object sender, DataTransferEventArgs e)
    {
        if (ShopDataGrid.Items.Count > 0)
        {
            if (this.DataContext is ShopTabsViewModel)
            {
                var viewModel = this.DataContext as ShopTabsViewModel;
                if (viewModel == null) return;
                // With "Up" the cart is kept scrolled to its first row. The "Down" case is handled
                // by the CollectionChanged debounce instead.
                if (viewModel.SolveNorettings.SortOrderInCart.Equals("Up"))
                {
                    ShopDataGrid.ScrollIntoView(ShopDataGrid.Items[0]);
                }
            }
        }
        else
        {
            var textBlockFactory = new FrameworkElementFactory(typeof(Border));
            textBlockFactory.SetValue(MarginProperty, new Thickness(0, 0, 0, 0));
            textBlockFactory.SetValue(Border.PaddingProperty, new Thickness(8, 8, 8, 8));
            textBlockFactory.SetValue(Border.BackgroundProperty, Brushes.LightGray);
            textBlockFactory.SetValue(VisibilityProperty,
                new Binding($"{nameof(Product.Name)}")
                {
                    Converter = new CheckStringToVisibilityConverter(),
                });
            FrameworkElementFactory child11 = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            child11.SetValue(TextBlock.FontSizeProperty, 14.0);
            child11.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            child11.SetBinding(TextBlock.TextProperty, new Binding($"{nameof(Product.Name)}"));
            textBlockFactory.AppendChild(child11);
            // The header template binds "Name" and Product.Name only supplies that string. A group
            // header's data context is the CollectionViewGroup, so it shows the group's name, and
            // the converter hides the grey border based on that same value. The style is added
            // through the debounce helper with a 0.5 s delay.
            debounceEvent.Debounce(() =>
                {
                    ShopDataGrid.GroupStyle.Add(new GroupStyle()
                    {
                        HeaderTemplate = new DataTemplate { VisualTree = textBlockFactory }
                    });
                },
                TimeSpan.FromSeconds(0.5), false);
        }
    }

    private void DropdownMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is ShopTabsViewModel)
        {
            var viewModel = this.DataContext as ShopTabsViewModel;
            if (viewModel == null) return;

            try
            {
                // Closing first makes a click reopen the popup even when it is already open.
                DropdownMenuPopup.IsOpen = false;
                DropdownMenuPopup.IsOpen = true;
            }
            catch (Win32Exception exception)
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Opens the product-search dropdown when the combo box receives keyboard focus.
    /// </summary>
    private void ProductComboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try
        {
            // Opens the dropdown as soon as focus is about to arrive, whether by mouse or by Tab.
            ProductComboBox.IsDropDownOpen = true;
        }
        catch (Win32Exception exception)
        {
            // ignored
        }
    }

    /// <summary>Columns to assume for ↑ / ↓ / PageUp / PageDown travel.</summary>
    private int ProductSearchColumnCount
    {
        get
        {
            // Default / list view uses a single column; only the grid layout is multi-column.
            return this.DataContext is ShopTabsViewModel vm && vm.IsProductSearchGridLayout
                ? PRODUCT_SEARCH_GRID_COLUMNS
                : 1;
        }
    }

    // Recursive method to find a visual child of a specific type
    private static T FindVisualChild<T>(DependencyObject element) where T : DependencyObject
    {
        // Depth-first search that includes the element itself. It returns the first match, or null
        // when there is none.
        if (element is T result)
            return result;

        int childCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childCount; i++)
        {
            T child = FindVisualChild<T>(VisualTreeHelper.GetChild(element, i));
            if (child != null)
                return child;
        }

        return null;
    }

    private void ProductComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (this.DataContext is ShopTabsViewModel viewModel)
        {
            viewModel.OnLostFocusProductComboBox();
            viewModel.ClearProductHighlight();
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is ShopTabsViewModel)
        {
            var viewModel = this.DataContext as ShopTabsViewModel;
            // Pairs with the subscription in Loaded so the list does not keep calling this view
            // after it unloads.
            viewModel.OrderProductList.CollectionChanged -= OrderProductList_CollectionChanged;
        }
    }

    private void OrderCartResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // The thumb sits on the cart's left edge, so dragging left (negative change) widens it:
        // 400 − (−50) = 450.
        double newWidth = OrderCartColumn.ActualWidth - e.HorizontalChange;

        // Widths outside MinWidth–MaxWidth are ignored, not clamped, so that drag step does
        // nothing.
        if (newWidth >= OrderCartColumn.MinWidth && newWidth <= OrderCartColumn.MaxWidth)
        {
            OrderCartColumn.Width = new GridLength(newWidth);
        }
    }

    private async void OrderCartResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        try
        {
            var currentSetting = Utility.Instance.SolveNorettings;
            var extraSettings = currentSetting.ExtraSettingsObj;
            extraSettings.orderCartWidth = OrderCartColumn.ActualWidth;
            currentSetting.ExtraSettingsObj = extraSettings;

            // Failures are swallowed. The new width stays on screen but is not restored on the
            // next load.
            await SQLiteHelper.Instance.Update(currentSetting);
        }
        catch
        {
        }
    }

    #region Product search keyboard navigation

    /// <summary>
    /// Keyboard navigation for the pinned-product popup and the open
    /// product-search dropdown: moves, clears or commits the highlighted product.
    /// </summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels from the UserControl before the combo box sees the key. Setting
        // Handled keeps the ComboBox from moving its own selection.
        if (this.DataContext is not ShopTabsViewModel viewModel) return;
        
        // While the pinned-product popup is open it owns the keyboard.
        if (viewModel.IsPinProductPopupOpen)
        {
            HandlePinProductPopupKey(viewModel, e);
            return;
        }
        
        // Keys only count while the combo has focus and its dropdown is open. Otherwise they pass
        // through untouched.
        if (!ProductComboBox.IsKeyboardFocusWithin) return;
        
        if(!ProductComboBox.IsDropDownOpen) return; 
        
        var columns = ProductSearchColumnCount;

        switch (e.Key)
        {
            case Key.Down:
                if (!viewModel.HasProductSearchResults) break;
                // Moves one row. In grid layout that is 3 items (index 4 → 7); in list layout it
                // is 1.
                viewModel.MoveProductHighlight(columns);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                e.Handled = true;
                break;
            case Key.Up:
                if (!viewModel.HasProductSearchResults) break;
                viewModel.MoveProductHighlight(-columns);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                e.Handled = true;
                break;
            case Key.Next:    // Page Down
                if (!viewModel.HasProductSearchResults) break;
                // Marked handled even with no highlight, so the combo does not page on its own.
                // With a highlight it moves columns × 3 items: 9 in grid layout, 3 in list.
                e.Handled = true;
                if (!viewModel.HasProductHighlight) break;
                viewModel.MoveProductHighlight(columns * PRODUCT_SEARCH_PAGE_ROWS);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                break;
            case Key.Prior:    // Page Up
                if (!viewModel.HasProductSearchResults) break;
                e.Handled = true;
                if (!viewModel.HasProductHighlight) break;
                viewModel.MoveProductHighlight(-columns * PRODUCT_SEARCH_PAGE_ROWS);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                break;
            case Key.Home:    
                if (!viewModel.HasProductSearchResults) break;
                e.Handled = true;
                // With nothing highlighted, Home and End act on the search text caret instead of
                // the list.
                if (!viewModel.HasProductHighlight)
                {
                    MoveProductSearchCaret(toStart: true);
                    break;
                }
                viewModel.MoveProductHighlightToEdge(toLast: false);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                break;
            case Key.End:     
                if (!viewModel.HasProductSearchResults) break;
                e.Handled = true;
                if (!viewModel.HasProductHighlight)
                {
                    MoveProductSearchCaret(toStart: false);
                    break;
                }
                viewModel.MoveProductHighlightToEdge(toLast: true);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                break;
            case Key.Right:
                // Left and Right need a highlight. Without one they fall through and move the
                // caret in the typed text.
                if (!viewModel.HasProductHighlight || !viewModel.HasProductSearchResults) break;
                viewModel.MoveProductHighlight(1);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                e.Handled = true;
                break;
            case Key.Left: 
                if (!viewModel.HasProductHighlight || !viewModel.HasProductSearchResults) break;
                viewModel.MoveProductHighlight(-1);
                ScrollProductHighlightIntoView(viewModel.HighlightedProductIndex);
                e.Handled = true;
                break;
            case Key.Escape:   
                // The first ESC only clears the highlight. A second ESC is left for the combo to
                // close the dropdown.
                if (!viewModel.HasProductHighlight) break;
                viewModel.ClearProductHighlight();
                e.Handled = true;
                break;
            case Key.Return:
            {
                if (!viewModel.HasProductHighlight) break;
                e.Handled = true;
                // A held ENTER commits only once. The key is still marked handled, so repeats do
                // not reach the combo box.
                if (e.IsRepeat) break;

                // Taken before the dropdown closes. The close leads to the grid taking focus, and
                // losing focus clears the highlight.
                var highlighted = viewModel.HighlightedProduct;
                // Close the dropdown ourselves. _suppressDropDownReopen tells
                // DropDownClosed not to reopen it — the chosen product is committed.
                _suppressDropDownReopen = true;
                ProductComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                viewModel.TryCommitProduct(highlighted);
                break;
            }
            default:
                // Any other key (typing) clears the highlight, except modifier and
                // function keys, so pressing Shift doesn't wipe it.
                if (!IsModifierOrNavigationKey(e.Key))
                    viewModel.ClearProductHighlight();
                break;
        }
    }

    /// <summary>True for modifier, lock, Tab, IME-processed, system and function keys.</summary>
    private static bool IsModifierOrNavigationKey(Key key)
    {
        switch (key)
        {
            case Key.Tab:
            case Key.Capital:
            case Key.LWin:
            case Key.RWin:
            case Key.NumLock:
            case Key.Scroll:
            case Key.LeftShift:
            case Key.RightShift:
            case Key.LeftCtrl:
            case Key.RightCtrl:
            case Key.LeftAlt:
            case Key.RightAlt:
            case Key.ImeProcessed:
            // Key.System is what WPF reports for keys pressed with Alt held.
            case Key.System:
                return true;
            default:
                // Function keys F1–F24 are keyboard shortcuts, not search typing.
                return (key >= Key.F1 && key <= Key.F24);
        }
    }
    
    private void PinProductPopup_Opened(object sender, EventArgs e)
    {
        // Focus leaves the combo box, so typing is not sent to the search text while the popup
        // owns the keyboard.
        ShopListViewGrid.Focus();
    }

    // Keyboard navigation inside the pinned-product popup
    private void HandlePinProductPopupKey(ShopTabsViewModel viewModel, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:   // Down, one row of 3 cards
                // 3 equals PIN_PRODUCT_COLUMNS. The page moves of 9 equal 3 columns ×
                // PIN_PRODUCT_PAGE_ROWS 3.
                MovePinHighlight(viewModel, 3, e);
                break;

            case Key.Up:     // Up, one row of 3 cards
                MovePinHighlight(viewModel, -3, e);
                break;

            case Key.Right:  // Right, single card
                MovePinHighlight(viewModel, 1, e);
                break;

            case Key.Left:   // Left, single card
                MovePinHighlight(viewModel, -1, e);
                break;

            case Key.Next:   // Page Down, move 9 cells ahead
                MovePinHighlight(viewModel, 9, e);
                break;

            case Key.Prior: // Page Up, move 9 cells back
                MovePinHighlight(viewModel, -9, e);
                break;

            // With no pinned products, Home and End fall to the default branch, which only logs.
            case Key.Home when viewModel.HasPinProducts:    // Home to card 1
                e.Handled = true;
                viewModel.MovePinProductHighlightToEdge(toLast: false);
                ScrollPinProductHighlightIntoView(viewModel.HighlightedPinProductIndex);
                break;

            case Key.End when viewModel.HasPinProducts:     // End to last card
                e.Handled = true;
                viewModel.MovePinProductHighlightToEdge(toLast: true);
                ScrollPinProductHighlightIntoView(viewModel.HighlightedPinProductIndex);
                break;

            case Key.Return:
                if (!viewModel.HasPinProductHighlight) break;
                e.Handled = true;
                if (e.IsRepeat) break;
                {
                    var highlightedProduct = viewModel.HighlightedPinProduct;
                    // The popup is closed before the commit, using the product captured above.
                    viewModel.IsPinProductPopupOpen = false;
                    viewModel.TryCommitHighlightedPinProduct(highlightedProduct);
                }
                break;

            case Key.Escape:   
                e.Handled = true;
                viewModel.IsPinProductPopupOpen = false;
                break;
            
            // IME keys and Space are left unhandled, so they keep their normal behaviour.
            case Key.ImeConvert:   
            case Key.ImeNonConvert:   
            case Key.ImeAccept:   
            case Key.ImeModeChange:   
            case Key.Space:   
                break;
            //other numbers, alphabets
            default:
                System.Diagnostics.Debug.WriteLine(e);
                break;
        }
    }

    private void MovePinHighlight(ShopTabsViewModel viewModel, int delta, KeyEventArgs e)
    {
        // With no pinned products the key is not marked handled.
        if (!viewModel.HasPinProducts) return;
        e.Handled = true;
        viewModel.MovePinProductHighlight(delta);
        ScrollPinProductHighlightIntoView(viewModel.HighlightedPinProductIndex);
    }

    private void ScrollPinProductHighlightIntoView(int index)
    {
        if (index < 0) return;
        if (PinProductListBox == null) return;

        PinProductListBox.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // Checked again inside the queued action because the item count can change before
                // it runs. Background priority lets layout settle first.
                if (index >= PinProductListBox.Items.Count) return;
                PinProductListBox.ScrollIntoView(PinProductListBox.Items[index]);
            }),
            System.Windows.Threading.DispatcherPriority.Background);
    }

     private void MoveProductSearchCaret(bool toStart)
     {
         // The editable text box is a template part. If it is missing, the caret is left as it is.
         var textBox = ProductComboBox.Template?.FindName("PART_EditableTextBox", ProductComboBox) as TextBox;
         if (textBox == null) return;
         textBox.CaretIndex = toStart ? 0 : textBox.Text.Length;
     }

    /// <summary>Scroll the combo's dropdown panel so the highlighted item is visible.</summary>
    private void ScrollProductHighlightIntoView(int index)
    {
        if (index < 0) return;

        ProductComboBox.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // Same recheck: the list may have been refiltered since the key press.
                if (index >= ProductComboBox.Items.Count) return;

                // Look the panel up lazily so we pick up the live instance after each open.
                var panel = FindProductDropDownPanel();
                if (panel == null) return;

                try
                {
                    // Works by index on a virtualizing panel, so it reaches items whose containers
                    // have not been generated yet.
                    panel.BringIndexIntoViewPublic(index);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ProductSearch] ScrollProductHighlightIntoView: {ex.Message}");
                }
            }),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>The virtualizing panel of the dropdown popup (null when it has no content).</summary>
    private System.Windows.Controls.VirtualizingPanel FindProductDropDownPanel()
    {
        // The panel is looked up on each use. A null Child means the dropdown has no content yet,
        // and nothing is scrolled.
        var popup = ProductComboBox.Template?.FindName("PART_Popup", ProductComboBox) as System.Windows.Controls.Primitives.Popup;
        if (popup == null || popup.Child == null) return null;

        // The dropdown items are hosted inside the Popup's child.
        return FindVisualChild<System.Windows.Controls.VirtualizingPanel>(popup.Child);
    }

        #endregion
}
