/*
 * OnConfirmAction carries out the pending table action chosen by ActionType, working on
 * SelectedPauseSale (the bill being acted on) and ActionPauseSaleList (the candidate bills and
 * their is_selected flags). It can move a bill to an empty table, merge selected bills into the
 * current one, rewrite every stored bill to save group changes, or publish the bill list for
 * multi-invoice printing. In parent and normal modes a move is done locally: the repository and
 * PauseSaleHelper are updated, then the list is reloaded and re-rendered. In child mode a move is
 * sent to the parent as an MQTT request instead. The private helpers build an MQTT envelope for
 * several bills, save table groups in one transaction, and wrap the print dialog in a Task so
 * invoices print one at a time.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {

        /// <summary>
        /// This is async void, so callers cannot await it. Every branch ends by closing or clearing
        /// the action state, except when it returns early on a validation alert.
        /// </summary>
        public async void OnConfirmAction()
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                string tableNameOld = SelectedPauseSale.name;
                int tableOldIsSplited = SelectedPauseSale.table_no;
                string currentTableNameOld = tableNameOld;
                // This deep copy still carries the old table identity, and it is what the
                // repository receives as the bill being moved.
                var actionMoveSaleSelected = ObjectCopier.Clone(SelectedPauseSale);
                // The destination is the first selected candidate. If nothing is selected, nothing
                // moves, but OnClearLatestTableNo at the end still runs.
                var pauseSaleFrom = ActionPauseSaleList.Where(item => item.is_selected).FirstOrDefault();
                bool isMoved = false;
                if (pauseSaleFrom != null)
                {
                    try
                    {
                        // The destination must be empty, so any amount or customer_amount above
                        // zero blocks the move. The return happens before ShowLoading and also
                        // skips OnClearLatestTableNo.
                        if (pauseSaleFrom.amount > 0 || pauseSaleFrom.customer_amount > 0)
                        {
                            ShowAlertMessage("ไม่สามารถย้ายบิลทั้งหมดไปยังโต๊ะที่มีรายการได้ กรุณาเลือกโต๊ะที่ว่างเปล่า", "ไม่สามารถย้ายบิลทั้งหมดได้");
                            return;
                        }
                        ShowLoading();
                        // The bill keeps its items but takes on the destination table's name,
                        // title, name length and table number.
                        SelectedPauseSale.name = pauseSaleFrom.name;
                        SelectedPauseSale.title = pauseSaleFrom.name;
                        SelectedPauseSale.name_length = pauseSaleFrom.name_length;
                        SelectedPauseSale.table_no = pauseSaleFrom.table_no;

                        if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                        {
                            // Kitchen displays are alerted only when some are configured. The Move
                            // alert is added at most once, and alert_list is re-serialized so the
                            // stored text matches the alert list.
                            if (KitchenDisplayList.Count > 0)
                            {
                                //Alert kitchen move table
                                var alert = SelectedPauseSale.alert.Where(item => item.Equals(ActionKitchenType.Move.Value)).FirstOrDefault();
                                if (alert == null)
                                {
                                    SelectedPauseSale.alert.Add(ActionKitchenType.Move.Value);
                                    SelectedPauseSale.alert_list = Utility.Instance.SerializeObject(SelectedPauseSale.alert);
                                }
                                _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Publish(SelectedPauseSale);
                            }

                            try
                            {
                                // The repository gets the pre-move clone plus the destination's
                                // name, or the destination's table number as text when that name
                                // is null.
                                _repository.MovePauseSaleAsync(actionMoveSaleSelected, pauseSaleFrom.name ?? pauseSaleFrom.table_no.ToString(), isRestaurantMode: true);
                            }
                            catch (Exception) { }

                            // After the local move, the full list is read back so the rendered
                            // tables reflect storage rather than the in-memory edit.
                            await PauseSaleHelper.Instance.Move(SelectedPauseSale);
                            WriteLogFiles(SelectedPauseSale, "move/pauseSale");

                            var list = await PauseSaleHelper.Instance.GetAll();
                            MapingRenderPauseSaleList(list);
                            OnCancelAction(true);

                            // Normal mode skips broadcasting the full list. Parent modes publish
                            // it so other devices see the move.
                            if (!isEnableNormalMode())
                                PublishPauseSaleAll(list);

                            HideLoading();
                        }
                        else
                        {
                            // In child mode the topic is built from the old table number. For
                            // example, moving from table 5 to table 9 publishes
                            // "5/move/all/request" with from [5] and to [9].
                            if (isOBLAREXChildMode() || isPrivateChildMode())
                            {
                                //Create topic move pause sale from child to parent here.
                                InfoResponseMQTTList<PauseSaleMQTT> pauseSaleMQTT = null;
                                string topicPreview = $"{tableOldIsSplited}/move/all/request";
                                pauseSaleMQTT = GetPauseSaleDataForMQTT(topicPreview, SelectedPauseSale, new List<int> { tableOldIsSplited }, new List<int> { pauseSaleFrom.table_no });
                                // The request is stored on the view model before it is published
                                // and the timeout is started.
                                LastTopic = topicPreview;
                                LastDataForMQTT = pauseSaleMQTT;
                                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(pauseSaleMQTT);
                                StartMQttimeout(5);
                                WriteLogFiles(SelectedPauseSale, "move/all/request");
                            }
                        }
                        // This is reached after either mode branch, or when no mode branch ran at
                        // all. isMoved becomes true only if nothing above threw.
                        SendTrackAnlytics("TableMove");
                        isMoved = true;
                    }
                    catch (Exception ex)
                    {
                        // On failure isMoved stays false, so no move ticket is printed. The error
                        // is logged and shown after the loading overlay is hidden.
                        _logError.Error(ex, ex.Message);
                        HideLoading();
                        await Task.Delay(300);
                        ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                    }
                }

                if (isMoved)
                _ea.GetEvent<TableChangeToPrintEvent>().Publish(new TicketMessage()
                {
                    tableName = $"{StringExtenstions.Translate("HasMoveTable")}",
                    note = $"{StringExtenstions.Translate("MoveTableFrom")} {currentTableNameOld} {StringExtenstions.Translate("MoveTableTo")} {SelectedPauseSale.name}",
                    staffName = StaffData.name_on_receipt,
                    remarks = $""
                });
                // This runs whether or not the move succeeded.
                OnClearLatestTableNo();
            }
            else if (ActionType == ActionPauseSaleType.Merge)
            {
                //Merge table
                var pauseSaleFromList = ActionPauseSaleList.Where(item => item.is_selected).ToList();
                var tableNoList = pauseSaleFromList.Select(item => item.table_no).ToList();
                var tableNoListName = pauseSaleFromList.Select(item => item.name).ToList();

                // A selected table that has sub-tables (a non-blank sub_table_list) blocks the
                // whole merge.
                var tablesWithSubTables = pauseSaleFromList.Where(item => !string.IsNullOrWhiteSpace(item.sub_table_list))
                                                           .Select(item => item.name)
                                                           .ToList();
                if (tablesWithSubTables.Count > 0)
                {
                    // The separator itself carries the translated table word. With word T and
                    // tables "1" and "4", the message reads "T 1, T4": the first name's prefix
                    // comes from the message text.
                    var tableNames = string.Join($", {StringExtenstions.Translate("RestaurantTable")}", tablesWithSubTables);
                    ShowAlertMessage(
                        $"{StringExtenstions.Translate("TablesCannotBeMerged")}: {StringExtenstions.Translate("RestaurantTable")} {tableNames}",
                        StringExtenstions.Translate("CannotMergeTablesWithSubTables")
                    );
                    return;
                }

                if (pauseSaleFromList.Count > 0)
                {
                    var tableNamesDisplay = string.Join(", ", tableNoListName);
                    // The merge runs only in the confirm callback, and only when the user accepts.
                    // The bills are identified by table number, while their names are used only
                    // for display.
                    await Utility.Instance.ShowConfirmDialogAsync("", string.Format(StringExtenstions.Translate("DialogConfirmRestaurantMergeBill"), tableNamesDisplay, SelectedPauseSale.name), StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), RESTAURANT_DIALOG_HOST, async (e) =>
                    {
                        if (!e) return;
                        await PauseSaleHelper.InstanceOBLAREX.MergePauseSaleBill(SelectedPauseSale, tableNoList, StaffData.token, $"{StaffData._id}_{StaffData.username}");
                        SendTrackAnlytics("TableMerge");
                        _ea.GetEvent<MergePauseSaleSentEvent>().Publish(SelectedPauseSale);
                    });
                }
                else
                {
                    // With no table selected, the action is simply cleared.
                    OnClearLatestTableNo();
                }
            }
            else if (ActionType == ActionPauseSaleType.ManageGroup)
            {
                if (SelectedPauseSaleGroup != null)
                {
                    // The transaction is obtained before the try block so the catch can roll it
                    // back.
                    IDbTransaction transaction = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();

                    try
                    {
                        ShowLoading();

                        //Delete all pause sale.
                        await PauseSaleHelper.InstanceOBLAREX.DeleteAll(trans: transaction);
                        await PauseSaleHelper.InstanceOBLAREX.AddList(ActionPauseSaleList.ToList(), trans: transaction);

                        TitleTableList.Clear();
                        TitleTableList.AddRange(ActionPauseSaleList.ToList());

                        // The view is re-rendered and the action closed before Commit. A failed
                        // commit still rolls back and shows an alert.
                        MapingRenderPauseSaleList(PauseSaleList.ToList());
                        OnCancelAction(true);

                        transaction.Commit();
                        _ea.GetEvent<ManagePauseSaleGroupSettingsSentEvent>().Publish();
                        HideLoading();
                        SendTrackAnlytics("AdjustPauseSaleGroup");
                    }
                    catch (Exception e)
                    {
                        transaction.TryRollback(_log);
                        _logError.Error(e, e.Message);
                        HideLoading();
                        await Task.Delay(300);
                        ShowAlertMessage(e.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                    }
                }
            }
            else if (ActionType == ActionPauseSaleType.PrintInvoiceMultiple)
            {
                try
                {
                    //Set max count for print multiple invoice
                    PrintInvoiceMultipleMaxCount = this.ActionPauseSaleList.Count;
                    PrintInvoiceMultipleSuccessCount = 0;
                    _ea.GetEvent<PrintInvoiceMultipleSentEvent>().Publish(this.ActionPauseSaleList);
                    OnCancelAction(true);
                }
                catch (Exception e)
                {
                    _logError.Error(e, e.Message);
                    // If publishing fails, the expected total is reset to zero.
                    PrintInvoiceMultipleMaxCount = 0;
                    await Task.Delay(300);
                    ShowAlertMessage(e.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                }
            }
        }

        /// <summary>
        /// The envelope of GetPauseSaleDataForMQTT for several bills at once (a merge request: the
        /// bill merged into is the last one of the list).
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> GetPauseSaleListDataForMQTT(string topic, List<PauseSale> pauseSales)
        {
            // The envelope always reports success = 1 with empty from and to lists, and each bill
            // is converted to its lite MQTT form.
            return new InfoResponseMQTTList<PauseSaleMQTT>()
            {
                topic = topic,
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                ticket_id = Utility.Instance.GetTicketID(),
                transaction_id = Utility.Instance.GetTransactionID(),
                data = pauseSales.Select(pauseSale => (PauseSaleMQTT)Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSale, StaffData)).ToList(),
                from = new List<int>(),
                to = new List<int>(),
                dbname = SolveNorettings.DBName
            };
        }

        /// <summary>
        /// Saves the group of every table in the action list: all rows are replaced in one
        /// transaction. The list is taken before the first await, because the caller leaves the
        /// action (and clears the list) as soon as this returns.
        /// </summary>
        private async void ApplyTableGroup()
        {
            var pauseSales = ActionPauseSaleList.ToList();
            // Unlike the ManageGroup branch, this commits before touching the in-memory lists. A
            // failure therefore leaves the view unchanged.
            IDbTransaction transaction = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
            try
            {
                await PauseSaleHelper.InstanceOBLAREX.DeleteAll(trans: transaction);
                await PauseSaleHelper.InstanceOBLAREX.AddList(pauseSales, trans: transaction);
                transaction.Commit();

                TitleTableList.Clear();
                TitleTableList.AddRange(pauseSales);
                MapingRenderPauseSaleList(PauseSaleList.ToList());
                _ea.GetEvent<ManagePauseSaleGroupSettingsSentEvent>().Publish();
                SendTrackAnlytics("AdjustPauseSaleGroup");
            }
            catch (Exception e)
            {
                // A failure is only rolled back and logged, with no alert and no view refresh.
                transaction.TryRollback(_log);
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Prints one bill's invoice (print and close) and completes when the print dialog has
        /// closed, so several bills print one after another.
        /// </summary>
        private Task MultiplePrintInvoice(PauseSale pauseSale)
        {
            // The task completes with true only when the dialog returns OK. TrySetResult keeps a
            // repeated callback from throwing.
            var closed = new TaskCompletionSource<bool>();
            var parameters = new DialogParameters
            {
                { "Title", "RestaurantTitlePay".Translate() },
                { "PauseSale", ObjectCopier.Clone(pauseSale) },
                { "PrintPauseSaleType", PrintPauseSaleType.Cashier },
                { "isPrintAndClose", true },
                { "RawSummaryReceipt", RawSummaryReceipt }
            };
            _dialogService.ShowDialogSafe("PrintPauseSaleView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // The print is logged only when the dialog confirms with OK.
                    WriteLogFiles(pauseSale, "print/invoice");
                }
                closed.TrySetResult(r.Result == ButtonResult.OK);
            });
            return closed.Task;
        }
    }
}
