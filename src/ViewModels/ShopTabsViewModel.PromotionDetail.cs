/*
 * Handles the shop tab's promotion and product-detail actions, notification intake and storage,
 * member reload, and refresh of state driven by settings. A promotion with one fixed type id is
 * applied directly as a coupon into DiscountCouponList and PromotionCouponDicts, and totals are
 * then pushed to the payment view and customer display; any other promotion opens a dialog.
 * Incoming notifications are merged into the bound list and the repository cache, while
 * SaveAndSendNotificaionToClientDevice rewrites the SQLite table in one transaction and publishes
 * the result. UpdateShopSettings copies Utility.Instance.SolveNorettings into many bound
 * properties, re-sorts the cart views and clears the current order. Most handlers catch exceptions
 * and log them, and the UI-triggered ones also show an alert dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;
using MathNet.Numerics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using SkiaSharp;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Entry point for selecting a promotion, also reached from the product detail dialog
        /// callback. A promotion whose type id equals the fixed id tested twice below is applied in
        /// place as a coupon; any other promotion opens PromotionDetailView with the promotion and
        /// a snapshot of the current order lines.
        /// </summary>
        private void OnViewPromotionDetail(Promotion promotion)
        {
            // can select only 1 promotion buffet at a time
            if (SelectedBuffetPromotionId != null && promotion._id != SelectedBuffetPromotionId && !(promotion.type != null && promotion.type._id.Equals("62be72a2611ab84d5b10c0ed")))
            {
                // The guard stops the call only when a buffet id is already stored and the new
                // promotion is both a different id and not of the coupon type; reselecting the
                // same buffet, or choosing any coupon, passes through.
                notifier.ShowWarning("มีการเลือก Buffet ไปแล้วก่อนหน้านี้");
                return;
            }

            // Coupon branch: each check below returns before any state changes, so a rejected
            // coupon leaves the coupon list, the dictionary and the balance untouched.
            if (promotion.type != null && promotion.type._id.Equals("62be72a2611ab84d5b10c0ed"))
            {
                // A coupon cannot be applied to an empty order.
                if (OrderProductList.Count == 0)
                {
                    notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                    return;
                }

                // The status must be exactly "active", and ShopHelper must also accept the current
                // moment as inside the promotion's active duration.
                if (!promotion.status.Equals("active") || !ShopHelper.Instance.isInActivePromotionDuration(promotion))
                {
                    notifier.ShowWarning("คูปองส่วนลดยังไม่เปิดใช้งาน");
                    return;
                }

                // limited_balance is enforced only when limit_status is set; for example, a
                // balance of 0 with limit_status false still lets the coupon through.
                if (promotion.limit_status && promotion.limited_balance <= 0)
                {
                    notifier.ShowWarning("คูปองส่วนลดหมด");
                    return;
                }

                // Only the first output discount is used. With no discounts, or with nothing left
                // to pay, the method returns silently without a warning.
                if (promotion.outputDiscounts.Count == 0)
                {
                    return;
                }
                if (TotalPaid <= 0)
                {
                    return;
                }
                var discountAmount = promotion.outputDiscounts[0].discount;
                // Coupon entries are keyed by the promotion id, so applying the same coupon again
                // stacks onto its existing row instead of adding a second one.
                var discountIndex = DiscountCouponList.ToList().FindIndex(item => item._id.Equals(promotion._id));
                if (discountIndex > -1)
                {
                    // The entry goes through ObjectCopier.Clone, is edited, and is then written
                    // back to the same index instead of being changed in place.
                    var discount = ObjectCopier.Clone(DiscountCouponList[discountIndex]);
                    // Worked example: an entry with qty 2 and a unit discount of 50 becomes qty 3,
                    // qty_max 3 and discount_max 150, so the cap always equals unit discount times
                    // quantity.
                    var qty = discount.qty.Addition(1).ToDouble();
                    discount.discount_max = discountAmount.Multiply(qty).ToDouble();
                    discount.qty = qty;
                    discount.qty_max = qty;

                    DiscountCouponList[discountIndex] = discount;
                    PromotionCouponDicts[discount._id] = promotion._id;
                }
                else
                {
                    // The first application creates a coupon row with qty 1, no input products,
                    // and discount_max equal to one unit of the discount.
                    var discount = new DiscountExtra()
                    {
                        _id = promotion._id,
                        title = promotion.title,
                        start_date = promotion.start_date,
                        end_date = promotion.end_date,
                        inputProducts = new List<Product>(),
                        type = "coupon",
                        discount_max = discountAmount,
                        qty = 1,
                        qty_max = 1,
                    };
                    DiscountCouponList.Add(discount);
                    // Both branches leave the dictionary mapping the coupon id to the promotion
                    // id; because the coupon row takes the promotion's own id, the entry maps that
                    // id to itself.
                    if (!PromotionCouponDicts.ContainsKey(discount._id))
                    {
                        PromotionCouponDicts.Add(discount._id, promotion._id);
                    }
                    else
                    {
                        PromotionCouponDicts[discount._id] = promotion._id;
                    }
                }

                // The balance drops by one on every successful application, stacked ones included,
                // whether or not limit_status is set; the change is made on the promotion object
                // that was passed in.
                promotion.limited_balance = promotion.limited_balance.Subtract(1).ToDouble();
                // Totals are recomputed for the payment view and the customer display, and the
                // return skips the dialog path below.
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
                return;
            }

            // Non-coupon promotions open the dialog with a ToList snapshot of the order, and the
            // close callback ignores whatever result comes back.
            var parameter = new DialogParameters();
            parameter.Add("Promotion", promotion);
            parameter.Add("OrderList", OrderProductList.ToList());
            _dialogService.ShowDialogSafe("PromotionDetailView", parameter, r =>
            {

            });
        }

        /// <summary>
        /// Opens the product detail dialog with the promotion list and the result of
        /// ObjectCopier.Clone, not the product passed in.
        /// </summary>
        private void OnViewProductDetailForPromotion(Product product)
        {
            var productCopy = ObjectCopier.Clone(product);
            var parameter = new DialogParameters();
            parameter.Add("PromotionList", PromotionList);
            parameter.Add("Product", productCopy);
            // Relation prices are attached only when they are enabled in the shop settings and the
            // product has a parent mapping. The parent id then selects a list in
            // RelationPriceDict, which is passed only when it exists and is non-empty.
            if (ShopSetting.enable_relation_price && RelationPriceParentDict.Any() && RelationPriceParentDict.ContainsKey(product._id))
            {
                string idRelation = RelationPriceParentDict[product._id];
                if (RelationPriceDict.ContainsKey(idRelation))
                {
                    List<RelationPriceProduct> lisRelation = RelationPriceDict[idRelation];
                    if (lisRelation.Any())
                    {
                        parameter.Add("RelationPriceProduct", RelationPriceDict[idRelation]);
                    }
                }
            }
            _dialogService.ShowDialogSafe("ProductDetailView", parameter, r =>
            {
                // A Cancel result is the signal to apply a promotion: the callback reads the
                // "Promotion" parameter and routes it through OnViewPromotionDetail, so every
                // buffet and coupon check still applies. Any other result does nothing.
                var isButtonPromotionApply = r.Result == ButtonResult.Cancel;
                if (isButtonPromotionApply)
                {
                    var promotion = r.Parameters.GetValue<Promotion>("Promotion");
                    OnViewPromotionDetail(promotion);
                }
            });
        }

        private void OnAddProductToOrderForWholeSale(Product product)
        {
            // Wholesale adds hand the product's selected_stock to the shared OnAddProductBase as
            // its second argument.
            OnAddProductBase(product, product.selected_stock);
        }


        private void OnAddProductToOrderForRelationPriceProduct(RelationPriceProduct relationPriceProduct)
        {
            // Relation-price items are resolved by id against BaseProductList; an id that is not
            // found is ignored without any message.
            int index = BaseProductList.FindIndex(item => item._id.Equals(relationPriceProduct._id));
            if (index < 0)
            {
                return;
            }

            // The matched list entry goes through ObjectCopier.Clone first, so the object handed
            // to OnAddProductBase is the clone, not the list entry itself.
            Product product = ObjectCopier.Clone(BaseProductList[index]);

            OnAddProductBase(product);
        }

        private async void OnLoadNotification(List<MQTTNotification> notifications)
        {
            try
            {
                // New notifications are inserted at the front, so index 0 is the newest. The bound
                // list is trimmed to LIMIT_DISPLAY entries, and the unread count comes from that
                // trimmed list.
                var notificationList = MQTTNotificationList.ToList();
                notificationList.InsertRange(0, notifications);
                MQTTNotificationList = new ObservableCollection<MQTTNotification>(notificationList.Take(LIMIT_DISPLAY));
                MQTTNotificationListCount = MQTTNotificationList.ToList().FindAll(item => item.read is false).Count;
                // The cache receives the full merged list, not the trimmed one.
                await _repository.SetCachesAsync(GetCacheKey(), notificationList);

                // Any incoming item with the category "ecommerce" triggers a reload of e-commerce
                // notifications after caching. A null category throws here, and the catch below
                // logs it.
                var isInsertedEcommerceOrder = notifications.Any(item => item.category.Equals("ecommerce"));
                if (isInsertedEcommerceOrder)
                {
                    await LoadNotificationEcommerceAsync();
                }
            }

            catch (Exception e)
            {
                // The method is async void, so this catch is the only place its errors surface;
                // they are logged and never reach the caller.
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Rewrites the stored notification table: rows older than 30 minutes are dropped, the new
        /// ones are appended, blank ids are filled, the list is sorted by timestamp descending, and
        /// the table is then cleared and refilled under one transaction. The list is published
        /// through MQTTNotificationAllSentEvent only after the commit succeeds.
        /// </summary>
        private async Task SaveAndSendNotificaionToClientDevice(List<MQTTNotification> notifications)
        {
            IDbTransaction trans = SQLiteHelper.InstanceCustoms.GetDBTransaction();

            try
            {
                List<MQTTNotification> notificationList = await SQLiteHelper.InstanceCustoms.GetMQTTNotificationList();
                List<MQTTNotification> notificationDBList = notificationList.Where(item =>
                {
                    // Timestamps are parsed as doubles and converted by the Utility helper. For
                    // example, a row 45 minutes old is dropped and one 10 minutes old is kept; an
                    // unparsable timestamp throws and takes the rollback path.
                    var date = Utility.Instance.UnixTimeStampToDateTime(double.Parse(item.timestamp));
                    var timeDiff = (DateTime.Now - date).TotalMinutes;
                    return timeDiff<30;
                }).ToList();
                notificationDBList.AddRange(notifications);

                var notificationSortDBList = notificationDBList.Select(item =>
                {
                    // The Select mutates the items themselves, so generated GUID ids are also set
                    // on the caller's notification objects.
                    if (string.IsNullOrWhiteSpace(item.id))
                    {
                        item.id = Guid.NewGuid().ToString();
                    }
                    return item;
                }).OrderByDescending(item => item.timestamp).ToList();
                // Delete and insert share trans, so if the insert fails, the rollback keeps the
                // earlier rows instead of leaving an empty table.
                await SQLiteHelper.InstanceCustoms.DeleteMQTTNotification(trans);
                await SQLiteHelper.InstanceCustoms.AddMQTTNotificationList(notificationSortDBList, trans);
                trans.Commit();

                _ea.GetEvent<MQTTNotificationAllSentEvent>().Publish(notificationSortDBList);
            }
            catch (Exception e)
            {
                // On any failure the transaction is rolled back through TryRollback, the incoming
                // notifications are logged as JSON, and nothing is published.
                trans.TryRollback(_logError);
                _logError.Error(e, JsonConvert.SerializeObject(notifications));
            }
        }

        /// <summary>
        /// Loads members through the repository, from the server when isFetchDataFromServer is set,
        /// rewrites the Realm member store on a worker thread, and rebinds the selected member to
        /// its fresh record so that totals are recalculated with the new data.
        /// </summary>
        private async Task ReloadMemberData()
        {
            try
            {
                ShowLoading();
                var membersData = await _repository.LoadMembersAsync(isFetchDataFromServer);
                // The Realm store is rewritten only when MemberList is non-null, and inside the
                // task the delete-all runs before the add.
                if (MemberList != null)
                {
                    await Task.Run(() =>
                    {
                        _realmManager.DeleteMemberAll();
                        _realmManager.AddMemberList(membersData);
                    });
                }

                if (SelectedMember is not null)
                {
                    // The selected member is matched by _id. If it is no longer present,
                    // SelectedMember keeps its old object and no totals are recalculated.
                    var indexSelectedMember = membersData.FindIndex(item => item._id.Equals(SelectedMember._id));
                    if (indexSelectedMember > -1)
                    {
                        SelectedMember = membersData[indexSelectedMember];
                        UpdateTotalPaidAllToOrderView(isDefaultOriginalPrice: true);
                        UpdateTotalPaidToPaymentView();
                        UpdateOrderCustomerDisplay(null);
                    }
                }

                // The reload flag is cleared only on success. After an error it stays set, the
                // loading overlay is still hidden, and an alert shows the exception message.
                isReloadMemberData = false;
                HideLoading();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, identifier: ShopTabsViewModel.SHOP_DIALOG_HOST);
            }
        }

        private void UpdateTitleMenuWebview(string title)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so callers on
            // other threads can use this method.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                TitleMenuWebView = title;
                // The published title is "shop name - title". Before settings load, the shop name
                // is empty, so for example "Menu" is sent as " - Menu".
                var shopName = ShopSetting != null ? ShopSetting.name : "";
                _ea.GetEvent<TitleSentEvent>().Publish(new StringData() { name = "Title", value = shopName + " - " + title });
            }));
        }

        public void OnShowTransaction()
        {
            ShowTransaction();
        }

        private void OnToggleUseServiceCharge()
        {
            // No flag changes here; it only recomputes the totals for the payment view and the
            // customer display.
            try
            {
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, identifier: ShopTabsViewModel.SHOP_DIALOG_HOST);
            }
        }

        private void OnToggleShowOnlyBuffet()
        {
            // Flips the buffet-only filter and reruns product filtering with the new value.
            showOnlyBuffet = !showOnlyBuffet;
            OnFilterChangedAsync();
        }

        private void OnToggleAvoidVat()
        {
            try
            {
                if (ShopSetting != null)
                {
                    // Tax is added on top only when the shop is VAT-registered, prices exclude
                    // tax, and avoid-VAT is off. For example, register_vat true,
                    // product_tax_inclusive false and isEnableAvoidVat true gives false, so no VAT
                    // is added.
                    isTaxExclusive = ShopSetting.register_vat && !ShopSetting.product_tax_inclusive && !isEnableAvoidVat;
                    // Order lines are recomputed from original prices first, and then the payment
                    // view and the customer display are refreshed. While ShopSetting is null,
                    // nothing changes.
                    UpdateTotalPaidAllToOrderView(isDefaultOriginalPrice: true);

                    UpdateTotalPaidToPaymentView();
                    UpdateOrderCustomerDisplay(null);
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, identifier: ShopTabsViewModel.SHOP_DIALOG_HOST);
            }
        }

        private void OnCalculateTotalWeight()
        {
            // Weight is summed from the current order lines, and the shipping rate and packaging
            // price are read again from the saved user settings on every call.
            TotalWeight = OnGetTotalWeightOfProduct(OrderProductList.ToList());
            ShippingPerKilogram = Settings.Default.ShippingPerKilogram;
            PackagingPrice = Settings.Default.PackagingPrice;
        }

        private void InitFontScaleList()
        {
            // FontScaleData keeps the raw list so that UpdateShopSettings can later find the
            // selected scale by its value.
            FontScaleData = Utility.Instance.GetFontScaleList();
            FontScaleList = new ObservableCollection<FontScale>(FontScaleData);
        }

        /// <summary>
        /// Re-reads the customer display settings. When isInitial is true, the flags are set but
        /// auto-open is suppressed.
        /// </summary>
        private void CheckShowCustomerDisplayLCD(bool isInitial = false)
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                var isEnableCustomerDisplay = SolveNorettings.isEnableCustomerDisplay;
                var isAutoOpenCustomerDisplay = SolveNorettings.isAutoOpenCustomerDisplay;
                var customerDisplayType = SolveNorettings.CustomerDisplayType;
                // The LCD display counts as on only when the customer display is enabled and its
                // stored type equals the LCD enum value formatted with "D", meaning plain decimal
                // digits.
                isShowLCDCustomerDisplay = isEnableCustomerDisplay && customerDisplayType == ((int)Model.Enum.CustomerDisplay.LCD).ToString("D");

                RaisePropertyChanged("SolveNorettings");

                if (!isInitial && isShowLCDCustomerDisplay && isAutoOpenCustomerDisplay)
                {
                    // if selected customer display is lcd and
                    // if enabale auto-open
                    OnShowCustomerDisplayFull();
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, identifier: ShopTabsViewModel.SHOP_DIALOG_HOST);
            }
        }

        private async void UpdateMQTTSettingName()
        {
            // Replaces TitleTableList with every entry returned by
            // PauseSaleHelper.InstanceOBLAREX.
            TitleTableList = await Helper.PauseSaleHelper.InstanceOBLAREX.GetAll();
        }

        /// <summary>
        /// Holds the last applied quick-sale-at-zero setting. UpdateShopSettings compares it with
        /// the incoming value to detect an off-to-on or on-to-off change.
        /// </summary>
        public bool isEnableQuickSaleToProductPricingZero
        {
            get { return _isEnableQuickSaleToProductPricingZero; }
            set
            {
                SetProperty(ref _isEnableQuickSaleToProductPricingZero, value);
            }
        }

        /// <summary>
        /// Applies the current SolveNorettings to the view model, refreshes the product and cart
        /// views, and clears the current order.
        /// </summary>
        private async void UpdateShopSettings()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                var ktcEDCSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                // EDC counts as enabled when either the general flag is set or the KTC EDC
                // settings exist and are enabled.
                isEnableEDC = SolveNorettings.isEnableEDC || (ktcEDCSettings != null && ktcEDCSettings.isEnabled);

                var enableQuickSaleToProductPricingZero = SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;
                // Only on an off-to-on change: a product with no attributes, toppings, serial
                // numbers or service charge, not already quick-sale, and priced 0 is marked
                // quick-sale. A plain product at 0 qualifies; one at 0 with toppings does not.
                if (!isEnableQuickSaleToProductPricingZero && enableQuickSaleToProductPricingZero)
                {
                    BaseProductList.ForEach(product =>
                    {
                        var isNotIncludeAttributes = !product.attribute_status && !product.enable_topping && !product.status_serial_number && !product.quick_sale_status && !product.enable_service_charge;
                        if (isNotIncludeAttributes && product.price == 0)
                        {
                            product.quick_sale_status = true;
                        }
                    });
                }

                // In child mode with groups supplied by the restaurant server, those groups are
                // used; otherwise a main-mode shop with the group layout enabled loads its groups
                // from SQLite.
                if (Utility.Instance.ProductGroupsFromRestaurantServer != null && isChildMode)
                {
                    // fix : TER-71: Only show main pos group order in main mode
                    SolveNorettings.isShowManageGroupOrderLayout = true;
                    ProductGroupList = new ObservableCollection<ProductGroup>(Utility.Instance.ProductGroupsFromRestaurantServer);
                }

                else if (SolveNorettings.isShowManageGroupOrderLayout && !isChildMode)
                {
                    List<ProductGroup> groups = await SQLiteHelper.Instance.GetProductGroups();
                    ProductGroupList = new ObservableCollection<ProductGroup>(groups);
                    // A "create" placeholder row is appended while fewer than 5 groups exist; for
                    // example, 4 stored groups show 5 rows, and 5 stored groups show no
                    // placeholder.
                    if (ProductGroupList.Count < 5)
                    {
                        ProductGroupList.Add(new ProductGroup() { _id = "create", name = "เพิ่มกลุ่ม" });
                    }
                }

                // Cart and paused-sale views sort by sequence_group and then by sequence_order,
                // which is descending when SortOrderInCart is "Up" and ascending otherwise.
                if (OrderProductListViewSource != null)
                {
                    OrderProductListViewSource.SortDescriptions.Clear();
                    OrderProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_group", ListSortDirection.Ascending));
                    OrderProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_order", SolveNorettings.SortOrderInCart.Equals("Up") ? ListSortDirection.Descending : ListSortDirection.Ascending));
                }

                if (PauseSaleProductListViewSource != null)
                {
                    PauseSaleProductListViewSource.SortDescriptions.Clear();
                    PauseSaleProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_group", ListSortDirection.Ascending));
                    PauseSaleProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_order", SolveNorettings.SortOrderInCart.Equals("Up") ? ListSortDirection.Descending : ListSortDirection.Ascending));
                }

                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
                Permission = PermissionHelper.Instance.permission;

                ShopDisplayTemplate = Utility.Instance.GetEffectiveShopDisplayTemplate();
                RaisePropertyChanged("ShopDisplayTemplate");

                CategoryLayoutType = SolveNorettings.CategoryLayoutType;
                CategoryQuickLayoutType = SolveNorettings.CategoryQuickLayoutType;
                PinProductDisplayType = SolveNorettings.ExtraSettingsObj.pinProductDisplayType;
                isShowTotalPaidIncludeVateAndDiscount = SolveNorettings.isShowTotalPaidIncludeVateAndDiscount;
                isShowProductImage = SolveNorettings.isShowProductImage;
                isShowPromotionLayout = SolveNorettings.isShowPromotionLayout;
                isShowOnlySelectedCategory = SolveNorettings.isShowOnlySelectedCategory;
                isShowOrderImage = SolveNorettings.isShowOrderImage;
                isShowProductCode = SolveNorettings.isShowProductCode;
                isShowOrderFullTemplate = SolveNorettings.OrderTemplate.Equals("FullTemplate");
                // Stock is shown only when the setting is on and the permission grants
                // stock_access; a null permission hides it.
                isShowProductStock = SolveNorettings.isShowProductStock && Permission != null && Permission.stock_access == true;

                isEnableQueueReceipt = SolveNorettings.isEnableQueueReceipt;
                QueueReceiptPrefix = SolveNorettings.QueueReceiptPrefix ?? "";
                QueueOrderPrefix = SolveNorettings.QueueOrderPrefix ?? "";
                QueuePauseSalePrefix = SolveNorettings.QueuePausePrefix ?? "";
                isEnableQueueOrder = SolveNorettings.isEnableQueueOrder;
                isEnableQueuePauseSale = SolveNorettings.isEnableQueuePauseSale;

                ContentModeProductImage = SolveNorettings.ContentModeProductImage;

                // Both flags default to true when ExtraSettingsObj or the value itself is null.
                IsExactSearchEnabled = SolveNorettings.ExtraSettingsObj?.isEnableExactProductSearch ?? true;
                IsShowBarcodePadButton = SolveNorettings.ExtraSettingsObj?.showGridBarcodePadButton ?? true;

                ProductImageLandscapeHeight = SolveNorettings.ProductImageLandscapeHeight;

                var fontScale = SolveNorettings.FontSizeScale;
                // The selected scale is the first entry with a matching value; with no match, both
                // this property and Utility.Instance.SelectedFontScale become null.
                SelectedFontScale = FontScaleData.FirstOrDefault(font => font.value == fontScale);
                Utility.Instance.SelectedFontScale = SelectedFontScale;

                // Sizes scale from one factor and are truncated by the int cast; for example, 1.5
                // gives 150, 300 and 375.
                BarcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 100);
                QRcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 200);
                PropmtPayQRCodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 250);

                var shopPanelRatio = Utility.Instance.GetShopPanelRatio(SolveNorettings.ShopPanelRatio);
                ShopPanelRatioFirst = shopPanelRatio.first;
                ShopPanelRatioSecond = shopPanelRatio.second;

                // A custom payment sound is loaded only when sound is enabled, the default sound
                // is off, the player exists and the path is not blank; LoadAsync loads it in the
                // background.
                if (SolveNorettings.isEnablePaymentSuccessSound && !SolveNorettings.isPaymentSuccessSoundDefault && playerPaymentSuccessCustom != null && !string.IsNullOrWhiteSpace(SolveNorettings.PaymentSuccessSoundPath))
                {
                    playerPaymentSuccessCustom.SoundLocation = SolveNorettings.PaymentSuccessSoundPath;
                    playerPaymentSuccessCustom.LoadAsync();
                }

                RaisePropertyChanged("SolveNorettings");
                ReloadProductListCollectionView();
                // The current order is cleared with "normal" on every settings update.
                OnClearOrderAll("normal");

                // On an on-to-off change, the stored flag is updated before OnRefreshData runs;
                // every other case just stores the new value so the next call compares against it.
                if (isEnableQuickSaleToProductPricingZero && !enableQuickSaleToProductPricingZero)
                {
                    isEnableQuickSaleToProductPricingZero = enableQuickSaleToProductPricingZero;
                    OnRefreshData();
                }

                else
                {
                    isEnableQuickSaleToProductPricingZero = enableQuickSaleToProductPricingZero;
                }

                UpdateKioskScannerMode(isKioskMode);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, identifier: ShopTabsViewModel.SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// A count of zero or more is used as given; the default of -1 makes parent and normal
        /// modes query PauseSaleHelper. Child modes instead copy the count and the MQTT connection
        /// flags from Utility.Instance. Errors are only logged.
        /// </summary>
        private async void UpdatePauseSaleCount(int count = -1)
        {
            try
            {
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    PauseSaleCount = count >= 0 ? count : await PauseSaleHelper.Instance.Count();
                }

                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    PauseSaleCount = Utility.Instance.PauseSaleCount;
                    isMqttPrivateConected = Utility.Instance.isMqttPrivateConected;
                    isMqttClientStarted = Utility.Instance.isMqttClientStarted;

                    if (Utility.Instance.ProductGroupsFromRestaurantServer != null && isChildMode)
                    {
                        // fix : TER-71: Only show main pos group order in main mode
                        SolveNorettings.isShowManageGroupOrderLayout = true;
                        ProductGroupList = new ObservableCollection<ProductGroup>(Utility.Instance.ProductGroupsFromRestaurantServer);
                    }
                }
            }

            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        private void UpdateTransactionOfflineCount()
        {
            try
            {
                // On failure the error is only logged and TransactionOfflineCount keeps its
                // previous value.
                TransactionOfflineCount = TransactionHelper.Instance.Count();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        private void CheckShowAlertSyncTransactionOffline()
        {
            try
            {
                // A blank stored check time counts as the wait having passed.
                var isWaitForOver30s = string.IsNullOrWhiteSpace(Settings.Default.LastCheckTransactionOffline);
                if (!string.IsNullOrWhiteSpace(Settings.Default.LastCheckTransactionOffline))
                {
                    var currentTime = DateTime.Now;
                    var lastCheckTransactionOfflineTime = Utility.Instance.UnixTimeStampToDateTime(double.Parse(Settings.Default.LastCheckTransactionOffline));

                    var timeDiff = (currentTime - lastCheckTransactionOfflineTime).TotalSeconds;
                    isWaitForOver30s = timeDiff >= 30;
                }

                // Asks only when offline transactions exist and at least 30 seconds have passed.
                // The timestamp is saved before the dialog opens, so repeated calls inside that
                // window stay silent.
                if (isWaitForOver30s && TransactionOfflineCount > 0)
                {
                    Settings.Default.LastCheckTransactionOffline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                    Settings.Default.Save();

                    Utility.Instance.ShowConfirmDialog("", "DialogConfirmRefreshLastDataTitle".Translate(), "DialogSyncOfflineBtn".Translate(), "Skip".Translate(), ShopTabsViewModel.SHOP_DIALOG_HOST, (action) =>
                    {
                        // Confirming opens TransactionView in "Fail" mode with the shop settings;
                        // choosing skip does nothing.
                        if (action == true)
                        {
                            var parameter = new DialogParameters();
                            parameter.Add("Mode", "Fail");
                            parameter.Add("ShopSetting", ShopSetting);
                            _dialogService.ShowDialogSafe("TransactionView", parameter, r => { });
                        }
                    });
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        private async Task GenerateFooterQRcode(string code)
        {
            try
            {
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The writer is created once, on first use, at 200 by 200 pixels with no
                        // margin and PureBarcode, and later calls reuse it.
                        if (_footerQRcodeZXingWriter is null)
                        {
                            _footerQRcodeZXingWriter = new ZXing.BarcodeWriter()
                            {
                                Format = ZXing.BarcodeFormat.QR_CODE,
                                Options = new ZXing.Common.EncodingOptions()
                                {
                                    Height = 200,
                                    Width = 200,
                                    Margin = 0,
                                    PureBarcode = true
                                }
                            };
                        }

                        using (var bitmap = _footerQRcodeZXingWriter.Write(code))
                        {
                            // The QR code is encoded as JPEG into the memory stream, which is
                            // rewound so the image decoder reads it from the start.
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        // The BitmapImage is built on the UI thread; OnLoad reads the whole stream
                        // at EndInit, before the using block disposes it, and Freeze lets the
                        // frozen image be used from other threads.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            BitmapImage bmpImage = new BitmapImage();
                            bmpImage.BeginInit();
                            bmpImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                            bmpImage.UriSource = null;
                            bmpImage.StreamSource = ms;
                            bmpImage.EndInit();
                            bmpImage.Freeze();
                            FooterQRCodeImage = bmpImage;
                        }));
                    }
                });
            }

            catch (Exception e)
            {
                // On any failure the footer image is cleared and the error is logged.
                FooterQRCodeImage = null;
                _logError.Error(e, e.Message);
            }
        }
    }
}
