using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Realms;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Windows.Threading;
using System.Xml.Serialization;
using Dapper;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Interface;
using solbeto.Model;
using solbeto.Properties;
using Unity;
using Serilog;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        public string KioskOrderReceivingNote
        {
            get => _kioskOrderReceivingNote;
            set => SetProperty(ref _kioskOrderReceivingNote, value);
        }

        public string QueueReceiptPrefix
        {
            get => _queueReceiptPrefix;
            set => SetProperty(ref _queueReceiptPrefix, value);
        }

        public string QueueOrderPrefix
        {
            get => _queueOrderPrefix;
            set => SetProperty(ref _queueOrderPrefix, value);
        }

        public string QueuePauseSalePrefix
        {
            get => _queuePauseSalePrefix;
            set => SetProperty(ref _queuePauseSalePrefix, value);
        }

        public event Action RequestProductListViewScrollToTop;

        public bool hiddenReceiptContentListView
        {
            get => _hiddenReceiptContentListView;
            set => SetProperty(ref _hiddenReceiptContentListView, value);
        }

        public bool isShowPauseSaleButton
        {
            get => _isShowPauseSaleButton;
            set => SetProperty(ref _isShowPauseSaleButton, value);
        }

        //Queue System
        public bool isEnableQueueSystem
        {
            get => _isEnableQueueSystem;
            set => SetProperty(ref _isEnableQueueSystem, value);
        }

        public bool isEnableScheduledQueueReset
        {
            get => _isEnableScheduledQueueReset;
            set => SetProperty(ref _isEnableScheduledQueueReset, value);
        }

        public string scheduledQueueResetTime
        {
            get => _scheduledQueueResetTime;
            set => SetProperty(ref _scheduledQueueResetTime, value);
        }

        public bool isShowQRCodePromtPay
        {
            get => _isShowQRCodePromtPay;
            set => SetProperty(ref _isShowQRCodePromtPay, value);
        }

        public string FoodDeliveryNumber
        {
            get => _foodDeliveryNumber;
            set => SetProperty(ref _foodDeliveryNumber, value);
        }
        //Online/Offline
        public bool isShowToggleOfflineMode
        {
            get => _isShowToggleOfflineMode;
            set => SetProperty(ref _isShowToggleOfflineMode, value);
        }

        public bool isOfflineMode
        {
            get => _isOfflineMode;
            set
            {
                // isFetchDataFromServer is raised only when the mode actually changes, so bindings
                // on it re-read after each switch between online and offline.
                if (SetProperty(ref _isOfflineMode, value))
                {
                    RaisePropertyChanged("isFetchDataFromServer");
                }
            }
        }

        /// <summary>
        /// Each lazy command is created on first access, and the same instance is returned
        /// afterwards, so all bindings share one object.
        /// </summary>
        public DelegateCommand ToggleOfflineModeCommand =>
        _toggleOfflineModeCommand ?? (_toggleOfflineModeCommand = new DelegateCommand(OnToggleOfflineMode));

        public DelegateCommand SetOnlineModeCommand =>
        _setOnlineModeCommand ?? (_setOnlineModeCommand = new DelegateCommand(OnSetOnlineMode));

        public DelegateCommand SetOfflineModeCommand =>
        _setOfflineModeCommand ?? (_setOfflineModeCommand = new DelegateCommand(OnSetOfflineMode));

        public DelegateCommand OpenConnectionModeHelpCommand =>
        _openConnectionModeHelpCommand ?? (_openConnectionModeHelpCommand = new DelegateCommand(OnOpenConnectionModeHelp));
        //Hybrid mode

        public bool isHybridDegraded
        {
            get => _isHybridDegraded;
            set => SetProperty(ref _isHybridDegraded, value);
        }

        /// <summary>
        /// This is null unless the hybrid mode is degraded, so HYBRID_TIMEOUT applies only while
        /// degraded. It reads the field, not the property.
        /// </summary>
        private TimeSpan? HybridSubmitTimeout =>
        _isHybridDegraded ? HYBRID_TIMEOUT : (TimeSpan?)null;

        //webview mode
        public bool isAlreadyWebviewTab { get; set; }
        public bool _isActionPerformed { get; set; }

        public int remainingMqttTimeout { get; set; }
        public double remainingNextPromotionTimeout { get; set; }
        public double remainingExpirePromotionTimeout { get; set; }


        public IList<string> note_in_receipt { get; set; }
        public Dictionary<string, List<Category>> CategoryChildrenMap
        {
            get => _categoryChildrenMap;
            set
            {
                SetProperty(ref _categoryChildrenMap, value);
            }
        }
        public bool KeepAlive
        {
            // Returning true makes Prism keep this view model in the region after navigating away,
            // so search, highlight and order state survive a return to the tab.
            get { return true; }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                // The result of SetProperty is ignored, so the capture and OnChangeTabIndex run on
                // every assignment, including one with the current index. CaptureAsync is not
                // awaited, so the setter returns before the capture finishes.
                SetProperty(ref _selectedTabIndex, value);
                WebStorageMirrorService.CaptureAsync();
                OnChangeTabIndex(value);
            }
        }

        public bool isEnableAvoidVat
        {
            get => _isEnableAvoidVat;
            set
            {
                SetProperty(ref _isEnableAvoidVat, value);
                // With no ShopSetting loaded, isUseRegisterVat keeps its previous value. Otherwise
                // register_vat true gives false while avoid VAT is on, and true while it is off.
                if (ShopSetting != null)
                    isUseRegisterVat = ShopSetting.register_vat && !value;//If bypass VAT then it should be hidden from receipt
            }
        }

        public string TableName
        {
            get => _tableName;
            set => SetProperty(ref _tableName, value);
        }


        public bool isPortraitDisplay
        {
            // The getter always asks Utility and never reads the stored field. The setter only
            // raises a change so that bindings query the orientation again.
            get => Utility.Instance.isPortraitDisplay();
            set => SetProperty(ref _isPortraitDisplay, value);
        }

        public BannerSetting BannerSettings
        {
            get => _bannerSettings;
            set => SetProperty(ref _bannerSettings, value);
        }

        public ImageClassifierSetting ClassifierSetting
        {
            get => _classifierSetting;

            set
            {
                SetProperty(ref _classifierSetting, value);
                // isAIClassifierEnabled is computed from ClassifierSetting and is refreshed only
                // through this setter. Changing isEnable on the same object raises nothing here.
                RaisePropertyChanged("isAIClassifierEnabled");
            }
        }

        public bool isAIClassifierEnabled
        {
            get => ClassifierSetting != null && ClassifierSetting.isEnable;
        }

        public string BgPath
        {
            get => _bgPath;
            set => SetProperty(ref _bgPath, value);
        }

        public string KioskBackgroundVideoPath
        {
            get => _kioskBackgroundVideoPath;
            set => SetProperty(ref _kioskBackgroundVideoPath, value);
        }

        public bool IsKioskBackgroundVideoEnabled
        {
            get => _isKioskBackgroundVideoEnabled;
            set => SetProperty(ref _isKioskBackgroundVideoEnabled, value);
        }

        public string BusinessType
        {
            get => _businessType;
            set => SetProperty(ref _businessType, value);
        }

        // Ecommerce
        public bool ShowGuidelinePickUpOrderAtCounter
        {
            get => _showGuidelinePickUpOrderAtCounter;
            set => SetProperty(ref _showGuidelinePickUpOrderAtCounter, value);
        }

        public double ShippingPerKilogram
        {
            get => _shippingPerKilogram;
            set
            {
                SetProperty(ref _shippingPerKilogram, value);
                // ShippingPerKilogram is divided by 1000 and multiplied by TotalWeight, so
                // TotalWeight is taken per gram. For example, a rate of 40 per kilogram, a weight
                // of 2500 and a packaging price of 15 give 40 / 1000 × 2500 + 15 = 115.
                ShippingCost = DecimalExtensions.ToDouble(
                    DecimalExtensions.Multiply(DoubleExtension.Divide(value, 1000), TotalWeight)
                        .Addition(PackagingPrice)
                );

                // The rate is written to the user settings file on every assignment, even when the
                // value repeats the current one.
                Settings.Default.ShippingPerKilogram = value;
                Settings.Default.Save();
            }
        }

        public double PackagingPrice
        {
            get => _packagingPrice;
            set
            {
                SetProperty(ref _packagingPrice, value);
                // This uses the same formula as the ShippingPerKilogram setter, with the new
                // packaging price as the added term. Both setters must stay in step, or
                // ShippingCost would depend on which of them was set last.
                ShippingCost = DecimalExtensions.ToDouble(
                    DecimalExtensions.Multiply(DoubleExtension.Divide(ShippingPerKilogram, 1000), TotalWeight)
                        .Addition(value)
                );
                Settings.Default.PackagingPrice = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Custom exit button title for kiosk mode
        /// </summary>
        public string KioskExitButtonTitle
        {
            get => _kioskExitButtonTitle;
            set => SetProperty(ref _kioskExitButtonTitle, value);
        }
        public Category SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                SetProperty(ref _selectedCategory, value);
                // Filtering starts on every assignment and is not awaited, so the setter returns
                // before the filter ends.
                OnFilterChangedAsync();
            }
        }

        public TreeItem<Category> SelectedItem  {
            get => _selectedCategoryTreeItem;
            set
            {
                // A null tree item leaves the previous SelectedCategory in place, so clearing the
                // tree selection does not clear the category filter.
                SetProperty(ref _selectedCategoryTreeItem, value);

                // Only update SelectedCategory if we have a valid new value
                if (value != null && value.Item != null)
                {
                    Category item = value.Item;
                    SelectedCategory = item;
                }
            }
        }

        public bool isShowRestaurantDisplay
        {
            get => _isShowRestaurantDisplay;
            set => SetProperty(ref _isShowRestaurantDisplay, value);
        }

        public bool IsEditingSplitPaymentPausesale
        {
            get => _isEditingSplitPaymentPausesale;
            set => SetProperty(ref _isEditingSplitPaymentPausesale, value);
        }

        public bool isShowQueueDisplay
        {
            get => _isShowQueueDisplay;
            set => SetProperty(ref _isShowQueueDisplay, value);
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                SetProperty(ref _searchTerm, value);
                RaisePropertyChanged(nameof(SuggestCompleteProductName));
                // Every change of the term re-filters the products, also without awaiting.
                OnFilterChangedAsync();
            }
        }

        // Productbar VM

        public int HighlightedProductIndex
        {
            get => _highlightedProductIndex;
            // The setter is private so that index and product change only through the helpers
            // below, which keep the pair consistent.
            private set => SetProperty(ref _highlightedProductIndex, value);
        }
        public Product HighlightedProduct
        {
            get => _highlightedProduct;
            private set
            {
                SetProperty(ref _highlightedProduct, value);
                // HasProductHighlight depends on the product only, so it is raised here and not
                // from the index setter.
                RaisePropertyChanged(nameof(HasProductHighlight));
            }
        }
        public bool HasProductHighlight => _highlightedProduct != null;
        /// <summary>
        /// This is null when the view is not a ListCollectionView. Every highlight method then
        /// treats the results as empty.
        /// </summary>
        private ListCollectionView ProductSearchResults => ProductListCollectionView as ListCollectionView;

        // Sets index and product together, clamped to the collection; an
        // empty collection or a negative index clears the highlight.
        private void SetHighlightedProductIndex(int index)
        {
            ListCollectionView collection = ProductSearchResults;
            int count = collection?.Count ?? 0;
            if (count == 0 || index < 0)
            {
                HighlightedProductIndex = -1;
                HighlightedProduct = null;
                return;
            }
            // An index past the end lands on the last row: 7 with 5 rows becomes 4.
            if (index >= count) index = count - 1;
            HighlightedProductIndex = index;
            // A row that is not a Product leaves a valid index with a null product.
            // ResyncProductHighlight later treats that pair as no highlight and clears it.
            HighlightedProduct = collection.GetItemAt(index) as Product;
        }

        // Re-resolves HighlightedProduct to its current index after the
        // collection is re-filtered. The highlight is cleared when the
        // product is no longer in the collection.
        private void ResyncProductHighlight()
        {
            Product product = HighlightedProduct;

            // No product highlighted but the index still claims one.
            // Snap back to "no highlight".
            if (product == null)
            {
                if (HighlightedProductIndex >= 0)
                    ClearProductHighlight();
                return;
            }

            ListCollectionView collection = ProductSearchResults;
            if (collection == null)
            {
                ClearProductHighlight();
                return;
            }

            int resolvedIndex = collection.IndexOf(product);
            if (resolvedIndex < 0)
            {
                // Product got filtered out — don't let the highlight silently
                // jump to whatever row now happens to be at this index.
                ClearProductHighlight();
                return;
            }

            // Only the index moves and the product stays the same. A highlighted product that
            // moves from row 5 to row 2 after re-filtering stays highlighted at row 2.
            HighlightedProductIndex = resolvedIndex;
        }

        // Drops both the index and the product in one motion.
        public void ClearProductHighlight()
        {
            // Returning early avoids raising change notifications when nothing is highlighted.
            if (_highlightedProductIndex < 0 && _highlightedProduct == null)
                return;
            HighlightedProductIndex = -1;
            HighlightedProduct = null;
        }

        // True when the product collection view holds at least one item.
        public bool HasProductSearchResults
        {
            get
            {
                ListCollectionView collection = ProductSearchResults;
                return collection != null && collection.Count > 0;
            }
        }
        // Moves the highlight by delta, clamped to the collection. Without a
        // current highlight it lands on the first or last item, depending on
        // the direction.
        public void MoveProductHighlight(int delta)
        {
            ListCollectionView collection = ProductSearchResults;
            int count = collection?.Count ?? 0;
            if (count == 0)
            {
                ClearProductHighlight();
                return;
            }

            int currentIndex = HighlightedProductIndex;
            int newIndex;
            // Only a positive delta picks the first row. A delta of 0 or below lands on the last
            // one: with 10 rows, -1 gives 9.
            if (currentIndex < 0)
            {
                // No highlight yet — land on the appropriate end for the
                // direction the user pressed first.
                newIndex = delta > 0 ? 0 : count - 1;
            }
            else
            {
                // Movement stops at either end and never wraps. With 10 rows, index 8 plus 5 gives
                // 9, and index 1 minus 3 gives 0.
                newIndex = currentIndex + delta;
                if (newIndex < 0) newIndex = 0;
                if (newIndex >= count) newIndex = count - 1;
            }

            SetHighlightedProductIndex(newIndex);
        }

        // Snap straight to the first or last result without going
        // through the delta accumulation cycle.
        public void MoveProductHighlightToEdge(bool toLast)
        {
            ListCollectionView collection = ProductSearchResults;
            int count = collection?.Count ?? 0;
            // An empty view passes -1, which clears the highlight.
            SetHighlightedProductIndex(count == 0 ? -1 : (toLast ? count - 1 : 0));
        }

        // Commits the user's current product selection — adds it to the order
        // and clears the search term.
        public bool TryCommitHighlightedProduct()
        {
            // This returns false when nothing is highlighted.
            return TryCommitProduct(HighlightedProduct);
        }

        public bool TryCommitProduct(Product product)
        {
            if (product == null) return false;
            ListCollectionView collection = ProductSearchResults;
            // Only a product in the current filtered view is accepted. A product left over from an
            // earlier search term is refused and the order is not touched.
            if (collection == null || !collection.Contains(product)) return false;
            ClearProductHighlight();
            // The highlight is already cleared, and the search term is cleared below, even when
            // the command refuses the product. The method still returns true in that case.
            if (AddProductToOrderCommand.CanExecute(product))
                AddProductToOrderCommand.Execute(product);
            // Assigning the term re-runs the filter and refreshes SuggestCompleteProductName
            // through the SearchTerm setter.
            SearchTerm = "";
            return true;
        }

        // PinProducts popup highlight. Mirrors the SearchText highlight set
        // above. Writes go through the Set*Index helper and the dedicated
        // Move/Clear/Commit methods.

        public int HighlightedPinProductIndex
        {
            get => _highlightedPinProductIndex;
            private set => SetProperty(ref _highlightedPinProductIndex, value);
        }

        public Product HighlightedPinProduct
        {
            get => _highlightedPinProduct;
            private set => SetProperty(ref _highlightedPinProduct, value);
        }

        public bool HasPinProductHighlight => _highlightedPinProduct != null;

        public bool IsPinProductPopupOpen
        {
            get => _isPinProductPopupOpen;
            set
            {
                // SetProperty returns false for an unchanged value, so assigning the current state
                // again keeps the highlight.
                if (!SetProperty(ref _isPinProductPopupOpen, value)) return;
                // Reset the highlight whenever the popup toggles so each open
                // starts with no selection.
                ClearPinProductHighlight();
            }
        }

        private void SetHighlightedPinProductIndex(int index)
        {
            // Only a List<Product> is navigated. Any other list type, or null, counts as empty and
            // clears the pin highlight.
            var list = PinProductList as List<Product>;
            int count = list?.Count ?? 0;
            if (count == 0 || index < 0)
            {
                HighlightedPinProductIndex = -1;
                HighlightedPinProduct = null;
                return;
            }
            if (index >= count) index = count - 1;
            HighlightedPinProductIndex = index;
            HighlightedPinProduct = list[index];
        }

        public void ClearPinProductHighlight()
        {
            if (_highlightedPinProductIndex < 0 && _highlightedPinProduct == null) return;
            HighlightedPinProductIndex = -1;
            HighlightedPinProduct = null;
        }

        public bool HasPinProducts => PinProductList != null && PinProductList.Count > 0;

        // Drive the cursor up/down inside the popup. Same clamping as
        // MoveProductHighlight on the SearchText path.
        public void MovePinProductHighlight(int delta)
        {
            var list = PinProductList as List<Product>;
            int count = list?.Count ?? 0;
            if (count == 0)
            {
                ClearPinProductHighlight();
                return;
            }

            int currentIndex = HighlightedPinProductIndex;
            int newIndex;
            if (currentIndex < 0)
            {
                newIndex = delta > 0 ? 0 : count - 1;
            }
            else
            {
                newIndex = currentIndex + delta;
                if (newIndex < 0) newIndex = 0;
                if (newIndex >= count) newIndex = count - 1;
            }

            SetHighlightedPinProductIndex(newIndex);
        }

        public void MovePinProductHighlightToEdge(bool toLast)
        {
            var list = PinProductList as List<Product>;
            int count = list?.Count ?? 0;
            SetHighlightedPinProductIndex(count == 0 ? -1 : (toLast ? count - 1 : 0));
        }

        // Toggles the popup from the PinProducts button's click. Only the
        // list view template hosts the popup.
        private void OnTogglePinProductPopup()
        {
            // The popup opens only with best sellers enabled and the list view template. The
            // comparison starts from the literal, so a null ShopDisplayTemplate just returns.
            if (!ShopSetting.enable_best_seller)
                return;
            if (!"ListViewTemplate".Equals(ShopDisplayTemplate))
                return;
            // A second click closes the popup, which also clears the pin highlight through the
            // IsPinProductPopupOpen setter.
            if (IsPinProductPopupOpen)
            {
                IsPinProductPopupOpen = false;
                return;
            }
            IsPinProductPopupOpen = true;
            // This must come after opening the popup, because opening clears the pin highlight. In
            // the reverse order the first item would be highlighted and then cleared at once.
            MovePinProductHighlightToEdge(false);
        }

        // Mirrors TryCommitProduct on the search path: adds the product to the
        // order when it is in the pinned list, with no side effects into the
        // SearchText highlight.
        public bool TryCommitHighlightedPinProduct(Product product)
        {
            if (product == null) return false;

            // Products outside the pinned list are refused. The search term and search highlight
            // stay as they are, and the popup is left open. The method returns true even when the
            // command refuses the product.
            var list = PinProductList as List<Product>;
            if (list == null || !list.Contains(product)) return false;

            ClearPinProductHighlight();
            if (AddProductToOrderCommand.CanExecute(product))
                AddProductToOrderCommand.Execute(product);
            return true;
        }

        public DelegateCommand ToggleAvoidVatCommand =>
            _toggleAvoidVatCommand ?? (_toggleAvoidVatCommand = new DelegateCommand(OnToggleAvoidVat));

        public DelegateCommand ToggleShowOnlyBuffetCommand =>
            _toggleShowOnlyBuffetCommand ?? (_toggleShowOnlyBuffetCommand = new DelegateCommand(OnToggleShowOnlyBuffet));

        public DelegateCommand LoadDataCommand =>
            _loadDataCommand ?? (_loadDataCommand = new DelegateCommand(async () =>
            {
                await OnLoadDataAsync(false, Settings.Default.isEnableSyncOffline, "", false);
            }));

        public DelegateCommand UnLoadDataCommand =>
            _unLoadDataCommand ?? (_unLoadDataCommand = new DelegateCommand(OnUnLoaded));

        public DelegateCommand<string> SelectedCategoryQuickLayoutTypeCommand =>
            _SelectedCategoryQuickLayoutTypeCommand ?? (_SelectedCategoryQuickLayoutTypeCommand =
                new DelegateCommand<string>(OnSelectedCategoryQuickLayoutType));

        public DelegateCommand<string> SelectedPinProductDisplayTypeCommand =>
            _SelectedPinProductDisplayTypeCommand ?? (_SelectedPinProductDisplayTypeCommand =
                new DelegateCommand<string>(OnSelectedPinProductDisplayType));

        public DelegateCommand<Category> SelectedCategoryCommand { get; private set; }

        public DelegateCommand CloseTimeStampingCommand { get; private set; }

        public DelegateCommand OpenCheckVersionUpdateCommand { get; private set; }

        public DelegateCommand ToggleViewStaffProfileCommand { get; private set; }
        public DelegateCommand ChangeBranchCommand { get; private set; }
        public DelegateCommand LogoutCommand { get; private set; }

        public DelegateCommand GotoDashboardCommand { get; private set; }

        public DelegateCommand RefreshDataCommand { get; private set; }
        public DelegateCommand RedownloadWebBundleCommand { get; private set; }
        public DelegateCommand ToggleNavBarMenuWebviewCommand { get; private set; }
        public DelegateCommand NavigateBackWebviewCommand { get; private set; }
        public DelegateCommand NavigateForwardWebviewCommand { get; private set; }
        public DelegateCommand OpenLocalWebServerSettingCommand { get; private set; }
        public DelegateCommand<string> PromotionFilterCommand { get; private set; }
        public DelegateCommand FocusSearchTextBoxCommand { get; private set; }
        public DelegateCommand LostFocusSearchTextBoxCommand { get; private set; }
        public DelegateCommand ClearFilterProductCommand { get; private set; }

        public DelegateCommand ShowFontSizeListCommand { get; private set; }
        public DelegateCommand FontScaleChangeCommand { get; private set; }
        public DelegateCommand OpenShopDisplayStyleCommand { get; private set; }

        public DelegateCommand GotoPackagePageCommand { get; private set; }
        public DelegateCommand GotoContactAdminCommand { get; private set; }

        public DelegateCommand BackToParentCategoryCommand { get; private set; }
        public DelegateCommand<Category> SelectedCategoryVerticalCommand { get; private set; }

        public DelegateCommand<Shop> SwitchManageBranchCommand =>
            _switchManageBranchCommand ?? (_switchManageBranchCommand = new DelegateCommand<Shop>(OnSwitchManageBranchForOwner));

        public DelegateCommand CloseWarningPackageExpiredCommand =>
            _closeWarningPackageExpiredCommand ?? (_closeWarningPackageExpiredCommand = new DelegateCommand(OnCloseWarningPackageExpired));
     
        public DelegateCommand OpenExpiredWarningCommand =>
        _openExpiredWarningCommand ?? (_openExpiredWarningCommand = new DelegateCommand(OnOpenExpiredWarning));

        public DelegateCommand CloseWarningOverDataSizeCommand =>
            _closeWarningOverDataSizeCommand ?? (_closeWarningOverDataSizeCommand = new DelegateCommand(OnCloseWarningOverDataSize));

        public DelegateCommand ClosePromotionExpireSoonCommand =>
        _closePromotionExpireSoonCommand ?? (_closePromotionExpireSoonCommand = new DelegateCommand(OnPromotionExpireSoon));

        public DelegateCommand StopRecordCameraCommand { get; private set; }

        public DelegateCommand AddDiscountToOrderAllCommand { get; private set; }
        public DelegateCommand AddDiscountBahtToCartCommand { get; private set; }
        public DelegateCommand AddDiscountPercentToCartCommand { get; private set; }
        public DelegateCommand ClearDiscountAllCommand { get; private set; }

        public DelegateCommand OpenNumpadForSaleCommand { get; private set; }
        public DelegateCommand OpenNumpadMultiplePayForSaleCommand { get; private set; }
        public DelegateCommand OpenNoteReceiptCommand { get; private set; }
        public DelegateCommand OpenMerchantFeeCommand { get; private set; }
        public DelegateCommand ExchangePointCommand { get; private set; }
        public DelegateCommand CheckExchangePointCommand { get; private set; }

        public DelegateCommand ClearReceiptNoteCommand { get; private set; }

        public DelegateCommand<string> ChangeTypeDiscountAllCommand { get; private set; }

        public DelegateCommand ToggleTypeDiscountAllCommand { get; private set; }
        public DelegateCommand ToggleUseServiceChargeCommand { get; private set; }

        public DelegateCommand ToggleOrderViewCommand { get; private set; }
        public DelegateCommand ToggleRightOrderPannelViewCommand { get; private set; }

        //Ecommerce
        public DelegateCommand CloseGuidelinePickUpOrderAtCounterCommand { get; private set; }

        public DelegateCommand CalculateTotalWeightCommand { get; private set; }

        public DelegateCommand<Product> AddProductToOrderCommand { get; private set; }
        public DelegateCommand<ProductLite> AddProductLiteToOrderCommand { get; private set; }

        public DelegateCommand<object> AddProductToOrderForListTemplateCommand { get; private set; }

        public DelegateCommand ShowCategoryDialogCommand { get; private set; }

        /**
         * Product Dialog
         */
        public DelegateCommand<Product> ViewDetailProductCommand { get; private set; }

        public DelegateCommand CloseViewDetailProductCommand { get; private set; }

        public DelegateCommand<Product> MinusOrderQtyCommand { get; private set; }
        public DelegateCommand<Product> PlusOrderQtyCommand { get; private set; }
        public DelegateCommand<Product> AddOrderQtyByNumpadCommand { get; private set; }

		public DelegateCommand<Product> AddOrderQtyFromProductListByNumpadCommand { get; private set; }
		public DelegateCommand<ProductLite> AddOrderQtyFromProductLiteListByNumpadCommand { get; private set; }

		public DelegateCommand<Product> DeleteOrderByOrderCommand { get; private set; }

        public DelegateCommand<Product> DeleteOrderByProductCommand { get; private set; }
        public DelegateCommand<ProductLite> DeleteOrderByProductLiteCommand { get; private set; }

        public DelegateCommand<Product> DeleteOrderByOrderListCommand { get; private set; }

        public DelegateCommand<Product> AddDiscountToProductCommand { get; private set; }
        public DelegateCommand<Product> ChangeTypeDiscountToBahtCommand { get; private set; }
        public DelegateCommand<Product> ChangeTypeDiscountToPercentCommand { get; private set; }

        public DelegateCommand<Product> ChangeValueUpdatePriceProductCommand { get; private set; }

        public DelegateCommand<string> ChangeTypeNoteRestaurantCommand { get; private set; }
        public DelegateCommand<Product> CancelChangeAllCommand { get; private set; }

        public DelegateCommand<Product> UndoProductPriceCommand { get; private set; }

        public DelegateCommand<Product> NoteInOrderCommand { get; private set; }

        public DelegateCommand<Product> OrderItemEditCommand { get; private set; }

        public DelegateCommand<Product> AITrainingCommand { get; private set; }

        /**
         * Copy to clipboard
         */

        public DelegateCommand<String> CopyTextCommand { get; private set; }
        public DelegateCommand OpenECommerceCommand { get; private set; }

        // Member
        public DelegateCommand AddMemberToOrderCommand { get; private set; }
        public DelegateCommand AddActualStaffCommand { get; private set; }
        public DelegateCommand ClearMemberCommand { get; private set; }

        // Dine In
        public DelegateCommand ToggleEatAtOrTakeAwayCommand { get; private set; }

        public DelegateCommand ClearOrderAllCommand { get; private set; }

        public DelegateCommand ChangeCustomerAmountCommand { get; private set; }

        // Kiosk mode only
        public DelegateCommand ClearOrderAllInKioskCommand { get; private set; }

        public DelegateCommand FullScreenCommand { get; private set; }

        public DelegateCommand UpdateKioskStatusCommand { get; private set; }

        public DelegateCommand ExitKioskModeCommand { get; private set; }

        public DelegateCommand GotoKioskHomeCommand =>
        _gotoKioskHomeCommand ?? (_gotoKioskHomeCommand = new DelegateCommand(OnGotoKioskHome));

        public DelegateCommand ShareOrderInClipboardCommand { get; private set; }
    }
}
