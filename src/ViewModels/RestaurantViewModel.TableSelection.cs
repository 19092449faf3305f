/*
 * Routes a tap or long press on a restaurant table. While an order is being added (ActionType
 * Add), an unoccupied table goes to a customer-amount numpad and then to CreateNewTableWithOrder.
 * An occupied table gets a confirm dialog that, when sub-tables exist, also lists the main table,
 * each sub-table and the next new sub-table number. The pending order in PauseSaleAdd is then
 * merged into the main table or handed to AddOrdersToSubTableAsync. For any other action type, a
 * tap either asks for a seat count on an empty table or recalculates and stores the table's bill.
 * Parent and normal modes save locally and publish, while child modes send MQTT requests to the
 * parent and start a timeout.
 */
using MaterialDesignThemes.Wpf;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Weakly;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Handle Select Pause Sale
        /// </summary>
        /// <param name="pauseSale"></param>
        private async Task OnSelectedPauseSale(PauseSale pauseSale)
        {
            // Any exception from dialogs, deserialization or storage is logged and shown as an
            // alert, so the command that calls this method never sees it.
            try
            {


                // The flag is only ever raised here, never cleared. Once a selected table has a
                // buffet time limit above zero, it stays true for later selections.
                if (!Utility.Instance.foundTableHasTimeLimit && pauseSale.buffetTableTimeLimit > 0)
                {
                    Utility.Instance.foundTableHasTimeLimit = true;
                }

                // Add means an order built in PauseSaleAdd is waiting for a table. Every other
                // action type goes to the else branch, which opens or refreshes the tapped table
                // instead.
                if (ActionType == ActionPauseSaleType.Add)
                {
                    // Only the first entry with this table number is used. A null result treats
                    // the table as unoccupied, so a new table record is created for the pending
                    // order.
                    var foundPauseSale = PauseSaleList.Where(item => item.table_no == pauseSale.table_no && pauseSale.customer_amount > 0).FirstOrDefault();
                    if (foundPauseSale == null)
                    {
                        // A default of zero or more opens the numpad prefilled with that default.
                        // Only a negative setting skips the dialog.
                        if (SolveNorettings.DefaultCustomerAmountPerTable >= 0)
                        {
                            var parameters = new DialogParameters();
                            parameters.Add("Title", $"{"RestaurantTable".Translate()} {pauseSale.name}");
                            parameters.Add("NumpadType", NumpadType.CustomerAmount);
                            parameters.Add("ValueNumpad", SolveNorettings.DefaultCustomerAmountPerTable.ToString());
                            parameters.Add("isHidePriceLayout", true);
                            // The callback runs after the numpad closes. A result other than OK
                            // leaves the table uncreated and the pending order untouched.
                            _dialogService.ShowDialogSafe("NumpadView", parameters, async r =>
                            {
                                if (r.Result == ButtonResult.OK)
                                {
                                    // The entered value is read back as a double and passed on as
                                    // the customer count.
                                    var valueNumpad = r.Parameters.GetValue<double>("ValueNumpad");
                                    await CreateNewTableWithOrder(pauseSale, valueNumpad);
                                }
                            });

                            // Returning right after showing the dialog means nothing below runs
                            // for an unoccupied table. Creation happens only inside the callback.
                            return;
                        }

                        // Reached only when the default customer amount is negative, for example
                        // -1; one customer is then assumed.
                        await CreateNewTableWithOrder(pauseSale, 1);
                        return;
                    }

                    // A pending order built under a buffet promotion may only join a table running
                    // that same promotion. An empty promotion id on the pending order skips this
                    // check.
                    if (!string.IsNullOrWhiteSpace(PauseSaleAdd.selected_buffet_promotion_id) &&
                       foundPauseSale.selected_buffet_promotion_id != PauseSaleAdd.selected_buffet_promotion_id)
                    {
                        await Utility.Instance.ShowAlertDialogAsync("Error".Translate(), "ErrorMessageInvalidBuffetSelection".Translate(), "", RESTAURANT_DIALOG_HOST);
                        return;
                    }

                    // Check if table has sub-tables
                    List<SubTableData> existingSubTables = new List<SubTableData>();
                    bool hasSubTables = false;
                    // sub_table_list holds a JSON array of SubTableData. A blank value means the
                    // table has no sub-tables.
                    if (!string.IsNullOrWhiteSpace(pauseSale.sub_table_list))
                    {
                        // Malformed JSON is swallowed and treated as no sub-tables. The assignment
                        // never happens, so existingSubTables stays the empty list and the dialog
                        // uses its plain layout.
                        try
                        {
                            existingSubTables = Utility.Instance.DeserializeObjectList<SubTableData>(pauseSale.sub_table_list);
                            // A null or empty list also counts as having no sub-tables.
                            hasSubTables = existingSubTables != null && existingSubTables.Count > 0;
                        }
                        catch
                        {
                            hasSubTables = false;
                        }
                    }

                    // Build TableSelectionOption list for the selection dialog
                    var tableOptions = new ObservableCollection<TableSelectionOption>();
                    TableSelectionOption preSelected = null;

                    // Without sub-tables the option list stays empty and preSelected stays null.
                    if (hasSubTables)
                    {
                        // Main table option
                        var mainOption = new TableSelectionOption(
                            $"{"RestaurantTable".Translate()} {pauseSale.name} ({"MainTable".Translate()})",
                            true);
                        // The main table is listed first and preselected, so confirming without
                        // changing the choice merges into the main table.
                        tableOptions.Add(mainOption);
                        preSelected = mainOption;

                        // Existing sub-table options
                        foreach (var st in existingSubTables)
                        {
                            // Each existing sub-table is labelled as the table name, a slash and
                            // the sub-table number, and it carries its SubTableData.
                            var stOption = new TableSelectionOption(
                                $"{"RestaurantTable".Translate()} {pauseSale.name}/{st.subTableNo}",
                                false,
                                st.subTableNo,
                                st);
                            tableOptions.Add(stOption);
                        }

                        // New sub-table option
                        int nextSubTableNo = 0;
                        // The next number is one past the highest existing number, not one past
                        // the count, so gaps are never reused. For example, existing numbers 1 and
                        // 3 give 4.
                        foreach (var st in existingSubTables)
                        {
                            if (st.subTableNo > nextSubTableNo)
                                nextSubTableNo = st.subTableNo;
                        }
                        nextSubTableNo = nextSubTableNo + 1;

                        // This option is marked as new and has no SubTableData.
                        // AddOrdersToSubTableAsync creates the entry when this number is not found
                        // in the list.
                        var newOption = new TableSelectionOption(
                            $"{"RestaurantTable".Translate()} {pauseSale.name}/{nextSubTableNo} ({"NewSubTable".Translate()})",
                            false,
                            nextSubTableNo,
                            null,
                            true);
                        tableOptions.Add(newOption);
                    }

                    // Open selection dialog (layout depends on whether sub-tables exist)
                    var confirmVm = new RestaurantOrderConfirmDialogViewModel
                    {
                        HeaderText = "RestaurantTable".Translate() + " " + pauseSale.name,
                        ContentText = "DialogConfirmUpdateRestaurantTableContent".Translate(),
                        YesTextButton = "DialogConfirmBtn".Translate(),
                        NoTextButton = "DialogCancelBtn".Translate(),
                        HasSubTables = hasSubTables,
                        TableOptions = tableOptions,
                        SelectedTableOption = preSelected
                    };

                    var confirmView = new RestaurantOrderConfirmDialogView
                    {
                        DataContext = confirmVm
                    };

                    // Awaits until the dialog closes and returns the value the dialog was closed
                    // with.
                    var result = await DialogHost.Show(confirmView, RESTAURANT_DIALOG_HOST);

                    // Only a string result is acted on. A cancel or any other value ends the
                    // method with nothing saved.
                    if (result is string selectedTableNo)
                    {
                        // selectedTableNo: "0" = merge into main, "1"/"2"/... = specific sub-table, or new sub-table number
                        if (selectedTableNo != "0")
                        {
                            // Add to sub-table
                            await AddOrdersToSubTableAsync(pauseSale, selectedTableNo);
                            // AddOrdersToSubTableAsync already merges the pending items into the
                            // main table's list itself. Returning here keeps the main-table merge
                            // below from adding them a second time.
                            return;
                        }

                        // Add to main table
                        try
                        {
                            Title = "RestaurantTitle".Translate();
                            // newOrderList holds the pending items and currentOrderList the
                            // table's saved items, both read from their JSON product lists.
                            var newOrderList = Utility.Instance.DeserializeObjectList<Product>(PauseSaleAdd.product_list);
                            var currentOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                            newOrderList.ForEach(newOrder =>
                            {
                                // A result of -1 means the table has no matching line, so the item
                                // is appended. A match is merged by quantity instead of becoming a
                                // new line.
                                var currentIndex = Utility.Instance.FindIndexOrder(newOrder, currentOrderList);
                                if (currentIndex > -1)
                                {
                                    //update order
                                    newOrder.order_id = currentOrderList[currentIndex].order_id;

                                    // Quantities are summed with Addition and converted back to
                                    // double: 2 pending plus 3 saved gives 5 on the saved line.
                                    // The pending line keeps its own quantity but takes the saved
                                    // order_id.
                                    var resultStock = newOrder.stock.Addition(currentOrderList[currentIndex].stock);
                                    currentOrderList[currentIndex].stock = resultStock.ToDouble();

                                    //sku
                                    if (currentOrderList[currentIndex].attribute_status)
                                    {
                                        if (currentOrderList[currentIndex].sku_list?.Count > 0)
                                        {
                                            // For products with attributes, the first SKU's stock
                                            // is kept equal to the line quantity.
                                            currentOrderList[currentIndex].sku_list[0].stock = currentOrderList[currentIndex].stock;
                                        }
                                    }
                                }
                                else
                                {
                                    //add order
                                    currentOrderList.Add(newOrder);
                                }
                            });

                            // The stored record is rebuilt from the merged list. Its queue number,
                            // timestamps and staff are taken from the pending order.
                            PauseSale newPauseSale = GetNewPauseSale(pauseSale, currentOrderList);
                            newPauseSale.title = pauseSale.name;
                            newPauseSale.queue_number = PauseSaleAdd.queue_number;
                            newPauseSale.timestamp = PauseSaleAdd.timestamp;
                            newPauseSale.timestamp_android = PauseSaleAdd.timestamp_android;
                            newPauseSale.staff = PauseSaleAdd.staff;
                            newPauseSale.actual_staff_detail = PauseSaleAdd.actual_staff_detail;
                            // Alerts are replaced, not merged. The table gets the pending order's
                            // alerts minus the wait-payment marker.
                            newPauseSale.alert.Clear();
                            PauseSaleAdd.alert.Where(item => !item.Equals(ActionKitchenType.WaitPayment.Value))
                                                    .ForEach(alert =>
                                                    {
                                                        newPauseSale.alert.Add(alert);
                                                    });

                            // A second record built only from the pending items is used for
                            // printing and kitchen display, so only the newly added items are sent
                            // out rather than the whole bill.
                            var additionalPrintingPauseSale = GetNewPauseSale(pauseSale, newOrderList);
                            additionalPrintingPauseSale.title = pauseSale.name;
                            additionalPrintingPauseSale.queue_number = PauseSaleAdd.queue_number;
                            additionalPrintingPauseSale.timestamp = PauseSaleAdd.timestamp;
                            additionalPrintingPauseSale.timestamp_android = PauseSaleAdd.timestamp_android;
                            additionalPrintingPauseSale.staff = PauseSaleAdd.staff;
                            additionalPrintingPauseSale.actual_staff_detail = PauseSaleAdd.actual_staff_detail;

                            // With this setting a numpad for extra minutes is shown; its result is
                            // applied inside the callback below.
                            if (SolveNorettings.payBeforeTableSelection)
                            {
                                #region Show Numpad Buffet Increase Time

                                var parameters = new DialogParameters();
                                // The title is a fixed prefix followed by the translated table
                                // label and the table name.
                                parameters.Add("Title", "เพิ่มเวลา (นาที) ให้กับ" + "RestaurantTable".Translate() + " " + newPauseSale.name);
                                parameters.Add("NumpadType", NumpadType.IncreaseTime);
                                parameters.Add("ValueNumpad", 0);
                                parameters.Add("isHidePriceLayout", true);
                                _dialogService.ShowDialogSafe("NumpadView", parameters, r =>
                                {
                                    if (r.Result == ButtonResult.OK)
                                    {
                                        var valueNumpad = r.Parameters.GetValue<double>("ValueNumpad");
                                        // The entered value goes through ClampToInt with bounds 0
                                        // and 9999 and is added to the existing limit. For
                                        // example, a limit of 90 with 30 entered becomes 120. The
                                        // print record is then given the same limit.
                                        newPauseSale.buffetTableTimeLimit += CalculateHelper.ClampToInt(valueNumpad, 0, 9999);
                                        additionalPrintingPauseSale.buffetTableTimeLimit = newPauseSale.buffetTableTimeLimit;

                                        // Rebuilds the buffet note from the new limit end time and
                                        // the table title. When the title is null, the table
                                        // number is used instead.
                                        Utility.Instance.extraNoteForRestBuffet = $"\nจำกัดเวลาถึง: {getHHmmLimitTime(newPauseSale)}" +
                                        $"\nโต๊ะ: {newPauseSale.title ?? $"{newPauseSale.table_no}"}";
                                    }
                                });

                                #endregion
                            }

                            // Parent and normal modes save the merged table here. Child modes only
                            // send requests to their parent.
                            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                            {
                                // ActionType is cleared before saving, which ends the add action,
                                // so the next tap on a table takes the open-table branch.
                                ActionType = ActionPauseSaleType.None;
                                await PauseSaleHelper.Instance.UpdateById(newPauseSale);
                                WriteLogFiles(newPauseSale, "chooseOrderAndSelectTable/update/pauseSale");

                                // Reloads every table from the store so the rendered list matches
                                // what was just saved.
                                var allPauseSales = await PauseSaleHelper.Instance.GetAll();
                                var pauseSaleList = allPauseSales;
                                MapingRenderPauseSaleList(pauseSaleList);

                                // The print and kitchen event receives only the added items.
                                PublishPrintAndKitchenDisplayPauseSaleSentEvent(additionalPrintingPauseSale);

                                // The full list is broadcast in the parent modes but not in normal
                                // mode.
                                if (!isEnableNormalMode())
                                {
                                    PublishPauseSaleAll(pauseSaleList);
                                }
                            }
                            else if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                // In child mode nothing is saved locally. The parent is first
                                // asked for the table's latest order, and the update to send
                                // afterwards is kept on the view model.
                                ShowLoading();
                                //get lattest pause sale
                                MQTTClientRequest getOrderRequest = new MQTTClientRequest
                                {
                                    topic = string.Format("{0}/get/order/request", pauseSale.table_no),
                                    dbname = SolveNorettings.DBName,
                                    version = Utility.Instance.Version,
                                    platform = "windows",
                                };
                                _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(getOrderRequest);

                                //send new pause sale to parent
                                var postData = GetPauseSaleDataForMQTT(string.Format("{0}/update/order/request", newPauseSale.table_no), additionalPrintingPauseSale, new List<int>(), new List<int>());
                                // LastTopic, LastDataForMQTT and LastDataForPrint keep the request
                                // topic, the prepared update and the print record on the view
                                // model after the request is published.
                                LastTopic = string.Format("{0}/get/order/request", pauseSale.table_no);
                                LastDataForMQTT = postData;
                                LastDataForPrint = additionalPrintingPauseSale;

                                // The timeout starts only after the request is published and its
                                // follow-up data is stored.
                                StartMQttimeout();
                                WriteLogFiles(pauseSale, string.Format("{0}/get/order/request", pauseSale.table_no));
                            }

                            SendTrackAnlytics("UpdatePauseSale");
                        }
                        catch (Exception error)
                        {
                            _logError.Error(error, error.Message);
                            ShowAlertMessage(error.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                }
                else
                {
                    // Starts as true. Any action type other than Update takes the second check,
                    // which also looks at the pending order.
                    bool orderIsEmpty = true;

                    if (ActionType == ActionPauseSaleType.Update)
                    {
                        // On Update, only the table's own saved list decides whether the order is
                        // empty.
                        orderIsEmpty = string.IsNullOrEmpty(pauseSale.product_list);
                    }
                    else
                    {
                        // Otherwise the order counts as empty when the table has no saved list and
                        // either there is no pending order, its list is the literal "[]", or it
                        // deserializes to no items. The short-circuit means the deserialization
                        // runs only when the earlier checks fail.
                        orderIsEmpty = string.IsNullOrEmpty(pauseSale.product_list) && (PauseSaleAdd == null || PauseSaleAdd.product_list == "[]" || Utility.Instance.DeserializeObjectList<Product>(PauseSaleAdd.product_list).Count == 0);
                    }

                    // With this setting a table cannot be opened until at least one item exists.
                    if (SolveNorettings.isRequiredAtLeastOrderOneItemBeforeTableSelection && orderIsEmpty)
                    {
                        await Utility.Instance.ShowAlertDialogAsync("Error".Translate(), "ErrorMessageRequireAtLeastOneOrder".Translate(), "", RESTAURANT_DIALOG_HOST);
                        return;
                    }

                    //choose new seat amount
                    if (pauseSale.amount == 0 && pauseSale.customer_amount == 0)
                    {
                        // Setting null before assigning the table makes sure a change is raised
                        // even when the same table was already selected.
                        SelectedPauseSale = null;

                        #region reset time limit

                        // A table with no amount and no customers starts with the default buffet
                        // limit. The buffet note is built from that limit before the seat-count
                        // dialog opens.
                        pauseSale.buffetTableTimeLimit = SolveNorettings.DefaultBuffetTimeLimit;
                        Utility.Instance.extraNoteForRestBuffet = $"\nจำกัดเวลาถึง: {getHHmmLimitTime(pauseSale)}" +
                            $"\nโต๊ะ: {pauseSale.title ?? $"{pauseSale.table_no}"}";

                        #endregion

                        SelectedPauseSale = pauseSale;
                        // The seat-count flow continues from there, and this method ends.
                        ShowChooseAmountPeople();
                        return;
                    }

                    if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                    {
                        // A table holding a bill with no action pending: the view opens its detail
                        // popup on FoundPauseSale, read as soon as the command returns (before the
                        // first await below); the popup's closing sets None again.
                        if (ActionType == ActionPauseSaleType.None)
                        {
                            // This assignment happens before the first await, so the view sees the
                            // new value as soon as the command returns.
                            ActionType = ActionPauseSaleType.FoundPauseSale;
                        }

                        // Fee data, items and member are read from the saved table so the bill can
                        // be recalculated with the current shop settings.
                        var merchantFeeData = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);
                        var productList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                        var member = Utility.Instance.DeserializeObject<Member>(pauseSale.member);
                        // VAT is added on top only when the shop is VAT-registered, product prices
                        // exclude tax and the table has not turned VAT off.
                        var isIncludedVAT = ShopSetting.register_vat && !ShopSetting.product_tax_inclusive && !pauseSale.enable_avoid_vat;

                        #region repairly correct price relation parent and eachprice.
                        // Passes the items together with the parent and per-item price relation
                        // maps before any totals are computed.
                        ShopHelper.Instance.HandleUpdateOrderList(productList,
                                                                    member,
                                                                    SolveNorettings,
                                                                    ShopSetting,
                                                                    isIncludedVAT,
                                                                    RawSummaryReceipt.RelationPriceParentDict,
                                                                    RawSummaryReceipt.RelationPriceDict,
                                                                    true);
                        #endregion

                        // The same list goes to the coupon restore and then to the calculation, so
                        // discounts restored from the table's coupons take part in the totals.
                        var discountExtraMemberList = new List<DiscountExtra>();

                        #region Restore Discount Coupon
                        ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSale.discount_coupon,
                            RawSummaryReceipt.Promotions,
                                      discountExtraMemberList,
                                      new Dictionary<string, string>());
                        #endregion

                        #region Calculate
                        // Totals are recalculated from the table's items with the current
                        // promotions, settings, fee list and the table's fee data.
                        var result = ShopHelper.Instance.GetRawSummaryReceipt(pauseSale,
                            productList,
                            RawSummaryReceipt.Promotions,
                            discountExtraMemberList,
                            SolveNorettings,
                            ShopSetting,
                            false,
                            RawSummaryReceipt.RelationPriceParentDict,
                            RawSummaryReceipt.RelationPriceDict,
                            RawSummaryReceipt.MerchantFeeList,
                            merchantFeeData);

                        SummaryReceipt summary = ShopHelper.Instance.GetSummaryReceipt(result);

                        // The stored record is replaced with the recalculated items and summary,
                        // so opening a table also refreshes its saved totals.
                        PauseSale newPauseSale = ShopHelper.Instance.GetNewPauseSale(pauseSale, productList, summary);

                        await PauseSaleHelper.Instance.UpdateById(newPauseSale);
                        #endregion

                        SelectedPauseSale = null;
                        // Assigning null first forces the binding to pick up the new record even
                        // when the table number is unchanged.
                        SelectedPauseSale = newPauseSale;

                        // The table's list entry is swapped for a clone of the new record and a
                        // new collection is assigned, so bound views receive a new list. A table
                        // missing from the list leaves the list unchanged.
                        int pauseSaleIndex = PauseSaleList.ToList().FindIndex(item => item.table_no == newPauseSale.table_no);
                        if (pauseSaleIndex > -1)
                        {
                            var cloneList = PauseSaleList.ToList().Clone();
                            cloneList[pauseSaleIndex] = newPauseSale.Clone();
                            PauseSaleList = new ObservableCollection<PauseSale>(cloneList);
                        }
                    }
                    else if (isOBLAREXChildMode() || isPrivateChildMode())
                    {
                        // Child mode does no recalculation. It asks the parent for the table's
                        // latest order and then waits on the timeout.
                        ShowLoading();
                        //get lattest pause sale
                        LastTopic = string.Format("{0}/get/order/request", pauseSale.table_no);
                        MQTTClientRequest getOrderRequest = new MQTTClientRequest
                        {
                            topic = string.Format("{0}/get/order/request", pauseSale.table_no),
                            dbname = SolveNorettings.DBName,
                            version = Utility.Instance.Version,
                            platform = "windows",
                        };
                        _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(getOrderRequest);

                        StartMQttimeout();
                        WriteLogFiles(pauseSale, string.Format("{0}/get/order/request", pauseSale.table_no));
                    }

                }
            }
            catch (Exception error)
            {
                _logError.Error(error, error.Message);

                ShowAlertMessage(error.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }

        /// <summary>
        /// Handle Pause Sale Long Pressed
        /// </summary>
        /// <param name="pauseSale"></param>
        private void OnLongPressedPauseSale(PauseSale pauseSale)
        {
            // A null table is ignored.
            if (pauseSale == null) return;
            // Options appear only while an order is being added, and only for a table with no
            // customers or no amount. Any other long press does nothing.
            if ((pauseSale.customer_amount == 0 || pauseSale.amount == 0) && ActionType == ActionPauseSaleType.Add)
            {
                WriteLogFiles(pauseSale, string.Format("{0}/OnLongPressedPauseSale", pauseSale.table_no));

                // Show table options dialog
                var popoverParams = new DialogParameters();
                popoverParams.Add("PauseSale", pauseSale);
                // The callback runs after the options dialog closes. Any exception inside it is
                // swallowed, so the dialog callback itself never throws.
                _dialogService.ShowDialogSafe("TableLongPressOptionsView", popoverParams, async result =>
                {
                    try
                    {
                        if (result.Result == ButtonResult.OK)
                        {
                            var selectedOption = result.Parameters.GetValue<string>("SelectedOption");

                            // An unknown option string matches no case and does nothing.
                            switch (selectedOption)
                            {
                                case "AddSubTable":
                                    // The normal selection flow runs first and may store the
                                    // pending order. The table is then reloaded by number, so the
                                    // move and the split payment work on the stored record rather
                                    // than the tapped copy.
                                    await OnSelectedPauseSale(pauseSale);
                                    var targetSt = await PauseSaleHelper.Instance.GetByTableNo(pauseSale.table_no);
                                    SelectedPauseSale = targetSt;

                                    await MoveOrdersFromMainTableToSubTableAsync(SelectedPauseSale);


                                    // Sub-table 0 is passed here, whereas AddOrdersToSubTableAsync
                                    // passes the sub-table number that was chosen.
                                    SplitPaymentWithSubTable(0);
                                    break;

                                case "AddToMainTable":
                                    // Runs the normal selection flow and then opens split payment
                                    // with sub-table 0, without reloading the table.
                                    await OnSelectedPauseSale(pauseSale);
                                    SplitPaymentWithSubTable(0);
                                    break;

                                case "OpenSubTableWindows":
                                    // Same as AddSubTable but without moving any orders: the
                                    // reloaded table becomes the selection before split payment
                                    // opens.
                                    await OnSelectedPauseSale(pauseSale);
                                    var st = await PauseSaleHelper.Instance.GetByTableNo(pauseSale.table_no);
                                    SelectedPauseSale = st;
                                    SplitPaymentWithSubTable(0);
                                    break;
                                case "SplitPayment":
                                    // Split payment uses the tapped record as it is, without
                                    // running the selection flow or reloading.
                                    SelectedPauseSale = pauseSale;
                                    OnSplitPaymentNormal();
                                    break;

                            }
                        }

                        // Every path, including a cancelled dialog, clears the selection after a
                        // short pause.
                        await Task.Delay(300);
                        SelectedPauseSale = null;
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                });
            }
        }

        /// <summary>
        /// Add new orders to sub-table
        /// </summary>
        /// <param name="pauseSale">Main table pause sale</param>
        /// <param name="selectedTableNo">Sub-table number to add orders to</param>
        private async Task AddOrdersToSubTableAsync(PauseSale pauseSale, string selectedTableNo)
        {
            // Errors, including a failed parse of the sub-table number, are logged and shown as an
            // alert.
            try
            {

                // int.Parse throws on text that is not a number, and that exception lands in the
                // catch below.
                int subTableNo = int.Parse(selectedTableNo);

                var newOrderList = Utility.Instance.DeserializeObjectList<Product>(PauseSaleAdd.product_list);
                var currentOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                var merchantFeeData = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);

                // 1. Update main table orders
                newOrderList.ForEach(newOrder =>
                {
                    // Step 1 merges the pending items into the main table's list in the same way
                    // as the main-table path. The main record therefore carries the items of all
                    // its sub-tables too.
                    var currentIndex = Utility.Instance.FindIndexOrder(newOrder, currentOrderList);
                    if (currentIndex > -1)
                    {
                        newOrder.order_id = currentOrderList[currentIndex].order_id;
                        var resultStock = newOrder.stock.Addition(currentOrderList[currentIndex].stock);
                        currentOrderList[currentIndex].stock = resultStock.ToDouble();

                        if (currentOrderList[currentIndex].attribute_status)
                        {
                            if (currentOrderList[currentIndex].sku_list?.Count > 0)
                            {
                                currentOrderList[currentIndex].sku_list[0].stock = currentOrderList[currentIndex].stock;
                            }
                        }
                    }
                    else
                    {
                        currentOrderList.Add(newOrder);
                    }
                });

                // 2. Update sub-table data in JSON
                var subTables = string.IsNullOrWhiteSpace(pauseSale.sub_table_list)
                    ? new List<SubTableData>()
                    : Utility.Instance.DeserializeObjectList<SubTableData>(pauseSale.sub_table_list);

                // Looks up the chosen sub-table. A number that is not found, such as the
                // new-sub-table option, creates an entry with zero customers and an empty list.
                var targetSubTable = subTables.FirstOrDefault(st => st.subTableNo == subTableNo);
                // The pending list is deserialized a second time because step 1 changed order_id
                // on newOrderList's objects and may have put them into the main list. This copy
                // keeps sub-table lines separate from main-table lines.
                var newOrderList2 = Utility.Instance.DeserializeObjectList<Product>(PauseSaleAdd.product_list);
                if (targetSubTable == null)
                {
                    targetSubTable = new SubTableData
                    {
                        mainTableNo = pauseSale.table_no,
                        subTableNo = subTableNo,
                        customerAmount = 0,
                        productList = new List<Product>()
                    };
                    subTables.Add(targetSubTable);
                }

                // Ensure productList is never null (backward compat for old-format JSON)
                if (targetSubTable.productList == null)
                    targetSubTable.productList = new List<Product>();

                // ADD new items only (don't touch existing items)
                foreach (var newOrder in newOrderList2)
                {
                    // A saved sub-table line matches when FindIndexOrder finds it in a one-item
                    // collection holding the new order. The first match takes the added quantity,
                    // so 1 saved plus 2 new gives 3.
                    var existingItem = targetSubTable.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { newOrder }) > -1);
                    if (existingItem != null)
                    {
                        existingItem.stock = existingItem.stock.Addition(newOrder.stock).ToDouble();
                        if (existingItem.attribute_status)
                        {
                            if (existingItem.sku_list?.Count > 0)
                            {
                                existingItem.sku_list[0].stock = existingItem.stock;
                            }
                        }
                    }
                    else
                    {
                        // Unmatched items are cloned before being added, so the sub-table never
                        // holds the pending objects themselves.
                        var productCopy = newOrder.Clone();
                        targetSubTable.productList.Add(productCopy);
                    }
                }

                // 3. Calculate sub-table total
                RawSummaryReceipt subRaw = ShopHelper.Instance.GetRawSummaryReceipt(
                    pauseSale, targetSubTable.productList, RawSummaryReceipt.Promotions,
                    new List<DiscountExtra>(), SolveNorettings, ShopSetting, false,
                    RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict,
                    RawSummaryReceipt.MerchantFeeList, merchantFeeData);
                // The sub-table's totals come from its own items only, with no extra discounts,
                // and the main table's record and fee data supply the other inputs.
                SummaryReceipt subSummary = ShopHelper.Instance.GetSummaryReceipt(subRaw);

                // The total paid, service charge and fee data are stored on the sub-table entry
                // itself.
                targetSubTable.total = subSummary.TotalPaid;
                targetSubTable.serviceChargeRate = subSummary.ServiceChargeRate;
                targetSubTable.serviceChargeValue = subSummary.ServiceChargeValue;
                targetSubTable.merchantFee = merchantFeeData;
                // The displayed fee prefers the amount excluding VAT and falls back to the full
                // fee amount only when that value is zero.
                targetSubTable.merchantFeeDisplay = subSummary.MerchantFeeAmountExcludeVat != 0 ? subSummary.MerchantFeeAmountExcludeVat : subSummary.MerchantFeeAmount;

                // The main record gets the merged list, the pending order's metadata and alerts,
                // and the rewritten sub-table JSON.
                PauseSale newPauseSale = GetNewPauseSale(pauseSale, currentOrderList);
                newPauseSale.title = pauseSale.name;
                newPauseSale.queue_number = PauseSaleAdd.queue_number;
                newPauseSale.timestamp = PauseSaleAdd.timestamp;
                newPauseSale.timestamp_android = PauseSaleAdd.timestamp_android;
                newPauseSale.staff = PauseSaleAdd.staff;
                newPauseSale.actual_staff_detail = PauseSaleAdd.actual_staff_detail;
                newPauseSale.alert.Clear();
                PauseSaleAdd.alert.Where(item => !item.Equals(ActionKitchenType.WaitPayment.Value))
                    .ForEach(alert => { newPauseSale.alert.Add(alert); });
                // Serialized after every sub-table change above, so a new or updated entry is
                // saved together with the main record.
                newPauseSale.sub_table_list = Utility.Instance.SerializeObject(subTables);

                // The print record is built from the second pending copy, so only the newly added
                // items are printed.
                var additionalPrintingPauseSale = GetNewPauseSale(pauseSale, newOrderList2);
                additionalPrintingPauseSale.title = pauseSale.name;
                additionalPrintingPauseSale.queue_number = PauseSaleAdd.queue_number;
                additionalPrintingPauseSale.timestamp = PauseSaleAdd.timestamp;
                additionalPrintingPauseSale.timestamp_android = PauseSaleAdd.timestamp_android;
                additionalPrintingPauseSale.staff = PauseSaleAdd.staff;
                additionalPrintingPauseSale.actual_staff_detail = PauseSaleAdd.actual_staff_detail;

                // Child modes send the added orders to the parent, as the main-table path does,
                // and do not open split payment on the local record.
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    // Ends the add action before saving, matching the main-table path.
                    ActionType = ActionPauseSaleType.None;
                    await PauseSaleHelper.Instance.UpdateById(newPauseSale);
                    WriteLogFiles(newPauseSale, "chooseOrderAndSelectTable/update/subTable/pauseSale");

                    var allPauseSales = await PauseSaleHelper.Instance.GetAll();
                    var pauseSaleList = allPauseSales;
                    MapingRenderPauseSaleList(pauseSaleList);

                    PublishPrintAndKitchenDisplayPauseSaleSentEvent(additionalPrintingPauseSale);

                    if (!isEnableNormalMode())
                    {
                        PublishPauseSaleAll(pauseSaleList);
                    }
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    // Child mode sends the added items to the parent and returns before split
                    // payment, as described above.
                    ShowLoading();
                    //get lattest pause sale
                    MQTTClientRequest getOrderRequest = new MQTTClientRequest
                    {
                        topic = string.Format("{0}/get/order/request", pauseSale.table_no),
                        dbname = SolveNorettings.DBName,
                        version = Utility.Instance.Version,
                        platform = "windows",
                    };
                    _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(getOrderRequest);

                    //send new pause sale to parent
                    var postData = GetPauseSaleDataForMQTT(string.Format("{0}/update/order/request", newPauseSale.table_no), additionalPrintingPauseSale, new List<int>(), new List<int>());
                    LastTopic = string.Format("{0}/get/order/request", pauseSale.table_no);
                    LastDataForMQTT = postData;
                    LastDataForPrint = additionalPrintingPauseSale;

                    StartMQttimeout();
                    WriteLogFiles(pauseSale, string.Format("{0}/get/order/request", pauseSale.table_no));

                    SendTrackAnlytics("UpdatePauseSale");
                    return;
                }

                // Parent and normal modes reach this point after saving. A device in none of these
                // modes skips saving and publishing but still gets here.
                SendTrackAnlytics("UpdatePauseSale");


                // The updated record is selected before split payment opens for the chosen
                // sub-table number.
                SelectedPauseSale = newPauseSale;
                SplitPaymentWithSubTable(subTableNo);
            }
            catch (Exception error)
            {
                _logError.Error(error, error.Message);
                ShowAlertMessage(error.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
    }
}
