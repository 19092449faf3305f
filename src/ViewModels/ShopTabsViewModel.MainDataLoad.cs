/*
 * Loads everything the shop sale screen needs in one pass. It checks the user's package first, and
 * a session or expiry failure ends in logout. It then fetches products, members, shop settings,
 * staff, promotions, categories, toppings, currency, relation prices, SKUs and merchant fees, from
 * the server when online or from local storage otherwise. The results become the bound lists and
 * lookup dictionaries that the view reads. Every early exit hides the loading overlay and shows an
 * alert before it returns. Payment, bank, branch and staff lists are prepared last, off the UI
 * thread, by PrepareDataAsync.
 */
using Dapper;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using Unity;
using ZXing;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Runs the full data load for the shop screen. forceSaveCache and cachingEnable are passed
        /// down to the repository loaders, although caching of the product load is turned off in
        /// kiosk mode. isRefresh skips reapplying the CCTV settings. The term parameter is not read
        /// in this method. Any exception thrown after the CCTV step is caught at the bottom: the
        /// error is logged, payment is re-enabled, the reload flag is set and an alert is shown.
        /// </summary>
        private async Task OnLoadDataAsync(bool forceSaveCache, bool cachingEnable, string term = "", bool isRefresh = false)
        {

            // During the initial load after a return from the lock screen, the load is skipped
            // once. FromPage is cleared so that the next call runs normally.
            if (isInitialData && FromPage.Equals("LockScreenView"))
            {
                FromPage = "";
                return;
            }

            try
            {
                // LibVLC is initialised only when CCTV is enabled. A failure here is logged and
                // the rest of the load still runs.
                if (CCTVSetting != null && CCTVSetting.isEnable)
                {
                    LibVLCSharp.Shared.Core.Initialize();
                }
            }
            catch (Exception ex)
            {
                this._logError.Error(ex, ex.Message);
            }

            try
            {
                // Maps the saved language tag to a short code: "th-TH" gives "th", "zh-CN" gives
                // "cn", and any other tag gives "en".
                CurrentLanguage = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? "th" : Properties.Settings.Default.LanguageTag.Equals("zh-CN") ? "cn" : "en";
                // These flags hide search and block payment while data is loading. The success
                // paths, the offline-without-sync path and the catch block turn payment back on.
                isShowSearchTextBox = false;
                isLoadingAdditionalProduct = true;
                isSyncBackupComplete = false;
                isEnablePayment = false;
                LastUpdateText = StringExtenstions.Translate("LoadingItemData") ?? "";
                // Stop and then Start restarts the last-update timer, so its count begins from
                // this load.
                timerLastUpdate.Stop();
                timerLastUpdate.Start();
                timerLastUpdate.IsEnabled = true;
                // The loading overlay is shown only when the first tab is selected. HideLoading is
                // still called on every exit path.
                if (SelectedTabIndex == 0)
                {
                    ShowLoading();
                }
                OnCloseViewProductDetail();
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                var ktcEDCSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                // EDC counts as enabled if either the general EDC flag or an enabled KTC EDC
                // setting is present.
                isEnableEDC = SolveNorettings.isEnableEDC || (ktcEDCSettings != null && ktcEDCSettings.isEnabled);
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                isEnableQueueSystem = SolveNorettings.ExtraSettingsObj.isEnableQueueSystem;
                isEnableQuickSaleToProductPricingZero = SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;

                PrinterList = await SQLiteHelper.Instance.GetPrinterAllAsync();

                if (!isRefresh)
                {
                    UpdateCCTVSettings();
                }

                TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();
                KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayFullAllAsync();
                HandleGroupShowIdForKitchenDisplay();
                // A ScaleBarcodeInReceipt value of 0 is replaced with 1 before the change is
                // raised, so the binding never sees 0.
                if (SolveNorettings.ScaleBarcodeInReceipt == 0) SolveNorettings.ScaleBarcodeInReceipt = 1;
                RaisePropertyChanged(nameof(SolveNorettings));
                isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;

                // Load and apply persisted shop display template
                ShopDisplayTemplate = Utility.Instance.GetEffectiveShopDisplayTemplate();

                isClockIn = SolveNorettings.isClockIn;
                RoundClockIn = SolveNorettings.RoundClockIn;
                // The package result is stored on Utility before any check, so it is set even when
                // a check below logs the user out.
                var resultPackage = await _repository.LoadUserPackageBalancesAsync();
                PackageBalance = resultPackage.data;
                Utility.Instance.PackageBalance = PackageBalance;
                // Four package checks run in this order, and each one hides loading, alerts, logs
                // out and returns. The first is an expired session, shown by code 401 or the
                // message "session expired". The second is code 406. The third is a missing
                // package or expiry date. The fourth is a main package that CheckExpiredDate
                // reports as expired.
                if (resultPackage.success == 0 && (resultPackage.code == 401 || (resultPackage.message != null && resultPackage.message.Equals("session expired"))))
                {
                    Utility.Instance.NotifySessionExpiredFromApi("ShopTabsViewModel.LoadPackage", resultPackage.code, resultPackage.success, resultPackage.message);
                    HideLoading();
                    await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), resultPackage.message, "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }

                if (resultPackage.success == 0 && resultPackage.code == 406)
                {
                    HideLoading();
                    await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmExpireDateTitle"), "", "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }

                if (PackageBalance == null || string.IsNullOrWhiteSpace(PackageBalance.main_package.expired_date))
                {
                    HideLoading();
                    await Helper.Utility.Instance.ShowAlertDialogAsync("", StringExtenstions.Translate("DialogConfirmReLoginTitle"), "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }

                if (Helper.Utility.Instance.CheckExpiredDate(PackageBalance.main_package))
                {
                    HideLoading();
                    await Helper.Utility.Instance.ShowAlertDialogAsync("", StringExtenstions.Translate("DialogConfirmExpireDateTitle"), "", SHOP_DIALOG_HOST);
                    LogoutForExpiredDate();
                    return;
                }

                HandleManagePackageExpired();

                Helper.Utility.Instance.ShopPackageInfo = PackageBalance.package_info;

                // Server data is used only when the machine is online and the package call itself
                // succeeded (success == 1). A failed package call that passed the checks above
                // leads to the offline path.
                bool isServerOnline = resultPackage.success == 1;
                TransactionOfflineCount = TransactionHelper.Instance.Count();
                isFetchDataFromServer = isOnline && isServerOnline ;

                isShowToggleOfflineMode = true;

                DAY_TIME_AUTO_SYNC = PackageBalance.package_info.auto_backup;

                // Kiosk mode shows up to 100 products and sets up the banner. Outside kiosk mode,
                // the list template uses -1 and other templates use 40.
                if (isKioskMode)
                {
                    LimitDisplayCount = 100;
                    isPortraitDisplay = Helper.Utility.Instance.isPortraitDisplay();
                    SetBanner();
                }
                else
                {
                    LimitDisplayCount = SolveNorettings.ShopDisplayTemplate.Equals("ListViewTemplate") ? -1 : 40;
                }

                var cacheKey = GetCacheKey();
                var dbName = SolveNorettings.DBName;
                
                // The initial value fixes the anonymous type. Both branches below must build an
                // object with the same property names, order and types, or the assignment back to
                // result will not compile.
                var result = new
                {
                    productResponse = new InfoResponseList<Product>(),
                    memberList = new List<Member>(),
                    shopSetting = new Shop(),
                    staffResponse = new InfoResponse<Staff>(),
                    promotionList = new List<Promotion>(),
                    categoryList = new List<Category>(),
                    toppingList = new List<ProductTopping>(),
                    currency = new ShopCurrency(),
                    relationPriceList = new List<RelationPrice>(),
                    productSkuList = new InfoResponseList<ProductSKUList>(),
                    merchantFeeList = new InfoResponseList<MerchantFeeData>()
                };

                bool isEnableSyncOffline = Properties.Settings.Default.isEnableSyncOffline;
                int perPage = isKioskMode ? 100 : 100;
                // Product caching is disabled in kiosk mode. The other loaders still receive the
                // raw cachingEnable value.
                bool _cachingEnable = !isKioskMode && cachingEnable;

                DateTime? datetimeForDiffServer = null;
                if (isFetchDataFromServer)
                {
                    // The time is captured just before the server loads.
                    // CheckLocalDateTimeDiffServer compares it with the shop data later in this
                    // method.
                    datetimeForDiffServer = DateTime.Now;

                    // The online loads are chained through a query over tasks. Each load after the
                    // first two is wrapped in Task.Run so it runs on a thread-pool thread. The
                    // select packs the results into the same shape as the offline branch.
                    result = await (from productResponse in _repository.LoadProductWithTotalSize(isFetchDataFromServer, _cachingEnable, !isEnableSyncOffline, perPage, forceSaveCache)
                                    from memberList in _repository.LoadMembersAsync(isFetchDataFromServer, cachingEnable, forceSaveCache)
                                    from shopSetting in Task.Run(async () => await _repository.LoadShopAsync(isFetchDataFromServer, false, forceSaveCache))
                                    from staffResponse in Task.Run(async () => await _repository.LoadStaffAsync(isFetchDataFromServer))
                                    from promotionList in Task.Run(async () => await _repository.LoadPromotionsForShopAsync(isFetchDataFromServer, false, forceSaveCache))
                                    from categoryList in Task.Run(async () => await _repository.LoadCategoriesAsync(isFetchDataFromServer, cachingEnable, forceSaveCache))
                                    from toppingList in Task.Run(async () => await _repository.LoadProductToppingsAsync(isFetchDataFromServer, false, forceSaveCache))
                                    from currency in Task.Run(async () => await _repository.LoadShopCurrencyAsync(isFetchDataFromServer, dbName))
                                    from relationPriceList in Task.Run(async () => await _repository.LoadProductRelationPriceAsync(isFetchDataFromServer, cachingEnable, forceSaveCache))
                                    from productSkuList in Task.Run(async () => await _repository.LoadSkusWithPaginationAsync(isFetchDataFromServer, cachingEnable, false, forceSaveCache))
                                    from merchantFeeList in Task.Run(async () => await _repository.LoadMerchantFeesAsync(cachingEnable, forceSaveCache))
                                    select new
                                    {
                                        productResponse,
                                        memberList,
                                        shopSetting,
                                        staffResponse,
                                        promotionList,
                                        categoryList,
                                        toppingList,
                                        currency,
                                        relationPriceList,
                                        productSkuList,
                                        merchantFeeList
                                    });
                }
                else
                {
                    // When offline and offline sync is turned off, nothing is loaded. The product
                    // lists are emptied, payment is re-enabled, the user is told to check the
                    // connection with a fixed Thai message, and the method returns.
                    if (!isEnableSyncOffline)
                    {
                        BaseProductList = new List<Product>();
                        PinProductList = new List<Product>();
                        isLoadingAdditionalProduct = false;
                        isSyncBackupComplete = true;
                        isEnablePayment = true;
                        HideLoading();
                        LastUpdate = DateTime.Now;
                        LastUpdateText = StringExtenstions.Translate("PressUpdateData") ?? "";
                        await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "เกิดข้อผิดพลาด โปรดตรวจสอบการเชื่อมต่ออินเทอร์เน็ต", "", SHOP_DIALOG_HOST);
                        return;
                    }
                    // The offline loads are awaited one after another against local data. The
                    // !isEnableSyncOffline argument is always false here, because this branch is
                    // reached only with offline sync enabled.
                    var productResponse = await _repository.LoadProductWithTotalSize(isFetchDataFromServer, _cachingEnable, !isEnableSyncOffline, perPage,forceSaveCache);
                    var memberList = await _repository.LoadMembersAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
                    var shopSetting = await _repository.LoadShopAsync(isFetchDataFromServer, false, forceSaveCache);
                    var staffResponse = await _repository.LoadStaffAsync(isFetchDataFromServer);
                    var promotionList = await _repository.LoadPromotionsForShopAsync(isFetchDataFromServer, false, forceSaveCache);
                    var categoryList = await _repository.LoadCategoriesAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
                    var toppingList = await _repository.LoadProductToppingsAsync(isFetchDataFromServer, false , forceSaveCache);
                    var currency = await _repository.LoadShopCurrencyAsync(isFetchDataFromServer, dbName);
                    var relationPriceList = await _repository.LoadProductRelationPriceAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
                    var productSkuList = await _repository.LoadSkusWithPaginationAsync(isFetchDataFromServer, cachingEnable, false, forceSaveCache);
                    var merchantFeeList = await _repository.LoadMerchantFeesAsync(cachingEnable, forceSaveCache);

                    result = new
                    {
                        productResponse = productResponse,
                        memberList = memberList,
                        shopSetting = shopSetting,
                        staffResponse = staffResponse,
                        promotionList = promotionList,
                        categoryList = categoryList,
                        toppingList = toppingList,
                        currency = currency,
                        relationPriceList = relationPriceList,
                        productSkuList = productSkuList,
                        merchantFeeList = merchantFeeList
                    };
                }
                
                ShopSetting = result.shopSetting;
                // Registered VAT applies only when the shop registers for VAT and VAT avoidance is
                // off.
                isUseRegisterVat = ShopSetting.register_vat && !isEnableAvoidVat;
                
                BasePromotionList = result.promotionList;
                
                // Handle merchant fees
                MerchantFeeList = result.merchantFeeList.data;
                // Merchant fees count as present only if at least one fee is active. The selection
                // then resets to the translated "no fee" entry with type 0 and value 0.
                HasMerchantFees = MerchantFeeList != null && MerchantFeeList.Any(f => f.is_active);
                if (HasMerchantFees)
                {
                    SelectedMerchantFeeName = StringExtenstions.Translate("NoMerchantFee");
                    SelectedMerchantFeeType = 0;
                    SelectedMerchantFeeValue = 0;
                }

                ProductSKUShops = result.productSkuList.data;
                // The SKU dictionary is rebuilt from scratch on each load, so entries from a
                // previous load do not remain.
                ProductSKUDict = new Dictionary<string, List<ProductSKUList>>();
                ProductSKUShops.ForEach(sku =>
                {
                    // Only SKUs with a resource and a real referenced product are grouped, keyed
                    // by product id. A "-1" reference is excluded.
                    if (sku.has_resource && sku.ref_product_id != null && !sku.ref_product_id.Equals("-1"))
                    {
                        AddProductSKUToDict(sku);
                    }
                });

                // Handle dynamic buffet packages
                Utility.Instance.BuffetIdAndInputProductIdDict.Clear();

                // Promotions flagged expiredBeforeDays are dropped from the usable list.
                // ProcessReRenderPromotionList still receives the full list as well.
                var availablePromotionList = result.promotionList.Where(it => !it.expiredBeforeDays).ToList();
                ProcessReRenderPromotionList(result.promotionList, availablePromotionList);
                PromotionList = availablePromotionList;

                RelationPriceList = result.relationPriceList;
                // Both relation-price dictionaries are cleared in either case. They are refilled
                // only when the shop enables relation prices, so disabling them leaves the lookups
                // empty.
                if (ShopSetting.enable_relation_price)
                {
                    RelationPriceParentDict.Clear();
                    RelationPriceDict.Clear();
                    RelationPriceList.ForEach(AddRelationPriceToDict);
                }
                else 
                {
                    RelationPriceParentDict.Clear();
                    RelationPriceDict.Clear();
                }

                if (isFetchDataFromServer)
                {
                    // The clock-difference check runs only for server data, because the offline
                    // path has no server time to compare against.
                    await CheckLocalDateTimeDiffServer(result.shopSetting, datetimeForDiffServer);
                }
                await LoadCashRegisterAsync();

                // Categories filtered as hidden in the sell shop are excluded here. This filtered
                // list feeds the tree, CategoryList and _allCategoryList.
                var exceptWithHiddenSellShopCategory = Helper.ShopHelper.Instance.GetCategoryExcludeFilterType(result.categoryList, "hidden_in_sell_shop");

                // Kiosk mode: filter category tree to only show active categories
                var kioskActiveCats = SolveNorettings.kioskActiveProductCategoryDisplay;
                // An empty setting or "all" (in any letter case) keeps every category. Otherwise
                // the setting is read as a comma-separated list of ids: for example, "a, b"
                // becomes ["a","b"] and only those ids remain.
                if (isKioskMode && !string.IsNullOrEmpty(kioskActiveCats) && kioskActiveCats.ToLower() != "all")
                {
                    var kioskActiveCategories = kioskActiveCats.Split(',').Select(c => c.Trim()).ToList();
                    exceptWithHiddenSellShopCategory = exceptWithHiddenSellShopCategory.Where(c => kioskActiveCategories.Contains(c._id)).ToList();
                }

                // The category tree is built by linking each category's parent_id to another
                // category's _id.
                CategoryTreeList = GenericHelpers.GenerateTree(exceptWithHiddenSellShopCategory, item => item._id, item => item.parent_id);
                ToppingList = new List<ProductTopping>(result.toppingList);
                // ToppingDict is cleared before it is refilled, so toppings removed on the server
                // disappear from the lookup.
                ToppingDict.Clear();
                result.toppingList.ForEach(AddToppingToDict);

                // Products are required. If the response is missing or not successful, both
                // product lists are emptied, the response message is shown, and the method returns
                // before staff, currency and categories are applied.
                if (result.productResponse != null && result.productResponse.success == 1)
                {
                    // Apply POSP-489: Override product flags when quickSalePricingZero is enabled
                    var filteredProducts = result.productResponse.data;
                    bool isQuickSalePricingZero = SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;
                    if (isQuickSalePricingZero)
                    {
                        // With quick sale for zero-priced products enabled, a product with no
                        // attributes, toppings, serial numbers, service charge or existing
                        // quick-sale flag and a price of 0 is switched to quick sale. The product
                        // objects themselves are changed.
                        filteredProducts = filteredProducts.Select(product =>
                        {
                            bool isRegularProduct = !product.attribute_status
                                                 && !product.enable_topping
                                                 && !product.status_serial_number
                                                 && !product.quick_sale_status
                                                 && !product.enable_service_charge;
                            if (isRegularProduct && product.price == 0)
                            {
                                product.quick_sale_status = true;
                            }
                            return product;
                        }).ToList();
                    }

                    // Price levels are numbered by position, starting at 1. A product with three
                    // levels gets level_value 1, 2 and 3.
                    var newProducts = filteredProducts.FindAll(it => it.price_levels.Count > 0);
                    newProducts.ForEach(product =>
                    {
                        for (var index = 0; index < product.price_levels.Count; index++)
                        {
                            product.price_levels[index].level_value = index + 1;
                        }
                    });

                    BaseProductList = new List<Product>(filteredProducts);
                    // Pinned products are the best sellers from the same list, so they share the
                    // changes made above.
                    PinProductList = BaseProductList.Where(it => it.best_selling_product).ToList();

                    // Pause-sale flags are applied to the products before the schedule timer is
                    // updated, so the timer works from the current flags.
                    ApplyTempPauseSaleFlags(BaseProductList, true);
                    UpdateTempPauseScheduleTimer();

                    // The "show more" button appears only when there are more products than the
                    // limit. With 40 and 55 products it shows. With the list template's -1 it
                    // never shows.
                    isShowLimitDisplayCountButton = LimitDisplayCount < BaseProductList.Count;
                }
                else
                {
                    BaseProductList = new List<Product>();
                    PinProductList = new List<Product>();
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), result.productResponse.message, "", SHOP_DIALOG_HOST);
                    return;
                }

                // Handle currency - preserve default currency if API returns null
                if (result.currency != null)
                {
                    // Currency is chosen in this order: the currency from the API, then the shop's
                    // own currency, then a built-in Thai baht default with 2 decimal places.
                    // Whichever is chosen is also stored on ShopSetting and Utility.
                    ShopCurrency = result.currency;
                    ShopSetting.currency = result.currency;
                }
                else if (ShopSetting.currency != null)
                {
                    ShopCurrency = ShopSetting.currency;
                }
                else
                {
                    // Use default Thai currency as fallback
                    ShopCurrency = new ShopCurrency
                    {
                        code = "THB",
                        country = "Thailand",
                        decimal_places = 2,
                        name = "Thai baht",
                        name_native = "บาท",
                        name_plural = "Thai baht",
                        symbol = "฿",
                        symbol_position = "prefix"
                    };
                    ShopSetting.currency = ShopCurrency;
                }
                Utility.Instance.ShopCurrency = ShopSetting.currency;

                // Calculate VAT percentage (handles REST API custom rates)
                VatPercentDisplay = GetVatRate() * 100d;

                // Check if tax is exclusive (separate tax calculation needed)
                // isEnableAvoidVat == true when shop has no customer_tax_id (5% exception list)
                isTaxExclusive = ShopSetting.register_vat && !ShopSetting.product_tax_inclusive && !isEnableAvoidVat;
                // For tax-inclusive shops, the total-paid display is switched using option "2".
                if (ShopSetting.product_tax_inclusive)
                {
                    OnToggleTotalPaidIncludeVatAndDiscount("2");
                }

                // Handle staff - check if staff data is available, show error if not
                if (result.staffResponse.data != null)
                {
                    // isOwner is true only when the staff's employment type id equals one fixed
                    // id. Permissions are set before the reload event is published, so subscribers
                    // read the new staff's rights.
                    StaffData = result.staffResponse.data;
                    isOwner = StaffData.employment_type._id.Equals("5bd6c8ede1a437580790850f");
                    AdjustShowPauseSaleButton();
                    SelectedActualStaff = result.staffResponse.data;
                    Helper.PermissionHelper.Instance.SetPermission(StaffData);
                    _ea.GetEvent<ReloadPermissionSentEvent>().Publish();
                }
                else
                {
                    // Staff data is required but failed to load
                    HideLoading();
                    // Without staff data the load stops with an alert that asks the user to press
                    // update again. The steps from permissions onward are skipped.
                    await Utility.Instance.ShowAlertDialogAsync(
                        StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                        "กรุณากดปุ่ม \"อัปเดตข้อมูล\" อีกครั้ง",
                        "",
                        SHOP_DIALOG_HOST);
                    return;
                }

                // Permission is read after SetPermission above, so it reflects the staff loaded in
                // this pass. Product stock is shown only when both the setting and stock access
                // are present.
                Permission = Helper.PermissionHelper.Instance.permission;
                isShowProductStock = SolveNorettings.isShowProductStock && Permission != null && Permission.stock_access;

                // POSP-811: Apply shop-level defaultNote for restaurant mode when oblarex settings haven't been configured yet
                if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                {
                    ApplyDefaultNoteRestaurantType();
                }

                CategoryList = new ObservableCollection<Category>(exceptWithHiddenSellShopCategory);
                // The children map is built before the root categories are taken. _allCategoryList
                // keeps the whole filtered list, even when separated sub-category mode narrows
                // CategoryList to the roots.
                BuildCategoryChildrenMap();
                var mainCategories = GetRootCategories();
                _allCategoryList   = new List<Category>(exceptWithHiddenSellShopCategory);
                if (enabledSeparatedSubCategroyDisplayMode()) CategoryList = new ObservableCollection<Category>(mainCategories);
                if (CategoryList.Count > 0)
                {
                    // Find "ทั้งหมด" (localized) with _id "all", or fall back to first category
                    int indexAll = CategoryList.ToList().FindIndex(item => item._id.Equals("all"));
                    // The category with id "all" is selected when it exists; otherwise the first
                    // category is selected. With no categories, nothing is selected.
                    SelectedCategory = indexAll > -1 ? CategoryList[indexAll] : CategoryList[0];
                    AutoSelectFirstCategoryInKioskWhenHideShowAllCategoryMenu();
                }

                MemberList = new List<Member>(result.memberList);
                // The promotion view is built over the filtered list of available promotions, not
                // the full list.
                PromotionListCollectionView = new ListCollectionView(PromotionList);
                // The shop's default discount type is applied. The second argument is passed as
                // true.
                OnChangeTypeDiscountAll(ShopSetting.discount_type.ToString(), true);
                HideLoading();

                if (!_hasCheckedVersionUpdate)
                {
                    // The flag is set before the await, so the version check runs only once for
                    // this view model, even when a reload starts while it is still waiting.
                    _hasCheckedVersionUpdate = true;
                    await CheckAndNotifyVersionUpdateAsync();
                }

                // A package counts here if it is near expiry or already expired.
                var hasNearExpiryPackage = PackageNearExpiry.Count > 0 || PackageExpired.Count > 0;

                if (hasNearExpiryPackage && IsWithinExpiredAlertSuppressionWindow())
                {
                    // POSP-234: shop dismissed this banner today — suppress the warning
                    // dialog/badge but keep the "expires in X days" message and KIOSK
                    // "can sell until expiry" note, since those are still useful info.
                    isWarningExpiredDate = false;
                    // Within the suppression window the warning is turned off and the badge is
                    // shown instead. Outside it, the warning follows the package state and the
                    // badge is hidden.
                    isShowExpiredBadge = true;
                }
                else
                {
                    isWarningExpiredDate = hasNearExpiryPackage;
                    isShowExpiredBadge = false;
                }

                // The data-size flag and the expiry message come from the package data already
                // loaded in this pass.
                isOverDataSize = Helper.Utility.Instance.CheckOverDataSize(PackageBalance);
                MessageExpiredDate = Helper.Utility.Instance.GetMessageExpiredDate(PackageBalance.main_package);
                haveNewVersion = Properties.Settings.Default.isHaveNewVersion || Utility.Instance.isDebugSimulateNewVersion;
                Template = Utility.Instance.GetTemplateReceiptAbbreviate(ShopSetting);
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
                
                isCustomReOrder = ShopSetting.custom_reorder;

                // The low-stock inventory update is started on the thread pool and not awaited, so
                // the load finishes without waiting for it.
                Task.Run(async () => await Task.WhenAll(UpdateInventoryForLowStockNotification()));

                // The pinned-list and cart change notifications are raised after a one-second
                // debounce, so several quick reloads lead to a single refresh.
                debounceEvent.Debounce(() =>
                {
                    RaisePropertyChanged(nameof(PinProductList));
                    RaisePropertyChanged(nameof(CartList));
                }, TimeSpan.FromSeconds(1));

                if (!string.IsNullOrWhiteSpace(ShopSetting.qrcode_receipt))
                {
                    // The receipt footer QR code is generated only when the shop has a non-blank
                    // QR value.
                    await GenerateFooterQRcode(ShopSetting.qrcode_receipt);
                }
                
                if (isOnline && isServerOnline && !Utility.Instance.isSubmitOnlineClientInfo)
                {
                    // Client info is sent at most once per run of the app. The Utility flag is set
                    // before the call, so later loads skip it.
                    Utility.Instance.isSubmitOnlineClientInfo = true;
                    SubmitOnlineClientInfo();
                }

                // Payment, bank, branch and staff lists load after the products, off the UI thread
                // (PrepareDataAsync marshals its assignments to the dispatcher itself).
                _ = Task.Run(() => PrepareDataAsync(result.productResponse, _cachingEnable, cachingEnable, cacheKey, isEnableSyncOffline, forceSaveCache));
            }
            catch (Exception ex)
            {
                // On any failure the UI is unblocked: loading ends, payment is enabled and the
                // failure flag shows the reload button. A fixed Thai retry message and the
                // exception text are shown.
                _logError.Error(ex, ex.Message);
                isLoadingAdditionalProduct = false;
                isSyncBackupComplete = true;
                isEnablePayment = true;
                isLoadDataFailed = true; // Set flag to show reload button
                LastUpdateText = "อัปเดตข้อมูลไม่สำเร็จ กรุณาลองใหม่";
                HideLoading();
                await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

    }
}
