/*
 * Code-behind for the shop product grid: it turns pointer, wheel and selection events into
 * view-model calls and keeps a small amount of view state between events. Product picks from the
 * tile list and from the search combo box are first stored in pending fields, then acted on later:
 * the tile list acts on the following mouse-up, the combo box when its drop-down closes. The
 * category bar is scrolled by mouse dragging, using press, move and release handlers that share
 * the drag fields. Scrolling near the end of the product list asks the view model for more
 * products. On Loaded, saved panel widths and the tile size are applied, and the drag thumbs write
 * new widths back to the settings database.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;
using TreeItem = solbeto.Model.TreeItem<solbeto.Model.Category>;
namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopGridViewTemplateView.xaml
    /// </summary>
    public partial class ShopGridViewTemplateView : UserControl
    {
        /// <summary>
        /// Times from StartMeasuringRenderTime until the product list reports its containers
        /// generated; the result is shown as a toast only in debug mode.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Product or ProductLite taken from ProductListView's selection, held until the next
        /// PreviewMouseLeftButtonUp adds it to the order; null means there is nothing to add.
        /// </summary>
        private object _pendingSelectedItem;

        /// <summary>
        /// Distance in device-independent pixels the pointer must move on either axis before a
        /// press becomes a drag; a move of (5, 7) stays a click, while (9, 0) starts dragging.
        /// </summary>
        private const double CategoryBarDragThreshold = 8;
        /// <summary>
        /// Set by a press that may become a drag; cleared on release, or when a move finds the left
        /// button no longer down.
        /// </summary>
        private bool _categoryBarPressed;
        /// <summary>
        /// True only after the threshold was crossed and the mouse captured; mouse-up uses it to
        /// decide whether to release capture and swallow the event.
        /// </summary>
        private bool _categoryBarDragging;
        /// <summary>
        /// Press position plus the two start offsets let each move set an absolute offset from the
        /// total delta, so small per-move rounding does not add up.
        /// </summary>
        private System.Windows.Point _categoryBarDragStart;
        private double _categoryBarStartHorizontalOffset;
        private double _categoryBarStartVerticalOffset;
        public ShopGridViewTemplateView()
        {
            InitializeComponent();
            // The font is resolved from the application's pack URI and the family name in the user
            // settings, so the context menu follows the configured font.
            ButtonContextMenu.FontFamily = new System.Windows.Media.FontFamily(
                new Uri($"pack://application:,,,/OBLAREX;component"), $"./Fonts/#{Properties.Settings.Default.FontFamily}");
            
            // Listen for DataContext changes to handle scroll events dynamically
            this.DataContextChanged += (s, e) =>
            {
                // Runs on every DataContext change; SubscribeToViewModelEvents removes before
                // adding, so repeated calls do not stack the handler on the same view model.
                SubscribeToViewModelEvents();
            };
            
            // Subscribe immediately if DataContext is already set
            SubscribeToViewModelEvents();
            
            // Listen for scroll events in ProductListView to detect when user is near bottom
            ProductListView.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ProductListView_ScrollChanged));
        }
        
        // Track last applied tile size to avoid unnecessary style updates
        private double _appliedTileHeight = double.NaN;
        /// <summary>
        /// NaN compares unequal to every number, so the first Loaded always builds the tile style;
        /// later loads rebuild it only when the configured size differs.
        /// </summary>
        private double _appliedTileWidth = double.NaN;
        
        /// <summary>
        /// Item picked in the search combo box, held between SelectionChanged and DropDownClosed;
        /// only the latest pick survives.
        /// </summary>
        private object _pendingProductComboBoxItem;
        /// <summary>
        /// Registered with AddHandler on ProductListView, so it also sees ScrollChanged bubbling up
        /// from nested scroll viewers, hence the source checks. With ScrollableHeight 3000,
        /// ViewportHeight 800 and VerticalOffset 2300, 700 pixels remain, which is not more than
        /// 800, so more products are requested; at offset 2000 the remaining 1000 exceeds 800 and
        /// nothing happens. This handler does no throttling of its own.
        /// </summary>
        private void ProductListView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Check if the original source is directly our ProductListView's ScrollViewer
            // This avoids capturing scroll events from internal components like popup/edit textbox
            if (!(e.OriginalSource is ScrollViewer scrollViewer) || scrollViewer.ViewportHeight <= 0) return;
            
            // Verify it's the main ScrollViewer of ProductListView, not an internal component
            if (scrollViewer.TemplatedParent != ProductListView) return;
            
            // Ignore scrolling up unless the content size changed
            if (e.VerticalChange < 0 && e.ExtentHeightChange == 0) return;
            
            // Check if we're near the bottom (within one viewport height)
            // This means there's at least one full viewport of content remaining
            if (scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset > scrollViewer.ViewportHeight) return;
            
            // Trigger load more when user scrolls down and reaches near bottom
            if (DataContext is ShopTabsViewModel viewModel)
            {
                // Called on every qualifying scroll event, including content growth while already
                // near the bottom.
                viewModel.TryLoadMoreProducts();
            }
        }

        /// <summary>
        /// Called from the constructor and on each DataContext change; removing an unsubscribed
        /// handler is a no-op, so at most one copy is attached to a given view model.
        /// </summary>
        private void SubscribeToViewModelEvents()
        {
            if (DataContext is ShopTabsViewModel viewModel)
            {
                // Unsubscribe first to avoid double registration and use +=/-= for proper event handling
                viewModel.RequestProductListViewScrollToTop -= OnRequestProductListViewScrollToTop;
                viewModel.RequestProductListViewScrollToTop += OnRequestProductListViewScrollToTop;
            }
        }

        /// <summary>
        /// Dispatched at Background priority so pending layout for a new item list runs first and
        /// the reset applies to the updated content; going through the dispatcher also lets the
        /// event be raised off the UI thread.
        /// </summary>
        private void OnRequestProductListViewScrollToTop()
        {
            // Dispatch to UI thread and find ScrollViewer explicitly
            ProductListView.Dispatcher.InvokeAsync(() =>
            {
                // The null-conditional call below skips scrolling when no ScrollViewer is
                // returned.
                var scrollViewer = ScrollViewerHelper.FindScrollViewer(ProductListView);
                scrollViewer?.ScrollToTop();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns the category list to its first entry; an empty list is skipped so Items[0] is
        /// never read.
        /// </summary>
        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CategoryListView.Items.Count > 0)
                CategoryListView.ScrollIntoView(CategoryListView.Items[0]);
        }

        /// <summary>
        /// A drag is armed only for mouse input (StylusDevice is null), only when the content
        /// overflows on some axis, and never when the press is on a scroll bar, so scroll bar parts
        /// keep their own behaviour. The press is not handled, so a click still reaches the
        /// category button until movement passes the threshold.
        /// </summary>
        private void CategoryBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Reset in case an earlier press ended without a mouse-up reaching this handler.
            _categoryBarDragging = false;
            _categoryBarPressed = e.StylusDevice == null
                && (scrollViewer.ScrollableWidth > 0 || scrollViewer.ScrollableHeight > 0)
                && !IsInsideScrollBar(e.OriginalSource as DependencyObject, scrollViewer);

            if (!_categoryBarPressed) return;

            // Position and offsets are captured only for an armed press; moves compare against
            // these values.
            _categoryBarDragStart = e.GetPosition(scrollViewer);
            _categoryBarStartHorizontalOffset = scrollViewer.HorizontalOffset;
            _categoryBarStartVerticalOffset = scrollViewer.VerticalOffset;
        }

        /// <summary>
        /// Press at (100, 20) with HorizontalOffset 50, then move to (70, 22): delta is (-30, 2), X
        /// passes the threshold, dragging starts and the offset becomes 50 - (-30) = 80, so the
        /// content follows the pointer.
        /// </summary>
        private void CategoryBar_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_categoryBarPressed) return;

            var scrollViewer = (ScrollViewer)sender;
            // The button was released without a mouse-up reaching the bar, for example outside it
            // before capture; disarming stops later moves from scrolling.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _categoryBarPressed = false;
                return;
            }

            var delta = e.GetPosition(scrollViewer) - _categoryBarDragStart;

            if (!_categoryBarDragging)
            {
                if (Math.Abs(delta.X) < CategoryBarDragThreshold && Math.Abs(delta.Y) < CategoryBarDragThreshold)
                    return;
                _categoryBarDragging = true;
                // Capture keeps moves and the release arriving here even when the pointer leaves
                // the bar mid-drag.
                scrollViewer.CaptureMouse();
            }

            scrollViewer.ScrollToHorizontalOffset(_categoryBarStartHorizontalOffset - delta.X);
            scrollViewer.ScrollToVerticalOffset(_categoryBarStartVerticalOffset - delta.Y);
            // Handled only once dragging, so children do not react to the moves of a drag.
            e.Handled = true;
        }

        /// <summary>
        /// The release is swallowed only after a real drag, so ending a drag does not click the
        /// category under the pointer, while a plain click passes through untouched.
        /// </summary>
        private void CategoryBar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _categoryBarPressed = false;
            if (!_categoryBarDragging) return;

            _categoryBarDragging = false;
            ((ScrollViewer)sender).ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling; one notch down (Delta -120) adds 120
        /// to the offset. Without horizontal overflow the event is left unhandled so an outer
        /// scroller gets it.
        /// </summary>
        private void CategoryBar_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            if (scrollViewer.ScrollableWidth <= 0) return;

            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Raised when a binding updates the bar's target, such as a replaced category list; the
        /// bar returns to its start so the old list's offset is not kept. Nothing happens unless
        /// the sender's logical parent is a ScrollViewer.
        /// </summary>
        private void CategoryBar_ListReplaced(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            if (((FrameworkElement)sender).Parent is not ScrollViewer scrollViewer) return;

            scrollViewer.ScrollToHorizontalOffset(0);
            scrollViewer.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Deferred to ContextIdle, below the layout and render priorities, so the panel has been
        /// rearranged and its containers exist before the selected category is brought into view.
        /// </summary>
        private void CategoryBar_LayoutToggled(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Without a view model or a selected category there is nothing to return to.
                var selectedId = (DataContext as ShopTabsViewModel)?.SelectedCategory?._id;
                if (selectedId == null) return;

                // Resolve the container by identity, not index, return to the same category
                // after the panel switches between wrap (Wrap) and scroll (NoWrap) layout.
                var categoryItem = CategoryBarItemsControl.Items
                    .OfType<Category>().FirstOrDefault(c => c._id == selectedId);
                if (categoryItem == null) return;

                var container = CategoryBarItemsControl.ItemContainerGenerator
                                   .ContainerFromItem(categoryItem) as FrameworkElement;
                // A container not yet generated gives null, and then nothing is scrolled.
                container?.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Walks visual parents from the pressed element up to stopAt and reports whether a
        /// ScrollBar lies on the way; a press on a thumb goes Thumb, Track, ScrollBar and returns
        /// true. A non-Visual node, such as text content, ends the walk with false.
        /// </summary>
        private static bool IsInsideScrollBar(DependencyObject node, DependencyObject stopAt)
        {
            while (node is Visual && !ReferenceEquals(node, stopAt))
            {
                if (node is System.Windows.Controls.Primitives.ScrollBar) return true;
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        private void ProductComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only remember the pick. Reassigning SelectedItem/SearchTerm
            // here fired PropertyChanged while the PART_Popup was still
            // open, which re-opened it and reset the highlight to the
            // first item. Cleanup is deferred to DropDownClosed.
            if (e.AddedItems == null || e.AddedItems.Count == 0) return;
            // Only the first added item is kept; a later change while the popup is open overwrites
            // it, so the last highlighted pick wins.
            _pendingProductComboBoxItem = e.AddedItems[0];
        }

        /// <summary>
        /// The pending pick is taken and cleared first, so a close without a new selection adds
        /// nothing. The work runs at Background priority after the close completes: a ProductLite
        /// goes through its command, a Product through the barcode path by its code, then the
        /// search text, keyboard focus and selection are cleared.
        /// </summary>
        private void ProductComboBox_DropDownClosed(object sender, EventArgs e)
        {
            var picked = _pendingProductComboBoxItem;
            _pendingProductComboBoxItem = null;
            if (picked == null) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;

            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (picked is ProductLite productLite)
                {
                    viewModel.AddProductLiteToOrderCommand?.Execute(productLite);
                }
                else if (picked is Product product)
                {
                    await viewModel.OnScanBarcodeAddProductToOrderListAsync(product.code);
                }

                if (viewModel != null)
                {
                    viewModel.SearchTerm = string.Empty;
                    Keyboard.ClearFocus();
                }
                // Clearing the selection raises SelectionChanged with no added items, which the
                // handler ignores, so no new pick is queued.
                ProductComboBox.SelectedItem = null;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The walk stops at the first node that decides: a button or item leaves the click to the
        /// ComboBox; the template's own editable TextBox toggles the popup. Clicks on anything else
        /// are left alone.
        /// </summary>
        private void ProductComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the editable TextBox toggles the popup.
            // Clicks on buttons (such as the drop-down toggle) and on items are left to the ComboBox.
            for (DependencyObject node = e.OriginalSource as DependencyObject;
                 node != null && !ReferenceEquals(node, ProductComboBox);
                 node = VisualTreeHelper.GetParent(node))
            {
                if (node is System.Windows.Controls.Primitives.ButtonBase || node is ComboBoxItem) return;
                if (node is TextBox tb && ReferenceEquals(tb.TemplatedParent, ProductComboBox))
                {
                    ProductComboBox.IsDropDownOpen = !ProductComboBox.IsDropDownOpen;
                    return;
                }
            }
        }

        /// <summary>
        /// Only in kiosk mode is the template's editable TextBox hooked; removing before adding
        /// keeps one subscription when Loaded fires again. If the template has no such part, the
        /// pattern test fails and nothing is hooked.
        /// </summary>
        private void ProductComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;
            if (!viewModel.isKioskMode) return;

            if (ProductComboBox.Template.FindName("PART_EditableTextBox", ProductComboBox) is TextBox editableTextBox)
            {
                editableTextBox.TextChanged -= ProductComboBox_EditableTextChanged;
                editableTextBox.TextChanged += ProductComboBox_EditableTextChanged;
            }
        }

        /// <summary>
        /// Opens the popup for non-empty typed text while it is closed; clearing the text never
        /// opens it.
        /// </summary>
        private void ProductComboBox_EditableTextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;
            if (!viewModel.isKioskMode) return;
            // The caret is still inside the editable TextBox after the virtual
            // keyboard closes, so reopen only on a real physical-keyboard edit.
            if (SoftKeyboardManager.IsKeyboardVisible) return;
            if (!ProductComboBox.IsDropDownOpen && !string.IsNullOrEmpty(((TextBox)sender).Text))
                ProductComboBox.IsDropDownOpen = true;
        }

        /// <summary>
        /// Any exception from Focus is ignored; the button only gives the search box focus.
        /// </summary>
        private void OpenSoftKeyboardButton_Click(object sender, RoutedEventArgs e)
        {
            // Give the product search box focus so the soft keyboard can open for it.
            try { ProductComboBox.Focus(); } catch { }
        }

        /// <summary>
        /// Marking the event handled stops WPF from shifting the window when a touch pan reaches
        /// the end of a scroll viewer.
        /// </summary>
        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // stop the animation at the boundary
            e.Handled = true;
        }

        /// <summary>
        /// The ListView index is used to read viewModel.CategoryList, so both must hold categories
        /// in the same order. Only top-level tree nodes are searched, and nodes whose containers
        /// are not generated are skipped; the matching node by _id is selected.
        /// </summary>
        private void CategoryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;

            int selectedCategoryIndex = CategoryListView.SelectedIndex;
            if (viewModel.CategoryList != null && selectedCategoryIndex > -1 && viewModel.CategoryList.Count > 0)
            {
                var selectedCategory = viewModel.CategoryList[selectedCategoryIndex];
                var resultTreeViewNodeList = CategoryTreeView.ItemContainerGenerator.Items;
                foreach (TreeItem treeViewNode in resultTreeViewNodeList)
                {
                    // Get TreeViewItem container
                    TreeViewItem treeViewItem = (TreeViewItem)CategoryTreeView.ItemContainerGenerator.ContainerFromItem(treeViewNode);
                    if (treeViewItem != null && treeViewNode.Item._id.Equals(selectedCategory._id))
                    {
                        // Highlight TreeViewItem
                        treeViewItem.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// A tap on a category entry sends its Category to SelectedCategoryVerticalCommand; other
        /// content is ignored.
        /// </summary>
        private void CategoryListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ShopTabsViewModel viewModel)
            {
                if (viewModel == null) return;
                if (sender is not ListViewItem listViewItem) return;
                if (listViewItem.Content is Category category)
                {
                    viewModel.SelectedCategoryVerticalCommand.Execute(category);
                }
            }
        }

        /// <summary>
        /// Only a selected row adds its product: a ProductLite through
        /// AddProductLiteToOrderCommand, a Product through AddProductToOrderCommand.
        /// </summary>
        private void ListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ShopTabsViewModel viewModel)
            {
                if (viewModel == null) return;
                var row = (System.Windows.Controls.ListViewItem)sender;
                if (row == null) return;
                if (!row.IsSelected) return;

                if (row.Content is ProductLite productLite)
                {
                    viewModel.AddProductLiteToOrderCommand.Execute(productLite);
                }
                else if (row.Content is Product product)
                {
                    viewModel.AddProductToOrderCommand.Execute(product);
                }
            }
        }

        /// <summary>
        /// Saved widths apply only inside each panel's MinWidth..MaxWidth; a value outside that
        /// range, such as 0, keeps the XAML width.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLiveCameraPreview();

            // Persisted resizable-panel widths for Shop Tab mode
            var extra = Utility.Instance.SolveNorettings.ExtraSettingsSnapshot;
            double savedShopCategoryWidth = extra.shopVerticalCategoryWidth;
            if (savedShopCategoryWidth >= VerticalCategoryRoot.MinWidth
                && savedShopCategoryWidth <= VerticalCategoryRoot.MaxWidth)
            {
                VerticalCategoryRoot.Width = savedShopCategoryWidth;
            }

            double savedKioskCategoryWidth = extra.kioskVerticalCategoryWidth;
            if (savedKioskCategoryWidth >= KioskVerticalCategoryRoot.MinWidth
                && savedKioskCategoryWidth <= KioskVerticalCategoryRoot.MaxWidth)
            {
                KioskVerticalCategoryRoot.Width = savedKioskCategoryWidth;
            }

            double savedOrderCartWidth = extra.orderCartWidth;
            if (Utility.Instance.isPortraitDisplay())
            {
                // Portrait display: pin the cart to the full screen width, overriding any saved width.
                OrderCartRoot.Width = SystemParameters.PrimaryScreenWidth - 80.0;
            }
            else if (savedOrderCartWidth >= OrderCartRoot.MinWidth
                     && savedOrderCartWidth <= OrderCartRoot.MaxWidth)
            {
                // In landscape the saved cart width is used; in portrait it is never read.
                OrderCartRoot.Width = savedOrderCartWidth;
            }

            // The quick toolbar opens or stays closed as the shop settings left it.
            if (RightToolbarMenu.IsQuickToolbarExpanded != Utility.Instance.SolveNorettings.isQuickToolbarExpanded)
            {
                // ToggleQuickToolbar flips the state, so it is called only when the current state
                // differs from the saved one.
                RightToolbarMenu.ToggleQuickToolbar();
            }

            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;

            // StartMeasuringRenderTime restarts this stopwatch, so the measured span begins there.
            _stopwatch.Start(); // Start the stopwatch

            // Only recreate ItemContainerStyle when tile size actually changed
            var newTileHeight = Utility.Instance.SolveNorettings.ColumnProductHeight;
            // Kiosk mode on a portrait display widens tiles by 30; a configured width of 180
            // becomes 210.
            var newTileWidth = Utility.Instance.isKioskMode && Utility.Instance.isPortraitDisplay()
                ? Utility.Instance.SolveNorettings.ColumnProductWidth + 30
                : Utility.Instance.SolveNorettings.ColumnProductWidth;

            // Loaded can run more than once; an unchanged size leaves the current style in place.
            if (newTileHeight != _appliedTileHeight || newTileWidth != _appliedTileWidth)
            {
                // A Style in use is sealed and cannot be edited, so a fresh style is built and
                // filled from the old one.
                var newStyle = new Style(typeof(ListViewItem));
                
                // Preserve existing setters from original style
                if (ProductListView.ItemContainerStyle != null)
                {
                    foreach (var setter in ProductListView.ItemContainerStyle.Setters.OfType<Setter>())
                    {
                        // Setters are copied as new objects so SetOrUpdateSetter can change the
                        // copies while the new style is still unsealed.
                        newStyle.Setters.Add(new Setter(setter.Property, setter.Value));
                    }
                    foreach (var eventSetter in ProductListView.ItemContainerStyle.Setters.OfType<EventSetter>())
                    {
                        // Event setters are carried over so item event handlers wired through the
                        // old style keep working.
                        newStyle.Setters.Add(new EventSetter(eventSetter.Event, eventSetter.Handler));
                    }
                }
                
                // Replaces a copied height or width setter instead of adding a second one for the
                // same property.
                SetOrUpdateSetter(newStyle, ListViewItem.HeightProperty, newTileHeight);
                SetOrUpdateSetter(newStyle, ListViewItem.WidthProperty, (double)newTileWidth);
                
                ProductListView.ItemContainerStyle = newStyle;
                
                _appliedTileHeight = newTileHeight;
                _appliedTileWidth = (double)newTileWidth;
            }

            // Attach event handler and start measurement
            StartMeasuringRenderTime();

            // Hide TakeAway/AtShop toggle when setting hideOptionTakeAwayOrAtShop
            takeAwayOrEatAtShopToggleButton.Visibility =
                Utility.Instance.SolveNorettings.hideOptionTakeAwayOrAtShop
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Restart zeroes and starts the timer; detaching before attaching keeps exactly one
        /// StatusChanged handler across repeated loads.
        /// </summary>
        private void StartMeasuringRenderTime()
        {
            _stopwatch.Restart();  // Restart stopwatch if already used

            // Attach StatusChanged event handler (detach first to prevent duplicates)
            ProductListView.ItemContainerGenerator.StatusChanged -= OnStatusChanged;
            ProductListView.ItemContainerGenerator.StatusChanged += OnStatusChanged;
        }

        /// <summary>
        /// On ContainersGenerated the stop is queued at Loaded priority, below Render, so it comes
        /// after layout and render work queued above it. The handler detaches itself, so only the
        /// first generation after each start is measured.
        /// </summary>
        private void OnStatusChanged(object sender, EventArgs e)
        {
            if (ProductListView.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _stopwatch.Stop(); // Stop the stopwatch

                    if (DataContext is ShopTabsViewModel viewModel && Utility.Instance.isDebugMode)
                    {
                        string message = $"Rendered in {_stopwatch.ElapsedMilliseconds} ms";
                        viewModel.ToastMessage(message, type: "success");
                    }

                    // Detach event handler after measurement
                    ProductListView.ItemContainerGenerator.StatusChanged -= OnStatusChanged;

                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Updates the first Setter for the property or adds one; the style must not be sealed yet,
        /// which holds here because it is called before the style is assigned.
        /// </summary>
        private void SetOrUpdateSetter(Style style, DependencyProperty property, object value)
        {
            var existingSetter = style.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == property);
            if (existingSetter != null)
            {
                existingSetter.Value = value;
            }
            else
            {
                style.Setters.Add(new Setter(property, value));
            }
        }

        /// <summary>
        /// The player is assigned only when CCTV settings exist and showLiveCamera is on; otherwise
        /// vlcPlayer is left as it is.
        /// </summary>
        private void LoadLiveCameraPreview()
        {
            if (DataContext is not ShopTabsViewModel viewModel) return;

            if(viewModel.CCTVSetting != null && viewModel.CCTVSetting.showLiveCamera)
            {
                vlcPlayer.MediaPlayer = viewModel.videoPlayer;
            }
        }
        /// <summary>
        /// The item is stashed and the selection cleared at Background priority; with the selection
        /// cleared, tapping the same product again changes the selection again and it can be added
        /// once more. The clearing raises this handler with no selected item, which does nothing.
        /// </summary>
        private void ProductListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;

            if (ProductListView.SelectedItem != null)
            {
                // Store the selection and clear it to prevent multiple adds
                _pendingSelectedItem = ProductListView.SelectedItem;
                Dispatcher.BeginInvoke(new System.Action(() => ProductListView.SelectedItem = null), 
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Consumes the stashed item on release; it is cleared even without a view model, so a
        /// stale pick is never added on a later click.
        /// </summary>
        private void ProductListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as ShopTabsViewModel;
            if (viewModel != null && _pendingSelectedItem != null)
            {
                // Add the stored item (works for both ProductLite and Product)
                if (_pendingSelectedItem is ProductLite productLite)
                {
                    viewModel.AddProductLiteToOrderCommand.Execute(productLite);
                }
                else if (_pendingSelectedItem is Product product)
                {
                    viewModel.AddProductToOrderCommand.Execute(product);
                }
            }
            _pendingSelectedItem = null;
            // Clear selection AFTER our processing is done
            if (ProductListView.SelectedItem != null)
            {
                Dispatcher.BeginInvoke(new System.Action(() => ProductListView.SelectedItem = null), 
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Unlike the category bar handler, this one always turns the wheel into horizontal
        /// scrolling and always handles it; the sender must be a ScrollViewer.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;

            // Horizontal Scroll
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);

            // Stop vertical scrolling
            e.Handled = true;
        }
        /// <summary>
        /// The button's DataContext is the Promotion of its template item, which is passed on to
        /// ViewPromotionDetailCommand.
        /// </summary>
        private void PromotionItemButtonClicked(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;

            if (sender is Button button && button.DataContext is Promotion promotion)
            {
                viewModel.ViewPromotionDetailCommand.Execute(promotion);
            }
        }

        private void CheckboxClickedShowOnlyBuffet(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ShopTabsViewModel) return;
            if (DataContext is not ShopTabsViewModel viewModel) return;
            // Re-runs product filtering after the buffet checkbox changes.
            viewModel.OnFilterChangedAsync();
        }

        /// <summary>
        /// The arrow icon points where the panel would go next: left while it is shown, right while
        /// it is hidden.
        /// </summary>
        private void ToggleShowHideDiffPauseSaleListView(object sender, MouseButtonEventArgs e)
        {
            if (DiffOrderPauseSaleListView.Visibility == Visibility.Visible)
            {
                DiffOrderPauseSaleListView.Visibility = Visibility.Collapsed;
                ToggleShowHideDiffPauseSaleListViewIcon.Kind = PackIconKind.ArrowRightThinCircleOutline;
            }
            else
            {
                DiffOrderPauseSaleListView.Visibility = Visibility.Visible;
                ToggleShowHideDiffPauseSaleListViewIcon.Kind = PackIconKind.ArrowLeftThinCircleOutline;
            }
        }
        /// <summary>
        /// This handler only opens the quick toolbar; closing is left to the toolbar itself.
        /// </summary>
        private void RightToolbar_Click(object sender, MouseButtonEventArgs e)
        {
            // Only expand the quick toolbar when it is closed.
            if (RightToolbarMenu != null && !RightToolbarMenu.IsQuickToolbarExpanded)
            {
                RightToolbarMenu.ToggleQuickToolbar();
            }
        }

        /// <summary>
        /// Moves that would leave the range are ignored, not clamped: with MinWidth 150 and
        /// ActualWidth 160, a change of -20 gives 140, so the width stays 160.
        /// </summary>
        private void CategoryPanelResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = VerticalCategoryRoot.ActualWidth + e.HorizontalChange;
            if (newWidth >= VerticalCategoryRoot.MinWidth && newWidth <= VerticalCategoryRoot.MaxWidth)
                VerticalCategoryRoot.Width = newWidth;
        }

        /// <summary>
        /// The final width is written to ExtraSettingsObj, assigned back and saved through SQLite;
        /// UserControl_Loaded reads it on a later load. Any failure is swallowed, so the width then
        /// lasts only for this session.
        /// </summary>
        private async void CategoryPanelResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                var extra = settings.ExtraSettingsObj;
                extra.shopVerticalCategoryWidth = VerticalCategoryRoot.ActualWidth;
                settings.ExtraSettingsObj = extra;
                await DatabaseServices.SQLiteHelper.Instance.Update(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same range rule as the shop category panel, applied to the kiosk panel's own limits.
        /// </summary>
        private void KioskCategoryPanelResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = KioskVerticalCategoryRoot.ActualWidth + e.HorizontalChange;
            if (newWidth >= KioskVerticalCategoryRoot.MinWidth && newWidth <= KioskVerticalCategoryRoot.MaxWidth)
                KioskVerticalCategoryRoot.Width = newWidth;
        }

        /// <summary>
        /// Persists the kiosk panel width the same way; failures are swallowed.
        /// </summary>
        private async void KioskCategoryPanelResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                var extra = settings.ExtraSettingsObj;
                extra.kioskVerticalCategoryWidth = KioskVerticalCategoryRoot.ActualWidth;
                settings.ExtraSettingsObj = extra;
                await DatabaseServices.SQLiteHelper.Instance.Update(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With ActualWidth 400, dragging 50 to the left (HorizontalChange -50) gives 450, applied
        /// only if it fits MinWidth..MaxWidth.
        /// </summary>
        private void OrderCartResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Resizer sits at the left edge of the cart; dragging left (negative delta) widens it.
            double newWidth = OrderCartRoot.ActualWidth - e.HorizontalChange;
            if (newWidth >= OrderCartRoot.MinWidth && newWidth <= OrderCartRoot.MaxWidth)
                OrderCartRoot.Width = newWidth;
        }

        /// <summary>
        /// Persists the cart width; on a portrait display Loaded overrides it, so the saved value
        /// takes effect only in landscape.
        /// </summary>
        private async void OrderCartResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                var settings = Utility.Instance.SolveNorettings;
                var extra = settings.ExtraSettingsObj;
                extra.orderCartWidth = OrderCartRoot.ActualWidth;
                settings.ExtraSettingsObj = extra;
                await DatabaseServices.SQLiteHelper.Instance.Update(settings);
            }
            catch
            {
            }
        }
    }
}
