/*
 * Provides the table actions of the restaurant dialog for paused sales (open tables). It merges a
 * sale's orders into sub-table 1, rebuilds a sale's totals from an order list, toggles selection
 * in the move, merge, group and multi-print modes, returns a sale to the caller, prints slips,
 * deletes a table, sends a kitchen message and toggles alert statuses. The methods share
 * SelectedPauseSale, PauseSaleList and RawSummaryReceipt. Most writes follow one pattern: in
 * parent or normal mode they save through PauseSaleHelper, re-read every sale, re-render and call
 * PublishPauseSaleAll outside normal mode. In child mode they instead publish an MQTT request,
 * record it in LastTopic and LastDataForMQTT, and start a 5 timeout.
 */
using LibVLCSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Extensions;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using solbeto.Model.Enum;
using Newtonsoft.Json;
using System.Windows;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Adds each product in pauseSale.product_list to the product list of sub-table 1, creating
        /// that sub-table first if it is missing. The updated sub-table list is serialized back
        /// into sub_table_list, and the sale is saved only in parent or normal mode.
        /// </summary>
        private async Task MoveOrdersFromMainTableToSubTableAsync(PauseSale pauseSale)
        {
            try
            {
                // รับข้อมูลค่าธรรมเนียม (ถ้ามี)
                MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);

                // ดึงรายการสินค้าจาก pauseSale.product_list
                List<Product> mainProductList = Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list);
                // A null or empty product list returns at once, so no sub-table is created,
                // nothing is saved and no analytics event is sent.
                if (mainProductList == null || mainProductList.Count == 0)
                    return; // ไม่มีสินค้าก็ไม่ต้องทำอะไร

                // Deserialize รายการ subTableList (ถ้ามี)
                List<SubTableData> subTableList = string.IsNullOrWhiteSpace(pauseSale.sub_table_list)
                    ? new List<SubTableData>()
                    : Utility.Instance.DeserializeObjectList<SubTableData>(pauseSale.sub_table_list);

                // หา subTable สำหรับ main table (subTableNo == 1)
                SubTableData mainTable = subTableList.FirstOrDefault(st => st.subTableNo == 1);
                // When there is no sub-table 1, its totals come from a summary of the whole main
                // product list. That summary uses an empty extra-discount list and false for the
                // flag argument. Its product list starts empty and is filled by the loop below.
                if (mainTable == null)
                {
                    RawSummaryReceipt summaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(
                        pauseSale,
                        mainProductList,
                        RawSummaryReceipt.Promotions,
                        new List<DiscountExtra>(),
                        SolveNorettings,
                        ShopSetting,
                        false,
                        RawSummaryReceipt.RelationPriceParentDict,
                        RawSummaryReceipt.RelationPriceDict,
                        RawSummaryReceipt.MerchantFeeList,
                        merchantFee
                    );
                    var data = ShopHelper.Instance.GetSummaryReceipt(summaryReceipt);

                    // merchantFeeDisplay uses the fee amount excluding VAT when that amount is
                    // non-zero, and the plain fee amount otherwise. customerAmount starts at 0.
                    mainTable = new SubTableData
                    {
                        mainTableNo = pauseSale.table_no,
                        subTableNo = 1,
                        customerAmount = 0,
                        total = data.TotalPaid,
                        serviceChargeRate = data.ServiceChargeRate,
                        serviceChargeValue = data.ServiceChargeValue,
                        productList = new List<Product>(),
                        merchantFee = merchantFee,
                        merchantFeeDisplay = data.MerchantFeeAmountExcludeVat != 0 ? data.MerchantFeeAmountExcludeVat : data.MerchantFeeAmount
                    };
                    // The new sub-table is appended, so any existing sub-tables keep their order.
                    subTableList.Add(mainTable);
                }

                // ให้แน่ใจว่า mainTable.productList ถูกเตรียมไว้
                if (mainTable.productList == null)
                    mainTable.productList = new List<Product>();

                // ย้ายสินค้าไปยัง subTable สำหรับ main table
                foreach (Product item in mainProductList)
                {
                    // The clone, not the original item, is what gets compared and stored.
                    Product productClone = ObjectCopier.Clone(item);
                    // A line counts as the same order when FindIndexOrder finds it in a
                    // one-element collection holding the clone, that is, when the result is above
                    // -1. Only the first matching line is used.
                    Product existingProduct = mainTable.productList.FirstOrDefault(p =>
                        Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { productClone }) > -1);
                    if (existingProduct != null)
                    {
                        existingProduct.stock = DecimalExtensions.ToDouble(
                            DoubleExtension.Addition(existingProduct.stock, productClone.stock)
                        );
                        // อัปเดตสต็อก SKU ถ้าใช้ attribute
                        if (existingProduct.attribute_status)
                        {
                            // For attribute products, only the first SKU mirrors the merged stock.
                            // A null or empty sku_list is skipped.
                            if (existingProduct.sku_list?.Count > 0)
                                existingProduct.sku_list[0].stock = existingProduct.stock;
                        }
                    }
                    else
                    {
                        // An unmatched product becomes a new line in sub-table 1.
                        mainTable.productList.Add(productClone);
                    }
                }

                // บันทึกกลับ sub_table_list ที่ถูกแก้ไขแล้ว
                pauseSale.sub_table_list = Utility.Instance.SerializeObject(subTableList.AsEnumerable());

                // บันทึกและอัปเดตข้อมูลตามโหมด
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    // The sale is saved before GetAll runs, so the re-read list and the render
                    // include this change.
                    await solbeto.Helper.PauseSaleHelper.Instance.UpdateById(pauseSale);
                    WriteLogFiles(pauseSale, "MoveOrdersFromMainTableToSubTable/update/pauseSale");
                    var pauseSales = await solbeto.Helper.PauseSaleHelper.Instance.GetAll();
                    MapingRenderPauseSaleList(pauseSales);
                    // Normal mode renders locally but does not broadcast.
                    if (!isEnableNormalMode())
                    {
                        PublishPauseSaleAll(pauseSales);
                    }
                }

                // Sent in every mode once the update succeeds, including child modes, where
                // nothing was saved.
                SendTrackAnlytics("UpdatePauseSale");
            }
            catch (Exception ex)
            {
                // The exception is logged and shown as an alert, not rethrown, so an awaiting
                // caller continues normally.
                _logError.Error(ex, ex.Message);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Loads the shared RawSummaryReceipt with the member, orders, points, bill discount and
        /// flags, computes a summary, and lets ShopHelper build the new sale. RawSummaryReceipt
        /// keeps these values afterwards, and later callers that pass it on, such as the print
        /// dialogs, see them.
        /// </summary>
        private PauseSale GetNewPauseSale(PauseSale pauseSale, List<Product> currentOrderList, bool isSplitBill = false, bool ignoreIncrement = false)
        {
            // Values are read from the deep copy. The original pauseSale is still what is handed
            // to ShopHelper at the end.
            var newPauseSale = pauseSale.CreateDeepCopy();
            RawSummaryReceipt.Member = Utility.Instance.DeserializeObject<Member>(newPauseSale.member);
            RawSummaryReceipt.Orders = currentOrderList;
            // For a split bill, the points used and the point discount are both zeroed.
            RawSummaryReceipt.UsePointValue = isSplitBill ? 0 : newPauseSale.use_point_value;
            RawSummaryReceipt.DiscountPointValue = isSplitBill ? 0 : newPauseSale.discount_point;
            RawSummaryReceipt.DiscountBillType = newPauseSale.discount_type;
            // A split bill drops the bill discount only for discount_type 1. For example, type 1
            // with rate 50 gives 0, while any other type keeps its rate, such as 10.
            RawSummaryReceipt.DiscountBillValue = isSplitBill && newPauseSale.discount_type == 1 ? 0 : newPauseSale.discount_rate;
            RawSummaryReceipt.isUseServiceCharge = newPauseSale.is_use_service_charge;
            RawSummaryReceipt.isEnableAvoidVat = newPauseSale.enable_avoid_vat;
            var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(RawSummaryReceipt);
            return ShopHelper.Instance.GetNewPauseSale(pauseSale, currentOrderList, summaryReceipt, ignoreIncrement);
        }

        /// <summary>
        /// Handles a click on a table according to ActionType. Move allows one selection, Merge and
        /// PrintInvoiceMultiple allow many, and ManageGroup assigns or removes the chosen group.
        /// After each change, the command whose availability depends on the selection is refreshed.
        /// </summary>
        void OnChooseActionPauseSale(PauseSale pauseSale)
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                // The click is toggled first, and every other item, compared by _id, is then
                // cleared. If A is selected and B is clicked, B becomes true and A false; clicking
                // B again leaves nothing selected.
                pauseSale.is_selected = !pauseSale.is_selected;
                ActionPauseSaleList.ToList().ForEach(item =>
                {
                    if (item._id != pauseSale._id)
                    {
                        item.is_selected = false;
                    }
                });
                SaveActionCommand?.RaiseCanExecuteChanged();
                SplitSaveActionCommand?.RaiseCanExecuteChanged();
            }
            else if (ActionType == ActionPauseSaleType.Merge)
            {
                pauseSale.is_selected = !pauseSale.is_selected;
                SaveActionCommand?.RaiseCanExecuteChanged();
            }
            else if (ActionType == ActionPauseSaleType.ManageGroup)
            {
                // A group whose _id is "create" counts as no group chosen, so nothing is toggled.
                if (SelectedPauseSaleGroup == null || (SelectedPauseSaleGroup != null && SelectedPauseSaleGroup._id.Equals("create")))
                {
                    ShowAlertMessage("", "กรุณาเลือกกลุ่มโต๊ะ");
                    return;
                }

                // The group is decided from the state before the toggle below. Selecting assigns
                // the group and deselecting clears it, so these two steps must stay in this order.
                if (!pauseSale.is_selected)
                    pauseSale.group = SelectedPauseSaleGroup;
                else
                    pauseSale.group = null;


                pauseSale.is_selected = !pauseSale.is_selected;
                SaveActionCommand?.RaiseCanExecuteChanged();
            }
            else if (ActionType == ActionPauseSaleType.PrintInvoiceMultiple)
            {
                pauseSale.is_selected = !pauseSale.is_selected;
                PrintInvoiceMultipleCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Closes the dialog with OK and returns a sale to the caller. Parent and normal modes
        /// return SelectedPauseSale and do not close when it is null. Child modes prefer
        /// LastSelectedPauseSale and fall back to SelectedPauseSale.
        /// </summary>
        void OnEditPauseSale()
        {
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                if (SelectedPauseSale != null)
                {
                    var dialogResult = new DialogParameters
                    {
                        { "PauseSale", SelectedPauseSale }
                    };
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
                }
                // Written on the parent and normal path whether or not the dialog closed.
                WriteLogFiles(SelectedPauseSale, "chooseTableAndSelectOrder/update/pauseSale");
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                if (LastSelectedPauseSale != null)
                {
                    var dialogResult = new DialogParameters
                    {
                        { "PauseSale", LastSelectedPauseSale }
                    };
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
                }
                else
                {
                    var dialogResult = new DialogParameters
                    {
                        { "PauseSale", SelectedPauseSale }
                    };
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
                }
            }
            SendTrackAnlytics("UpdatePauseSale");
        }

        /// <summary>
        /// Opens the print dialog for a kitchen reprint of a clone of the selected sale, passing
        /// the shared RawSummaryReceipt.
        /// </summary>
        void OnPrintKitchen()
        {
            if (SelectedPauseSale != null)
            {
                var dialogResult = new DialogParameters
                    {
                        { "Title", "RestaurantTitleKitchen".Translate() },
                        { "PauseSale", Helper.ObjectCopier.Clone(SelectedPauseSale) },
                        { "PrintPauseSaleType", PrintPauseSaleType.Kitchen },
                        { "isPrintAndClose", true },
                        { "isReprint", true },
                        { "RawSummaryReceipt", RawSummaryReceipt }
                    };
                _dialogService.ShowDialogSafe("PrintPauseSaleView", dialogResult, (r) =>
                {
                    // The log entry is written only when the print dialog returns OK.
                    if (r.Result == ButtonResult.OK)
                    {
                        WriteLogFiles(SelectedPauseSale, "print/kitchen");
                    }

                });
                // Tracked without checking the dialog result.
                SendTrackAnlytics("PrintPauseSale");
            }
        }
        /// <summary>
        /// Writes one Information entry of JSON holding the topic, the device name and the sale.
        /// When staff is non-null, the staff and actual_staff_detail strings of a clone are
        /// converted with SerializeAndChangeType&lt;StaffLite&gt;, and the passed sale itself is
        /// left unchanged. Any exception is sent to the error log, so logging never stops the
        /// caller.
        /// </summary>
        private void WriteLogFiles(PauseSale pauseSale, string topic)
        {
            try
            {
                // A null sale or null staff takes the else branch and is logged as is, including a
                // null log value.
                if (pauseSale?.staff != null)
                {
                    var cloneObject = Helper.ObjectCopier.Clone(pauseSale);
                    if (!string.IsNullOrWhiteSpace(cloneObject.staff))
                    {
                        cloneObject.staff = Utility.Instance.SerializeAndChangeType<StaffLite>(cloneObject.staff);
                    }

                    if (!string.IsNullOrWhiteSpace(cloneObject.actual_staff_detail))
                    {
                        cloneObject.actual_staff_detail = Utility.Instance.SerializeAndChangeType<StaffLite>(cloneObject.actual_staff_detail);
                    }

                    var log = new
                    {
                        type = topic,
                        device_name = SolveNorettings.DeviceName,
                        log = cloneObject
                    };
                    _log.Information(JsonConvert.SerializeObject(log) + "}\n");
                }
                else
                {
                    var log = new
                    {
                        type = topic,
                        device_name = SolveNorettings.DeviceName,
                        log = pauseSale
                    };
                    _log.Information(JsonConvert.SerializeObject(log) + "}\n");
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Prints the cashier invoice for the selected sale. A sale with amount 0 is ignored.
        /// </summary>
        void OnPrintInvoice()
        {
            if (SelectedPauseSale != null)
            {
                if (SelectedPauseSale.amount == 0)
                {
                    return;
                }

                var dialogResult = new DialogParameters
                    {
                        { "Title", "RestaurantTitlePay".Translate() },
                        { "PauseSale", Helper.ObjectCopier.Clone(SelectedPauseSale) },
                        { "PrintPauseSaleType", PrintPauseSaleType.Cashier },
                        { "isPrintAndClose", true } ,
                        { "RawSummaryReceipt", RawSummaryReceipt }
                    };
                _dialogService.ShowDialogSafe("PrintPauseSaleView", dialogResult, (r) =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        WriteLogFiles(SelectedPauseSale, "print/invoice");
                        // isReplace true means an existing WaitPayment alert is kept rather than
                        // toggled off. Adding it also removes any Issue alert.
                        OnHandleAlertStatusPauseSale(ActionKitchenType.WaitPayment.Value, true);
                    }

                });
                SendTrackAnlytics("PrintPauseSale");
            }
        }

        /// <summary>
        /// Deletes the selected table after a PIN check for cancel_pause_sell_access and a
        /// confirmation dialog. Parent and normal modes delete the sale and leave an empty
        /// placeholder at the same grid position. Child modes only send a remove request over MQTT.
        /// </summary>
        void OnRemovePauseSale()
        {
            if (SelectedPauseSale != null)
            {
                // The detail popup is closed before any PIN or confirmation dialog is shown.
                PauseSaleDetailPopup.IsOpen = false;
                isOpenPopup = false;
                var listStaff = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "cancel_pause_sell_access");
                string totalHighLight = Utility.Instance.DisplayCurrencyType(DecimalExtensions.ToDouble(DoubleExtension.Addition(SelectedPauseSale.total, SelectedPauseSale.rounding_amount)), DisplayCurrencyType.symbol);
                // A null Permission counts as not having the access, which is passed to
                // VerifyPinCode as false.
                if (VerifyPinCode(Permission?.cancel_pause_sell_access ?? false, listStaff, "cancel_pause_sell_access"))
                {
                    Utility.Instance.ShowDeleteDialogAsync(string.Format("DialogConfirmDeleteRestaurantTableTitle".Translate(), SelectedPauseSale.name),
                        string.Format("DialogConfirmDeleteRestaurantTableContent".Translate(), SelectedPauseSale.name), "DialogConfirmBtn".Translate(), "DialogCancelBtn".Translate(), RESTAURANT_DIALOG_HOST, async (result) =>
                    {
                        if (result)
                        {
                            try
                            {
                                // The order list is converted to OrderLite only so it can be
                                // written to the log.
                                var orderList = Utility.Instance.SerializeAndChangeTypeList<List<OrderLite>>(SelectedPauseSale.product_list); //for log
                                WriteLogInfomationFile($"Delete PauseSale => order list: {orderList}");
                                try
                                {
                                    _repository.DeletePauseSaleAsync(SelectedPauseSale, true);
                                }
                                catch (Exception)
                                {
                                }

                                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode()) //ลบถ้าเป็นเครื่องหลัก
                                {
                                    WriteLogFiles(SelectedPauseSale, "remove/pauseSale");
                                    await solbeto.Helper.PauseSaleHelper.Instance.Delete(SelectedPauseSale);
                                    UpdatePauseSaleCount();
                                    // The sale is located by _id. If it is not found, the list is
                                    // not rebuilt and nothing is published.
                                    var index = PauseSaleList.ToList().FindIndex(item => item._id.Equals(SelectedPauseSale._id));
                                    if (index > -1)
                                    {
                                        // Kitchen displays receive the sale with its alerts
                                        // replaced by a single Cancel, and this happens before the
                                        // slot is replaced.
                                        if (KitchenDisplayList.Count > 0)
                                        {
                                            PauseSaleList[index].alert.Clear();
                                            PauseSaleList[index].alert.Add(ActionKitchenType.Cancel.Value);
                                            _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(PauseSaleList[index]);
                                        }
                                        // The list is rebuilt from a clone with a bare PauseSale
                                        // at the same index, so other tables keep their places.
                                        // For example, table 7 becomes an entry holding only
                                        // table_no 7, its title or "7", the title length and the
                                        // group.
                                        List<PauseSale> currentList = Helper.ObjectCopier.Clone(PauseSaleList.ToList());
                                        var tableNo = PauseSaleList[index].table_no;
                                        var getTitle = TitleTableList.Where(item => item.table_no == tableNo).FirstOrDefault();
                                        var title = getTitle?.name ?? tableNo.ToString();
                                        var group = getTitle?.group ?? TitleTableList[index].group;
                                        var title_length = Utility.Instance.GetTitleTableNameLength(title);
                                        currentList.RemoveAt(index);
                                        currentList.Insert(index, new PauseSale { table_no = PauseSaleList[index].table_no, name = title, title = title, name_length = title_length, group = group });
                                        // A new collection gets a new default view, so the filter
                                        // has to be attached again.
                                        PauseSaleList = new ObservableCollection<PauseSale>(currentList);
                                        PauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseSaleList);
                                        PauseSaleListCollectionView.Filter = Contains;
                                        if (!isEnableNormalMode())
                                        {
                                            var pauseSales = await solbeto.Helper.PauseSaleHelper.Instance.GetAll();
                                            PublishPauseSaleAll(pauseSales);
                                        }
                                    }
                                }
                                else if (isOBLAREXChildMode() || isPrivateChildMode()) //ถ้าเป็นเครื่องรอง ให้ยิง topic แจ้งเตือนเครื่อง master ว่า ลบรายการโต๊ะนี้ 
                                {
                                    ShowLoading();
                                    // For table 12 the topic is "12/remove/table/request".
                                    var method = $"{SelectedPauseSale.table_no}/remove/table/request";
                                    var pauseSaleWithOrder = GetPauseSaleDataForMQTT(method, SelectedPauseSale, new List<int>(), new List<int>());
                                    // The topic and body are recorded in LastTopic and
                                    // LastDataForMQTT before publishing, and StartMQttimeout(5)
                                    // starts right after.
                                    LastTopic = method;
                                    LastDataForMQTT = pauseSaleWithOrder;
                                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(pauseSaleWithOrder);
                                    StartMQttimeout(5);
                                    WriteLogFiles(SelectedPauseSale, "remove/table/request");
                                }

                                //Analytic
                                SendTrackAnlytics("RemoveItemPauseSale");
                            }
                            catch (Exception ex)
                            {
                                _logError.Error(ex, ex.Message);
                                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Opens the printer list in ticket mode for the selected sale. The staff passed on is
        /// actual_staff_detail when it deserializes to a value, otherwise staff. The dialog result
        /// is ignored.
        /// </summary>
        void OnMessageTicket()
        {
            if (SelectedPauseSale == null) return;
            var actualStaffDetail = Utility.Instance.DeserializeObject<Staff>(SelectedPauseSale.actual_staff_detail);
            var pauseSaleStaff = Utility.Instance.DeserializeObject<Staff>(SelectedPauseSale.staff);
            var staff = actualStaffDetail != null ? actualStaffDetail : pauseSaleStaff;

            var dialogResult = new DialogParameters
            {
                { "IsTicket", true },
                { "Title", "ส่งข้อความเข้าเครื่องพิมพ์ห้องครัว v" + Utility.Instance.Version },
                { "SelectedPauseSale", SelectedPauseSale },
                { "PauseSaleStaff", staff },
            };
            _dialogService.ShowDialogSafe("PrinterListView", dialogResult, (r) => { });
        }

        /// <summary>
        /// Clears every alert of the selected sale in PauseSaleList and replaces SelectedPauseSale
        /// with a clone. It then saves by table number, re-reads, logs and re-renders, and this
        /// save runs in every mode.
        /// </summary>
        private async void OnHandleClearAlertStatusPauseSale()
        {
            var index = PauseSaleList.ToList().FindIndex(item => item._id.Equals(SelectedPauseSale._id));
            if (index > -1)
            {
                PauseSaleList[index].alert.Clear();
                SelectedPauseSale = Helper.ObjectCopier.Clone(PauseSaleList[index]);
                await solbeto.Helper.PauseSaleHelper.Instance.UpdateByTableNo(SelectedPauseSale);

                var pauseSales = await solbeto.Helper.PauseSaleHelper.Instance.GetAll();
                WriteLogFiles(SelectedPauseSale, "alert/clear");
                MapingRenderPauseSaleList(pauseSales);
                if (!isEnableNormalMode())
                {
                    PublishPauseSaleAll(pauseSales);
                }
            }
        }

        /// <summary>
        /// Toggles one alert status on the selected sale. WaitPayment and Issue exclude each other:
        /// with [Issue], WaitPayment gives [WaitPayment], and a second WaitPayment without
        /// isReplace gives []. With isReplace and the status already present, the method returns
        /// before any save or request.
        /// </summary>
        private async void OnHandleAlertStatusPauseSale(string alertStatus, bool isReplace = false)
        {
            var index = PauseSaleList.ToList().FindIndex(item => item._id.Equals(SelectedPauseSale._id));
            if (index > -1)
            {
                if (alertStatus.Equals(ActionKitchenType.WaitPayment.Value))
                {
                    var indexStatus1 = PauseSaleList[index].alert.ToList().FindIndex(status => status.Equals(ActionKitchenType.Issue.Value)); //ใบมีปัญหา
                    if (indexStatus1 > -1)
                    {
                        PauseSaleList[index].alert.RemoveAt(indexStatus1);
                    }
                }
                else if (alertStatus.Equals(ActionKitchenType.Issue.Value))
                {
                    var indexStatus1 = PauseSaleList[index].alert.ToList().FindIndex(status => status.Equals(ActionKitchenType.WaitPayment.Value));
                    if (indexStatus1 > -1)
                    {
                        PauseSaleList[index].alert.RemoveAt(indexStatus1);
                    }
                }

                var indexStatus = PauseSaleList[index].alert.ToList().FindIndex(status => status.Equals(alertStatus));
                if (indexStatus > -1)
                {
                    if (isReplace)
                        return;
                    PauseSaleList[index].alert.RemoveAt(indexStatus);
                }
                else
                {
                    PauseSaleList[index].alert.Add(alertStatus);
                }

                // Assigning null first means the next assignment is a change even when it is the
                // same object.
                SelectedPauseSale = null;
                SelectedPauseSale = PauseSaleList[index];
                // The alert collection is serialized into alert_list before the sale is saved or
                // sent.
                SelectedPauseSale.alert_list = Utility.Instance.SerializeObject(SelectedPauseSale.alert);
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode()) //ถ้าเป็นเครื่องหลัก หรือไม่ได้เปิดเชื่อมเครื่องลูก
                {
                    await solbeto.Helper.PauseSaleHelper.Instance.UpdateByTableNo(SelectedPauseSale);
                    WriteLogFiles(SelectedPauseSale, $"alert/{alertStatus}");
                    var pauseSales = await solbeto.Helper.PauseSaleHelper.Instance.GetAll();
                    MapingRenderPauseSaleList(pauseSales);
                    if (!isEnableNormalMode())
                    {
                        PublishPauseSaleAll(pauseSales);
                    }
                    // Kitchen displays get a clone whose alert list holds only the status just
                    // handled, even when that status was toggled off.
                    if (KitchenDisplayList.Count > 0)
                    {
                        var clone = Helper.ObjectCopier.Clone(PauseSaleList[index]);
                        clone.alert.Clear();
                        clone.alert.Add(alertStatus);
                        _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(clone);
                    }
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())//ถ้าเป็นเครื่องรอง ให้ยิง topic ว่า มีการเปลี่ยนแปลงสถานะ ขอ master เช็คข้อมูล
                {
                    // In child mode the popup is closed and a loading state shown while the
                    // request is pending.
                    ShowLoading();
                    PauseSaleDetailPopup.IsOpen = false;
                    isOpenPopup = false;
                    // For table 12 and status X the topic is "12/status/X/request".
                    var method = $"{SelectedPauseSale.table_no}/status/{alertStatus}/request";
                    var pauseSaleWithOrder = GetPauseSaleDataForMQTT(method, SelectedPauseSale, new List<int>(), new List<int>());
                    LastTopic = method;
                    LastDataForMQTT = pauseSaleWithOrder;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(pauseSaleWithOrder);
                    StartMQttimeout(5);
                    WriteLogFiles(SelectedPauseSale, $"status/{alertStatus}/request");
                }
            }
        }

        /// <summary>
        /// Switches the dialog into multi-invoice printing, which child modes refuse with an alert.
        /// Only sales with an amount above 0 are listed.
        /// </summary>
        void OnPrintInvoiceMutipleAction()
        {
            if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                ShowAlertMessage("ไม่สามารถใช้งานเมนูนี้ ในโหมดเครื่องรองได้", "");
                return;
            }
            Title = "RestaurantPrintInvoiceMultiple".Translate();
            ActionType = ActionPauseSaleType.PrintInvoiceMultiple;
            // The Select is deferred and runs when the collection below enumerates it. It clears
            // is_selected on the same objects held in PauseSaleList.
            var mapPauseSaleList = PauseSaleList.Where(pauseSale => pauseSale.amount > 0).Select(pauseSale =>
            {
                pauseSale.is_selected = false;
                return pauseSale;
            });
            ActionPauseSaleList = new ObservableCollection<PauseSale>(mapPauseSaleList);
            ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
            ActionPauseSaleListCollectionView.Filter = Contains;
            // The commands are refreshed so their enabled state matches the cleared selection.
            SaveActionCommand?.RaiseCanExecuteChanged();
            if (SplitSaveActionCommand != null)
            {
                SplitSaveActionCommand?.RaiseCanExecuteChanged();
            }
        }
    }
}
