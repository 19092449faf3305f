/*
 * Runs the pause-sale (held order) flow of the shop screen: it opens the pause-sale or restaurant
 * dialog, loads a chosen held sale or an e-commerce shopping cart into the current order, handles
 * a successful pause by queuing kitchen printing and kitchen display entries, prints receipts, and
 * writes JSON log lines for MQTT traffic. Control enters through dialog callbacks:
 * ShowPauseSaleDialog opens RestaurantView or PauseSaleView, and their results go to
 * HandleSetPauseSaleToOrder or straight to SetPauseSaleToOrder. Utility.Instance.latestTableNo is
 * shared state: it is reset to "-1" before the restaurant dialog opens and set to the chosen table
 * afterwards, and each change is published on MQTTLatestPauseSaleSentEvent. Kitchen work is handed
 * off by adding to KitchenPauseSales and enabling timerKitchenPauseSale, while every log writer
 * serializes on the thread pool and sends its own failures to _logError.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Weakly;
using Timer = System.Timers.Timer;
using Utility = solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Prints the given pause sale as a cashier copy with no user step: PrintPauseSaleView gets
        /// the sale, the raw summary receipt and AutoPrintAndClose set to true.
        /// </summary>
        private void DirectPrintPauseSale(PauseSale pauseSale)
        {
            var rawSummaryReceipt = BuildRawSummaryReceipt();

            var pausePrintDialogPrams = new global::Prism.Services.Dialogs.DialogParameters();
            pausePrintDialogPrams.Add("PauseSale", pauseSale);
            pausePrintDialogPrams.Add("PrintPauseSaleType", PrintPauseSaleType.Cashier);
            pausePrintDialogPrams.Add("RawSummaryReceipt", rawSummaryReceipt);
            pausePrintDialogPrams.Add("AutoPrintAndClose", true);

            // The callback ignores the dialog result, so the pick-up-at-counter guideline shows
            // after every close, then clears after a 10000 ms delay.
            _dialogService.ShowDialogSafe(nameof(Views.PrintPauseSaleView), pausePrintDialogPrams, async pausePrintResult =>
            {
                ShowGuidelinePickUpOrderAtCounter = true;
                await Task.Delay(10000);
                ShowGuidelinePickUpOrderAtCounter = false;
            });
        }

        /// <summary>
        /// Runs after a sale is paused: it optionally clears the current order, calls
        /// UpdatePauseSaleCount(-1), shows a success toast, queues a kitchen print, and in
        /// restaurant setups also queues a kitchen display entry.
        /// </summary>
        private void HandlePauseSaleSuccess(PrintPauseSale printPauseSale, bool isClearOrderAll = false)
        {
            if (isClearOrderAll)
            {
                // The clear runs first and only when the caller passes isClearOrderAll, so the
                // default call leaves the current order untouched.
                OnClearOrderAll("pauseSale");
            }

            UpdatePauseSaleCount(-1);
            notifier.ShowSuccess("พักการขายสำเร็จ");

            var ps = printPauseSale.pauseSale;
            // product_list holds the products as a JSON string; it is deserialized once here and
            // the same list goes to both the printer queue and the kitchen entry.
            var productList = Utility.Instance.DeserializeObjectList<Product>(ps.product_list);

            // Every successful pause queues a Kitchen print with isCheckQueuePrinter set to false,
            // whether or not restaurant mode is on.
            AddQueuePrinterList(ps, productList, "", PrintPauseSaleType.Kitchen, isCheckQueuePrinter: false);

            // Kitchen
            if (SolveNorettings.isEnableRestaurant)
            {
                // A display entry needs all three conditions: restaurant enabled, one of the three
                // modes, and at least one entry in KitchenDisplayList; otherwise the print queued
                // above is the only kitchen output.
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    if (KitchenDisplayList.Count > 0)
                    {
                        // A freshly paused sale carries ActionKitchenType.None as its action,
                        // unlike the update handlers below, which take the action from the sale's
                        // alert list.
                        KitchenPauseSales.Add(new KitchenPauseSale
                        {
                            orders = productList,
                            currentPauseSale = ps,
                            action = ActionKitchenType.None.Value,
                            queue = $"{ps.queue_number}"
                        });
                        // Each method in this file that adds to KitchenPauseSales enables
                        // timerKitchenPauseSale right after the add.
                        timerKitchenPauseSale.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a kitchen entry for an incoming sale action without the restaurant or display
        /// checks used in HandlePauseSaleSuccess; pauseSale.alert must hold at least one item,
        /// since only alert[0] is used as the action.
        /// </summary>
        private void HandleActionKitchenPauseSale(PauseSale pauseSale)
        {
            var orders = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
            KitchenPauseSales.Add(new KitchenPauseSale
            {
                orders = orders,
                currentPauseSale = pauseSale,
                action = pauseSale.alert[0],
                queue = $"{pauseSale.queue_number}"
            });
            timerKitchenPauseSale.IsEnabled = true;
        }

        /// <summary>
        /// Queues a kitchen entry for a merge: only the first sale in infoResponse.data is used,
        /// and the response's from and to are copied onto the entry, so data and that sale's alert
        /// list must each be non-empty.
        /// </summary>
        private void HandleActionKitchenPauseSaleMerge(InfoResponseMQTTList<PauseSale> infoResponse)
        {
            var ps = infoResponse.data[0];
            var from = infoResponse.from;
            var to = infoResponse.to;
            var orders = Utility.Instance.DeserializeObjectList<Product>(ps.product_list);

            KitchenPauseSales.Add(new KitchenPauseSale
            {
                orders = orders,
                currentPauseSale = ps,
                action = ps.alert[0],
                from = from,
                to = to,
                queue = $"{ps.queue_number}"
            });
            timerKitchenPauseSale.IsEnabled = true;
        }

        /// <summary>
        /// Loads an e-commerce cart into the order: the current order is cleared and the cart kept
        /// in ShoppingCartSelected, then the cart is checked against BaseProductList. With no
        /// errors it loads at once; otherwise ShoppingCartErrorView lists the problems and loading
        /// happens only if the user answers OK. On any other answer the order stays cleared and
        /// ShoppingCartSelected keeps the cart.
        /// </summary>
        private void HandleLoadOrderEcommerceToCart(ShoppingCart shoppingCart)
        {
            try
            {
                OnClearOrderAll("normal");
                ShoppingCartSelected = shoppingCart;
                List<ShoppingCartError> errorProducts = ShopHelper.Instance.ValidateOrderEcommerceToCart(BaseProductList, shoppingCart);

                if (errorProducts.Count == 0)
                {
                    ConfirmLoadOrderEcommerceToCart(shoppingCart);
                }
                else
                {
                    var parameters = new DialogParameters
                    {
                        {"ErrorProducts", errorProducts}
                    };

                    _dialogService.ShowDialogSafe(nameof(Views.ShoppingCartErrorView), parameters, r =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            // The callback has its own try/catch, so a failure while loading after
                            // confirmation is logged and alerted in the same way as a failure
                            // during validation.
                            try
                            {
                                ConfirmLoadOrderEcommerceToCart(shoppingCart);
                            }
                            catch (Exception ex)
                            {
                                _logError.Error(ex, ex.Message);
                                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Turns each cart line into an order product built from the catalogue entry, sorts
        /// rejected lines into not-ready and out-of-stock lists, adds the rest to the order,
        /// applies the cart note and shows a summary. Prices and costs always come from the
        /// catalogue or its SKU, never from the cart line.
        /// </summary>
        private void ConfirmLoadOrderEcommerceToCart(ShoppingCart shoppingCart)
        {
            try
            {
                ShowLoading();
                var orderList = shoppingCart.order_list;
                var comment = shoppingCart.note;

                var filteredList = new List<Product>();
                var notReadyForSaleProducts = new List<Product>();
                var outOfStockProducts = new List<Product>();
                foreach (var order in orderList)
                {
                    // Lines are matched on _id; a product missing from BaseProductList is reported
                    // as not ready for sale, the same as one flagged not_ready_for_sale.
                    var productIndex = BaseProductList.FindIndex(product => product._id.Equals(order._id));
                    if (productIndex < 0 || BaseProductList[productIndex].not_ready_for_sale)
                    {
                        notReadyForSaleProducts.Add(order);
                        continue;
                    }
                    // The line is built on ObjectCopier.Clone of the catalogue entry instead of
                    // the entry itself, so the fields set below are written to the clone.
                    Product newProduct = ObjectCopier.Clone(BaseProductList[productIndex]);

                    // Cart notes are appended to the clone's note_in_order, while note_display is
                    // replaced by the cart notes alone; notes "no ice" and "less sugar" give "no
                    // ice, less sugar".
                    if (order.note_in_order?.Count > 0)
                    {
                        order.note_in_order.ForEach(item =>
                        {
                            newProduct.note_in_order.Add(item);
                        });
                        newProduct.note_display = string.Join(", ", order.note_in_order);
                    }
                    // For products with attributes only the first entry of the cart line's
                    // sku_list is checked and carried over.
                    if (order.attribute_status)
                    {
                        if (ProductSKUDict.ContainsKey(order._id))
                        {
                            var SKUList = ProductSKUDict[order._id];
                            // SKU codes are compared after ToLower, so "ABC-1" in the cart matches
                            // "abc-1" in ProductSKUDict.
                            var skuIndex = SKUList.FindIndex(item => item.sku.ToLower().Equals(order.sku_list[0].sku.ToLower()));
                            var productSKU = skuIndex > -1 ? SKUList[skuIndex] : null;
                            // The line is out of stock when its SKU is not found or the catalogue
                            // SKU's stock is below the requested amount: catalogue stock 3 against
                            // a request of 5 is rejected, while 5 against 5 is accepted.
                            if (skuIndex < 0 || skuIndex > -1 && productSKU.stock < order.sku_list[0].stock)
                            {
                                outOfStockProducts.Add(order);
                                continue;
                            }
                            // The clone's SKU list is emptied so that it ends up holding only the
                            // one chosen SKU, added at the end of this branch.
                            newProduct.sku_list.Clear();

                            // The SKU entry starts as a clone of the cart's SKU, then price, cost
                            // and discount fields are overwritten from the catalogue SKU;
                            // stock_balance takes the catalogue stock and stock takes the line
                            // quantity.
                            ProductSKUList productSKUList = ObjectCopier.Clone(order.sku_list[0]);
                            newProduct.stock = order.stock;
                            newProduct.price = productSKU.price;
                            // The *_before_update fields are set to the same price and cost, so
                            // the line starts with no pending change against its base values.
                            newProduct.price_before_update = newProduct.price;
                            newProduct.cost = productSKU.cost;
                            newProduct.cost_before_update = newProduct.cost;

                            productSKUList.stock_balance = productSKU.stock;
                            productSKUList.stock = order.stock;
                            productSKUList.price = productSKU.price;
                            productSKUList.cost = productSKU.cost;
                            productSKUList.cost_discount_price = productSKU.cost_discount_price;
                            productSKUList.discount_status = productSKU.discount_status;
                            productSKUList.discount_type = productSKU.discount_type;

                            newProduct.cost_discount_price = productSKU.cost_discount_price;
                            newProduct.discount_status = productSKU.discount_status;
                            newProduct.discount_type = productSKU.discount_type;

                            // AdjustStockBalanceForSKU runs with the "sell" action on the prepared
                            // SKU entry before it is attached to the product.
                            AdjustStockBalanceForSKU(newProduct, productSKUList, action: "sell");

                            newProduct.sku_list.Add(productSKUList);
                        }
                        else
                        {
                            // A product with attributes but no ProductSKUDict entry is reported as
                            // out of stock rather than loaded without a SKU.
                            outOfStockProducts.Add(order);
                            continue;
                        }
                    }
                    else
                    {
                        // Products without attributes take only the quantity from the cart, with
                        // no stock check at this step.
                        newProduct.stock = order.stock;
                    }
                    filteredList.Add(newProduct);
                }

                // check before _add_product
                if (filteredList.Count() == 0)
                {
                    // When no line survives, the loading overlay is hidden, ShoppingCartSelected
                    // is cleared and only a warning is shown; the order stays empty from the clear
                    // done before loading.
                    HideLoading();
                    ShoppingCartSelected = null;
                    notifier.ShowWarning(StringExtenstions.Translate("NotReadyForSale"));
                    return;
                }

                // Start working with add product -> OnAddProductToOrder

                filteredList.Reverse();
                // The list is reversed first, so lines are added in the reverse of cart order,
                // each with position argument -2; the SKU and plain paths use different add
                // methods, and neither opens the numpad.
                filteredList.ForEach(order =>
                {
                    if (order.attribute_status)
                    {
                        AddProductSKUToOrder(order, -2);
                    }
                    else
                    {
                        OnAddProductToOrder(order, -2, order.stock, isOpenNumpad: false);
                    }

                });

                // OrderProductList is replaced by a new collection holding the same items, so
                // anything bound to the property gets a new instance after the bulk add, and the
                // sort step then runs on it.
                OrderProductList = new ObservableCollection<Product>(OrderProductList.ToList());
                HandleSortIndexOrderProductList();

                // A null, empty or whitespace-only cart note hides the comment and leaves
                // ReceiptComment unchanged; any other note is shown and copied in.
                isShowComment = !string.IsNullOrWhiteSpace(comment);
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    ReceiptComment = comment;
                }

                HideLoading();

                // One loaded line uses the singular "Entry" and two or more use "Entries"; with 3
                // loaded and 1 rejected for stock, the message reads "3 Entries" followed by the
                // out-of-stock heading and "- name".
                var entriesOrEntry = filteredList.ToList().Count > 1 ? StringExtenstions.Translate("Entries") : StringExtenstions.Translate("Entry");
                string message = $"{filteredList.Count()} {entriesOrEntry}";
                if (outOfStockProducts.Count() > 0)
                {
                    message += "\n\n" + StringExtenstions.Translate("ProductOutOfStockOrNotEnough") + "\n";
                    outOfStockProducts.ForEach(order =>
                    {
                        message += $"- {order.name}\n";
                    });
                }

                if (notReadyForSaleProducts.Count() > 0)
                {
                    message += "\n\n" + StringExtenstions.Translate("NotReadyForSale") + "\n";
                    notReadyForSaleProducts.ForEach(order =>
                    {
                        message += $"- {order.name}\n";
                    });
                }

                Utility.Instance.ShowAlertDialogAsync("โหลดออเดอร์สำเร็จ", message, "", SHOP_DIALOG_HOST);
            }
            catch (Exception ex)
            {
                // The overlay is hidden here too, so a failure after ShowLoading does not leave it
                // showing before the alert appears.
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        // Utility
        private void OnClearLatestTableNo()
        {
            // Acts only in restaurant mode and only when a table is recorded; "-1" marks that no
            // table is current, so a second call in a row does nothing.
            if (SolveNorettings.isEnableRestaurant && !string.IsNullOrWhiteSpace(Utility.Instance.latestTableNo) &&
                    !Utility.Instance.latestTableNo.Equals("-1"))
            {
                Utility.Instance.latestTableNo = "-1";
                string ticketId = Utility.Instance.GetTicketID();
                var infoResponse = new InfoResponseMQTTList<PauseSale>
                {
                    _id = "",
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings.DeviceName,
                    data = new List<PauseSale>(),
                    dbname = SolveNorettings.DBName,
                    message = "",
                    ticket_id = ticketId,
                };
                // The data list is empty, which publishes that no table is current, the opposite
                // of HandleSetPauseSaleToOrder, which publishes the chosen sale.
                _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(infoResponse);
            }
        }

        /// <summary>
        /// Opens the held-sales picker: the current table is cleared first, then RestaurantView
        /// opens when restaurant mode is on and ModeType is "Restaurant", and PauseSaleView opens
        /// otherwise, each with the lists it needs for editing.
        /// </summary>
        private void ShowPauseSaleDialog()
        {
            OnClearLatestTableNo();
            var rawSummaryReceipt = BuildRawSummaryReceipt();
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                // TmpPauseSale is reset before the restaurant dialog opens, so the dialog session
                // starts without a leftover temporary sale.
                TmpPauseSale = new PauseSale();
                var dialogPrams = new global::Prism.Services.Dialogs.DialogParameters();
                dialogPrams.Add("Title", "โต๊ะอาหาร");
                dialogPrams.Add("RawSummaryReceipt", rawSummaryReceipt);
                dialogPrams.Add("Staff", StaffData);
                dialogPrams.Add("SelectedActualStaff", SelectedActualStaff);
                dialogPrams.Add("StaffList", StaffList);
                dialogPrams.Add("MemberList", MemberList);
                dialogPrams.Add("BaseProductList", BaseProductList);
                dialogPrams.Add("ToppingList", ToppingList);
                dialogPrams.Add("ShopSetting", ShopSetting);
                dialogPrams.Add("ActionType", ActionPauseSaleType.None);
                // Fullscreen falls back to false when SolveNorettings or ExtraSettingsObj is null.
                dialogPrams.Add("IsFullscreen", SolveNorettings?.ExtraSettingsObj?.isShowRestViewFullscreen ?? false);
                // isAlreadyOpenDialog is set before the dialog opens and cleared as the first step
                // of its callback, so it stays true for as long as the dialog is up.
                isAlreadyOpenDialog = true;
                _dialogService.ShowDialogSafe(nameof(Views.RestaurantView), dialogPrams, r =>
                {
                    isAlreadyOpenDialog = false;
                    // Result code 12 reopens the dialog by recursion, which clears the table again
                    // and rebuilds the receipt and parameters; any other result goes to
                    // HandleSetPauseSaleToOrder and then UpdatePauseSaleCount(-1), cancel
                    // included.
                    if (r.Result == (ButtonResult)12)
                    {
                        ShowPauseSaleDialog();
                    }
                    else
                    {
                        // The returned Task is not awaited, so UpdatePauseSaleCount runs as soon
                        // as the handler reaches its first await or finishes.
                        HandleSetPauseSaleToOrder(r);
                        UpdatePauseSaleCount(-1);
                    }
                });
            }
            else
            {
                // Unlike the restaurant path, this dialog receives the relation price dictionaries
                // but no selected staff or action type, and an OK result loads the sale without
                // recording a table or publishing anything.
                var dialogPrams = new global::Prism.Services.Dialogs.DialogParameters();
                dialogPrams.Add("RawSummaryReceipt", rawSummaryReceipt);
                dialogPrams.Add("Staff", StaffData);
                dialogPrams.Add("StaffList", StaffList);
                dialogPrams.Add("MemberList", MemberList);
                dialogPrams.Add("BaseProductList", BaseProductList);
                dialogPrams.Add("ToppingList", ToppingList);
                dialogPrams.Add("ShopSetting", ShopSetting);
                dialogPrams.Add("RelationPriceParentDict", RelationPriceParentDict);
                dialogPrams.Add("RelationPriceDict", RelationPriceDict);
                isAlreadyOpenDialog = true;
                _dialogService.ShowDialogSafe(nameof(Views.PauseSaleView), dialogPrams, r =>
                {
                    isAlreadyOpenDialog = false;
                    if (r.Result == ButtonResult.OK)
                    {
                        var pauseSale = r.Parameters.GetValue<PauseSale>("PauseSale");
                        SetPauseSaleToOrder(pauseSale);
                    }
                });
            }
        }

        /// <summary>
        /// Handles three dialog result codes: OK, 10 and 11. Any other result
        /// does nothing. Each handled code stores the sale's table_no as latestTableNo and
        /// publishes that sale on MQTTLatestPauseSaleSentEvent before loading it into the cart.
        /// </summary>
        private async Task HandleSetPauseSaleToOrder(IDialogResult r)
        {
            if (r.Result == ButtonResult.OK)
            {
                try
                {
                    var pauseSale = r.Parameters.GetValue<PauseSale>("PauseSale");
                    // table_no is stored as a string so OnClearLatestTableNo can compare it with
                    // the "-1" marker later.
                    Utility.Instance.latestTableNo = pauseSale.table_no.ToString();
                    string ticketId = Utility.Instance.GetTicketID();
                    var infoResponse = new InfoResponseMQTTList<PauseSale>
                    {
                        _id = "",
                        success = 1,
                        platform = "windows",
                        version = Utility.Instance.Version,
                        device_name = SolveNorettings.DeviceName,
                        data = new List<PauseSale> { pauseSale },
                        dbname = SolveNorettings.DBName,
                        message = "",
                        ticket_id = ticketId,
                    };
                    _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(infoResponse);
                    // In this branch SetPauseSaleToOrder is not awaited; branches 10 and 11 await
                    // it before showing the overlay and opening the numpad.
                    SetPauseSaleToOrder(pauseSale);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }

            }
            else if (r.Result == (ButtonResult)10)
            {
                try
                {
                    var pauseSale = r.Parameters.GetValue<PauseSale>("PauseSale");
                    Utility.Instance.latestTableNo = pauseSale.table_no.ToString();
                    string ticketId = Utility.Instance.GetTicketID();
                    var infoResponse = new InfoResponseMQTTList<PauseSale>
                    {
                        _id = "",
                        success = 1,
                        platform = "windows",
                        version = Utility.Instance.Version,
                        device_name = SolveNorettings.DeviceName,
                        data = new List<PauseSale> { pauseSale },
                        dbname = SolveNorettings.DBName,
                        message = "",
                        ticket_id = ticketId,
                    };
                    _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(infoResponse);
                    await SetPauseSaleToOrder(pauseSale);
                    // The loading overlay shows for 300 ms after the sale is loaded, and then the
                    // sale numpad opens with an empty argument.
                    ShowLoading();
                    await Task.Delay(300);
                    HideLoading();
                    OnOpenNumpadForSale("");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    // The overlay is hidden in the catch because a failure can happen after
                    // ShowLoading has run.
                    HideLoading();
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
            else if (r.Result == (ButtonResult)11)
            {
                try
                {
                    // Code 11 reads its sale from "SplitPaymentPauseSale", not "PauseSale", and
                    // stores the dialog's "NewPauseSale" in PauseSaleWaitUpdate.
                    var pauseSale = r.Parameters.GetValue<PauseSale>("SplitPaymentPauseSale");
                    PauseSaleWaitUpdate = r.Parameters.GetValue<PauseSale>("NewPauseSale");
                    // Without a "SubTable" parameter, latestSubTableNo is reset to "-1" and
                    // UpdateIsEditingSplitPaymentPausesale runs; with one, neither happens.
                    if (r.Parameters.ContainsKey("SubTable"))
                    {
                        var subTable = r.Parameters.GetValue<SubTableData>("SubTable");
                    }
                    else
                    {
                        Utility.Instance.latestSubTableNo = "-1";
                        UpdateIsEditingSplitPaymentPausesale();
                    }
                    Utility.Instance.latestTableNo = pauseSale.table_no.ToString();
                    string ticketId = Utility.Instance.GetTicketID();
                    var infoResponse = new InfoResponseMQTTList<PauseSale>
                    {
                        _id = "",
                        success = 1,
                        platform = "windows",
                        version = Utility.Instance.Version,
                        device_name = SolveNorettings.DeviceName,
                        data = new List<PauseSale> { pauseSale },
                        dbname = SolveNorettings.DBName,
                        message = "",
                        ticket_id = ticketId,
                    };
                    _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(infoResponse);
                    await SetPauseSaleToOrder(pauseSale);
                    ShowLoading();
                    await Task.Delay(300);
                    HideLoading();
                    // Only this branch resets TmpPauseSale, which it does after the sale is loaded
                    // and before the numpad opens.
                    TmpPauseSale = new PauseSale();
                    OnOpenNumpadForSale("");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    HideLoading();
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }


        /// <summary>
        /// Writes one JSON log line with the topic and the whole response list; the work runs on
        /// the thread pool, and a serialization failure goes to _logError.
        /// </summary>
        private void WriteLogFileLites(InfoResponseMQTTList<PauseSaleMQTT> responseList, string topic)
        {
            Task.Run(() =>
            {
                try
                {
                    _log.Information(JsonConvert.SerializeObject(new
                    {
                        topic,
                        responseList
                    }) + "\n");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// Writes a compact JSON log line for a pause-sale MQTT message, reducing the first sale to
        /// staff names, table, title and a short product list. Fields that are empty, whitespace or
        /// the literal "null" are skipped and logged as "".
        /// </summary>
        private void WriteLogFiles(InfoResponseMQTTList<PauseSale> responseList, string topic)
        {
            Task.Run(() =>
            {
                try
                {
                    string transactionOwnerName = "";
                    string actualStaffName = "";
                    string productListLite = "";
                    // With data missing or empty, the log keeps the envelope fields but has no
                    // timestamp, table or title; a null responseList reaches this branch too,
                    // where reading its fields throws and the exception goes to _logError.
                    if (responseList != null && responseList.data != null && responseList.data.Count > 0)
                    {
                        // Only the first sale is summarized, even when data holds several.
                        var pauseSale = responseList.data[0];
                        if (!string.IsNullOrWhiteSpace(pauseSale.staff) && !pauseSale.staff.Equals("null"))
                        {
                            var staff = Utility.Instance.DeserializeObject<Staff>(pauseSale.staff);
                            transactionOwnerName = ShopHelper.Instance.GetFullNameStaff(staff);
                        }

                        if (!string.IsNullOrWhiteSpace(pauseSale.actual_staff_detail) &&
                            !pauseSale.actual_staff_detail.Equals("null"))
                        {
                            var actualStaff =
                                Utility.Instance.DeserializeObject<Staff>(pauseSale.actual_staff_detail);
                            actualStaffName = ShopHelper.Instance.GetFullNameStaff(actualStaff);
                        }
                        if (!string.IsNullOrWhiteSpace(pauseSale.product_list) &&
                            !pauseSale.product_list.Equals("null"))
                        {
                            // productListLite is itself a JSON string, so in the final line it
                            // appears as an escaped string inside the outer JSON, not as a nested
                            // array.
                            var productList = JsonConvert.DeserializeObject<List<Product>>(pauseSale.product_list);
                            productListLite = JsonConvert.SerializeObject(productList.Select(item => new
                            {
                                name = item.name,
                                stock = item.stock,
                                topping = item.topping_display,
                                note = item.note_display
                            }).ToList());
                        }
                        var dataWithTransactionOwnerName = new
                        {
                            transaction_id = responseList.transaction_id,
                            topic = topic,
                            device_name = responseList.device_name,
                            timestamp_android = pauseSale.timestamp_android,
                            table_no = pauseSale.table_no,
                            title = pauseSale.title,
                            transaction_owner_name = transactionOwnerName,
                            actual_staff_name = actualStaffName,
                            _id = responseList._id,
                            success = responseList.success,
                            from = responseList.from,
                            to = responseList.to,
                            dbname = responseList.dbname,
                            message = responseList.message,
                            ticket_id = responseList.ticket_id,
                            owner_request_id = responseList.owner_request_id,
                            productList = productListLite,
                        };
                        _log.Information(JsonConvert.SerializeObject(dataWithTransactionOwnerName) + "\n");
                    }
                    else
                    {
                        var dataWithoutTransactionOwnerName = new
                        {
                            transaction_id = responseList.transaction_id,
                            topic = topic,
                            device_name = responseList.device_name,
                            transaction_owner_name = transactionOwnerName,
                            actual_staff_name = actualStaffName,
                            _id = responseList._id,
                            success = responseList.success,
                            from = responseList.from,
                            to = responseList.to,
                            dbname = responseList.dbname,
                            message = responseList.message,
                            ticket_id = responseList.ticket_id,
                            owner_request_id = responseList.owner_request_id,
                            productList = productListLite,
                        };
                        _log.Information(JsonConvert.SerializeObject(dataWithoutTransactionOwnerName) + "\n");
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }


        /// <summary>
        /// Logs only the routing fields of an MQTT request (topic, client, ticket, table, status,
        /// transaction), leaving out the request's payload.
        /// </summary>
        private void WriteLogFilesForRequest(MQTTTRequest<object> request)
        {
            Task.Run(() =>
            {
                try
                {
                    var logRequest = new
                    {
                        topic = request.topic,
                        client_id = request.client_id,
                        ticket_id = request.ticket_id,
                        table_no = request.table_no,
                        status = request.status,
                        transaction_id = request.transaction_id,
                    };
                    _log.Information(JsonConvert.SerializeObject(logRequest) + "\n");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }


        /// <summary>
        /// Logs a kitchen display action: without an order_table only the show id and topic are
        /// written, otherwise the table header and each order line cut down to title and unit.
        /// </summary>
        private void WriteLogFilesForKitchenDisplay(KitchenDisplayAction action, string topic)
        {
            Task.Run(() =>
            {
                try
                {
                    var ot = action.order_table;
                    if (ot == null)
                    {
                        var logBlank = new
                        {
                            show_id = action.ShowId,
                            topic = topic,
                        };
                        _log.Information(JsonConvert.SerializeObject(logBlank) + "\n");
                    }
                    else
                    {
                        var logOrderTable = new
                        {
                            show_id = action.ShowId,
                            topic = topic,
                            id = ot.id,
                            kitchenId = ot.kitchenId,
                            table_id = ot.table_id,
                            table_no = ot.table_no,
                            table_name = ot.table_name,
                            timestamp = ot.timestamp,
                            staff = ot.staff,
                            note = ot.note,
                            customer_amount = ot.customer_amount,
                            alert = ot.alert,
                            order_lines = ot.order_lines.Select(item => new
                            {
                                title = item.title,
                                unit = item.unit
                            }).ToList()
                        };
                        _log.Information(JsonConvert.SerializeObject(logOrderTable) + "\n");
                    }

                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// Sends every stored pause sale on MQTTOrderAllSentEvent, echoing ownerRequestId ("" by
        /// default) in the reply; being async void, it cannot be awaited by callers, and
        /// publication happens only after GetAll completes.
        /// </summary>
        private async void PublishPauseSaleAll(string ownerRequestId = "")
        {
            // The ticket id is taken before GetAll is awaited, so the message carries the ticket
            // from the moment the call began.
            string ticketId = Utility.Instance.GetTicketID();
            var pauseSaleViewList = await PauseSaleHelper.Instance.GetAll();
            var pauseSaleList = pauseSaleViewList;

            // Send message
            var infoResponse = new InfoResponseMQTTList<PauseSale>
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = pauseSaleList,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = ticketId,
                owner_request_id = ownerRequestId,
            };
            _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(infoResponse);
        }

    }

}
