/*
 * Adds products to the shop cart through several entry paths: weighed goods through a scale
 * dialog, SKU products through an SKU picker dialog, price- or weight-encoded scans, and plain
 * items. Each path that fills the cart takes a snapshot of the product's price and cost. It
 * inserts the product into OrderProductList through InsertOrderAndMappingPromotion and renumbers
 * the lines with HandleSortIndexOrderProductList. It then moves the quantity from the matching
 * BaseProductList entry's stock into its selected_stock and refreshes the order, payment and
 * customer displays. In the dialog paths, nothing reaches the cart until the dialog closes with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using solbeto.Constant;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.QrCode.Internal;

// ReSharper disable once CheckNamespace

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Opens a weighing dialog for a scale product. On OK, the result goes to the cart, to a
        /// web view event or to a shop-buy script event, depending on the tab and the mode. Truck
        /// mode uses DigitalScaleTruckView and can pass a paused weighing. Other modes use
        /// DigitalScaleView.
        /// </summary>
        private void OnAddProductDigitalScaleToOrder(Product product, bool isShopBuyMode = false,
            TruckWeightingPause weightingPause = null)
        {
            // Products flagged as not ready for sale are rejected before any recording starts or
            // any dialog opens.
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            // Recording and StartTimestamp are set before the dialog opens, so the weighing itself
            // is covered. The cancel branch below stops the recording again if the cart is still
            // empty.
            StartCameraVideoRecording();
            StartTimestamp = Utility.Instance.GetDateTimeCurrent();

            if (SolveNorettings.isEnableTruckMode)
            {
                var param = new DialogParameters();
                // Stores the current price and cost so a price change made in the dialog has a
                // baseline. Marks the product as digitally weighed and gives it a fresh GUID,
                // which is used as both digital_weight_code and order_id.
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
                product.status_digital_weight = true;
                product.digital_weight_code = Guid.NewGuid().ToString();
                product.order_id = product.digital_weight_code;
                param.Add("Product", product);
                param.Add("PackageBalance", PackageBalance);
                param.Add("isShopBuyMode", isShopBuyMode);
                // A member is passed only when one is selected, so the dialog must cope with a
                // missing Member key.
                if (SelectedMember != null)
                {
                    param.Add("Member", SelectedMember);
                }

                param.Add("RelationPriceParentDict", RelationPriceParentDict);
                param.Add("RelationPriceDict", RelationPriceDict);
                // A paused truck weighing is passed only when one is supplied. Otherwise the
                // dialog gets no WeightingPause key.
                if (weightingPause != null)
                {
                    param.Add("WeightingPause", weightingPause);
                }

                _dialogService.ShowDialogSafe("DigitalScaleTruckView", param, r =>
                {
                    // Every branch below runs inside the dialog callback, after the dialog has
                    // closed, and uses the same product instance that was prepared above.
                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {
                            // On tab index 1 the product does not enter the cart. Any returned
                            // WeightInfo is attached to it, and the product is published through
                            // LoadPausedWeightInfoIntoWebViewSendEvent.
                            if (SelectedTabIndex == 1)
                            {
                                if (r.Parameters.ContainsKey("WeightInfo"))
                                {
                                    var weightInfo = r.Parameters.GetValue<WeightInfo>("WeightInfo");
                                    product.weight_info = weightInfo;
                                }

                                _ea.GetEvent<LoadPausedWeightInfoIntoWebViewSendEvent>()
                                    .Publish(product);
                            }
                            else
                                if (isShopBuyMode)
                                {
                                    if (r.Parameters.ContainsKey("Weight"))
                                    {
                                        double weight = r.Parameters.GetValue<double>("Weight");
                                        DigitalScaleCallback data = new DigitalScaleCallback()
                                        {
                                            product = JsonConvert.SerializeObject(product),
                                            weight = weight.ToString(),
                                        };

                                        _ea.GetEvent<ExcuteScriptDigitalScaleSendEvent>().Publish(data);
                                    }
                                }
                                else
                                {
                                    // When the dialog reports a price change, OldPrice replaces
                                    // the baseline stored before the dialog opened, NewPrice
                                    // becomes the line price, and both edit flags are set.
                                    // AddProductToOrderForDigitalScaleOrMassage then keeps that
                                    // baseline instead of overwriting it.
                                    var isUpdatePrice = r.Parameters.GetValue<bool>("isUpdatePrice");
                                    var oldPrice = r.Parameters.GetValue<double>("OldPrice");
                                    var newPrice = r.Parameters.GetValue<double>("NewPrice");

                                    if (isUpdatePrice)
                                    {
                                        product.price_before_update = oldPrice;
                                        product.price = newPrice;
                                        product.is_update_price_order_lines = true;
                                        product.status_edited_price = true;
                                    }

                                    // In the truck path, weighing details returned by the dialog
                                    // are attached to the product before it is added to the cart.
                                    if (r.Parameters.ContainsKey("WeightInfo"))
                                    {
                                        var weightInfo = r.Parameters.GetValue<WeightInfo>("WeightInfo");
                                        product.weight_info = weightInfo;
                                    }

                                    // TYPE decides how the product is added. "normal" goes through
                                    // OnAddProductBase as a regular item. "digitalScale" adds the
                                    // product with the returned weight as its quantity. Any other
                                    // value, or a missing TYPE, adds nothing.
                                    if (r.Parameters.ContainsKey("TYPE"))
                                    {
                                        var typeScale = r.Parameters.GetValue<string>("TYPE");
                                        if (typeScale.Equals("normal"))
                                        {
                                            OnAddProductBase(product, isUpdatePriceForDigitalScale: isUpdatePrice);
                                        }

                                        if (typeScale.Equals("digitalScale"))
                                        {
                                            double weight = r.Parameters.GetValue<double>("Weight");
                                            AddProductToOrderForDigitalScaleOrMassage(product, weight,
                                                isUpdatePrice: isUpdatePrice);
                                        }
                                    }
                                }
                        }
                        catch (Exception ex)
                        {
                            // Errors raised while handling the result are logged with the product
                            // code and name and shown in the shop dialog host, instead of escaping
                            // the callback.
                            _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(),
                                ex.Message, "", identifier: SHOP_DIALOG_HOST);
                        }
                    }
                    else
                    {
                        // On any result other than OK, the recording started before the dialog is
                        // cancelled only when the cart is still empty and CCTV is enabled. With
                        // items already in the cart, the recording carries on.
                        if (OrderProductList.Count == 0 && CCTVSetting != null && CCTVSetting.isEnable)
                        {
                            OnCancelRecordCamera();
                        }
                    }
                });
            }
            else
            {
                // The non-truck path does the same preparation but never passes a WeightingPause.
                var param = new DialogParameters();
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
                product.status_digital_weight = true;
                product.digital_weight_code = Guid.NewGuid().ToString();
                product.order_id = product.digital_weight_code;
                param.Add("Product", product);
                param.Add("PackageBalance", PackageBalance);
                param.Add("isShopBuyMode", isShopBuyMode);
                if (SelectedMember != null)
                {
                    param.Add("Member", SelectedMember);
                }

                param.Add("RelationPriceParentDict", RelationPriceParentDict);
                param.Add("RelationPriceDict", RelationPriceDict);

                // The flag is true only while DigitalScaleView is open. The callback clears it
                // first, before any result handling, so it is reset even when a later step throws.
                _isDigitalScaleViewOpen = true;

                _dialogService.ShowDialogSafe("DigitalScaleView", param, r =>
                {
                    _isDigitalScaleViewOpen = false;

                    if (r.Result == ButtonResult.OK)
                    {
                        try
                        {
                            // Unlike the truck path, shop-buy mode here also sends the dialog's
                            // weight deductions, converted to web JSON by
                            // WeightDeductionProductHelper.ToWebJson.
                            if (isShopBuyMode)
                            {
                                if (r.Parameters.ContainsKey("Weight"))
                                {
                                    double weight = r.Parameters.GetValue<double>("Weight");
                                    DigitalScaleCallback data = new DigitalScaleCallback()
                                    {
                                        product = JsonConvert.SerializeObject(product),
                                        weight = weight.ToString(),
                                        weightAdjustment = WeightDeductionProductHelper.ToWebJson(r.Parameters)
                                    };

                                    _ea.GetEvent<ExcuteScriptDigitalScaleSendEvent>().Publish(data);
                                }
                            }
                            else
                            {
                                // Unlike the truck path, no WeightInfo is copied onto the product
                                // here. Only the price change and TYPE are applied.
                                var isUpdatePrice = r.Parameters.GetValue<bool>("isUpdatePrice");
                                var oldPrice = r.Parameters.GetValue<double>("OldPrice");
                                var newPrice = r.Parameters.GetValue<double>("NewPrice");

                                if (isUpdatePrice)
                                {
                                    product.price_before_update = oldPrice;
                                    product.price = newPrice;
                                    product.is_update_price_order_lines = true;
                                    product.status_edited_price = true;
                                }

                                if (r.Parameters.ContainsKey("TYPE"))
                                {
                                    var typeScale = r.Parameters.GetValue<string>("TYPE");
                                    if (typeScale.Equals("normal"))
                                    {
                                        OnAddProductBase(product, isUpdatePriceForDigitalScale: isUpdatePrice);
                                    }

                                    if (typeScale.Equals("digitalScale"))
                                    {
                                        double weight = r.Parameters.GetValue<double>("Weight");
                                        AddProductToOrderForDigitalScaleOrMassage(product, weight,
                                            isUpdatePrice: isUpdatePrice);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(),
                                ex.Message, "", identifier: SHOP_DIALOG_HOST);
                        }
                    }
                    else
                    {
                        if (OrderProductList.Count == 0 && CCTVSetting != null && CCTVSetting.isEnable)
                        {
                            OnCancelRecordCamera();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Adds a weighed product as a new order line whose quantity is the weight. Example: weight
        /// 1.25, with a base entry at stock 10 and selected_stock 0.5, leaves stock 8.75 and
        /// selected_stock 1.75.
        /// </summary>
        private void AddProductToOrderForDigitalScaleOrMassage(Product product, double weight,
            int indexProductAdd = -2, bool isUpdatePrice = false)
        {
            // On the cart product, stock holds the ordered quantity. total_paid and
            // total_price_include_discount are seeded from the unit price.
            product.stock = weight;
            product.total_paid = product.price;
            product.total_price_include_discount = product.total_paid;
            // When the price was changed in the dialog, the caller has already stored the old
            // price in price_before_update, so it is kept. Otherwise both baselines are refreshed
            // from the current values.
            if (!isUpdatePrice)
            {
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
            }
            product.is_update_price_order_lines = isUpdatePrice;
            product.status_edited_price = isUpdatePrice;

            // Products without an active discount carry a discount amount of 0 into the order.
            if (!product.discount_status)
            {
                product.cost_discount_price = 0;
            }

            // The line is inserted before the base-list lookup. If no base entry matches, the
            // method returns with the line in the cart but skips the stock counters and every
            // total and display update.
            InsertOrderAndMappingPromotion(product);
            HandleSortIndexOrderProductList();
            // In the list view template, a fresh copy of the cart is assigned as a new collection,
            // so anything bound to OrderProductListForNotiConverter sees the change.
            if (ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                OrderProductListForNotiConverter =
                    new ObservableCollection<Product>(OrderProductList.ToList());
            }

            // An index of -2 means the base entry is found by _id. Any other value is used
            // directly as the index into BaseProductList.
            var selectedIndex = indexProductAdd == -2
                ? BaseProductList.FindIndex(p => p._id.Equals(product._id))
                : indexProductAdd;

            if (selectedIndex < 0)
                return;

            // The weight is added to the running selected_stock rather than replacing it, so
            // repeated weighings of one product add up on its tile.
            double selectedStock = BaseProductList[selectedIndex].selected_stock.Addition(weight).ToDouble();
            BaseProductList[selectedIndex].stock = BaseProductList[selectedIndex].stock.Subtract(weight).ToDouble();
            BaseProductList[selectedIndex].selected_stock = selectedStock;
            BaseProductList[selectedIndex].show_view_selected = true;
            UpdateUIProductLite(product, selectedStock);

            // Wholesale-priced products refresh the totals of every line and the whole-order
            // customer display. Other products refresh only this line and its customer display
            // entry.
            if (product.status_wholesale_price)
            {
                UpdateTotalPaidAllToOrderView(true);
            }
            else
            {
                UpdateTotalPaidToOrderView(product, true);
            }

            UpdateTotalPaidToPaymentView();

            if (product.status_wholesale_price)
            {
                UpdateOrderCustomerDisplay(product);
            }
            else
            {
                UpdateCustomerDisplayData(product);
            }
        }

        /// <summary>
        /// Places a product in OrderProductList according to the cart sort setting, records it as
        /// OrderLatest, and then re-runs promotion mapping over the whole cart.
        /// </summary>
        private void InsertOrderAndMappingPromotion(Product product)
        {
            // The first line added to an empty cart starts camera recording and resets
            // StartTimestamp.
            if (OrderProductList.Count == 0)
            {
                StartCameraVideoRecording();
                StartTimestamp = Utility.Instance.GetDateTimeCurrent();
            }

            // With "Up", the newest line goes on top. Otherwise, when no buffet is joined, the
            // line is appended. When a buffet is joined, a priced line goes before the first line
            // priced at or below zero. Example: prices [5, 3, 0, 0] and a new price of 4 give
            // index 2, so the cart becomes [5, 3, 4, 0, 0].
            if (SolveNorettings.SortOrderInCart.Equals("Up"))
                OrderProductList.Insert(0, product);
            else if (Utility.Instance.JoiningBuffetProductsDict == null)
                OrderProductList.Add(product);
            else
            {
                if (product.price > 0)
                {
                    // If no line is priced at or below zero, index ends at Count and the line is
                    // appended. An empty cart leaves index at 0.
                    int index = 0;
                    for (int i = 0; i < OrderProductList.Count; i++)
                    {
                        if (OrderProductList[i].price <= 0)
                        {
                            index = i;
                            break;
                        }
                        else
                            index = i + 1;
                    }

                    OrderProductList.Insert(index, product);
                }
                else
                    OrderProductList.Add(product);
            }

            OrderLatest = product;
            // Promotion mapping runs on a snapshot copy of the cart, taken after the new line is
            // in it.
            MappingHasPromotionInProductList(OrderProductList.ToList(), true);
        }

        /// <summary>
        /// Thêm sản phẩm có SKU vào giỏ hàng
        /// </summary>
        /// <param name="product"></param>
        private void OnAddProductSKUToOrder(Product product, int indexProductAdd = -2)
        {
            // Same not-ready-for-sale guard as the other entry points, applied before the SKU
            // picker opens.
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            var param = new DialogParameters();
            param.Add("Title", product.name);
            param.Add("SelectedProduct", product);
            param.Add("isKioskMode", isKioskMode);
            param.Add("ShopSetting", ShopSetting);
            param.Add("ProductSKUDict", ProductSKUDict);
            // The ToppingDisplayLayout setting picks the full-screen SKU picker or the small one.
            var dialogName = SolveNorettings.ToppingDisplayLayout.Equals("FullScreen") ? "ProductSKUView" : "ProductSKUSmallView";
            _dialogService.ShowDialogSafe(dialogName, param, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    if (r.Parameters.ContainsKey("SelectedProduct"))
                    {
                        var p = r.Parameters.GetValue<Product>("SelectedProduct");
                        // A returned product is added only if it has at least one SKU.
                        // AddProductSKUToOrder then treats sku_list[0] as the chosen SKU.
                        if (p.sku_list.Count > 0)
                        {
                            AddProductSKUToOrder(p, indexProductAdd);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Updates the SKU stock cached in ProductSKUDict for this product. For "sell", the cached
        /// stock becomes skuItem.stock_balance minus skuItem.stock, so a balance of 20 with 3
        /// ordered gives 17. Any other action adds skuItem.stock back onto the cached value.
        /// Products or SKUs missing from the dictionary are left unchanged.
        /// </summary>
        private void AdjustStockBalanceForSKU(Product product, ProductSKUList skuItem, string action = "sell")
        {
            if (!ProductSKUDict.ContainsKey(product._id)) return;

            List<ProductSKUList> skuDict = ProductSKUDict[product._id];
            var matchItemIndex = skuDict.FindIndex(sku => sku._id.Equals(skuItem._id));
            if (matchItemIndex > -1)
            {
                skuDict[matchItemIndex].stock = action.Equals("sell")
                    ? skuItem.stock_balance.Subtract(skuItem.stock).ToDouble()
                    : skuDict[matchItemIndex].stock.Addition(skuItem.stock).ToDouble();
            }
        }

        /// <summary>
        /// Adds a product whose chosen SKU is in sku_list[0]. If FindIndexOrder finds a matching
        /// cart line, that line's quantities grow. Otherwise a new line is inserted and the SKU is
        /// put at the front of the base product's sku_list.
        /// </summary>
        private void AddProductSKUToOrder(Product product, int indexProductAdd = -2)
        {
            try
            {
                if (product.not_ready_for_sale)
                {
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }

                // SelectedProduct is set before the base lookup, so it changes even when the
                // product is not found below.
                SelectedProduct = product;

                var selectedIndex = indexProductAdd == -2
                    ? BaseProductList.FindIndex(p => p._id.Equals(product._id))
                    : indexProductAdd;

                // A product missing from BaseProductList is neither added nor merged.
                if (selectedIndex < 0) return;

                // With enable_rounding on, the price goes through the shop's rounding rule and
                // value before the baseline is stored, so price_before_update holds the rounded
                // price.
                product.price = product.enable_rounding == false
                    ? product.price
                    : Utility.Instance.AdjustRoundingNumber(product.price, SolveNorettings.OrderPriceRoundingRule,
                        SolveNorettings.OrderPriceRoundingRuleValue);
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
                product.is_update_price_order_lines = false;
                product.status_edited_price = false;

                // FindIndexOrder decides whether this product and SKU already have a cart line to
                // merge into.
                int index = Utility.Instance.FindIndexOrder(product, OrderProductList);
                if (index > -1)
                {
                    // When merging, the cart line's quantity, its first SKU's quantity and the
                    // matching SKU entry in the base product all grow by the added quantity. For
                    // example, a line at 2 plus 1 becomes 3.
                    OrderProductList[index].stock = OrderProductList[index].stock.Addition(product.stock).ToDouble();
                    OrderProductList[index].sku_list[0].stock = OrderProductList[index].sku_list[0].stock
                        .Addition(product.stock).ToDouble();
                    var skuIndex = BaseProductList[selectedIndex].sku_list.ToList()
                        .FindIndex(item => item._id.Equals(product.sku_list[0]._id));
                    BaseProductList[selectedIndex].sku_list[skuIndex].stock = BaseProductList[selectedIndex]
                        .sku_list[skuIndex].stock.Addition(product.stock).ToDouble();

                    // The merged line becomes OrderLatest. Its SKU, now carrying the combined
                    // quantity, is passed to the "sell" rule, so the whole combined amount is
                    // deducted from stock_balance.
                    OrderLatest = OrderProductList[index];
                    //Update balance for SKU
                    AdjustStockBalanceForSKU(product, OrderProductList[index].sku_list[0]);
                }
                else
                {
                    //Add new order line & check promotion
                    InsertOrderAndMappingPromotion(product);
                    // Renumbers the cart after the new line has been inserted.
                    HandleSortIndexOrderProductList();
                    if (ShopDisplayTemplate.Equals("ListViewTemplate"))
                    {
                        OrderProductListForNotiConverter =
                            new ObservableCollection<Product>(OrderProductList.ToList());
                    }

                    //Add SKU into parent product SKU dict if not exist
                    BaseProductList[selectedIndex]
                        .sku_list.Insert(0, ObjectCopier.Clone(product.sku_list[0]));
                    // The new SKU was placed at the front of the base product's sku_list just
                    // above. The base product is also marked as selected, and its cached SKU stock
                    // is adjusted with the "sell" rule.
                    BaseProductList[selectedIndex].show_view_selected = true;
                    AdjustStockBalanceForSKU(product, product.sku_list[0]);
                }

                // SKU adds always refresh all line totals and the whole-order customer display,
                // whether or not wholesale pricing applies.
                UpdateTotalPaidAllToOrderView(true);
                UpdateTotalPaidToPaymentView();
                UpdateOrderCustomerDisplay();

                //Sản phẩm có nhiều SKU đặt trong giỏ hàng
                var listOrder = OrderProductList.ToList().Where(item => item._id.Equals(product._id)).ToList();
                // The base product's selected_stock becomes the sum over every cart line with this
                // _id, so several SKUs of one product add up. For example, lines of 2 and 3 give
                // 5.
                var orderStock = listOrder.Aggregate(Decimal.Zero,
                    (pre, current) => pre.Addition(current.stock)).ToDouble();

                //Update selected stock for total sku
                BaseProductList[selectedIndex].selected_stock = orderStock;
                UpdateUIProductLite(product, orderStock);
                // In restaurant mode with a paused sale that holds products, the paused list is
                // deserialized and compared with the current cart, and the result replaces
                // DifferentOrderPauseSaleList.
                if (SolveNorettings.isEnableRestaurant && TmpPauseSale != null &&
                    !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                {
                    var baseProducts =
                        Utility.Instance.DeserializeObjectList<Product>(TmpPauseSale.product_list);
                    var differentOrderPauseSaleList =
                        ShopHelper.Instance.GetDifferentOrderPauseSale(OrderProductList.ToList(),
                            baseProducts);
                    DifferentOrderPauseSaleList =
                        new ObservableCollection<Product>(differentOrderPauseSaleList);
                }
            }
            catch (Exception ex)
            {
                // Any failure during the add is logged with the product code and name and shown in
                // the shop dialog host.
                _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "",
                    identifier: SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Thêm sản phẩm cân dựa trên giá
        /// </summary>
        /// <param name="product"></param>
        private void OnAddProductToOrderForDigitalWeight(Product product, double totalPrice, int scanType,
            int indexProductAdd = -2)
        {
            // Same not-ready-for-sale guard, checked before any quantity is derived.
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            // For a PRICE scan, the quantity is totalPrice divided by the unit price, so 45 at 15
            // per unit gives 3. Any other scan type uses totalPrice as the weight itself. In both
            // cases total_paid is set to totalPrice.
            var weight = scanType == (int) DigitalWeightType.PRICE
                ? totalPrice.Divide(product.price).ToDouble()
                : totalPrice;
            product.stock = weight;
            product.total_paid = totalPrice;
            product.total_price_include_discount = product.total_paid;
            // Scanned weights never carry a price edit, so the baseline is refreshed and both edit
            // flags are cleared.
            product.price_before_update = product.price;
            product.cost_before_update = product.cost;
            product.is_update_price_order_lines = false;
            product.status_edited_price = false;

            if (!product.discount_status)
            {
                product.cost_discount_price = 0;
            }

            // From here on the steps match AddProductToOrderForDigitalScaleOrMassage: insert
            // first, then look up the base entry and accumulate selected_stock.
            InsertOrderAndMappingPromotion(product);
            HandleSortIndexOrderProductList();
            if (ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                OrderProductListForNotiConverter =
                    new ObservableCollection<Product>(OrderProductList.ToList());
            }

            var selectedIndex = indexProductAdd == -2
                ? BaseProductList.FindIndex(p => p._id.Equals(product._id))
                : indexProductAdd;

            if (selectedIndex < 0)
                return;

            double selectedStock = BaseProductList[selectedIndex].selected_stock.Addition(weight).ToDouble();
            BaseProductList[selectedIndex].stock = BaseProductList[selectedIndex].stock.Subtract(weight).ToDouble();
            BaseProductList[selectedIndex].selected_stock = selectedStock;
            BaseProductList[selectedIndex].show_view_selected = true;
            UpdateUIProductLite(product, selectedStock);

            if (product.status_wholesale_price)
            {
                UpdateTotalPaidAllToOrderView(true);
            }
            else
            {
                UpdateTotalPaidToOrderView(product, true);
            }

            UpdateTotalPaidToPaymentView();

            if (product.status_wholesale_price)
            {
                UpdateOrderCustomerDisplay(product);
            }
            else
            {
                UpdateCustomerDisplayData(product);
            }
        }

        /// <summary>
        /// Adds a regular product with quantity orderStock. Products that are neither quick-sale
        /// nor topping can be in the cart only once, so a second add of the same _id is ignored
        /// without any message.
        /// </summary>
        private void OnAddProductToOrder(
            Product product,
            int indexProductAdd = -2,
            double orderStock = 1,
            bool isUpdatePrice = false,
            // No numpad is opened here: the quantity is always orderStock.
            bool isOpenNumpad = false
        )
        {
            // Buffet matching runs before the not-ready check, so scanning a buffet's input
            // product can select that buffet even if the product is then rejected.
            FindMatchBuffetProduct(product);

            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            //Không quyét sẵn trong giỏ hàng
            if (!product.quick_sale_status && !product.enable_topping)
            {
                var exist = OrderProductList.ToList().Where(p => p._id.Equals(product._id)).FirstOrDefault();
                if (exist != null) return;
            }

            // total_paid and total_price_include_discount are copied from the price before
            // rounding is applied to price.
            product.stock = orderStock;
            product.total_paid = product.price;
            product.total_price_include_discount = product.total_paid;
            product.price = product.enable_rounding == false
                ? product.price
                : Utility.Instance.AdjustRoundingNumber(product.price, SolveNorettings.OrderPriceRoundingRule,
                    SolveNorettings.OrderPriceRoundingRuleValue);

            // A caller that passes isUpdatePrice keeps its own price_before_update and
            // cost_before_update. Otherwise both are refreshed from the current values.
            if (!isUpdatePrice)
            {
                product.price_before_update = product.price;
                product.cost_before_update = product.cost;
            }

            product.is_update_price_order_lines = isUpdatePrice;
            product.status_edited_price = isUpdatePrice;

            if (!product.discount_status)
            {
                product.cost_discount_price = 0;
            }

            //Index in product list
            var selectedIndex = indexProductAdd == -2
                ? BaseProductList.FindIndex(p => p._id.Equals(product._id))
                : indexProductAdd;

            // Unlike the scale paths, the base lookup happens before insertion, so a product
            // missing from BaseProductList is not added at all.
            if (selectedIndex < 0)
                return;

            //Adjust balance stock
            BaseProductList[selectedIndex].stock =
                BaseProductList[selectedIndex].stock.Subtract(orderStock).ToDouble();
            // selected_stock is set to this add's quantity rather than accumulated. The quick-sale
            // and topping branches below overwrite it with a sum over the cart.
            BaseProductList[selectedIndex].selected_stock = orderStock;
            BaseProductList[selectedIndex].show_view_selected = true;

            InsertOrderAndMappingPromotion(product);
            HandleSortIndexOrderProductList();
            if (ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                OrderProductListForNotiConverter =
                    new ObservableCollection<Product>(OrderProductList.ToList());
            }

            //Sản phẩm quét nhanh có số lượng bằng với số lượng đặt
            if (product.quick_sale_status)
            {
                // Quick-sale products can have several lines, so their tile shows the total across
                // all quick-sale lines with this _id. For example, lines of 1 and 2 give 3.
                var listOrder = OrderProductList.ToList().Where(item => item.quick_sale_status &&
                                                                        item._id.Equals(product._id)).ToList();
                var orderStockQuickSale = listOrder.Aggregate(Decimal.Zero,
                    (pre, current) => pre.Addition(current.stock)).ToDouble();

                //Update selected stock for total product quick sale
                BaseProductList[selectedIndex].selected_stock = orderStockQuickSale;
                UpdateUIProductLite(product, orderStockQuickSale);
            }
            //Topping in product base
            else if (product.enable_topping)
            {
                // Topping products are summed the same way, over the lines flagged enable_topping
                // with this _id.
                var listOrder = OrderProductList.ToList().Where(item => item.enable_topping &&
                                                                        item._id.Equals(product._id)).ToList();
                var orderStockTopping = listOrder.Aggregate(Decimal.Zero,
                    (pre, current) => pre.Addition(current.stock)).ToDouble();

                //Update selected stock for total product topping
                BaseProductList[selectedIndex].selected_stock = orderStockTopping;
                UpdateUIProductLite(product, orderStockTopping);
            }
            else
            {
                // Other products are limited to one line, so the added quantity is the full
                // selected amount.
                UpdateUIProductLite(product, orderStock);
            }

            // Wholesale-priced products refresh all line totals and the whole-order customer
            // display. Other products refresh only their own line.
            if (product.status_wholesale_price)
            {
                UpdateTotalPaidAllToOrderView(true);
            }
            else
            {
                UpdateTotalPaidToOrderView(product, true);
            }

            UpdateTotalPaidToPaymentView();

            if (product.status_wholesale_price)
            {
                UpdateOrderCustomerDisplay(product);
            }
            else
            {
                UpdateCustomerDisplayData(product);
            }

            // In restaurant mode with a paused sale, the difference between the current cart and
            // the paused products is recomputed after every add.
            if (SolveNorettings.isEnableRestaurant && TmpPauseSale != null &&
                !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
            {
                var baseProducts =
                    Utility.Instance.DeserializeObjectList<Product>(TmpPauseSale.product_list);
                var differentOrderPauseSaleList =
                    ShopHelper.Instance.GetDifferentOrderPauseSale(OrderProductList.ToList(),
                        baseProducts);
                DifferentOrderPauseSaleList =
                    new ObservableCollection<Product>(differentOrderPauseSaleList);
            }
        }

        /// <summary>
        /// If the product is mapped as a buffet's input product and no buffet is joined yet, the
        /// buffet with that id in PromotionList is passed to OnSelectBuffet. When the id is not in
        /// PromotionList, FirstOrDefault passes null.
        /// </summary>
        private void FindMatchBuffetProduct(Product product)
        {
            if (Utility.Instance.BuffetIdAndInputProductIdDict.ContainsKey(product._id) &&
                Utility.Instance.JoiningBuffetProductsDict == null)
            {
                string buffetId = Utility.Instance.BuffetIdAndInputProductIdDict[product._id];
                var buffet = PromotionList.FirstOrDefault(b => b._id.Equals(buffetId));
                OnSelectBuffet(buffet);
            }
        }

        /// <summary>
        /// Assigns 1-based index values to the cart lines without reordering OrderProductList. With
        /// the group layout, a cart with any named group is numbered by ascending sequence_group,
        /// and a cart with no named group by descending sequence_order. Without the group layout,
        /// lines are numbered by their current position. Example: sequence_order 7, 9, 8 gives
        /// indexes 3, 1, 2.
        /// </summary>
        private void HandleSortIndexOrderProductList()
        {
            if (SolveNorettings.isShowManageGroupOrderLayout)
            {
                bool isHasGroupOrder =
                    OrderProductList.Any(order => !string.IsNullOrWhiteSpace(order.group_name));
                if (isHasGroupOrder)
                {
                    foreach (var (item, index) in OrderProductList.ToList().OrderBy(item => item.sequence_group)
                        .WithIndex())
                    {
                        item.index = index + 1;
                    }
                }
                else
                {
                    foreach (var (item, index) in OrderProductList.ToList().OrderByDescending(item =>
                        item.sequence_order).WithIndex())
                    {
                        item.index = index + 1;
                    }
                }
            }
            else
            {
                foreach (var (item, index) in OrderProductList.WithIndex())
                {
                    item.index = index + 1;
                }
            }
        }
    }
}
