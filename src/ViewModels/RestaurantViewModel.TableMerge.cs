/*
 * Handles two dialog results of the restaurant view model: closing the pause-sale group dialog,
 * which updates or deletes a group, and confirming a table merge, which folds the orders of
 * several source pause sales into the selected one. Both handlers work on shared state:
 * PauseSaleGroups, ActionPauseSaleList and SelectedPauseSale. Group deletion rewrites the stored
 * pause sales inside one transaction. A merge either writes locally and notifies kitchen displays
 * and the printer, or, in child modes, sends an MQTT request and starts a timeout.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Nothing happens unless the dialog closed with OK. The "action" parameter picks update or
        /// delete, and any other value is ignored.
        /// </summary>
        private async void OnPauseSaleGroupDialogClosed(PauseSaleGroup group, IDialogResult r)
        {
            if (r.Result != ButtonResult.OK)
                return;
            string action = r.Parameters.GetValue<string>("action");
            if (action.Equals("update"))
            {
                PauseSaleGroup newPauseSaleGroup = r.Parameters.GetValue<PauseSaleGroup>("PauseSaleGroup");
                // The group is located by the _id of the returned group, so a group no longer in
                // the list leaves everything unchanged.
                int index = PauseSaleGroups.ToList().FindIndex(item => item._id.Equals(newPauseSaleGroup._id));
                if (index > -1)
                {
                    // Pause sales that point at the old group object are repointed to the new one
                    // before the list slot is replaced, so both stay in step.
                    Weakly.EnumerableHelper.ForEach(ActionPauseSaleList, (Action<PauseSale>)((PauseSale pauseSale) =>
                    {
                        if (pauseSale.group != null && pauseSale.group._id.Equals(newPauseSaleGroup._id))
                            pauseSale.group = newPauseSaleGroup;
                    }));
                    PauseSaleGroups[index] = newPauseSaleGroup;
                    OnSelectedPauseSaleGroup(PauseSaleGroups[index], false);
                }
            }
            else if (action.Equals("delete"))
            {
                // The transaction is committed even when the group is not found, in which case
                // nothing was written.
                IDbTransaction transaction = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
                try
                {
                    // The delete branch matches on the group passed to the handler, not on a
                    // dialog parameter.
                    int index = PauseSaleGroups.ToList().FindIndex(item => item._id.Equals(group._id));
                    if (index > -1)
                    {
                        Weakly.EnumerableHelper.ForEach(ActionPauseSaleList, (Action<PauseSale>)((PauseSale item) =>
                        {
                            // Clearing both is_selected and group detaches every table from the
                            // deleted group.
                            if (item.group != null && item.group._id.Equals(PauseSaleGroups[index]._id))
                            {
                                item.is_selected = false;
                                item.group = null;
                            }
                        }));
                        TitleTableList.Clear();
                        TitleTableList.AddRange(ActionPauseSaleList.ToList());
                        // The store is rebuilt inside one transaction: all rows are deleted, the
                        // detached in-memory list is re-added, and the group row is deleted last.
                        await PauseSaleHelper.InstanceOBLAREX.DeleteAll(transaction);
                        await PauseSaleHelper.InstanceOBLAREX.AddList(ActionPauseSaleList.ToList(), transaction);
                        await PauseSaleHelper.InstanceOBLAREX.DeletePauseSaleGroupByID(PauseSaleGroups[index]._id, transaction);
                        // The group is removed from the in-memory list only after all three writes
                        // succeed.
                        PauseSaleGroups.RemoveAt(index);
                        SelectedPauseSaleGroup = null;
                        // Reassigning Filter makes the collection view re-evaluate its items with
                        // Contains.
                        ActionPauseSaleListCollectionView.Filter = new Predicate<object>(this.Contains);
                        _ea.GetEvent<ManagePauseSaleGroupSettingsSentEvent>().Publish();
                        HandleAddCreateGroupButton();
                    }
                    transaction.Commit();
                }
                catch (Exception)
                {
                    // On failure the transaction is rolled back and the exception is not shown to
                    // the user.
                    DbTransactionExtensions.TryRollback(transaction, _log);
                }
            }
        }

        /// <summary>
        /// When result is false the merge was cancelled and nothing runs, not even
        /// OnClearLatestTableNo. Otherwise every source pause sale is merged into
        /// SelectedPauseSale.
        /// </summary>
        private async void OnMergeTableConfirmed(List<PauseSale> pauseSaleFromList, List<int> tableNoList, string tableNameDisplay, bool result)
        {
            if (!result)
                return;
            IDbTransaction dbTransaction = PauseSaleHelper.Instance.GetDBTransaction();
            try
            {
                ShowLoading();
                // The target order is deserialized once, and each source's products are merged
                // into this same list.
                List<Product> currentOrderList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                pauseSaleFromList.ForEach((Action<PauseSale>)(pauseSaleFrom =>
                {
                    // Guest counts add up. For example, a target with 2 guests merged with sources
                    // of 3 and 1 ends with 6.
                    SelectedPauseSale.customer_amount += pauseSaleFrom.customer_amount;
                    List<Product> arrAddFrom = Utility.Instance.DeserializeObjectList<Product>(pauseSaleFrom.product_list);
                    arrAddFrom.ForEach((Action<Product>)(productFrom =>
                    {
                        // For a matching product the quantities are summed in decimal and stored
                        // back as a double, e.g. 1.5 + 2 gives 3.5. The return only ends this
                        // product's lambda, which skips the SKU sync when attribute_status is
                        // false.
                        int index = Utility.Instance.FindIndexOrder(productFrom, currentOrderList);
                        if (index > -1)
                        {
                            decimal mergedStock = currentOrderList[index].stock.Addition(productFrom.stock);
                            currentOrderList[index].stock = mergedStock.ToDouble();
                            if (!currentOrderList[index].attribute_status)
                                return;
                            // For attribute products the first SKU's stock mirrors the new total.
                            if (currentOrderList[index].sku_list?.Count > 0)
                                currentOrderList[index].sku_list[0].stock = currentOrderList[index].stock;
                        }
                        else
                            currentOrderList.Add(productFrom);
                    }));
                }));
                // alert_list is the serialized form of the merged record's alert list.
                PauseSale mergedPauseSale = GetNewPauseSale(SelectedPauseSale, currentOrderList, false, false);
                mergedPauseSale.alert_list = Utility.Instance.SerializeObject<string>((IEnumerable<string>)mergedPauseSale.alert);
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    // Sources are deleted before the target is updated by table number, and both
                    // writes share the transaction.
                    await PauseSaleHelper.Instance.DeleteList(pauseSaleFromList, dbTransaction);
                    await PauseSaleHelper.Instance.UpdateByTableNo(mergedPauseSale, dbTransaction);
                    WriteLogFiles(mergedPauseSale, "merge/pauseSale");
                    if (KitchenDisplayList.Count > 0)
                    {
                        // The kitchen message carries SelectedPauseSale with its alerts replaced
                        // by the merge marker, the source table numbers in "from" and the target
                        // table in "to".
                        SelectedPauseSale.alert.Clear();
                        SelectedPauseSale.alert.Add(ActionKitchenType.Merge.Value);
                        string ticketId = Utility.Instance.GetTicketID();
                        InfoResponseMQTTList<PauseSale> infoResponseMqttList = new InfoResponseMQTTList<PauseSale>()
                        {
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            ticket_id = ticketId,
                            data = new List<PauseSale>()
                            {
                                SelectedPauseSale
                            },
                            from = tableNoList,
                            to = new List<int>()
                            {
                                SelectedPauseSale.table_no
                            },
                            dbname = SolveNorettings.DBName
                        };
                        _ea.GetEvent<ActionKitchenPauseSaleMergeSentEvent>().Publish(infoResponseMqttList);
                    }
                    // The full list is reloaded from the store to refresh the UI and counts.
                    List<PauseSale> source = await PauseSaleHelper.Instance.GetAll();
                    List<PauseSale> pauseSaleList = source;
                    MapingRenderPauseSaleList(pauseSaleList);
                    UpdatePauseSaleCount();
                    OnCancelAction(true);
                    // Outside normal mode the refreshed list is also published to other devices.
                    if (!isEnableNormalMode())
                        PublishPauseSaleAll(pauseSaleList);
                    HideLoading();
                    // The printed note reads "<source tables> -> <merged name>".
                    _ea.GetEvent<TableChangeToPrintEvent>().Publish(new TicketMessage()
                    {
                        tableName = "HasMergeTable".Translate(),
                        note = tableNameDisplay + " -> " + mergedPauseSale.name,
                        staffName = StaffData.name_on_receipt,
                        remarks = ""
                    });
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    // Child modes write nothing to the database. They send the merged record to
                    // the parent on the topic "<table_no>/merge/all/request".
                    InfoResponseMQTTList<PauseSaleMQTT> pauseSaleDataMqtt = GetPauseSaleDataForMQTT(string.Format("{0}/merge/all/request", (object)SelectedPauseSale.table_no), mergedPauseSale, tableNoList, new List<int>()
                    {
                        SelectedPauseSale.table_no
                    });
                    // The topic and payload of this request are kept in LastTopic and
                    // LastDataForMQTT.
                    LastTopic = string.Format("{0}/merge/all/request", (object)SelectedPauseSale.table_no);
                    LastDataForMQTT = pauseSaleDataMqtt;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(pauseSaleDataMqtt);
                    StartMQttimeout(5);
                    WriteLogFiles(mergedPauseSale, "merge/all/request");
                }
                // In child modes, and when no mode matches, this commit has no writes behind it.
                dbTransaction.Commit();
                RestaurantViewModel.SendTrackAnlytics("TableMerge");
            }
            catch (Exception exception)
            {
                // On failure the transaction is rolled back, the error is logged and the loading
                // indicator is hidden. The alert appears 300 ms later.
                DbTransactionExtensions.TryRollback(dbTransaction, _log);
                _logError.Error(exception, exception.Message);
                HideLoading();
                await Task.Delay(300);
                ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            // This runs after both success and a caught failure.
            OnClearLatestTableNo();
        }
    }
}
