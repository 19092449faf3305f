/*
 * Rebuilds the current order from the lines of an earlier transaction, re-pricing each line from
 * the live catalog and sorting out the lines that can no longer be sold, then reports the outcome
 * in one alert. The reorder method clears the order first, checks every old line against
 * BaseProductList, ProductSKUDict and ToppingList, and writes refreshed prices and discounts back
 * onto the old Product objects before they become the new OrderProductList. Lines that need serial
 * numbers go back through the usual add-product check after loading is hidden. Two smaller
 * handlers lock the screen behind a passcode and open the full customer display on a second
 * monitor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LibVLCSharp.Shared;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using OpenCvSharp;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using MessageBox = System.Windows.MessageBox;
using solbeto.Converter;
using System.Diagnostics.Eventing;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// The lines in orderList are changed in place and reused as the new order lines, so the
        /// caller's list is mutated; referenceCode only appears in the closing alert.
        /// </summary>
        private void ReorderThisTransactionProduct(IList<Product> orderList, string referenceCode)
        {
            try
            {
                ShowLoading();
                // The current order is cleared before any checks, so a reorder that ends with
                // nothing to sell still leaves an empty order.
                OnClearOrderAll("normal");

                // Each old line lands in exactly one list: sellable, SKU out of stock, not ready
                // for sale, needs serial numbers, or topping missing.
                List<Product> canOrderProductList = new List<Product>();
                List<Product> outOfStockOrNotEnoughList = new List<Product>();
                List<Product> notReadyForSale = new List<Product>();
                List<Product> skuNotReadyForSale = new List<Product>();
                List<Product> toppingOutOfStockList = new List<Product>();

                foreach (var order in orderList)
                {
                    var itemIndex = BaseProductList.FindIndex(product => product._id.Equals(order._id));

                    // A product that is gone from the catalog is treated the same as one flagged
                    // not ready for sale.
                    if (itemIndex < 0 || BaseProductList[itemIndex].not_ready_for_sale)
                    {
                        notReadyForSale.Add(order);
                        continue;
                    }

                    // Serial-number lines are set aside here and added again later through
                    // OnCheckBeforeAddProductToOrderLine; they are not counted in the alert's
                    // entry total.
                    if (order.status_serial_number)
                    {
                        skuNotReadyForSale.Add(order);
                        continue;
                    }

                    // For products with attributes only the first entry of sku_list is checked and
                    // re-priced.
                    if (order.attribute_status)
                    {
                        if (ProductSKUDict.ContainsKey(order._id))
                        {
                            List<ProductSKUList> skuList = ProductSKUDict[order._id];
                            // SKU codes are matched case-insensitively, since both sides are
                            // lower-cased before comparing.
                            int indexForUpdate = skuList.FindIndex(item => item.sku.ToLower().Equals(order.sku_list[0].sku.ToLower()));

                            ProductSKUList newSKUInfo = indexForUpdate > -1 ? skuList[indexForUpdate] : null;
                            // The old line's SKU stock is the quantity asked for; with 5 in stock
                            // and 7 asked the line is rejected, with 5 and 5 it passes.
                            if (indexForUpdate < 0 || (indexForUpdate > -1 && newSKUInfo.stock < order.sku_list[0].stock))
                            {
                                outOfStockOrNotEnoughList.Add(order);
                                continue;
                            }

                            // The live SKU's stock, price, cost and discount settings are copied
                            // onto both the SKU entry and the line itself so the two agree.
                            order.sku_list[0].stock_balance = newSKUInfo.stock;
                            order.sku_list[0].price = newSKUInfo.price;
                            order.sku_list[0].cost = newSKUInfo.cost;

                            order.sku_list[0].cost_discount_price = newSKUInfo.cost_discount_price;
                            order.sku_list[0].discount_status = newSKUInfo.discount_status;
                            order.sku_list[0].discount_type = newSKUInfo.discount_type;

                            order.price = newSKUInfo.price;
                            order.cost = newSKUInfo.cost;

                            order.cost_discount_price = newSKUInfo.cost_discount_price;
                            order.discount_status = newSKUInfo.discount_status;
                            order.discount_type = newSKUInfo.discount_type;

                            // Catalog stock is reduced for this SKU while the loop runs, so a
                            // later line for the same SKU is checked against the reduced figure.
                            AdjustStockBalanceForSKU(BaseProductList[itemIndex], order.sku_list[0], "sell");
                        }
                        else
                        {
                            outOfStockOrNotEnoughList.Add(order);
                            continue;
                        }
                    }
                    else
                    {
                        if (order.enable_topping)
                        {
                            List<ProductTopping> toppingOutOfStock = new List<ProductTopping>();

                            // Toppings that still exist get their current price and cost; any
                            // topping missing from ToppingList sends the whole line to the topping
                            // list.
                            foreach (ProductTopping orderTopping in order.topping_in_order)
                            {
                                var indexTopping = ToppingList.FindIndex(topping => topping._id.Equals(orderTopping._id));
                                if (indexTopping < 0)
                                {
                                    toppingOutOfStock.Add(orderTopping);
                                    continue;
                                }

                                ProductTopping newToppingInfo = ToppingList[indexTopping];
                                orderTopping.price = newToppingInfo.price;
                                orderTopping.cost = newToppingInfo.cost;
                            }

                            if (toppingOutOfStock.Any())
                            {
                                toppingOutOfStockList.Add(order);
                                continue;
                            }
                            else
                            {
                                // The topping total is folded from a decimal zero over each
                                // topping's price and stock, then stored as a double and added to
                                // the base price below.
                                order.total_topping_price = order.topping_in_order.Aggregate(decimal.Zero, (pre, item) =>
                                {
                                    return item.price.Multiply(item.stock).Addition(pre);
                                }).ToDouble();
                            }
                        }

                        // Non-attribute lines take the catalog price plus the topping total, so a
                        // line without toppings keeps whatever total_topping_price it already
                        // carried.
                        order.price = BaseProductList[itemIndex].price.Addition(order.total_topping_price).ToDouble();
                        order.cost = BaseProductList[itemIndex].cost;

                        order.cost_discount_price = BaseProductList[itemIndex].cost_discount_price;
                        order.discount_status = BaseProductList[itemIndex].discount_status;
                        order.discount_type = BaseProductList[itemIndex].discount_type;
                    }

                    // Special price and the before-update values start from the refreshed price so
                    // later edits compare against today's price, not the old receipt.
                    order.special_price = order.price;
                    order.price_before_update = order.price;
                    order.cost_before_update = order.cost;

                    canOrderProductList.Add(order);
                }

                // The reorder only stops here when neither sellable nor serial-number lines exist;
                // serial-number lines alone are enough to continue with an empty order list.
                if (skuNotReadyForSale.Count() == 0 && canOrderProductList.Count() == 0)
                {
                    HideLoading();
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }

                canOrderProductList.ForEach(order =>
                {
                    // A group's sequence is recorded once; the first line seen for a group wins
                    // and later lines do not overwrite it.
                    if (SolveNorettings.isShowManageGroupOrderLayout && order.group != null)
                    {
                        bool hasValue = SequenceGroupDict.ContainsKey(order.group?._id);
                        if (!hasValue)
                        {
                            SequenceGroupDict.Add(order.group._id, order.sequence_group);
                        }
                    }

                    if (order.price_before_update <= 0)
                    {
                        order.price_before_update = order.price;
                    }

                    if (order.cost_before_update <= 0)
                    {
                        order.cost_before_update = order.cost;
                    }

                    // note_display is rebuilt from the note list, joined with commas.
                    order.note_display = String.Join(", ", order.note_in_order);
                });

                // New collections are assigned rather than filled, so bindings see one change; the
                // list template gets its own separate copy.
                OrderProductList = new ObservableCollection<Product>(canOrderProductList);
                if (ShopDisplayTemplate.Equals("ListViewTemplate"))
                {
                    OrderProductListForNotiConverter = new ObservableCollection<Product>(canOrderProductList.ToList());
                }

                // Sorting and the totals, payment view and customer display updates run after the
                // list is in place because they read OrderProductList.
                HandleSortIndexOrderProductList();

                UpdateSelectedOrderProductList();
                UpdateTotalPaidAllToOrderView(true);
                UpdateTotalPaidToPaymentView();
                UpdateOrderCustomerDisplay(null, false);

                // Recording and the start timestamp begin only once the reorder has produced an
                // order.
                StartCameraVideoRecording();
                StartTimestamp = Utility.Instance.GetDateTimeCurrent();

                HideLoading();

                // Each serial-number line is looked up again and passed as its catalog entry, not
                // the old line, with the second argument true; the first loop already found each
                // one in BaseProductList.
                skuNotReadyForSale.ForEach(order =>
                {
                    var orderIndex = BaseProductList.FindIndex(product => product._id.Equals(order._id));
                    OnCheckBeforeAddProductToOrderLine(BaseProductList[orderIndex], true);
                });

                // The singular or plural key depends on the sellable count; for reference R1 with
                // 3 sellable lines the message starts "R1 : 3" followed by the plural word.
                var stringEntries = canOrderProductList.ToList().Count() > 1 ? "Entries".Translate() : "Entry".Translate();
                var message = $"{referenceCode} : {canOrderProductList.Count()} {stringEntries}";

                if (outOfStockOrNotEnoughList.Count() > 0)
                {
                    message = message + "\n\n" + "ProductOutOfStockOrNotEnough".Translate() + "\n";
                    outOfStockOrNotEnoughList.ForEach(order =>
                    {
                        message += $"- {order.name}\n";
                    });
                }

                if (notReadyForSale.Count() > 0)
                {
                    message = message + "\n\n" + "NotReadyForSale".Translate() + "\n";
                    notReadyForSale.ForEach(order =>
                    {
                        message += $"- {order.name}\n";
                    });
                }

                if (toppingOutOfStockList.Count() > 0)
                {
                    // Unlike the other sections this heading is a fixed string, not a translated
                    // key.
                    message += $"\n\nสินค้าท้อปปิ้งหมด\n";
                    toppingOutOfStockList.ForEach(order =>
                    {
                        message += $"- {order.name}\n";
                    });
                }
                // The alert is started without awaiting, so the method returns while it is still
                // open.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmReOrderTitle".Translate(), message, "", SHOP_DIALOG_HOST, null);
            }
            catch (Exception ex)
            {
                // On any exception loading is hidden and the raw message shown; the order clearing
                // and any stock changes made before the failure are not undone.
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST, null);
            }
        }

        /// <summary>
        /// async void, so nothing can await it; the passcode prompt must succeed before the lock
        /// process runs.
        /// </summary>
        private async void OnLockScreen()
        {
            bool isConfirmPin = await Utility.Instance.ConfirmLoginPasscodeAccess();

            if (isConfirmPin)
            {
                OnLockScreenProcess();
                return;
            }

            // A failed or cancelled passcode shows the warning for code 1 instead of locking.
            Utility.Instance.ShowAlertWarningWithError(1);
        }

        /// <summary>
        /// Opens the full customer display only once: if it is already marked as started, the
        /// method does nothing and shows no message.
        /// </summary>
        private void OnShowCustomerDisplayFull()
        {
            if (ShopSetting == null)
            {
                _log.Warning("OnShowCustomerDisplayFull: ShopSetting is null, skipping customer display launch");
                return;
            }
            if (!Utility.Instance.isCustomerDisplayLCDStarted)
            {
                // The target screen is the one whose device name matches the saved setting;
                // FirstOrDefault gives null when none matches.
                var selectedScreen = WpfScreenHelper.Screen.AllScreens.Where(screen =>
                {
                    return screen.DeviceName.Equals(Properties.Settings.Default.CustomerDisplayName);
                }).FirstOrDefault();

                _log.Information($"OnShowCustomerDisplayFull: Attempting to launch customer display on screen");
                _log.Information($"OnShowCustomerDisplayFull: Attempting to launch customer display on screen '{Properties.Settings.Default.CustomerDisplayName}' = {WpfScreenHelper.Screen.AllScreens.Count()}");

                // Launch needs both a matching screen and more than one screen, so a
                // single-monitor setup always gets the connect-error alert.
                if (selectedScreen != null && WpfScreenHelper.Screen.AllScreens.Count() > 1)
                {
                    // ShopSetting and isTaxExclusive are passed to the view; the dialog result is
                    // ignored and an analytics event is sent on each launch.
                    DialogParameters param = new DialogParameters();
                    param.Add("ShopSetting", ShopSetting);
                    param.Add("isTaxExclusive", isTaxExclusive);
                    _dialogService.Show("CustomerDisplayFullView", param, (r) => { });
                    SendTrackAnlytics("CustomerDisplayFull", "HeaderView");
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "DialogConfirmConnectCustomerDisplayErrorContent".Translate(), "", SHOP_DIALOG_HOST, null);
                }
            }
        }
    }
}
