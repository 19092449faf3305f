/*
 * Handles MQTT-driven restaurant table work for the shop view model: answering order searches,
 * toggling table alert statuses, moving or splitting a parked sale between tables, opening or
 * editing tables, and printing e-menu QR cards. Replies go to the incoming topic with "request"
 * replaced by "response" and carry the request's transaction_id, so the sender can match them.
 * Each reply is published through the Prism event aggregator. Parked sales (PauseSale records) are
 * read and written through PauseSaleHelper. After a table changes, handlers call
 * UpdatePauseSaleCount and republish the full pause-sale list keyed by the request's ticket_id.
 * Errors are logged, and most handlers also show them in a dialog on the shop dialog host.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using PrintType = solbeto.Model.Enum.PrintTypeEnum;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel
    {
        // Monitor Restuarant
        private void HandleMonitorRestaurantRequest()
        {
            // Only a device in one of the two MQTT parent modes uploads the restaurant monitor
            // snapshot; any other device returns without searching.
            if (!Utility.Instance.SolveNorettings.isMQTTPOSPOSParentMode &&
                !Utility.Instance.SolveNorettings.isMQTTPrivateParentMode)
            {
                return;
            }

            // The search and upload run through the UI dispatcher, and any exception inside the
            // lambda is logged here rather than reaching the caller.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    // With every argument empty, SearchOrder applies no table filter, and the
                    // ticket, transaction and topic fields of the result stay empty, since no
                    // requester is waiting for this snapshot.
                    var searchTerm = "";
                    var filterTableNo = "";
                    var ticket_id = "";
                    var transaction_id = "";
                    var topic = "";
                    var _searchOrder = await SearchOrder(searchTerm, filterTableNo, ticket_id, transaction_id, topic);

                    // The serialized form is only logged; the repository receives the result
                    // object itself.
                    var payload = Utility.Instance.SerializeObject(_searchOrder);
                    _log.Debug($"Monitor Restaurant Payload: {payload}");
                    await _repository.UpdateMonitorRestaurant(_searchOrder);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// Answers an order query: the request supplies the search term and optional table number,
        /// and the result is published back with the request's ticket and transaction ids so the
        /// sender can pair it with its query.
        /// </summary>
        private void HandleQueryOrderRequest(MQTTTOrderQueryRequest<object> request)
        {
            Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var searchTerm = request.payload.search_term;
                    var filterTableNo = request.payload.table_no;
                    var ticket_id = request.ticket_id;
                    var transaction_id = request.transaction_id;
                    // For example, a topic "branch/request/order" becomes "branch/response/order";
                    // string.Replace swaps every occurrence of "request".
                    var topic = request.topic.Replace("request", "response");
                    var _searchOrder = await SearchOrder(searchTerm, filterTableNo, ticket_id, transaction_id, topic);
                    _ea.GetEvent<MQTTResponseQueryOrderSentEvent<InfoResponseMQTTList<PauseSaleForSearchOrder>>>()
                        .Publish(_searchOrder);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// Loads every parked sale and optionally keeps only one table. Runs the shared search over
        /// that set, then wraps the matches in a response envelope together with the device name,
        /// database name, app version, restaurant settings and local IP.
        /// </summary>
        public async Task<InfoResponseMQTTList<PauseSaleForSearchOrder>> SearchOrder(string searchTerm = "",
            string filterTableNo = null, string ticket_id = "", string transaction_id = "", string topic = "")
        {
            var pauseSaleDB = await PauseSaleHelper.Instance.GetAll();
            // The table filter compares the string form of table_no, so "5" matches table 5 but
            // "05" does not; a null or empty filter keeps the full list.
            var filteredList = string.IsNullOrEmpty(filterTableNo)
                ? pauseSaleDB
                : pauseSaleDB.Where(x => x.table_no.ToString().Equals(filterTableNo)).ToList();

            var searchResult = Utility.Instance.GetPauseSaleForSearchOrders(filteredList, searchTerm);
            var searchOrderString = searchResult.Select(item =>
                $@"table {item.table_no}, {item.match_orders.Select(p => p.name).FirstOrDefault()}"
            ).ToList();
            var joinedSearchOrderString = string.Join("\n", searchOrderString);
            notifier.ShowSuccess($"Helper checking...");

            // Settings are built from the list returned by the InstanceOBLAREX helper, while the
            // search above used the Instance helper's list.
            var pauseSaleAll = await PauseSaleHelper.InstanceOBLAREX.GetAll();
            var settings = await Utility.Instance.GetRestaurantSettings(pauseSaleAll, null, true);

            // The envelope always reports success = 1 with an empty _id and message. ip_address
            // falls back to an empty string when no local address is found.
            var payload = new InfoResponseMQTTList<PauseSaleForSearchOrder>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = searchResult,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = ticket_id,
                transaction_id = transaction_id,
                topic = topic.Replace("request", "response"),
                settings = settings,
                ip_address = Utility.Instance.GetLocalIPAddress() ?? "",
            };
            return payload;
        }

        /// <summary>
        /// Toggles one alert status on a table's parked sale, saves it, and tells kitchen displays
        /// and the requester about the change.
        /// </summary>
        private async void ReceiveUpdateTableStatus(MQTTTRequest<object> request)
        {
            WriteLogFilesForRequest(request);
            try
            {
                var alertType = request.status;
                PauseSale pauseSale;
                // A numeric table_no is looked up as a table number (for example "12" becomes
                // table 12); anything else is treated as the parked sale's record id.
                if (int.TryParse(request.table_no, out int tableNo))
                {
                    pauseSale = await PauseSaleHelper.Instance.GetByTableNo(tableNo, "");
                }
                else
                {
                    pauseSale = await PauseSaleHelper.Instance.GetById(request.table_no, "");
                }

                // When no sale is found, the alert logic is skipped, but the acknowledgement below
                // is still published.
                if (pauseSale != null)
                {
                    // WaitPayment and Issue exclude each other: receiving one first removes the
                    // other if present.
                    if (alertType.Equals(ActionKitchenType.WaitPayment.Value))
                    {
                        // FindIndex runs on a ToList copy, but the index stays valid for RemoveAt
                        // on the original list because nothing changes the list in between.
                        int indexIssue = pauseSale.alert.ToList()
                            .FindIndex(status => status.Equals(ActionKitchenType.Issue.Value));
                        if (indexIssue > -1)
                        {
                            pauseSale.alert.RemoveAt(indexIssue);
                        }
                    }
                    else if (alertType.Equals(ActionKitchenType.Issue.Value))
                    {
                        int indexWaitPayment = pauseSale.alert.ToList()
                            .FindIndex(status => status.Equals(ActionKitchenType.WaitPayment.Value));
                        if (indexWaitPayment > -1)
                        {
                            pauseSale.alert.RemoveAt(indexWaitPayment);
                        }
                    }
                    // If the status is already present, it is removed, except that WaitPayment,
                    // Action and CheckBill stay put, so repeating those is harmless. If it is
                    // absent, it is appended. Example: alert [Issue] plus Issue gives []. Alert
                    // [CheckBill] plus CheckBill stays [CheckBill].
                    var index = pauseSale.alert.ToList().FindIndex(status => status.Equals(alertType));
                    if (index > -1)
                    {
                        if (!alertType.Equals(ActionKitchenType.WaitPayment.Value) &&
                            !alertType.Equals(ActionKitchenType.Action.Value) &&
                            !alertType.Equals(ActionKitchenType.CheckBill.Value))
                        {
                            pauseSale.alert.RemoveAt(index);
                        }
                    }
                    else
                    {
                        pauseSale.alert.Add(alertType);
                    }

                    // alert_list is the serialized copy that gets stored, so it must be refreshed
                    // from alert before UpdateById, or the saved record would keep the old
                    // statuses.
                    pauseSale.alert_list = Utility.Instance.SerializeObject(pauseSale.alert);
                    await PauseSaleHelper.Instance.UpdateById(pauseSale);

                    // LastView Kitchen Event
                    if (KitchenDisplayList.Count > 0)
                    {
                        // A clone is sent so kitchen displays receive only the status just
                        // received, without clearing the alert list of the sale that was saved.
                        var tempModel = ObjectCopier.Clone(pauseSale);
                        tempModel.alert.Clear();
                        tempModel.alert.Add(alertType);
                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(tempModel);
                    }

                    // Staff calls (Action) and bill requests (CheckBill) also raise an info toast
                    // naming the table title.
                    if (alertType.Equals(ActionKitchenType.Action.Value))
                    {
                        ToastMessage("ลูกค้าโต๊ะ " + pauseSale.title + " เรียกพนักงาน ให้ไปหาที่โต๊ะ", false, "info");
                    }
                    else if (alertType.Equals(ActionKitchenType.CheckBill.Value))
                    {
                        ToastMessage("ลูกค้าโต๊ะ " + pauseSale.title + " เรียกคิดเงินค่าอาหาร", false, "info");
                    }

                    PublishPauseSaleAll(request.ticket_id);
                }

                // The acknowledgement goes out whether or not a sale was found; an exception skips
                // it and shows the error dialog instead.
                MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                    { topic = request.topic.Replace("request", "response"), transaction_id = request.transaction_id };
                _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                var message = ex.Message;
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), message,
                    "", SHOP_DIALOG_HOST);
            }
        }

        // Move PauseSale
        private void ReceiveTableMoveAll(MQTTTRequest<PauseSale> request)
        {
            ReceiveTableMove(request.payload, request.topic);
        }

        /// <summary>
        /// Moves some or all items of the source table's parked sale to a destination table. Only
        /// the first entry of data, from and to is read, so one request moves one table.
        /// </summary>
        private async void HandleReceiveTableMoveSplit(InfoResponseMQTTList<PauseSale> responseList, string topic)
        {
            try
            {
                // The client's copy lists the items to move, with the quantity to move in each
                // item's stock.
                var pauseSaleClientDB = responseList.data[0];
                var pauseSaleDB = await PauseSaleHelper.Instance.GetByTableNo(responseList.from[0], "");
                // An unknown source table is acknowledged, so the requester is not left waiting,
                // and an error toast is shown; nothing is changed.
                if (pauseSaleDB == null)
                {
                    MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                        { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
                    ToastMessage("ไม่สามารถย้ายโต๊ะได้ กรุณาลองใหม่อีกครั้ง", true, "error");
                    return;
                }

                // Guards against repeated delivery: a transaction_id already recorded on the
                // source sale is only acknowledged again, so the same move is not applied twice.
                if (!string.IsNullOrWhiteSpace(responseList.transaction_id) &&
                    pauseSaleDB.transactionIds.Any(id => id.Equals(responseList.transaction_id)))
                {
                    MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                        { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                {
                    pauseSaleDB.transactionIds.Add(responseList.transaction_id);
                }

                // Tables that have sub tables are refused. The requester gets the acknowledgement
                // plus a translated broadcast addressed to its ticket_id, and a toast is shown
                // locally.
                if (!string.IsNullOrWhiteSpace(pauseSaleDB.sub_table_list))
                {
                    MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                        { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                    _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
                    _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>()
                        .Publish(new MqttBroadCast()
                        {
                            id = responseList.ticket_id,
                            message = "CannotMoveSomeTablesWithSubTables".Translate()
                        });
                    ToastMessage("CannotMoveSomeTablesWithSubTables".Translate() ?? "", true, "error");
                    return;
                }

                var productDBList =
                    Utility.Instance.DeserializeObjectList<Product>(pauseSaleDB.product_list);
                var productClientDBList =
                    Utility.Instance.DeserializeObjectList<Product>(responseList.data[0].product_list);
                var newProductList = new List<Product>();
                // Each client item is matched to a line of the stored sale, and unmatched items
                // are skipped. A matched item is cloned with the client's quantity into the new
                // list, and that quantity is subtracted from the stored line. Example: stored 3,
                // move 2 gives a new line of 2, and 1 stays behind. Moving 3 or more removes the
                // stored line.
                productClientDBList.ForEach(productClient =>
                {
                    var index = Utility.Instance.FindIndexOrder(productClient, productDBList);
                    if (index < 0)
                    {
                        // This return only skips the current item inside the ForEach lambda.
                        return;
                    }

                    var newProduct = ObjectCopier.Clone(productDBList[index]);
                    newProduct.stock = productClient.stock;
                    newProductList.Add(newProduct);
                    var sub = productDBList[index].stock.Subtract(productClient.stock);
                    if (sub <= 0)
                    {
                        productDBList.RemoveAt(index);
                    }
                    else
                    {
                        productDBList[index].stock = sub.ToDouble();
                        // For attribute products, the first SKU's stock is kept equal to the
                        // line's remaining stock.
                        if (productDBList[index].attribute_status)
                        {
                            if (productDBList[index].sku_list?.Count > 0)
                                productDBList[index].sku_list[0].stock = productDBList[index].stock;
                        }
                    }
                });

                // When nothing is left behind, the existing record itself gets the destination
                // table and is saved through Move, instead of a new sale being created.
                if (productDBList.Count == 0)
                {
                    pauseSaleDB.table_no = responseList.to[0];
                    // In Restaurant mode, the name comes from the TitleTableList entry for the
                    // table number, or the number itself when there is no entry (table 7 with no
                    // entry becomes "7"). Other modes keep the current title. title is then set to
                    // match name.
                    pauseSaleDB.name = SolveNorettings.ModeType.Equals("Restaurant")
                        ? $"{TitleTableList.Where(it => it.table_no == pauseSaleDB.table_no).FirstOrDefault()?.name ?? pauseSaleDB.table_no.ToString()}"
                        : pauseSaleDB.title;
                    pauseSaleDB.title = pauseSaleDB.name;
                    var name_length = Utility.Instance.GetTitleTableNameLength(pauseSaleDB.name);
                    pauseSaleDB.name_length = name_length;
                    await PauseSaleHelper.Instance.Move(pauseSaleDB);
                }
                else
                {
                    // A partial move produces two sales, each with a recomputed receipt.
                    // Promotions are cloned so the calculations do not alter the shared
                    // PromotionList.
                    var clonePromotions = ObjectCopier.Clone(PromotionList);
                    var merchantFee =
                        Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSaleDB.merchant_fee);
                    // The moved items are priced with an empty DiscountExtra list, so the source's
                    // coupons are not applied to the new sale.
                    var responseNewRaw = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, newProductList,
                        clonePromotions, new List<DiscountExtra>(), SolveNorettings, ShopSetting,
                        false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                    var responseNewSummary = ShopHelper.Instance.GetSummaryReceipt(responseNewRaw);
                    PauseSale newPauseSale =
                        ShopHelper.Instance.GetNewPauseSale(pauseSaleDB, newProductList, responseNewSummary);

                    // The new sale gets a fresh id, starts with increment_number 1 and has no
                    // customer count.
                    newPauseSale._id = Guid.NewGuid().ToString();
                    newPauseSale.increment_number = 1;
                    newPauseSale.table_no = responseList.to[0];
                    newPauseSale.name = SolveNorettings.ModeType.Equals("Restaurant")
                        ? $"{TitleTableList.Where(it => it.table_no == newPauseSale.table_no).FirstOrDefault()?.name ?? newPauseSale.table_no.ToString()}"
                        : newPauseSale.title;
                    newPauseSale.title = newPauseSale.name;
                    var name_length = Utility.Instance.GetTitleTableNameLength(newPauseSale.name);
                    newPauseSale.name_length = name_length;
                    newPauseSale.customer_amount = 0;

                    await PauseSaleHelper.Instance.Add(newPauseSale);

                    // The source's stored coupons are restored into discountCouponList so the
                    // receipt for the remaining items applies them again.
                    var discountCouponList = new List<DiscountExtra>();
                    var promotionPermanentTRKList = new Dictionary<string, string>();
                    ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSaleDB.discount_coupon, clonePromotions,
                        discountCouponList, promotionPermanentTRKList);
                    var responseCurrentRaw = ShopHelper.Instance.GetRawSummaryReceipt(pauseSaleDB, productDBList,
                        clonePromotions, discountCouponList, SolveNorettings, ShopSetting,
                        false, RelationPriceParentDict, RelationPriceDict, MerchantFeeList, merchantFee);
                    var responseCurrentSummary = ShopHelper.Instance.GetSummaryReceipt(responseCurrentRaw);
                    PauseSale currentPauseSale =
                        ShopHelper.Instance.GetNewPauseSale(pauseSaleDB, productDBList, responseCurrentSummary);
                    await PauseSaleHelper.Instance.UpdateById(currentPauseSale);
                    // If the source table is the one currently loaded in the cart, the user is
                    // told, the cart is cleared and the updated sale is reloaded, so the cart no
                    // longer holds the moved items.
                    if (TmpPauseSale != null && TmpPauseSale.table_no == pauseSaleDB.table_no)
                    {
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            // show message 
                            await Utility.Instance.ShowAlertDialogAsync("",
                                $"โต๊ะ {pauseSaleDB.table_no} มีออเดอร์ใหม่เข้ามา ปรับปรุงออเดอร์ในตะกร้าตอนนี้", "",
                                SHOP_DIALOG_HOST);
                            OnClearOrderAll("normal");
                            SetPauseSaleToOrder(currentPauseSale);
                        });
                    }
                }

                // Both the full and the partial path end here with the count update, list
                // republish, acknowledgement and a success toast naming the from and to tables.
                UpdatePauseSaleCount(-1);
                PublishPauseSaleAll(responseList.ticket_id);
                MQTTTResponse<object> responseObj2 = new MQTTTResponse<object>()
                    { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj2);
                var deviceNameText = string.IsNullOrWhiteSpace(responseList.device_name)
                    ? ""
                    : "จาก: " + responseList.device_name + "\n";
                ToastMessage(
                    $"{deviceNameText}ย้ายจากโต๊ะ {responseList.from[0]} มาโต๊ะ {responseList.to[0]} เรียบร้อย!!", true,
                    "success");
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Restaurant",
                    new Dictionary<string, string>
                    {
                        { "EventAction", "TableMove" },
                    });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                var message = ex.Message;
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), message,
                    "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// The raw payload is written to the log files before the move is handled.
        /// </summary>
        private void ReceiveTableMoveSplit(MQTTTRequest<PauseSale> request)
        {
            WriteLogFiles(request.payload, request.topic);
            var responseList = request.payload;
            HandleReceiveTableMoveSplit(responseList, request.topic);
        }

        /// <summary>
        /// Opens a parked sale for the client's table, or replaces the stored one for that table,
        /// then acknowledges and shows a toast.
        /// </summary>
        private async void ReceiveManageTable(InfoResponseMQTTList<PauseSale> responseList, string topic = "")
        {
            try
            {
            // An empty data list does nothing: no change, no acknowledgement and no toast.
            if (responseList.data.Count > 0)
            {
                var pauseSaleClient = responseList.data[0];
                // Unlike the other lookups in this file, the request's transaction_id is passed
                // along to GetByTableNo.
                var pauseSaleDB = await PauseSaleHelper.Instance.GetByTableNo(pauseSaleClient.table_no, responseList.transaction_id);
                if (pauseSaleDB == null)
                {
                    if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                    {
                        // The transaction id is stored on the incoming record itself, which is the
                        // one saved below.
                        pauseSaleClient.transactionIds.Add(responseList.transaction_id);
                    }

                    if (string.IsNullOrWhiteSpace(pauseSaleClient.name))
                    {
                        // A missing name is filled from TitleTableList in Restaurant mode, falling
                        // back to the table number, and from title in other modes.
                        pauseSaleClient.name = SolveNorettings.ModeType.Equals("Restaurant")
                            ? $"{TitleTableList.Where(it => it.table_no == pauseSaleClient.table_no).FirstOrDefault()?.name ?? pauseSaleClient.table_no.ToString()}"
                            : pauseSaleClient.title;
                    }

                    if (string.IsNullOrWhiteSpace(pauseSaleClient.timestamp_android))
                    {
                        // A missing timestamp_android is filled with the current time in the
                        // helper's Android format.
                        pauseSaleClient.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();
                    }

                    pauseSaleClient.title = pauseSaleClient.name;
                    var name_length = Utility.Instance.GetTitleTableNameLength(pauseSaleClient.name);
                    pauseSaleClient.name_length = name_length;
                    // A newly opened table starts at queue_number 0 and increment_number 0.
                    pauseSaleClient.queue_number = 0;
                    pauseSaleClient.increment_number = 0;
                    await PauseSaleHelper.Instance.Add(pauseSaleClient);

                    // QR Dynamic
                    if(isOBLAREXParentMode() && SolveNorettings.EMenuQRCodeType.Equals("Dynamic")) {
                        try
                        {
                            var tableInfo = await PauseSaleHelper.Instance.GetByTableNo(pauseSaleClient.table_no, "");
                            var pauseSale = tableInfo;
                            var url = $"https://emenu.shop.example/branch/{ShopSetting.dbname}/table/{pauseSale._id}/home";
                            var qrCodeEMenu = new QRCodeEMenu()
                            {
                                title = pauseSale.title,
                                tableNo = pauseSale.table_no,
                                url = url,
                                isShowLogoFull = false,
                                isShowDateTime = true
                            };
                            PrintQRCodeEMenus.Add(qrCodeEMenu);
                            timerPrintQRCodeEMenu.IsEnabled = true;
                        }catch(Exception) {}
                    }

                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    // An empty topic means no response topic is available. The whole request is
                    // then published on the old-version response event instead of an
                    // acknowledgement.
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                            { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }

                    var deviceNameText = string.IsNullOrWhiteSpace(responseList.device_name)
                        ? ""
                        : "จาก: " + responseList.device_name + "\n";
                    // The toast labels the record as a table in Restaurant mode and as a bill name
                    // otherwise.
                    var tableOrNameText = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage($"{deviceNameText}{tableOrNameText} {pauseSaleClient.name} เปิดโต๊ะเรียบร้อย!!", true,
                        "success");
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Restaurant",
                        new Dictionary<string, string>
                        {
                            { "EventAction", "ReceiveManageTable" },
                        });
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(responseList.transaction_id))
                    {
                        pauseSaleClient.transactionIds.Add(responseList.transaction_id);
                    }

                    if (string.IsNullOrWhiteSpace(pauseSaleClient.name))
                    {
                        pauseSaleClient.name = SolveNorettings.ModeType.Equals("Restaurant")
                            ? $"{TitleTableList.Where(it => it.table_no == pauseSaleClient.table_no).FirstOrDefault()?.name ?? pauseSaleClient.table_no.ToString()}"
                            : pauseSaleClient.title;
                    }

                    if (string.IsNullOrWhiteSpace(pauseSaleClient.timestamp_android))
                    {
                        pauseSaleClient.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();
                    }

                    // An edit bumps increment_number one above the stored value (stored 3 gives
                    // 4). ManageByTableNo then writes the client's version.
                    pauseSaleClient.increment_number = pauseSaleDB.increment_number + 1;
                    await PauseSaleHelper.Instance.ManageByTableNo(pauseSaleClient);
                    UpdatePauseSaleCount(-1);
                    PublishPauseSaleAll(responseList.ticket_id);
                    if (!string.IsNullOrWhiteSpace(topic))
                    {
                        MQTTTResponse<object> responseObj = new MQTTTResponse<object>()
                            { topic = topic.Replace("request", "response"), transaction_id = responseList.transaction_id };
                        _ea.GetEvent<MQTTResponseSentEvent<object>>().Publish(responseObj);
                    }
                    else
                    {
                        _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Publish(responseList);
                    }

                    var deviceNameText = string.IsNullOrWhiteSpace(responseList.device_name)
                        ? ""
                        : "จาก: " + responseList.device_name + "\n";
                    var tableOrNameText = SolveNorettings.ModeType.Equals("Restaurant") ? "โต๊ะ:" : "ชื่อบิล:";
                    ToastMessage($"{deviceNameText}{tableOrNameText} {pauseSaleClient.name} แก้ไขโต๊ะเรียบร้อย!!", true,
                        "success");
                }
            }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                var message = ex.Message;
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), message,
                    "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Prints one e-menu QR card on the default printer through the dynamic QR template view.
        /// </summary>
        private async void OnPrintImageQRCodeAsync(QRCodeEMenu qrCodeEMenu)
        {
            // Called off the UI thread, the method re-runs itself on the dispatcher and returns,
            // because it sets bound properties and reads an element of the template view.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                await Application.Current.Dispatcher.InvokeAsync(() => OnPrintImageQRCodeAsync(qrCodeEMenu));
                return;
            }

            // Uses the first printer that is both enabled and default, or a new empty Printer when
            // none qualifies.
            var printerDefault = PrinterList.Where(printer => printer.isEnablePrinter && printer.isDefault)
                .FirstOrDefault() ?? new Printer();
            try
            {
                if (qrCodeEMenu is null)
                {
                    return;
                }
                // The QR image is set on a clone, so the queued QRCodeEMenu object is left
                // unchanged.
                var qrCodeEMenuClone = ObjectCopier.Clone(qrCodeEMenu);
                var qrcodeBitmap = Utility.Instance.GenerateQRcodeURL(qrCodeEMenu.url, true);
                qrCodeEMenuClone.QRCodeImage = qrcodeBitmap;
                // Replacing the collection makes the template show this single card. The 300 ms
                // pause gives the bound template time to update before its RootReceipt element is
                // printed.
                QRCodeEMenuList = new ObservableCollection<QRCodeEMenu>() { qrCodeEMenuClone };
                await Task.Delay(300);
                var RootReceiptTemplate =
                    _QRCodeEMenuDynamicTemplateView.FindName("RootReceipt") as DependencyObject;
                var printElement = RootReceiptTemplate as FrameworkElement;
                PrinterType = printerDefault.PrinterType;
                // Thermal and Sticker printers take the thermal print path; every other printer
                // type uses the general path.
                if (printerDefault.PrinterType == (int)PrintType.Thermal ||
                    printerDefault.PrinterType == (int)PrintType.Sticker)
                {
                    await PrintElementForThermalAsync(printerDefault, printElement);
                }
                else
                {
                    await PrintElementForAllDeviceAsync(printerDefault, printElement);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "MQTT: PrintQRCodeEMenu failed");
                // The error handler receives a retry callback that calls this method again with
                // the same card.
                await HandlePrinterConnectionErrorAsync(printerDefault, async () =>
                {
                    OnPrintImageQRCodeAsync(qrCodeEMenu);
                    await Task.CompletedTask;
                }, "PrintQRCodeEMenu");
            }
            finally
            {
                // The active flag is cleared after every attempt, whether the print succeeded,
                // failed or was skipped for a null card.
                if (Utility.Instance.StatusPrinterQRCodeEMenu != null)
                {
                    Utility.Instance.StatusPrinterQRCodeEMenu.active = false;
                }
            }
        }
    }
}
