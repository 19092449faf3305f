/*
 * Handles the restaurant table dialog's shutdown, its payment and split-payment commands, and
 * helpers that rebuild the table grid and publish pause-sale data. Payment and split commands
 * start from SelectedPauseSale. They may open a child dialog, rebuild the product and sub-table
 * lists, and then close this dialog through RequestClose with a numeric result code and the
 * resulting pause sales. The table grid is rebuilt by MapingRenderPauseSaleList from
 * PauseSaleHelper data and TitleTableList, with one entry per configured table. OnDialogClosed
 * removes event subscriptions according to the current parent, child or normal mode and finishes
 * by sending an empty latest-pause-sale message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Microsoft.AppCenter.Analytics;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using Newtonsoft.Json;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        #region DialogAware
        /// <summary>
        /// Raised by OnPayment with result code 10 and by OnCallbackSplitPayment with code 11,
        /// neither a named ButtonResult member, so whatever opened this dialog must recognise these
        /// numbers.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Runs on every close and re-enables the inactivity policy that was turned off for the
        /// dialog's lifetime.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
            // Parent and normal modes hold the order-all and multi-print subscriptions; the child
            // modes hold the response subscriptions, so each branch releases only its own tokens.
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                //unsubscibe function
                _mqttOrderAllEvent.Unsubscribe(_mqttOrderAllToken);
                // Removes the order-all-for-child subscription, which belongs only to the parent
                // and normal modes.
                _mqttOrderAllForChildEvent.Unsubscribe(_mqttReceiveOrderAllForChildToken);
                // Removes the multi-print success subscription in the same modes.
                _printInvoiceMultipleSuccessSentEvent.Unsubscribe(_printInvoiceMultipleSuccessToken);
            }
            else if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                //dispose immediately when close dialog
                StopMqttTimeout();

                //clear value when close dialog
                LastTopic = "";
                // In child modes, the cached MQTT payload, print data and last selected pause sale
                // are reset after the timeout is stopped, so a later open starts without stale
                // values.
                LastDataForMQTT = null;
                LastDataForPrint = null;
                LastSelectedPauseSale = null;

                //unsubscibe function
                _getOrderResponseEvent.Unsubscribe(_getOrderResponseToken);
                // Removes the summary-by-device response subscription held only in the child
                // modes.
                _summaryByDeviceResponseEvent.Unsubscribe(_summaryByDeviceResponseToken);
                // Removes the realtime summary response subscription in the same modes.
                _summaryRealtimeResponseEvent.Unsubscribe(_summaryRealtimeResponseToken);
                // Removes the client-request-done subscription in the same modes.
                _clientRequestDoneEvent.Unsubscribe(_clientRequestDoneToken);
            }

            //unsubscibe function
            _reloadPromotionListSentEvent.Unsubscribe(_reloadPromotionListToken);
            // The unsubscriptions from here on apply in every mode.
            _updateSubTablePauseSaleSentEvent.Unsubscribe(_updateSubTablePauseSaleToken);
            // Removes the main-table pause-sale update subscription in every mode.
            _updateMainTablePauseSaleSentEvent.Unsubscribe(_updateMainTablePauseSaleToken);
            // Removes the application-idle subscription in every mode.
            _applicationIdleEvent.Unsubscribe(_applicationIdleEventToken);

            // Sends the empty latest-pause-sale message last, after all listeners are detached.
            OnClearLatestTableNo();
        }

        #endregion

        #region Command Functions

        /// <summary>
        /// In parent and normal modes, and only while a pause sale is selected, publishes a
        /// latest-pause-sale message whose data list is empty; it is called on close and right
        /// after each split dialog is opened.
        /// </summary>
        private void OnClearLatestTableNo()
        {
            // Child modes send nothing from here.
            if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
            {
                // With no pause sale selected, no message is published.
                if (SelectedPauseSale != null)
                {
                    // A new ticket id is taken for each message.
                    string ticketId = Utility.Instance.GetTicketID();
                    InfoResponseMQTTList<PauseSale> resultData = new InfoResponseMQTTList<PauseSale>()
                    {
                        _id = "",
                        success = 1,
                        platform = "windows",
                        version = Utility.Instance.Version,
                        device_name = SolveNorettings.DeviceName,
                        data = new List<PauseSale>(),
                        dbname = SolveNorettings.DBName,
                        message = "",
                        ticket_id = ticketId
                    };
                    // The data list is always empty here, unlike PublishPauseSaleAll, which sends
                    // a real list.
                    _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(resultData);                    
                }
            }
        }

        /// <summary>
        /// Multi-print is enabled when at least one row in ActionPauseSaleList has is_selected set.
        /// </summary>
        private bool OnCanPrintInvoiceMutiple()
        {
            List<PauseSale> pauseSales = ActionPauseSaleList.Where(item => item.is_selected).ToList();
            return pauseSales.Count > 0;
        }

        /// <summary>
        /// async void, so errors are caught here rather than by a caller.
        /// </summary>
        private async void OnPrintInvoiceMutiple()
        {
            try
            {
                List<PauseSale> pauseSales = ActionPauseSaleList.Where(item => item.is_selected).ToList();
                // The expected total and the success counter are set before the print event is
                // published.
                PrintInvoiceMultipleMaxCount = pauseSales.Count;
                PrintInvoiceMultipleSuccessCount = 0;
                _ea.GetEvent<PrintInvoiceMultipleSentEvent>().Publish(pauseSales);
                // Leaves the action mode after the print request is sent.
                OnCancelAction(true);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // On failure the expected count drops back to 0.
                PrintInvoiceMultipleMaxCount = 0;
                // The alert is delayed by 300 ms before it is shown.
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Split is allowed when either product_list or sub_table_list holds real content; the
        /// strings "[]" and "null" count as empty. For example, product_list "[]" with a filled
        /// sub_table_list still returns true.
        /// </summary>
        private bool OnCanSplitPayment()
        {
            if (SelectedPauseSale != null)
            {
                bool found1 = !String.IsNullOrWhiteSpace(SelectedPauseSale.product_list) &&
                              !SelectedPauseSale.product_list.Equals("[]") &&
                              !SelectedPauseSale.product_list.Equals("null");
                bool found2 = !String.IsNullOrWhiteSpace(SelectedPauseSale.sub_table_list) &&
                              !SelectedPauseSale.sub_table_list.Equals("[]") &&
                              !SelectedPauseSale.sub_table_list.Equals("null");
                return found1 || found2;
            }
            // With no pause sale selected, split is not offered.
            return false;
        }

        /// <summary>
        /// Opens SplitSubTablesView for SelectedPauseSale, then splits its products between the
        /// table and the chosen sub table. A positive autoSelectedSubTableNumber preselects that
        /// sub table, and 0 means none.
        /// </summary>
        private void SplitPaymentWithSubTable(int autoSelectedSubTableNumber = 0)
        {
            if (SelectedPauseSale != null)
            {
                // The active pause sale is sent before the dialog opens.
                OnSendLatestActivePauseSale();
                DialogParameters parameters = new DialogParameters();
                parameters.Add("PauseSale", SelectedPauseSale);
                parameters.Add("ActionType", "Payment");
                parameters.Add("RawSummaryReceipt", RawSummaryReceipt);
                parameters.Add("StaffList", StaffList);
                // The key is added only for positive numbers, so the default 0 leaves the dialog
                // without a preselection.
                if (autoSelectedSubTableNumber > 0)
                {
                    parameters.Add("autoSelectedSubtableNumber", autoSelectedSubTableNumber);
                }
                // The callback is async; its errors go to the catch below instead of escaping.
                _dialogService.ShowDialogSafe("SplitSubTablesView", parameters, async _r =>
                {
                    try
                    {
                    // Reloads and redraws the grid whatever button closed the split dialog.
                    List<PauseSale> pauseSaleList = await PauseSaleHelper.Instance.GetAll();
                    MapingRenderPauseSaleList(pauseSaleList);
                    if (_r.Result == ButtonResult.OK)
                    {
                        // The sub table the user chose to pay, with the product quantities taken
                        // from the order.
                        SubTableData selectedSubTable = _r.Parameters.GetValue<SubTableData>("SubTableData");
                        List<Product> productOriginList =
                            Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                        // A sub table with no products leaves the original quantities unchanged.
                        if (selectedSubTable.productList != null && selectedSubTable.productList.Count > 0)
                        {
                            foreach (Product p in selectedSubTable.productList)
                            {
                                // A negative index means the product is not in the original order,
                                // and it is skipped.
                                int index = Utility.Instance.FindIndexOrder(p, productOriginList);
                                if (index >= 0)
                                {
                                    // Subtracts the sub table's quantity, for example 3 ordered
                                    // minus 2 moved leaves 1.
                                    productOriginList[index].stock = productOriginList[index].stock.Subtract(p.stock)
                                        .ToDouble();
                                    // For attribute products, the change is also copied to the
                                    // first SKU.
                                    if (productOriginList[index].attribute_status)
                                    {
                                        //ต้องเช็คถึง sku ของ product ดว้ย เพราะ product group จะไม่อัพเดทค่า stock อัพเดทเฉพาะของ sku
                                        if (productOriginList[index].sku_list?.Count > 0)
                                        {
                                            // The first SKU takes the same remaining stock as its
                                            // parent product.
                                            productOriginList[index].sku_list[0].stock = productOriginList[index].stock;
                                        }
                                    }
                                    // A product moved in full, such as 3 minus 3, reaches 0 and is
                                    // flagged here.
                                    if (productOriginList[index].stock <= 0)
                                    {
                                        // Flags a fully moved product at zero or below.
                                        productOriginList[index].show_view_selected = true;
                                    }
                                }
                            }
                        }

                        // Keeps only products with stock above zero, so a fully moved one is
                        // dropped from what stays on the table.
                        productOriginList = productOriginList.Where(p => p.stock > 0).ToList();

                        // The sub table that was paid is removed from the remaining list by
                        // subTableNo.
                        List<SubTableData> orginalSubTableList = Utility.Instance.DeserializeObjectList<SubTableData>(SelectedPauseSale.sub_table_list);
                        // Keeps every sub table except the one being paid.
                        List<SubTableData> updateSubTableList = orginalSubTableList.Where(st => st.subTableNo != selectedSubTable.subTableNo).ToList();

                        // The part that stays on the table; its sub-table list becomes null when
                        // no sub tables remain.
                        PauseSale sheetPauseSale = GetNewPauseSale(SelectedPauseSale, productOriginList, false, false);
                        // Serialises the remaining sub tables, or clears the list when none are
                        // left.
                        sheetPauseSale.sub_table_list = updateSubTableList.Count > 0 ? Utility.Instance.SerializeObject(updateSubTableList) : null;
                        // The part being paid, built from the sub table's products.
                        PauseSale newPauseSale = GetNewPauseSale(SelectedPauseSale, selectedSubTable.productList, true, false);
                        // Gets a fresh Guid so it does not share its id with the table's pause
                        // sale.
                        newPauseSale._id = Guid.NewGuid().ToString();

                        // When nothing is left on the table, the whole original SelectedPauseSale
                        // is paid instead of a split.
                        if (productOriginList.Count == 0)
                        {
                            WriteLogFiles(newPauseSale, "payment/split-sub-table-full-payment/pauseSale");
                            // Pays the whole pause sale because no products remain on the table.
                            OnPayment();
                        }
                        else
                        {
                            // Writes the split order to the split-sub-table log before closing.
                            WriteLogFiles(newPauseSale, "payment/split-sub-table/pauseSale");
                            // Records the paid sub table number before the dialog closes.
                            Utility.Instance.latestSubTableNo = selectedSubTable.subTableNo.ToString();
                            // Closes with the split result, passing the paid part, the remaining
                            // part and the chosen sub table.
                            OnCallbackSplitPayment(newPauseSale, sheetPauseSale, selectedSubTable);
                        }
                    }
                    else if (_r.Result == ButtonResult.Retry)
                    {
                        // Retry reopens the dialog, preselecting the sub table number the dialog
                        // returned.
                        int autoSelectedSubtableNumber = _r.Parameters.GetValue<int>("autoSelectedSubtableNumber");
                        // Reopens the split dialog through a recursive call.
                        SplitPaymentWithSubTable(autoSelectedSubtableNumber);
                    }
                    else if (_r.Result == ButtonResult.Yes)
                    {
                        // Yes switches to editing the pause sale.
                        OnEditPauseSale();
                    }
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure before the delayed alert.
                        _logError.Error(ex, ex.Message);
                        // Waits 300 ms before showing the error alert.
                        await Task.Delay(300);
                        // Shows the error text in a generic error dialog.
                        ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                });
                // Runs as soon as the dialog is opened, not from inside the callback.
                OnClearLatestTableNo();
            }
        }

        /// <summary>
        /// Opens SplitOrderView for plain product splitting. The dialog returns the products that
        /// stay (CurrentProductList) and those moved to a new bill (NewProductList).
        /// </summary>
        private void OnSplitPaymentNormal()
        {
            if (SelectedPauseSale != null)
            {
                // Sends the active pause sale before the split dialog opens.
                OnSendLatestActivePauseSale();
                DialogParameters parameters = new DialogParameters();
                parameters.Add("PauseSale", SelectedPauseSale);
                parameters.Add("ActionType", "Payment");
                parameters.Add("RawSummaryReceipt", RawSummaryReceipt);
                // Unlike the sub-table split, this callback neither reloads the grid nor catches
                // errors.
                _dialogService.ShowDialogSafe("SplitOrderView", parameters, _r =>
                {
                    if (_r.Result == ButtonResult.OK)
                    {
                        List<Product> currentProductList =
                            _r.Parameters.GetValue<List<Product>>("CurrentProductList");
                        // An empty remaining list means every product was moved, so the original
                        // pause sale is paid whole.
                        if (currentProductList.Count == 0)
                        {
                            WriteLogFiles(SelectedPauseSale, "payment/pauseSale");
                            // Pays the whole pause sale when no products stay on the table.
                            OnPayment();
                        }
                        else
                        {
                            // The moved products form the bill to pay.
                            List<Product> newProductList = _r.Parameters.GetValue<List<Product>>("NewProductList");
                            PauseSale newCurrentPauseSale =
                                GetNewPauseSale(SelectedPauseSale, currentProductList, false, false);
                            PauseSale newPauseSale =
                                GetNewPauseSale(SelectedPauseSale, newProductList, true, false);
                            // Gets a new Guid so the paid part has its own id.
                            newPauseSale._id = Guid.NewGuid().ToString();
                            WriteLogFiles(newPauseSale, "payment/split/pauseSale");
                            // No sub table is involved, so null is passed.
                            OnCallbackSplitPayment(newPauseSale, newCurrentPauseSale, null);
                        }
                    }
                });
                // Runs immediately after the split dialog is opened.
                OnClearLatestTableNo();
            }
        }

        private void OnSplitPaymentWithSubTable()
        {
            // Only the private and OBLAREX parent modes support sub-table splitting; any other
            // mode shows an alert and does nothing.
            if (!isPrivateParentMode() && !isOBLAREXParentMode())
            {
                ShowAlertMessage("ไม่สามารถแยกบิลด้วยโต๊ะย่อยได้ เนื่องจากโหมดปัจจุบันไม่รองรับการใช้งานฟังก์ชันนี้", "ไม่สามารถแยกบิลด้วยโต๊ะย่อยได้");
            }
            else
            {
                // Opens the sub-table split dialog with no preselection.
                SplitPaymentWithSubTable();
            }
        }
        
        private void OnOpenSubTableSplitPayment(PauseSale pauseSale)
        {
            // A null argument is ignored and leaves the selection unchanged.
            if (pauseSale == null)
            {
                return;
            }
            // The selection must be set first because SplitPaymentWithSubTable reads
            // SelectedPauseSale.
            SelectedPauseSale = pauseSale;
            SplitPaymentWithSubTable();
        }

        /// <summary>
        /// Packs both halves of a split into parameters and closes the dialog with result code 11.
        /// subTable is null for a plain product split.
        /// </summary>
        private void OnCallbackSplitPayment(PauseSale splitPaymentPauseSale, PauseSale newPauseSale, SubTableData subTable = null)
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("SplitPaymentPauseSale", splitPaymentPauseSale);
            parameters.Add("NewPauseSale", newPauseSale);
            parameters.Add("SubTable", subTable);
            // Closing this dialog hands the parameters to whatever opened it.
            RequestClose?.Invoke(new DialogResult((ButtonResult)11, parameters));
            // Records the split in analytics after the close is requested.
            SendTrackAnlytics("SplitPaymentPauseSale");
        }

        /// <summary>
        /// Payment needs a real product list; unlike split, a sub-table list alone is not enough.
        /// </summary>
        private bool OnCanPayment()
        {
            return SelectedPauseSale != null &&
                   !String.IsNullOrWhiteSpace(SelectedPauseSale.product_list) &&
                   !SelectedPauseSale.product_list.Equals("[]") &&
                   !SelectedPauseSale.product_list.Equals("null");
        }

        /// <summary>
        /// Logs the pause sale, then closes the dialog with result code 10 and the pause sale as
        /// its parameter.
        /// </summary>
        private void OnPayment()
        {
            if (SelectedPauseSale != null)
            {
                WriteLogFiles(SelectedPauseSale, "payment/pauseSale");
                DialogParameters parameters = new DialogParameters();
                parameters.Add("PauseSale", SelectedPauseSale);
                // Closes with code 10, passing the pause sale to pay.
                RequestClose?.Invoke(new DialogResult((ButtonResult)10, parameters));
                // Records the payment in analytics.
                SendTrackAnlytics("PaymentPauseSale");
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Sets isSkipAction before publishing the full pause-sale list over the order-all event.
        /// </summary>
        private void PublishPauseSaleAll(List<PauseSale> pauseSales)
        {
            isSkipAction = true;
            string ticketId = Utility.Instance.GetTicketID();
            // Wraps the list in the same envelope as the empty latest-pause-sale message, with its
            // own new ticket id.
            InfoResponseMQTTList<PauseSale> resultData = new InfoResponseMQTTList<PauseSale>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = pauseSales,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = ticketId
            };
            // Publishes the full list on the order-all event.
            _mqttOrderAllEvent.Publish(resultData);
        }

        private void UpdatePauseSaleCount()
        {
            // Publishes a notice with no data so subscribers recount the pause sales.
            _ea.GetEvent<PauseSaleSentEvent>().Publish();
        }

        private void ShowLoading()
        {
            // Turns the loading state on.
            isLoading = true;
        }

        /// <summary>
        /// Clearing the loading state also restores the configured table layout.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
            RestoreTableLayout();
        }

        private void RestoreTableLayout()
        {
            // Assigns the layout only when it differs from the configured mode.
            if (TableLayoutMode != SolveNorettings.restTableLayoutMode)
            {
                TableLayoutMode = SolveNorettings.restTableLayoutMode;
            }
        }

        /// <summary>
        /// async void; on failure loading is hidden first, then the alert follows after 300 ms.
        /// </summary>
        private async void GetPauseSaleAll()
        {
            try
            {
                ShowLoading();
                // Fetches every stored pause sale.
                var pauseSaleTask = await PauseSaleHelper.Instance.GetAll();
                List<PauseSale> pauseSaleList = pauseSaleTask;
                // Rebuilds the grid from the fetched list.
                MapingRenderPauseSaleList(pauseSaleList);
                // Clears loading, which also restores the layout.
                HideLoading();
            }
            catch (Exception ex)
            {
                // Logs the failure before clearing the loading state.
                _logError.Error(ex, ex.Message);
                // Clears loading even though the fetch failed.
                HideLoading();
                // Waits 300 ms before the error alert.
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Builds one entry per table from 1 to AmountTable. A table with both a pause sale and a
        /// title entry uses the stored pause sale with the title's group. Any other table gets an
        /// empty placeholder. For example, with AmountTable 3 and a sale only on table 2, tables 1
        /// and 3 become placeholders.
        /// </summary>
        private void MapingRenderPauseSaleList(List<PauseSale> pauseSales)
        {
            int amountTable = SolveNorettings.AmountTable;
            List<PauseSale> pauseSaleListMapping = new List<PauseSale>();
            for (int i = 0; i < amountTable; i++)
            {
                // FindIndex returns -1 when no pause sale has this table number.
                int findIndex = pauseSales.FindIndex(item => item.table_no == i + 1);
                int findTitleIndex = TitleTableList.FindIndex(item => item.table_no == i + 1);
                // A pause sale is used only when a matching title entry also exists.
                if (findIndex > -1 && findTitleIndex > -1)
                {
                    PauseSale pauseSale = pauseSales[findIndex];
                    // The stored pause sale takes the group from its title entry.
                    pauseSale.group = TitleTableList[findTitleIndex].group;
                    pauseSaleListMapping.Add(pauseSale);
                }
                else
                {
                    // Table numbers are 1-based while i is 0-based.
                    int tableNo = i + 1;
                    // Looks up the title entry for this table, if any.
                    PauseSale pauseSale = TitleTableList.Where(it => it.table_no == tableNo).FirstOrDefault();
                    // Without a title entry, the table number itself becomes the title.
                    string title = pauseSale?.name ?? tableNo.ToString();
                    // Falls back to the group at position i, which requires TitleTableList to have
                    // at least i + 1 entries.
                    PauseSaleGroup group = pauseSale?.group ?? TitleTableList[i].group;
                    // Measures the title length for the placeholder.
                    int titleLength = Utility.Instance.GetTitleTableNameLength(title);
                    // Adds an empty placeholder for a table with no stored sale.
                    pauseSaleListMapping.Add(new PauseSale()
                    {
                        table_no = i + 1,
                        name = title,
                        title = title,
                        name_length = titleLength,
                        group = group
                    });
                }
            }

            // The shared flag is only ever set to true here, never cleared.
            if (!Utility.Instance.foundTableHasTimeLimit && FoundTableHasTimeLimit(pauseSaleListMapping))
            {
                Utility.Instance.foundTableHasTimeLimit = true;
            }

            // A new collection and default view are created on every call, so the filter must be
            // attached again each time.
            PauseSaleList = new ObservableCollection<PauseSale>(pauseSaleListMapping);
            // Takes the default view of the new collection.
            PauseSaleListCollectionView = (ListCollectionView) CollectionViewSource.GetDefaultView(PauseSaleList);
            // Attaches the Contains filter to the new view.
            PauseSaleListCollectionView.Filter = Contains;
        }

        /// <summary>
        /// Returns true as soon as any pause sale has a buffet time limit above 0.
        /// </summary>
        private bool FoundTableHasTimeLimit(List<PauseSale> pauseSales)
        {
            foreach (PauseSale pauseSale in pauseSales)
            {
                if (pauseSale.buffetTableTimeLimit > 0)
                {
                    return true;
                }
            }
            // No table has a time limit.
            return false;
        }

        /// <summary>
        /// An empty staff list passes with no check, and access true passes directly. Otherwise a
        /// PIN dialog is shown, and its callback sets the result to true only on OK.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            // Empty staff list: nothing to verify.
            if (selectedStaffList.Count == 0)
            {
                return true;
            }
            // Starts from the existing access flag.
            bool isVerify = access;
            // Only a caller without access is asked for a PIN.
            if (!access)
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("StaffList", selectedStaffList);
                parameters.Add("PermissionKey", key);
                // The callback writes the captured isVerify that is returned below.
                _dialogService.ShowDialogSafe("VerifyPinCodeView", parameters, r =>
                {
                    // Only OK counts as verified.
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            // Returns the access flag or the dialog's result.
            return isVerify;
        }

        /// <summary>
        /// The returned task is not awaited, so the caller continues while the alert is shown.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            // The alert is shown in the restaurant dialog host with no button text.
            Utility.Instance.ShowAlertDialogAsync(title, message, "", RESTAURANT_DIALOG_HOST, null);
        }

        /// <summary>
        /// Appends the staff info to the message and swallows any error, so logging never throws to
        /// the caller.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                // The staff info is appended after a separator.
                string logContent = content + "  |  Staff: " + Utility.Instance.StaffInfo + "\n";
                _log.Information(logContent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a RestaurantView analytics event with the given action name.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            // The action name goes in the EventAction property.
            Analytics.TrackEvent("RestaurantView", new Dictionary<string, string>
            {
                {"EventAction", eventAction}
            });
        }
        
        /// <summary>
        /// Sends the same event with the fixed action "Navigate".
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            // Uses the fixed action name Navigate.
            Analytics.TrackEvent("RestaurantView", new Dictionary<string, string>
            {
                {"EventAction", "Navigate"}
            });
        }

        #endregion
    }
}
