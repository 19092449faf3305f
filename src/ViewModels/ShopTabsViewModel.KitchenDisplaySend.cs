/*
 * Runs the shop screen's periodic work. A RAM check feeds a warning text and a restart dialog, and
 * a clock tick updates the receipt, QR and buffet end times. Three queue timers drain
 * MoveFileCCTVList, PrintQRCodeEMenus and KitchenPauseSales, one head entry per step. The QR and
 * kitchen queues share a handshake through a status object on Utility.Instance: a tick that finds
 * it null claims the head entry and starts work, and a later tick that finds it no longer active
 * removes the entry and resets the status to null. Kitchen entries change the in-memory
 * KitchenDisplayList rows and their alerts, write the change to SQLite inside one transaction per
 * handler, and then publish the affected displays through the event aggregator. Each queue timer
 * turns itself off once its list is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Serilog;
using Serilog.Core;
using System.Data;
using Newtonsoft.Json;
using Microsoft.VisualBasic.Devices;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Refreshes the RAM figures, then shows them in a confirm dialog whose confirm button
        /// relaunches the application.
        /// </summary>
        private async System.Threading.Tasks.Task OnMemoryWarningClicked()
        {
            // รีเฟรชข้อมูล RAM ก่อน แล้วค่อยแสดง Dialog เพื่อให้ค่าเป็นปัจจุบัน
            CheckResouceRAM_Tick(null, null);
            // CheckResouceRAM_Tick returns as soon as it has queued its Task.Run work, so this
            // fixed wait is all that lets the new figures land before they are read. If the task
            // takes longer, the dialog shows the previous values.
            await System.Threading.Tasks.Task.Delay(500); // รอให้ Task อัปเดตค่าเสร็จก่อน

            // MemoryUsed and MemoryTotal are both in megabytes. For example, 1500 used of 16384
            // total gives 9.16, shown as "9" by F0. A zero total gives 0 instead of dividing by
            // zero.
            double usagePercent = MemoryTotal > 0 ? (MemoryUsed / MemoryTotal) * 100 : 0;
            string dialogText = $"{StringExtenstions.Translate("OblarexRamUsage")} {FormatMemorySize(MemoryUsed)} ({usagePercent:F0}%)\n" +
                                $"{StringExtenstions.Translate("RamAvailable")} {FormatMemorySize(MemoryAvailable)}\n" +
                                $"{StringExtenstions.Translate("RamTotal")} {FormatMemorySize(MemoryTotal)}";
            // 999 MB is the same threshold CheckResouceRAM_Tick uses for IsMemoryWarning, so the
            // restart hint matches the warning flag from the last refresh.
            if (MemoryUsed > 999)
            {
                dialogText += "\n\n" + StringExtenstions.Translate("RecommendRestart");
            }

            // The callback receives true when the Restart button is chosen; any other result
            // leaves the application running.
            Utility.Instance.ShowConfirmDialog(
                StringExtenstions.Translate("ResourceUsageAlert"),
                dialogText,
                StringExtenstions.Translate("Restart"),
                StringExtenstions.Translate("Cancel"),
                "ShopDialogHost",
                (result) =>
                {
                    if (result)
                    {
                        // Starts a new process from the entry assembly's file path, then shuts
                        // this instance down.
                        Process.Start(Assembly.GetEntryAssembly().Location);
                        System.Windows.Application.Current.Shutdown();
                    }
                });
        }

        /// <summary>
        /// Used both as a timer handler and directly, with null arguments, from
        /// OnMemoryWarningClicked; the arguments are ignored. All measuring runs on a thread-pool
        /// task, so the caller returns before any property changes, and any exception inside is
        /// swallowed.
        /// </summary>
        private void CheckResouceRAM_Tick(object sender, EventArgs e)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    long totalMemory;
                    using (Process currentProcess = Process.GetCurrentProcess())
                    {
                        // Private bytes of this process, as a byte count.
                        totalMemory = currentProcess.PrivateMemorySize64;
                    }
                    // Two divisions by 1024 turn bytes into megabytes: 1,572,864,000 bytes becomes
                    // 1500 MB.
                    MemoryUsed = totalMemory / 1024.0 / 1024.0;

                    // ComputerInfo reports both values in bytes, so the same two divisions below
                    // give megabytes; 17,179,869,184 bytes of physical memory becomes 16384 MB.
                    ulong physicalMemoryInKB = _computerInfo.TotalPhysicalMemory;
                    ulong availableMemoryInKB = _computerInfo.AvailablePhysicalMemory;
                    MemoryTotal = physicalMemoryInKB / 1024.0 / 1024.0;
                    MemoryAvailable = availableMemoryInKB / 1024.0 / 1024.0;

                    double memoryUsagePercent = MemoryTotal > 0 ? (MemoryUsed / MemoryTotal) * 100 : 0;
                    // Anything above 999 MB of private memory raises the warning, however much
                    // physical memory the machine has; the percentage only appears in the text.
                    IsMemoryWarning = MemoryUsed > 999;
                    MemoryWarningText = $"RAM: {FormatMemorySize(MemoryUsed)} / {FormatMemorySize(MemoryTotal)} ({memoryUsagePercent:F0}%)";

                    // Logs the three figures, each rounded up to whole megabytes, as one JSON
                    // object on every run.
                    _log.Information($"{JsonConvert.SerializeObject(new
                    {
                        Used = $"{Math.Ceiling(MemoryUsed)} MB",
                        Available = $"{Math.Ceiling(MemoryAvailable)} MB",
                        Total = $"{Math.Ceiling(MemoryTotal)} MB"
                    })}\n");
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Sets the displayed receipt and QR timestamps to the current time and, when a buffet
        /// limit is set, the buffet end time.
        /// </summary>
        private void ReceiptDateTime_Tick(object sender, EventArgs e)
        {
            // Formatting with en-US keeps the Gregorian calendar year and the "/" and ":"
            // separators, whatever culture the machine runs under.
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            ReceiptDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", culture);
            QRCodeDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", culture);
            // With a limit of zero or less, BuffetEndServiceDateTime keeps whatever value it had
            // before.
            if (SolveNorettings.DefaultBuffetTimeLimit > 0)
            {
                DateTime enterSaleDateTime = DateTime.Now;
                // The end time is counted from the current tick, not from a stored start time; a
                // 90 minute limit read at 12:00:00 gives 13:30:00.
                enterSaleDateTime = enterSaleDateTime.AddMinutes(SolveNorettings.DefaultBuffetTimeLimit);
                BuffetEndServiceDateTime = enterSaleDateTime.ToString("dd/MM/yyyy HH:mm:ss", culture);
            }
        }

        private void DispatcherTimerPrintQRCodeEMenu()
        {
            // Ticks every 300 ms at Background priority on the dispatcher of the calling thread.
            // PrintQRCodeEMenu_Tick therefore runs on that thread and touches PrintQRCodeEMenus
            // there.
            this.timerPrintQRCodeEMenu = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 300), DispatcherPriority.Background, new EventHandler(PrintQRCodeEMenu_Tick), Dispatcher.CurrentDispatcher);
        }

        private void DispatcherTimerMoveFileCCTV()
        {
            // The interval is 15 seconds. Like the other queue timers, it starts on
            // creation.
            this.timerMoveFileCCTV = new DispatcherTimer(new TimeSpan(0, 0, 0, 15, 0), DispatcherPriority.Background, new EventHandler(MoveFileCCTV_Tick), Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// Tries one queued move per tick, always the head of MoveFileCCTVList, so later entries
        /// wait until the head is moved or dropped.
        /// </summary>
        private void MoveFileCCTV_Tick(object sender, EventArgs e)
        {
            var moveFileCCTV = MoveFileCCTVList.FirstOrDefault();

            if (moveFileCCTV != null)
            {
                try
                {
                    // value holds the entry's failure count as a decimal string. Starting from
                    // "0", failures raise it to "8" over eight ticks, and the ninth tick drops the
                    // entry here, about two minutes after the first try at the 15-second interval.
                    if (int.Parse(moveFileCCTV.value) > 7)
                    {
                        MoveFileCCTVList.Remove(moveFileCCTV);
                        return;
                    }

                    // name carries the source path and the destination path joined by a comma, so
                    // a path that itself contains a comma is split in the wrong place.
                    var path = moveFileCCTV.name.Split(',');

                    if (path.Length > 0)
                    {
                        // When the source file is missing, the entry stays at the head and its
                        // count is raised.
                        if (System.IO.File.Exists(path[0]))
                        {
                            _logError.Information(path[0] + " === " + path[1]);
                            // File.Move throws if the destination already exists or the source
                            // cannot be moved. The catch then counts that as a failed attempt, the
                            // same as a missing source.
                            System.IO.File.Move(path[0], path[1]);
                            MoveFileCCTVList.Remove(moveFileCCTV);
                        }
                        else
                        {
                            moveFileCCTV.value = $"{int.Parse(moveFileCCTV.value) + 1}";
                        }
                    }

                }
                catch (Exception err)
                {
                    // Any failure, including a name with no second path, raises the count. A bad
                    // entry is therefore dropped by the over-7 check instead of holding the head
                    // of the queue for good.
                    moveFileCCTV.value = $"{int.Parse(moveFileCCTV.value) + 1}";
                }
            }

            // Checked after every tick, including the one that just removed the last entry, so the
            // timer stops as soon as the queue drains; code that adds an entry has to enable it
            // again.
            if (MoveFileCCTVList.Count == 0)
            {
                timerMoveFileCCTV.IsEnabled = false;
            }
        }

        /// <summary>
        /// Works through PrintQRCodeEMenus one head entry at a time, using
        /// Utility.Instance.StatusPrinterQRCodeEMenu as a shared claim.
        /// </summary>
        private void PrintQRCodeEMenu_Tick(object sender, EventArgs e)
        {
            var printQRCodeEMenu = PrintQRCodeEMenus.FirstOrDefault();

            if (printQRCodeEMenu != null)
            {
                // A null status means no print is in progress, so this tick claims the head entry
                // and starts printing it.
                if (Utility.Instance.StatusPrinterQRCodeEMenu == null)
                {
                    Utility.Instance.StatusPrinterQRCodeEMenu = new StatusPrinterQRCodeEMenu()
                    {
                        active = true,
                        qrCodeEMenu = printQRCodeEMenu
                    };
                    // Not awaited, so the tick returns at once. While the status stays active,
                    // later ticks fall through both branches and do nothing.
                    OnPrintImageQRCodeAsync(printQRCodeEMenu);
                }
                else if (!Utility.Instance.StatusPrinterQRCodeEMenu.active)
                {
                    // Once active is false, the head entry is finished: it is removed and the
                    // status is reset to null, so the next tick claims the following entry. Each
                    // entry therefore takes at least two ticks, 600 ms.
                    PrintQRCodeEMenus.Remove(printQRCodeEMenu);
                    Utility.Instance.StatusPrinterQRCodeEMenu = null;
                }
            }

            if (PrintQRCodeEMenus.Count == 0)
            {
                timerPrintQRCodeEMenu.IsEnabled = false;
            }
        }

        private void DispatcherTimerKitchenPauseSale()
        {
            // Same 300 ms Background timer pattern as the QR print queue, driving
            // KitchenPauseSale_Tick.
            this.timerKitchenPauseSale = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 300), DispatcherPriority.Background, new EventHandler(KitchenPauseSale_Tick), Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// Applies one queued kitchen change per claim, using Utility.Instance.StatusKitchenDisplay
        /// as the claim. Because this is async void and awaits database calls, further ticks arrive
        /// while the work is running. They see the status non-null and still active, so they leave
        /// the entry alone until the work sets active to false.
        /// </summary>
        private async void KitchenPauseSale_Tick(object sender, EventArgs e)
        {
            var kitchenPauseSale = KitchenPauseSales.FirstOrDefault();
            try
            {
                if (kitchenPauseSale != null)
                {
                    if (Utility.Instance.StatusKitchenDisplay == null)
                    {
                        Utility.Instance.StatusKitchenDisplay = new StatusKitchenPauseSale()
                        {
                            active = true,
                            kitchenPauseSale = kitchenPauseSale
                        };

                        // The None action rebuilds the table's kitchen rows from the full order
                        // list with reset: true, then releases the claim straight away.
                        if (kitchenPauseSale.action.Equals(ActionKitchenType.None.Value))
                        {
                            HandleKitchenDisplayOrderTables(kitchenPauseSale.currentPauseSale, kitchenPauseSale.orders, reset: true, queue: kitchenPauseSale.queue);
                            if (Utility.Instance.StatusKitchenDisplay != null)
                            {
                                Utility.Instance.StatusKitchenDisplay.active = false;
                            }
                        }
                        else
                        {
                            switch (kitchenPauseSale.action)
                            {
                                case "move_order":
                                case "delete":
                                case "update":
                                    // Items with is_text_decoration set are passed as
                                    // cancellations to HandleKitchenDisplayCancelItems; the others
                                    // go through HandleKitchenDisplayOrderTables.
                                    var orders = kitchenPauseSale.orders.FindAll(order => !order.is_text_decoration).ToList();
                                    var cancels = kitchenPauseSale.orders.FindAll(order => order.is_text_decoration).ToList();
                                    if (cancels.Count > 0)
                                    {
                                        HandleKitchenDisplayCancelItems(kitchenPauseSale, cancels);
                                    }
                                    if (orders.Count > 0)
                                    {
                                        HandleKitchenDisplayOrderTables(kitchenPauseSale.currentPauseSale, orders, queue: kitchenPauseSale.queue);
                                    }

                                    // For a move of orders, the destination pause sale's
                                    // product_list is deserialized and added to that table. The
                                    // call passes isAppendParentQueue, the source table_no as
                                    // parentTableNo, and the same queue value as the entry.
                                    if (kitchenPauseSale.action.Equals(ActionKitchenType.MoveOrder.Value))
                                    {
                                        var moveOrders = Utility.Instance.DeserializeObjectList<Product>(kitchenPauseSale.newPauseSale.product_list);
                                        HandleKitchenDisplayOrderTables(kitchenPauseSale.newPauseSale, moveOrders, isAppendParentQueue: true, parentTableNo: kitchenPauseSale.currentPauseSale.table_no, queue: kitchenPauseSale.queue);
                                    }

                                    // Update Data
                                    var trans = SQLiteHelper.Instance.GetDBTransaction();
                                    try
                                    {
                                        // Every display's rows are replaced wholesale: delete by
                                        // ShowId, then insert the in-memory
                                        // KitchenDisplayOrderTables, all in one transaction, so a
                                        // failure on any display rolls back all of them.
                                        for (int i = 0; i < KitchenDisplayList.Count; i++)
                                        {
                                            KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                                            await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByKitchenId(kitchenDisplay.ShowId, trans);
                                            await SQLiteHelper.Instance.AddKitchenDisplayOrderTableList(kitchenDisplay.KitchenDisplayOrderTables, trans);
                                        }
                                        trans.Commit();
                                    }
                                    catch (Exception err)
                                    {
                                        // The error is only logged. Execution continues to the
                                        // send below, with the in-memory lists as changed above.
                                        trans.TryRollback(_logError);
                                        _logError.Error(err, err.Message);
                                    }

                                    SendKitchenDisplayAll(kitchenPauseSale);

                                    // Releasing the claim here lets the next tick remove this
                                    // entry.
                                    if (Utility.Instance.StatusKitchenDisplay != null)
                                    {
                                        Utility.Instance.StatusKitchenDisplay.active = false;
                                    }
                                    break;
                                case "cancel":
                                    HandleKitchenDisplayActionCancel(kitchenPauseSale);
                                    SendKitchenDisplayAll(kitchenPauseSale);

                                    if (Utility.Instance.StatusKitchenDisplay != null)
                                    {
                                        Utility.Instance.StatusKitchenDisplay.active = false;
                                    }
                                    break;
                                case "priority":
                                case "wait_payment":
                                case "issue":
                                    // The priority, wait_payment and issue toggles are awaited, so
                                    // their alert changes and database writes finish before the
                                    // send.
                                    await HandleKitchenDisplayActionType(kitchenPauseSale);
                                    SendKitchenDisplayAll(kitchenPauseSale);

                                    if (Utility.Instance.StatusKitchenDisplay != null)
                                    {
                                        Utility.Instance.StatusKitchenDisplay.active = false;
                                    }
                                    break;
                                case "move":
                                    HandleKitchenDisplayMoveTable(kitchenPauseSale);
                                    SendKitchenDisplayAll(kitchenPauseSale);

                                    if (Utility.Instance.StatusKitchenDisplay != null)
                                    {
                                        Utility.Instance.StatusKitchenDisplay.active = false;
                                    }
                                    break;
                                case "merge":
                                    HandleKitchenDisplayMergeTable(kitchenPauseSale);
                                    SendKitchenDisplayAll(kitchenPauseSale);

                                    if (Utility.Instance.StatusKitchenDisplay != null)
                                    {
                                        Utility.Instance.StatusKitchenDisplay.active = false;
                                    }
                                    break;
                            }

                            // Reached for every action, including one that no case matches, so an
                            // unrecognised action still releases the claim and leaves the queue on
                            // the next tick.
                            if (Utility.Instance.StatusKitchenDisplay != null)
                            {
                                Utility.Instance.StatusKitchenDisplay.active = false;
                            }
                        }
                    }
                    else if (!Utility.Instance.StatusKitchenDisplay.active)
                    {
                        // Second phase of the claim: the finished entry is dropped and the status
                        // is nulled for the next entry.
                        KitchenPauseSales.Remove(kitchenPauseSale);
                        Utility.Instance.StatusKitchenDisplay = null;
                    }
                }

                if (KitchenPauseSales.Count == 0)
                {
                    timerKitchenPauseSale.IsEnabled = false;
                }
            }
            catch (Exception err)
            {
                // On any error the entry must not block the queue. With a claim in place it is
                // only marked inactive, so the next tick removes it; without one, the entry is
                // removed here. The timer is not disabled on this path, so it keeps ticking to
                // finish the removal.
                if (Utility.Instance.StatusKitchenDisplay != null)
                {
                    Utility.Instance.StatusKitchenDisplay.active = false;
                }
                else
                {
                    if (kitchenPauseSale != null)
                    {
                        KitchenPauseSales.Remove(kitchenPauseSale);
                        Utility.Instance.StatusKitchenDisplay = null;
                    }
                }
            }
        }

        /// <summary>
        /// Publishes, through MQTTKitchenDisplayOrderTableAllSentEvent, the list of displays that
        /// carry this change.
        /// </summary>
        private void SendKitchenDisplayAll(KitchenPauseSale kitchenPauseSale)
        {
            var pauseSale = kitchenPauseSale.currentPauseSale;
            var tmpKitchenDisplayList = new List<KitchenDisplayData>();
            // A delete targets one display by showId. Its category ids, joined in order with " ,",
            // form the key into KitchenDisplayGroupDict, and every display whose ShowId is in that
            // group is sent. Category ids "a" and "b" give the key "a ,b".
            if (kitchenPauseSale.action.Equals(ActionKitchenType.Delete.Value))
            {
                var kitchenDisplayData = KitchenDisplayList.Where(kitchenDiplay => kitchenDiplay.ShowId.Equals(kitchenPauseSale.showId)).FirstOrDefault();
                // kitchenDisplayData is null when no display has that showId, and this line then
                // throws; KitchenPauseSale_Tick's catch releases the entry without a send.
                var categoryIds = kitchenDisplayData.SpecificPrintingCatelgoies.Select(item => item._id).ToList();

                var key = string.Join(" ,", categoryIds);
                var kitchenDisplayIds = KitchenDisplayGroupDict[key];

                tmpKitchenDisplayList = KitchenDisplayList.Where(item => kitchenDisplayIds.Any(id => id.Equals(item.ShowId))).ToList();
            }
            else
            {
                // Every other action sends each display holding at least one row for this pause
                // sale's _id. A display is sent once per display id, even if it holds several such
                // rows.
                KitchenDisplayList.ForEach(kitchenDiplay =>
                {
                    kitchenDiplay.KitchenDisplayOrderTables.ForEach(orderTable =>
                    {
                        if (orderTable.table_id.Equals(pauseSale._id))
                        {
                            var found = tmpKitchenDisplayList.Find(display => display.id.Equals(kitchenDiplay.id));
                            if (found == null)
                            {
                                tmpKitchenDisplayList.Add(kitchenDiplay);
                            }
                        }
                    });
                });
            }

            _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(tmpKitchenDisplayList);
        }

        /// <summary>
        /// Deletes by the kitchen pause sale's own _id.
        /// </summary>
        private void HandleKitchenDisplayDeleteOrderTable(KitchenPauseSale kitchenPauseSale)
        {
            HandleKitchenDisplayDeleteOrderTableById(kitchenPauseSale._id);
        }

        /// <summary>
        /// Removes the row with the given id from every display that has it, in memory and in
        /// SQLite under one transaction. Being async void, it cannot be awaited by callers;
        /// failures are rolled back, logged and shown in a dialog.
        /// </summary>
        private async void HandleKitchenDisplayDeleteOrderTableById(string id)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < KitchenDisplayList.Count; i++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                    // FindIndex stops at the first match, so at most one row per display is
                    // removed.
                    var index = kitchenDisplay.KitchenDisplayOrderTables.FindIndex(orderTable => orderTable.id.Equals(id));
                    if (index > -1)
                    {
                        var item = kitchenDisplay.KitchenDisplayOrderTables[index];
                        // The database delete is keyed by both the row id and the row's kitchenId.
                        await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByIds(new List<OrderLinesQuery>()
                                    {
                                        new OrderLinesQuery()
                                        {
                                            orderTableId = item.id,
                                            kitchenId = item.kitchenId
                                        }
                                    }, trans);

                        // The in-memory row is removed only after its delete call has returned
                        // without throwing.
                        kitchenDisplay.KitchenDisplayOrderTables.RemoveAt(index);
                    }

                }

                trans.Commit();
            }
            catch (Exception err)
            {
                trans.TryRollback(_logError);

                _logError.Error(err, err.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), err.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Toggles the queued alert action on every display row of the table. Each row is checked
        /// against the alert list of the pause sale currently stored for that table_no.
        /// </summary>
        private async System.Threading.Tasks.Task HandleKitchenDisplayActionType(KitchenPauseSale kitchenPauseSale)
        {
            // Loaded fresh by table_no; a null result sends every row down the removal-only
            // branch.
            var pauseSale = await PauseSaleHelper.Instance.GetByTableNo(kitchenPauseSale.currentPauseSale.table_no);
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < KitchenDisplayList.Count; i++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                    var orderTables = kitchenDisplay.KitchenDisplayOrderTables.FindAll(orderTable => orderTable.table_id.Equals(kitchenPauseSale.currentPauseSale._id));

                    // Update Status
                    for (int j = 0; j < orderTables.Count; j++)
                    {
                        var orderTable = orderTables[j];
                        // alertIndex is the action string itself when the stored pause sale's
                        // alert list contains it, otherwise null.
                        var alertIndex = (pauseSale != null) ? pauseSale.alert.ToList().Find(status => status.Equals(kitchenPauseSale.action)) : null;
                        var index = orderTable.alert.FindIndex(status => status.Equals(kitchenPauseSale.action));
                        List<string> ids = new List<string>() { orderTable.id };
                        if (alertIndex != null)
                        {
                            // WaitPayment and Issue exclude each other: when the stored sale has
                            // one, the other is removed from the row. With the stored alerts
                            // holding Issue and a row holding only WaitPayment, the row ends with
                            // just Issue.
                            if (alertIndex.Equals(ActionKitchenType.WaitPayment.Value))
                            {
                                var alertSpecIndex = orderTable.alert.FindIndex(status => status.Equals(ActionKitchenType.Issue.Value));
                                if (alertSpecIndex > -1)
                                {
                                    orderTable.alert.RemoveAt(alertSpecIndex);
                                }
                            }
                            else if (alertIndex.Equals(ActionKitchenType.Issue.Value))
                            {
                                var alertSpecIndex = orderTable.alert.FindIndex(status => status.Equals(ActionKitchenType.WaitPayment.Value));
                                if (alertSpecIndex > -1)
                                {
                                    orderTable.alert.RemoveAt(alertSpecIndex);
                                }
                            }

                            // With the action on the stored sale, a row already holding it loses
                            // it, and a row without it gains it.
                            if (index > -1)
                            {
                                orderTable.alert.RemoveAt(index);
                            }
                            else
                            {
                                orderTable.alert.Add(kitchenPauseSale.action);
                            }
                            // update order alert

                            var alerts = orderTable.alert.Select(alert => new OrderAlert()
                            {
                                alertId = orderTable.id,
                                name = alert
                            }).ToList();

                            // The row's full remaining alert list is written under its id, inside
                            // the shared transaction.
                            await SQLiteHelper.Instance.UpdateOrderAlertList(ids, alerts, trans);
                        }
                        else
                        {
                            // When the stored sale lacks the action, the row can only lose it; a
                            // row without it is left untouched and not written.
                            if (index > -1)
                            {
                                orderTable.alert.RemoveAt(index);

                                var alerts = orderTable.alert.Select(item => new OrderAlert()
                                {
                                    alertId = orderTable.id,
                                    name = item
                                }).ToList();

                                await SQLiteHelper.Instance.UpdateOrderAlertList(ids, alerts, trans);
                            }
                        }
                    }
                }

                trans.Commit();
            }
            catch (Exception err)
            {
                trans.TryRollback(_logError);
                _logError.Error(err, err.Message);
            }
        }

        /// <summary>
        /// Toggles the cancel action on every display row of the table. A row already holding it
        /// loses it, and any other row has all its alerts replaced by this single one.
        /// </summary>
        private async void HandleKitchenDisplayActionCancel(KitchenPauseSale kitchenPauseSale)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < KitchenDisplayList.Count; i++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                    var orderTables = kitchenDisplay.KitchenDisplayOrderTables.FindAll(orderTable => orderTable.table_id.Equals(kitchenPauseSale.currentPauseSale._id));

                    // Update Status
                    for (int j = 0; j < orderTables.Count; j++)
                    {
                        var orderTable = orderTables[j];
                        var index = orderTable.alert.FindIndex(status => status.Equals(kitchenPauseSale.action));

                        List<string> ids = new List<string>() { orderTable.id };
                        if (index > -1)
                        {
                            orderTable.alert.RemoveAt(index);
                        }
                        else
                        {
                            // Clearing first makes cancel stand alone: a row holding two other
                            // alerts ends with only the cancel action.
                            orderTable.alert.Clear();
                            orderTable.alert.Add(kitchenPauseSale.action);
                        }

                        // update order alert

                        var alerts = orderTable.alert.Select(item => new OrderAlert()
                        {
                            alertId = orderTable.id,
                            name = item
                        }).ToList();

                        // Every matching row is written with its full alert list, which is empty
                        // after a second cancel.
                        await SQLiteHelper.Instance.UpdateOrderAlertList(ids, alerts, trans);

                    }
                }

                trans.Commit();
            }
            catch (Exception err)
            {
                trans.TryRollback(_logError);
                _logError.Error(err, err.Message);
            }
        }

        /// <summary>
        /// Repoints the rows of merged tables to the current pause sale on every display. It scans
        /// all rows, because the source tables are identified by table_no.
        /// </summary>
        private async void HandleKitchenDisplayMergeTable(KitchenPauseSale kitchenPauseSale)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < KitchenDisplayList.Count; i++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                    var pauseSale = kitchenPauseSale.currentPauseSale;
                    var from = kitchenPauseSale.from;
                    var orderTables = kitchenDisplay.KitchenDisplayOrderTables;

                    // Update Status
                    for (int j = 0; j < orderTables.Count; j++)
                    {
                        var orderTable = orderTables[j];
                        // A row moves when its table_no appears in from. With from holding "3" and
                        // "5" and the current pause sale on table "7", rows of 3 and 5 take table
                        // 7's _id, name and number.
                        var index = from.FindIndex(id => id.Equals(orderTable.table_no));
                        if (index > -1)
                        {
                            orderTable.table_id = pauseSale._id;
                            // table_name is the template's table label, a space and the pause sale
                            // name, the same format HandleKitchenDisplayMoveTable writes.
                            orderTable.table_name = $"{TemplatePauseSale.table.value} {pauseSale.name}";
                            orderTable.table_no = pauseSale.table_no;
                            await SQLiteHelper.Instance.UpdateKitchenDisplayOrderrTable(orderTable, trans);
                        }
                    }
                }

                trans.Commit();
            }
            catch (Exception err)
            {
                trans.TryRollback(_logError);
                _logError.Error(err, err.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), err.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Refreshes the table details on every display row already tied to the current pause
        /// sale's _id. The match and the written table_id use that same _id, so only table_name and
        /// table_no change, taking the pause sale's current name and table_no.
        /// </summary>
        private async void HandleKitchenDisplayMoveTable(KitchenPauseSale kitchenPauseSale)
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                for (int i = 0; i < KitchenDisplayList.Count; i++)
                {
                    KitchenDisplayData kitchenDisplay = KitchenDisplayList[i];
                    var orderTables = kitchenDisplay.KitchenDisplayOrderTables.FindAll(orderTable => orderTable.table_id.Equals(kitchenPauseSale.currentPauseSale._id));

                    // Update Status
                    for (int j = 0; j < orderTables.Count; j++)
                    {
                        var orderTable = orderTables[j];

                        orderTable.table_id = kitchenPauseSale.currentPauseSale._id;
                        orderTable.table_name = $"{TemplatePauseSale.table.value} {kitchenPauseSale.currentPauseSale.name}";
                        orderTable.table_no = kitchenPauseSale.currentPauseSale.table_no;

                        // Each row is written in the shared transaction; an error rolls back all
                        // of them and is shown in a dialog.
                        await SQLiteHelper.Instance.UpdateKitchenDisplayOrderrTable(orderTable, trans);

                    }
                }

                trans.Commit();
            }
            catch (Exception err)
            {
                trans.TryRollback(_logError);
                _logError.Error(err, err.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), err.Message, "", SHOP_DIALOG_HOST);
            }
        }
    }
}
