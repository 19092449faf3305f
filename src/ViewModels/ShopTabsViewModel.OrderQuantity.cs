/*
 * Filters the shop's product grid and changes order-line quantities for this view model.
 * OnFilterChangedAsync hands its work to filterDT.Debounce. The debounced body copies
 * BaseProductList, narrows it by pause setting, category or search term, kiosk visibility, buffet
 * filter and pins, then passes the result and a sort key to ShowProductWindow. The plus, minus and
 * numpad handlers clone the tapped product and change the matching line in OrderProductList. They
 * also change the catalogue entry in BaseProductList, whose stock and selected_stock move in
 * opposite directions. Each change then refreshes totals, the customer display and, in restaurant
 * mode, the difference from the paused sale in TmpPauseSale.
 */
using MathNet.Numerics.LinearAlgebra.Double.Solvers;
using Microsoft.ML.OnnxRuntime;
using Microsoft.VisualBasic.Logging;
using OpenCvSharp;
using solbeto.Constant;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Returns void and does no filtering itself: it passes a lambda to filterDT.Debounce with
        /// a delay of VERY_SHORT_DEBOUNCE_TIME seconds. The lambda reads SearchTerm,
        /// SelectedCategory, ShopDisplayTemplate and isKioskMode at the time it runs.
        /// </summary>
        public void OnFilterChangedAsync()
        {
            filterDT.Debounce(async () =>
            {
                try
                {
                    // Consumes a pending append request: its value is copied into _isAppendLoad
                    // for this run and the source flag is cleared, so the request is acted on
                    // once. The finally block resets _isAppendLoad on every exit.
                    _isAppendLoad = _appendRequested;
                    _appendRequested = false;

                    // The selection is dropped before the list is rebuilt, so it cannot point at a
                    // product the new filter hides.
                    SelectedProduct = null;
                    // With no ShopSetting the sort keys below cannot be chosen, so the run stops
                    // here and nothing is shown.
                    if (ShopSetting == null)
                    {
                        _isAppendLoad = false;
                        isLoadMore = false;
                        return;
                    }

                    // The filters below work on this copy with Where/ToList, so BaseProductList
                    // itself is never reordered or shortened here.
                    var products = BaseProductList.ToList();

                    // With the setting on, products whose isTempPauseSale is true never reach the
                    // grid, including in search results.
                    if (SolveNorettings.isHidePausedProductFromSell)
                    {
                        products = products.Where(product => !product.isTempPauseSale).ToList();
                    }

                    // A null category or the "all" id both take the all-categories path. With
                    // custom_reorder on, the sort key is "global_index"; otherwise it is empty.
                    if (SelectedCategory == null || SelectedCategory._id.Equals("all"))
                    {
                        string sortBy = ShopSetting.custom_reorder ? "global_index" : "";
                        if (string.IsNullOrWhiteSpace(SearchTerm) || SearchTerm.Length == 0)
                        {
                            // Both clean grid templates go through the same path and call
                            // ShowProductWindow with true as the third argument. Every other
                            // template calls it with two arguments.
                            if (ShopDisplayTemplate.Equals("GridViewCleanTemplate") || ShopDisplayTemplate.Equals("GridViewCleanNoImageTemplate"))
                            {
                                // In kiosk mode, products flagged hidden_e_menu are removed;
                                // outside kiosk mode, every product stays.
                                var productsForCleanTemplate = isKioskMode
                                                                            ? products.Where(product => !product.hidden_e_menu).ToList()
                                                                             : products;

                                productsForCleanTemplate = productsForCleanTemplate
                                                                    .Where(product => FilterBuffet(product))
                                                                    .ToList();

                                // ApplyPinProductDisplay returns both a reordered list and a sort
                                // key, and both replace the current ones. The sort key is replaced
                                // because the pin order may need a different key than the one
                                // chosen above.
                                var (pinnedProducts, newSortBy) = ApplyPinProductDisplay(productsForCleanTemplate, sortBy);
                                productsForCleanTemplate = pinnedProducts;
                                sortBy = newSortBy;

                                ShowProductWindow(productsForCleanTemplate, sortBy, true);
                            }
                            else
                            {
                                // Same filtering as the clean-template branch, but
                                // ShowProductWindow is called without the third argument.
                                List<Product> productList = isKioskMode
                                                                           ? products.Where(product => !product.hidden_e_menu && FilterBuffet(product)).ToList()
                                                                           : products;

                                productList = productList
                                                       .Where(product => FilterBuffet(product))
                                                       .ToList();

                                var (pinnedProducts, newSortBy) = ApplyPinProductDisplay(productList, sortBy);
                                productList = pinnedProducts;
                                sortBy = newSortBy;

                                ShowProductWindow(productList, sortBy);
                            }
                        }
                        else
                        {
                            // While the remaining products are still loading, a search over all categories is refused.
                            if (isLoadingAdditionalProduct)
                            {
                                // The load-more flag is cleared and the highlight resynced before
                                // the alert is awaited, so the grid is consistent while the dialog
                                // is open.
                                isLoadMore = false;
                                ResyncProductHighlight();
                                await Utility.Instance.ShowAlertDialogAsync("กำลังโหลดข้อมูลสินค้าทั้งหมด กรุณารอสักครู่...", "", "", SHOP_DIALOG_HOST);
                                return;
                            }

                            // An empty id list with true as the third argument asks FilterCategory
                            // to match across all categories for the search.
                            List<Product> productList = products.Where(product => FilterCategory(product, new List<string>(), true)).ToList();
                            string newReOrderTerm = sortBy;
                            // For a search term of several words, the list is ordered by relevance
                            // and the sort key is cleared. ShowProductWindow then gets no index
                            // key that could replace the relevance order.
                            if (HasMultiWordSearchTerm())
                            {
                                productList = OrderProductsBySearchRelevance(productList);
                                newReOrderTerm = "";
                            }

                            // Search results get no pin ordering on this path, unlike the
                            // no-search branch above.
                            if (ShopDisplayTemplate.Equals("GridViewCleanTemplate") || ShopDisplayTemplate.Equals("GridViewCleanNoImageTemplate"))
                            {
                                ShowProductWindow(productList, newReOrderTerm, true);
                            }
                            else
                            {
                                ShowProductWindow(productList, newReOrderTerm);
                            }
                        }
                    }
                    else
                    {
                        // Same guard for a search inside a category.
                        if (isLoadingAdditionalProduct && !string.IsNullOrWhiteSpace(SearchTerm) && SearchTerm.Length > 0)
                        {
                            // Inside a category, browsing without a search term is still allowed
                            // while loading. Only a non-blank search is refused.
                            isLoadMore = false;
                            ResyncProductHighlight();
                            await Utility.Instance.ShowAlertDialogAsync("กำลังโหลดข้อมูลสินค้าทั้งหมด กรุณารอสักครู่...", "", "", SHOP_DIALOG_HOST);
                            return;
                        }

                        // Inside a category, a custom order uses "category_index" instead of
                        // "global_index".
                        string sortBy = ShopSetting.custom_reorder ? "category_index" : "";
                        // In separated sub-category mode, the tree is built from the full
                        // _allCategoryList rather than the visible CategoryList. This lets child
                        // ids be found for categories the visible list does not hold.
                        var isEnableSeparatedSubCategroyDisplayMode = enabledSeparatedSubCategroyDisplayMode();
                        var __data = isEnableSeparatedSubCategroyDisplayMode ? _allCategoryList : CategoryList.ToList();
                        var categoryList = ShopHelper.Instance.MapTreeIds(__data);
                        // Collects the ids of the selected category's descendants from the mapped
                        // tree, so products filed under a sub-category also match.
                        var ids = ShopHelper.Instance.GetChildrenCategoryIds(categoryList, SelectedCategory._id);

                        // With this flag set, FilterCategory gets an empty id list and false as
                        // the third argument, so descendants no longer add matches.
                        if (isShowOnlySelectedCategory)
                        {
                            ids = new List<string>();
                        }

                        List<Product> productList = products.Where(product => FilterCategory(product, ids, false)).ToList();

                        string newReOrderTerm = sortBy;
                        if (HasMultiWordSearchTerm())
                        {
                            productList = OrderProductsBySearchRelevance(productList);
                            newReOrderTerm = "";
                        }

                        // Pins apply under the category filter too, only when not searching.
                        string displaySortBy = newReOrderTerm;
                        // Pinning runs only with a blank search, so search results keep the
                        // relevance or index order chosen above.
                        if (string.IsNullOrWhiteSpace(SearchTerm))
                        {
                            // scopedSort: true is passed only on this category path; the
                            // all-categories paths use the default.
                            var (pinnedProducts, pinSortBy) = ApplyPinProductDisplay(productList, newReOrderTerm, scopedSort: true);
                            productList = pinnedProducts;
                            displaySortBy = pinSortBy;
                        }

                        if (ShopDisplayTemplate.Equals("GridViewCleanTemplate") || ShopDisplayTemplate.Equals("GridViewCleanNoImageTemplate"))
                        {
                            ShowProductWindow(productList, displaySortBy, true);
                        }
                        else
                        {
                            ShowProductWindow(productList, displaySortBy);
                        }
                    }

                    // set falg to check if there're more data to be loaded
                    isShowLimitDisplayCountButton = LimitDisplayCount >= 0 && LimitDisplayCount < TotalFilteredCount;
                    // The button flag set just above is true only for a non-negative limit below
                    // the filtered total. For example, a limit of 50 with 120 matches shows it;
                    // the same limit with 30 matches hides it.
                    _isAppendLoad = false;
                    isLoadMore = false;

                    // Runs after ShowProductWindow has replaced the list, so the highlight is
                    // matched against the new items.
                    ResyncProductHighlight();
                }
                finally
                {
                    // Clear the append intent on every exit (incl. the early returns above).
                    _isAppendLoad = false;
                    isLoadMore = false;
                }
            }, System.TimeSpan.FromSeconds(VERY_SHORT_DEBOUNCE_TIME));
        }

        /// <summary>
        /// Sets hasPromotion on the given products. It runs for every template except
        /// ListViewTemplate, or for any template when isForce is true. When promotions exist, flags
        /// are only set to true here, never cleared. When the promotion list is empty, every
        /// product's flag is reset to false.
        /// </summary>
        private void MappingHasPromotionInProductList(List<Product> productList, bool isForce = false)
        {
            if (!"ListViewTemplate".Equals(this.ShopDisplayTemplate) | isForce)
            {
                // A null PromotionList is replaced by an empty list with a new ListCollectionView
                // bound to it, so the count check below never sees null.
                if (this.PromotionList == null)
                {
                    this.PromotionList = new List<Promotion>();
                    PromotionListCollectionView = new ListCollectionView(PromotionList);
                }
                if (this.PromotionList.Count > 0)
                {
                    this.PromotionList.ForEach((promotion) =>
                    {
                        if (promotion.inputProducts != null)
                        {
                            promotion.inputProducts.ToList().ForEach((inputProduct) =>
                            {
                                // FindIndex marks only the first product with the matching _id.
                                // Ids of promotion inputs that are not in productList are skipped.
                                var idx = productList.FindIndex(product => product._id.Equals(inputProduct._id));
                                if (idx > -1)
                                {
                                    productList[idx].hasPromotion = true;
                                }
                            });
                        }
                    });
                }
                else
                {
                    productList.ForEach((product) => product.hasPromotion = false);
                }

                // Relation pricing also marks a product. The product's _id maps to a parent id in
                // RelationPriceParentDict, and the parent's list in RelationPriceDict must hold at
                // least one entry. A child whose parent has an empty or null list stays unmarked
                // by this step.
                if (ShopSetting.enable_relation_price && RelationPriceParentDict.Any())
                {
                    productList.ForEach((product) =>
                    {
                        if (RelationPriceParentDict.ContainsKey(product._id))
                        {
                            var parent_product_id = RelationPriceParentDict[product._id];

                            if (RelationPriceDict.ContainsKey(parent_product_id))
                            {
                                var relation_price_product_list = RelationPriceDict[parent_product_id];

                                if (relation_price_product_list?.Count > 0)
                                {
                                    product.hasPromotion = true;
                                }
                            }
                        }

                    });
                }

            }
        }

        /// <summary>
        /// Closing the detail view clears the shown product and moves the order selection back to
        /// the first index.
        /// </summary>
        private void OnCloseViewProductDetail()
        {
            SelectedProductDetail = null;
            OrderSelectedIndex = 0;
        }

        /// <summary>
        /// Adds orderStock to one order line; it can be negative, and the minus handler passes -1.
        /// The value -2 for either index means "look it up": the order index comes from
        /// Utility.Instance.FindIndexOrder and the product index from an _id match in
        /// BaseProductList.
        /// </summary>
        private void OnAddOrderQty(Product product, int indexProductAdd = -2, int indexOrderAdd = -2, double orderStock = 1)
        {

            var indexOrder = indexOrderAdd == -2 ? Utility.Instance.FindIndexOrder(product, OrderProductList) : indexOrderAdd;
            var indexProduct = indexProductAdd == -2 ? BaseProductList.FindIndex(p => p._id.Equals(product._id)) : indexProductAdd;

            // Any missing or out-of-range index ends the call with nothing changed.
            if (indexOrder < 0 || indexProduct < 0)
            {
                return;
            }

            if (indexOrder > OrderProductList.Count - 1)
            {
                return;
            }

            if (indexProduct > BaseProductList.Count - 1)
            {
                return;
            }

            // The stock check blocks only increases. A decrease (orderStock ≤ 0) goes ahead even
            // when VerifyProductStock fails, so quantities can always be lowered.
            if (!VerifyProductStock(BaseProductList[indexProduct]) && orderStock > 0)
            {
                return;
            }

            // Uses the Addition extension to avoid double drift before converting back. For
            // example, 2.1 plus 1 gives 3.1.
            var stockAddition = OrderProductList[indexOrder].stock.Addition(orderStock).ToDouble();

            // For a product with attributes, the new line quantity is clamped against the first
            // SKU's stock_balance unless show_out_of_stock is on. For example, a result of 0
            // becomes 1, and 6 against a balance of 5 becomes 5.
            if (product.attribute_status)
            {
                var stockBalance = product.sku_list[0].stock_balance;

                var newDataValue = 0d;
                if (stockAddition <= 0 && !ShopSetting.show_out_of_stock)
                {
                    newDataValue = 1;
                }
                else if (stockAddition > stockBalance && !ShopSetting.show_out_of_stock)
                {
                    newDataValue = stockBalance;
                }
                else
                {
                    newDataValue = stockAddition;
                }

                // The order line and its first SKU entry are kept at the same value, and
                // AdjustStockBalanceForSKU is called with "sell" for that SKU.
                OrderProductList[indexOrder].stock = newDataValue;
                OrderProductList[indexOrder].sku_list[0].stock = newDataValue;

                AdjustStockBalanceForSKU(product, OrderProductList[indexOrder].sku_list[0], "sell");

                // The matching SKU in the catalogue entry is found by the first SKU id of the
                // passed product. If it is not found, the method returns before totals and
                // displays are refreshed.
                int indexSKU = BaseProductList[indexProduct].sku_list.ToList().FindIndex(item => item._id.Equals(product.sku_list[0]._id));

                if (indexSKU < 0 || indexSKU > BaseProductList[indexProduct].sku_list.Count - 1)
                {
                    return;
                }

                BaseProductList[indexProduct].sku_list[indexSKU].stock = newDataValue;

                // Each SKU of a master product is a separate order line with the same _id. The
                // catalogue's selected_stock becomes the sum over those lines; for example, lines
                // of 2 and 3 give 5.
                var productSKUListTemp = OrderProductList.Where(item => item._id.Equals(product._id)).ToList();

                var mergeQtyByMasterProduct = productSKUListTemp.Aggregate(0m, (decimal pre, Product current) => pre.Addition(current.stock)).ToDouble();
                BaseProductList[indexProduct].selected_stock = mergeQtyByMasterProduct;

                UpdateUIProductLite(product, mergeQtyByMasterProduct);
            }
            else
            {
                // A plain product moves quantity between shelf and order. For example, with stock
                // 10 and selected 2, a +1 gives stock 9 and selected 3, and a -1 reverses this.
                OrderProductList[indexOrder].stock = stockAddition;

                double newSelectedStock = BaseProductList[indexProduct].selected_stock.Addition(orderStock).ToDouble();
                BaseProductList[indexProduct].stock = BaseProductList[indexProduct].stock.Subtract(orderStock).ToDouble();
                BaseProductList[indexProduct].selected_stock = newSelectedStock;

                UpdateUIProductLite(product, newSelectedStock);
            }

            // OrderLatest points at the changed line object in OrderProductList.
            OrderLatest = OrderProductList[indexOrder];

            // A line using wholesale price recomputes the totals of all lines; any other line
            // recomputes only its own total. The payment view is refreshed either way.
            if (OrderProductList[indexOrder].status_wholesale_price)
            {
                UpdateTotalPaidAllToOrderView(true);
            }
            else
            {
                UpdateTotalPaidToOrderView(OrderProductList[indexOrder], true);
            }

            UpdateTotalPaidToPaymentView();

            // The customer display follows the same split: a wholesale line refreshes the whole
            // order display, and any other line sends only its own data.
            if (OrderProductList[indexOrder].status_wholesale_price)
            {
                UpdateOrderCustomerDisplay(OrderProductList[indexOrder], false);
            }
            else
            {
                UpdateCustomerDisplayData(OrderProductList[indexOrder]);
            }

            // In restaurant mode with a paused sale that holds products, the current order is
            // compared with the stored product list. The result replaces
            // DifferentOrderPauseSaleList as a new collection.
            if (SolveNorettings.isEnableRestaurant && TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
            {
                var running_order_product_list = Utility.Instance.DeserializeObjectList<Product>(TmpPauseSale.product_list);
                var different_order_pause_sale_list = ShopHelper.Instance.GetDifferentOrderPauseSale(OrderProductList.ToList(), running_order_product_list);

                DifferentOrderPauseSaleList = new ObservableCollection<Product>(different_order_pause_sale_list);
            }
        }

        /// <summary>
        /// Lowers a line by one after two gates: the sub-table guard and a PIN check. Both are
        /// skipped when allowMinusQtyExceptionInRestaurantMode returns true for the product.
        /// </summary>
        private void OnMinusOrderQty(Product product)
        {
            var staffWithPinPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_qty_edit_access");
            var allowMinusExceptionDueToNoRunningOrProduct = allowMinusQtyExceptionInRestaurantMode(product);

            // The decrease is refused when the paused sale has a product list other than the
            // literal "null" and a sub-table list, unless the exception applies. The alert is not
            // awaited.
            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowMinusExceptionDueToNoRunningOrProduct && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
            {
                Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลดสต็อกออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST);
                return;
            }

            if (!allowMinusExceptionDueToNoRunningOrProduct)
            {
                // VerifyPinCode gets the current permission flag and the staff allowed by PIN; a
                // false result stops the decrease.
                if (!VerifyPinCode(Permission?.shop_product_qty_edit_access ?? false, staffWithPinPermission, "shop_product_qty_edit_access")) return;
            }

            var productFullName = ShopHelper.Instance.GetProductFullName(product);
            // The log uses the stock of the product passed in, which is the value before the
            // change.
            WriteLogInfomationFile($"Minus Order => code: {product.code}, name: {productFullName}, stock: {product.stock}");

            // update selected product item
            SelectedProduct = product.Clone();
            var newProduct = product.Clone();
            int indexProduct = BaseProductList.FindIndex(p => p._id.Equals(newProduct._id));

            if (indexProduct < 0 || indexProduct > BaseProductList.Count - 1) return;

            // At a catalogue selected_stock of 1 or less, the line is never lowered to zero. Kiosk
            // mode deletes the line instead; other modes leave it unchanged.
            if (BaseProductList[indexProduct].selected_stock <= 1)
            {
                if (isKioskMode)
                {
                    OnDeleteOrder(product);
                }
            }
            else
            {
                // Passes the known product index; the order index keeps its default and is looked
                // up inside OnAddOrderQty.
                OnAddOrderQty(newProduct, indexProduct, orderStock: -1);
            }
        }

        /// <summary>
        /// Raises a line by one through OnAddOrderQty on a clone of the product.
        /// </summary>
        private void OnPlusOrderQty(Product product)
        {
            // update selected product item
            SelectedProduct = product.Clone();
            var newProduct = product.Clone();

            // When out-of-stock items are hidden, a product with attributes stops at its first
            // SKU's balance. For example, stock 4 with a balance of 4 gives 5 > 4, so nothing
            // changes.
            if (newProduct.attribute_status && !ShopSetting.show_out_of_stock)
            {
                var stockBalance = newProduct.sku_list[0].stock_balance;

                if (newProduct.stock + 1 > stockBalance)
                    return;
            }

            OnAddOrderQty(newProduct, orderStock: 1);
        }

        /// <summary>
        /// Sets a line to an absolute quantity entered on NumpadView; kiosk mode never opens it.
        /// Products with attributes use the SKU numpad type; other products use the quantity type,
        /// which can allow decimal input.
        /// </summary>
        private void OnAddOrderQtyByNumpad(Product product)
        {
            if (isKioskMode)
            {
                return;
            }

            SelectedProduct = product.Clone();
            var newProduct = product.Clone();

            if (newProduct.attribute_status)
            {
                DialogParameters param = new DialogParameters();
                param.Add("Title", "จำนวนสินค้า");
                param.Add("ValueNumpad", newProduct.stock);
                param.Add("NumpadType", solbeto.Model.Enum.NumpadType.SKUQty);
                param.Add("isKioskMode", isKioskMode);

                _dialogService.ShowDialogSafe("NumpadView", param, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {
                            // The callback runs only on OK; any exception inside it is logged and
                            // shown as an alert instead of propagating.
                            double stockByNumpad = r.Parameters.GetValue<double>("ValueNumpad");

                            // Only a lower value needs the sub-table guard and PIN check; an equal
                            // or higher value skips both.
                            if (stockByNumpad < newProduct.stock)
                            {
                                var staffWithPinPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_qty_edit_access");
                                var allowMinusExceptionDueToNoRunningOrProduct = allowModifyByNumPadExceptionInRestaurantMode(product, stockByNumpad);

                                if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowMinusExceptionDueToNoRunningOrProduct && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
                                {
                                    Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลดสต็อกออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST);
                                    return;
                                }

                                if (!allowMinusExceptionDueToNoRunningOrProduct)
                                {
                                    if (!VerifyPinCode(Permission?.shop_product_qty_edit_access ?? false, staffWithPinPermission, "shop_product_qty_edit_access")) return;
                                }

                                var productFullName = ShopHelper.Instance.GetProductFullName(product);
                                WriteLogInfomationFile($"Minus Order By Numpad => code: {product.code}, name: {productFullName}, old stock: {newProduct.stock}, new stock: {stockByNumpad}");
                            }

                            int indexOrderedProduct = Utility.Instance.FindIndexOrder(product, OrderProductList);
                            int indexProduct = BaseProductList.FindIndex(p => p._id.Equals(product._id));

                            // If the line or the catalogue entry cannot be found, the entered
                            // value is dropped without a message.
                            if (indexOrderedProduct < 0 || indexProduct < 0) return;

                            // Same clamp as in OnAddOrderQty, applied to the entered value instead
                            // of a sum. For example, 0 becomes 1 when out-of-stock items are
                            // hidden.
                            var stockBalance = newProduct.sku_list[0].stock_balance;
                            double newDataValue = 0;
                            if (stockByNumpad <= 0 && !ShopSetting.show_out_of_stock)
                            {
                                newDataValue = 1;
                            }
                            else if (stockByNumpad > stockBalance && !ShopSetting.show_out_of_stock)
                            {
                                newDataValue = stockBalance;
                            }
                            else
                            {
                                newDataValue = stockByNumpad;
                            }

                            OrderProductList[indexOrderedProduct].stock = newDataValue;
                            OrderProductList[indexOrderedProduct].sku_list[0].stock = newDataValue;
                            OrderLatest = OrderProductList[indexOrderedProduct];

                            int indexSKU = BaseProductList[indexProduct].sku_list.ToList().FindIndex(item => item._id.Equals(product.sku_list[0]._id));
                            BaseProductList[indexProduct].sku_list[indexSKU].stock = newDataValue;

                            AdjustStockBalanceForSKU(product, OrderProductList[indexOrderedProduct].sku_list[0], "sell");
                            var productSKUListTemp = OrderProductList.Where(item => item._id.Equals(product._id)).ToList();

                            // The catalogue's selected_stock is set to the sum of all SKU lines of
                            // this master product, as in OnAddOrderQty.
                            var mergeQtyByMasterProduct = productSKUListTemp.Aggregate(0m, (decimal pre, Product current) => pre.Addition(current.stock)).ToDouble();
                            BaseProductList[indexProduct].selected_stock = mergeQtyByMasterProduct;

                            // Raised by hand because the line object changed inside the
                            // collection, not the collection itself.
                            RaisePropertyChanged("OrderProductList");

                            UpdateUIProductLite(product, mergeQtyByMasterProduct);

                            // This branch always recomputes totals over all lines and refreshes
                            // the whole customer display, whatever the wholesale state.
                            UpdateTotalPaidAllToOrderView(true);
                            UpdateTotalPaidToPaymentView();
                            UpdateOrderCustomerDisplay();
                            SendTrackAnlytics("AddOrderQtyByNumpad", "OrderItemView");
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                        }
                    }

                });

            }
            else
            {

                // Products with toppings always get whole-number input; others follow the shop's
                // enable_decimal setting.
                bool isEnableQTYDecimal = ShopSetting.enable_decimal;

                DialogParameters param = new DialogParameters();
                param.Add("Title", "จำนวนสินค้า");
                param.Add("ValueNumpad", newProduct.stock);
                param.Add("NumpadType", solbeto.Model.Enum.NumpadType.Qty);
                if (newProduct.enable_topping)
                {
                    param.Add("isEnableQTYDecimal", false);
                }
                else
                {
                    param.Add("isEnableQTYDecimal", isEnableQTYDecimal);
                }

                param.Add("isKioskMode", isKioskMode);

                _dialogService.ShowDialogSafe("NumpadView", param, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {
                            double stockByNumpad = r.Parameters.GetValue<double>("ValueNumpad");

                            if (stockByNumpad < newProduct.stock)
                            {
                                var staffWithPinPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_qty_edit_access");
                                var allowMinusExceptionDueToNoRunningOrProduct = allowModifyByNumPadExceptionInRestaurantMode(product, stockByNumpad);

                                if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowMinusExceptionDueToNoRunningOrProduct && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
                                {
                                    Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลดสต็อกออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST);
                                    return;
                                }

                                if (!allowMinusExceptionDueToNoRunningOrProduct)
                                {
                                    if (!VerifyPinCode(Permission?.shop_product_qty_edit_access ?? false, staffWithPinPermission, "shop_product_qty_edit_access")) return;
                                }
                            }

                            // An entry of zero or less changes nothing on this path, so the line
                            // cannot be removed from the numpad.
                            if (stockByNumpad > 0)
                            {
                                int indexOrder = Utility.Instance.FindIndexOrder(newProduct, OrderProductList);
                                int indexProduct = BaseProductList.FindIndex(p => p._id.Equals(newProduct._id));

                                if (indexOrder < 0 || indexProduct < 0) return;

                                double newDataValue = 0;
                                // The ceiling for this line is the shelf stock plus what the line
                                // already holds, because those units were taken off the shelf when
                                // they were ordered. For example, shelf 4 plus order 2 gives 6, so
                                // entering 7 warns and stops unless allow_sell_out_of_stock is on
                                // or the product has unlimited stock.
                                var stockTotal = BaseProductList[indexProduct].stock.Addition(OrderProductList[indexOrder].stock).ToDouble();

                                if (stockByNumpad > stockTotal && !ShopSetting.allow_sell_out_of_stock && !newProduct.unlimited_stock)
                                {
                                    notifier.ShowWarning("ProductOutOfStockAlert".Translate());
                                    return;
                                }

                                // When the combined stock is zero or less, or stock is unlimited,
                                // the entered value is taken up to 999999.
                                if (stockTotal <= 0 || newProduct.unlimited_stock)
                                {
                                    // ส่ง qty ได้สูงสุดไม่เกิน 999999 หลังจากนั้น backend จะ error
                                    newDataValue = stockByNumpad <= 999999 ? stockByNumpad : 999999;
                                }
                                else
                                {
                                    // ส่ง qty ได้สูงสุดไม่เกิน 999999 หลังจากนั้น backend จะ error
                                    newDataValue = stockByNumpad <= stockTotal ? stockByNumpad : (stockByNumpad <= 999999 ? stockByNumpad : 999999);
                                }


                                // changeValue is the size of the change, and the sign of the
                                // difference picks the branch. Going from 2 to 5 gives 3: shelf
                                // stock falls by 3, selected rises by 3, and the line becomes 5.
                                decimal changeValue = Math.Abs(OrderProductList[indexOrder].stock.Subtract(newDataValue));

                                if ((OrderProductList[indexOrder].stock - newDataValue) < 0)
                                {
                                    decimal subtract = BaseProductList[indexProduct].stock.Subtract(changeValue);
                                    double addition = BaseProductList[indexProduct].selected_stock.Addition(changeValue).ToDouble();
                                    decimal subtractAdd = OrderProductList[indexOrder].stock.Addition(changeValue);

                                    BaseProductList[indexProduct].stock = subtract.ToDouble();
                                    BaseProductList[indexProduct].selected_stock = addition;
                                    OrderProductList[indexOrder].stock = subtractAdd.ToDouble();
                                    UpdateUIProductLite(product, addition);
                                }
                                else
                                {
                                    // For a decrease the same amount flows back. Going from 5 to
                                    // 2, shelf stock rises by 3, selected falls by 3, and the line
                                    // becomes 2.
                                    decimal addition = BaseProductList[indexProduct].stock.Addition(changeValue);
                                    double subtract = BaseProductList[indexProduct].selected_stock.Subtract(changeValue).ToDouble();
                                    decimal subtractAdd = OrderProductList[indexOrder].stock.Subtract(changeValue);

                                    BaseProductList[indexProduct].stock = addition.ToDouble();
                                    BaseProductList[indexProduct].selected_stock = subtract;
                                    OrderProductList[indexOrder].stock = subtractAdd.ToDouble();
                                    UpdateUIProductLite(product, subtract);
                                }

                                // From here the refresh steps match the end of OnAddOrderQty,
                                // including the wholesale split for totals and customer display.
                                OrderLatest = OrderProductList[indexOrder];

                                if (OrderProductList[indexOrder].status_wholesale_price)
                                {
                                    UpdateTotalPaidAllToOrderView(true);
                                }
                                else
                                {
                                    UpdateTotalPaidToOrderView(OrderProductList[indexOrder], true);
                                }

                                UpdateTotalPaidToPaymentView();

                                if (OrderProductList[indexOrder].status_wholesale_price)
                                {
                                    UpdateOrderCustomerDisplay(OrderProductList[indexOrder], false);
                                }
                                else
                                {
                                    UpdateCustomerDisplayData(OrderProductList[indexOrder]);
                                }


                                // Recomputes the difference from the paused sale, as OnAddOrderQty
                                // does, before the analytics event is sent.
                                if (SolveNorettings.isEnableRestaurant && TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                                {
                                    var running_order_product_list = Utility.Instance.DeserializeObjectList<Product>(TmpPauseSale.product_list);
                                    var different_order_pause_sale_list = ShopHelper.Instance.GetDifferentOrderPauseSale(OrderProductList.ToList(), running_order_product_list);

                                    DifferentOrderPauseSaleList = new ObservableCollection<Product>(different_order_pause_sale_list);
                                }

                                SendTrackAnlytics("AddOrderQtyByNumpad", "OrderItemView");


                            }
                        }
                        catch (Exception ex)
                        {
                            // The log entry carries the product code and name, and the user sees
                            // the exception message in an alert on the shop dialog host.
                            _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                        }
                    }

                });
            }
        }
    }
}
