/*
 * Loads shop reference data and paused sales for the shop tabs, and prints receipts automatically.
 * Each loader gathers its data on a thread-pool thread and then assigns the results to
 * `_oblarex_context` inside `Application.Current.Dispatcher.Invoke`, so bound collections change
 * only on the UI thread. `LoadPauseSales` finds paused orders whose serial number is no longer an
 * active serial of the product and passes each one to `ConfirmDeletePauseSaleOrder`, which asks
 * the user before calling `OnDeleteOrder`. `autoPrintReceipt` picks target printers, builds a
 * receipt snapshot from Realm, and then either prints rendered elements, saves a JPG image, or
 * sends rendered bytes to thermal printers, recording each step in a `PrintJobLogger`.
 */
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region [ Multiple Shop Management ]
        /// <summary>
        /// Fetches every list first and then publishes them all in one dispatcher call, so the UI
        /// never sees some lists updated and others still stale.
        /// </summary>
        private async Task LoadMultipleShopData()
        {
            // All `_shopHelper` and MQTT reads run inside `Task.Run`, off the UI thread. Only the
            // assignments below touch `_oblarex_context`.
            await Task.Run(() =>
            {
                var branchList = _shopHelper.InformationShopInBranchData();
                var bankAccountList = _shopHelper.GetBankAccount();
                var defaultBackAccount = bankAccountList.Find(item => item.isDefault);
                var onlinePaymentList = _shopHelper.GetOnlinePayment();
                var edcPaymentList = _shopHelper.GetEDCPayment();
                var creditCardList = _shopHelper.GetCreditCard();
                var bankList = _shopHelper.GetBankData();
                var foodDeliveryList = _shopHelper.GetFoodDelivery();
                var exchangeRates = _shopHelper.GetExchangeRates();
                var staffList = _shopHelper.GetStaffList();
                var notificationList = MQTTHelper.Instance.GetLogNotifications();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // With at least one branch, the branch being managed starts as the current
                    // `ShopSetting`. With none, the list is reset to an empty collection and the
                    // selection is cleared to null rather than left pointing at an old branch.
                    if (branchList.Count > 0)
                    {
                        _oblarex_context.BranchList = new ObservableCollection<Shop>(branchList);
                        _oblarex_context.SelectedManageBranch = _oblarex_context.ShopSetting;
                    }
                    else
                    {
                        _oblarex_context.BranchList = new ObservableCollection<Shop>();
                        _oblarex_context.SelectedManageBranch = null;
                    };
                    _oblarex_context.isEnablePayment = true;
                    _oblarex_context.BankAccountList = bankAccountList;
                    // `Utility.Instance.BankAccountDefault` is overwritten only when an account
                    // flagged `isDefault` exists. Otherwise the value it already held stays in
                    // place.
                    if (defaultBackAccount != null)
                    {
                        Utility.Instance.BankAccountDefault = defaultBackAccount;
                    }
                    _oblarex_context.OnlinePaymentList = onlinePaymentList;
                    _oblarex_context.EDCPaymentList = edcPaymentList;
                    _oblarex_context.CreditCardList = creditCardList;
                    _oblarex_context.BankList = bankList;
                    _oblarex_context.FoodDeliveryList = foodDeliveryList;
                    _oblarex_context.ExchangeRates = exchangeRates;
                    // An empty staff result is swapped for a fresh empty `List<Staff>` instead of
                    // the list that was returned.
                    _oblarex_context.StaffList = staffList.Count>0? staffList:new List<Staff>();
                    // Only the first `LIMIT_DISPLAY` notifications are shown, but the unread count
                    // on the next line is taken over the whole list. The badge can therefore be
                    // higher than the number of visible items.
                    _oblarex_context.MQTTNotificationList = new ObservableCollection<MQTTNotification>(notificationList.Take(LIMIT_DISPLAY));
                    _oblarex_context.MQTTNotificationListCount = notificationList.FindAll(item => item.read == false).Count;

                });

            });
        }
        #endregion

        #region [ Load PauseSale ]

        /// <summary>
        /// Errors while fetching or matching are caught by the outer try. Errors while assigning or
        /// prompting are caught by the inner try on the dispatcher. Both only log, so a failure
        /// here leaves `PauseSales` unchanged or partly processed without telling the user.
        /// </summary>
        async Task LoadPauseSales()
        {
            await Task.Run(() =>
            {
                try
                {
                    var pauseSaleList = _shopHelper.GetPauseSales();
                    // Flattens the orders of every paused sale and keeps only those carrying at
                    // least one serial number. The same product held in two paused sales appears
                    // twice.
                    var pauseSaleSerialNumbers = pauseSaleList.SelectMany(item => item.orders.Where(o => o.serial_numbers.Count > 0)).ToList();
                    var productIds = pauseSaleSerialNumbers.Select(o => o._id).ToList();
                    var products = _shopHelper.GetProductsByIds(productIds);
                    // Iterates over a `ToList` copy so that `Remove` on `pauseSaleSerialNumbers`
                    // does not break the enumeration. Entries left in the list after the loop are
                    // the ones to ask about.
                    foreach (var product in pauseSaleSerialNumbers.ToList())
                    {
                        var prod = products.Find(p => p._id.Equals(product._id));
                        // When the product is not returned by `GetProductsByIds`, the order stays
                        // in the list, so the user is asked to delete it as well.
                        if (prod != null)
                        {
                            var prodSn = prod.serial_numbers.FindAll(s => s.isActive);
                            // Only the order's first serial number is checked. It is compared with
                            // the product's active serials after removing spaces and lowercasing,
                            // so "AB 12" matches "ab12". A match means the serial still exists,
                            // and the order is dropped from the prompt list.
                            var finds = prodSn.FindAll(s => s.serial_number.Replace(" ", "").ToLower().Equals(product.serial_numbers[0].serial_number.Replace(" ", "").ToLower()));
                            if (finds.Count > 0)
                            {
                                pauseSaleSerialNumbers.Remove(product);
                            }
                        }
                    }


                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // `PauseSales` must be assigned before the prompts, because
                            // `ConfirmDeletePauseSaleOrder` reads `_oblarex_context.PauseSales` to
                            // find the orders to delete.
                            _oblarex_context.PauseSales = pauseSaleList;
                            pauseSaleSerialNumbers.ForEach(ConfirmDeletePauseSaleOrder);
                        }
                        catch (Exception exception)
                        {
                            _logger.Debug(exception, "Exception: LoadedPauseSales");
                            _logError.Error(exception, exception.Message);
                        }
                    });
                }
                catch (Exception e)
                {
                    _logger.Debug(e, "Exception: LoadPauseSales");
                    _logError.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        /// Asks the user whether to remove a paused order whose serial number was not found. On
        /// confirmation it deletes every paused order that has the same product `_id`, across all
        /// paused sales.
        /// </summary>
        void ConfirmDeletePauseSaleOrder(Model.Product product)
        {
            var message = new GenericMessageNotifier();
            notifier.ShowQuestion($"ระบบไม่พบ Serial Number {product.serial_numbers[0].serial_number} สินค้า {product.name} ที่อยู่ในรายการชั่วคราว\r\nกรุณากดปุ่มตกลง เพื่อลบรายการออกจากตะกร้าชั่วคราว",
            product, message, false);

            // The matching orders are collected now, when the question is shown, not when it is
            // answered. Orders that belong to the same product but carry other serials are
            // included, because only `_id` is compared.
            var groupedProduct = _oblarex_context.PauseSales.SelectMany(pauseSale => pauseSale.orders).Where(item => item._id.Equals(product._id)).ToList();
            message.GenericEventHandler += (result =>
            {
                if (result)
                {
                    groupedProduct.ForEach(item =>
                    {
                        OnDeleteOrder(item);
                    });
                }
            });

        }
        #endregion

        /// <summary>
        /// If no printer is selected, nothing is printed and no job logger is created. Any
        /// exception ends in the catch below, which records it, cleans up, and shows an error
        /// message.
        /// </summary>
        async Task autoPrintReceipt(PrintReceipt receipt)
        {
            PrintJobLogger _jobLogger = null;
            try
            {
                // The first choice is enabled printers set for receipt delivery. A default printer
                // is also taken when the receipt demands a forced print.
                List<Printer> printers = _oblarex_context.PrinterList
                    .Where(printer => printer.isEnablePrinter &&
                                     (printer.isEnableReceiptDelivery || (printer.isDefault && receipt.isForcePrint)))
                    .ToList();

                // When no delivery printer qualifies, the method falls back to enabled printers
                // set for normal receipts, still letting a forced print use the default printer.
                if (printers.Count == 0)
                {
                    printers = _oblarex_context.PrinterList
                        .Where(printer => printer.isEnablePrinter &&
                                         (printer.isEnableReceipt || (printer.isDefault && receipt.isForcePrint)))
                        .ToList();
                }

                if (printers.Count > 0)
                {
                    var takeRealm = await _realmManager.GetTransactionByTransactionId(receipt.transactionID);
                    // The snapshot is built from the stored transaction together with the current
                    // print counter and the number of chosen printers. Every branch below renders
                    // from this one snapshot.
                    var snapshot = await _realmManager.CreateReceiptSnapshotFromRealmAsync(takeRealm, _oblarex_context.PrintCounter, printers.Count);

                    _jobLogger = new PrintJobLogger(snapshot.PrintCounter, "AutoPrint");
                    // Only the first 8 characters of the transaction ID are logged. Shorter IDs
                    // are logged in full because of the `Math.Min` bound.
                    _jobLogger.AddStep("REALM_QUERY",
                        $"transactionID={receipt.transactionID.Substring(0, Math.Min(8, receipt.transactionID.Length))}...",
                        printerName: "Realm");

                    // With `PosType` 1, every chosen printer gets `numberOfCopy` copies, each
                    // rendered as a `FrameworkElement` and printed through
                    // `PrintReciptForAllDeviceAsync`.
                    if (_oblarex_context.PosType == 1)
                    {
                        foreach (var p in printers)
                        {
                            int capturedNumberOfCopy = receipt.numberOfCopy;
                            // `Invoke` with an async lambda returns that lambda's `Task`, which is
                            // awaited. The next printer therefore starts only after all copies for
                            // this one have finished.
                            await Application.Current.Dispatcher.Invoke(async () =>
                            {
                                for (int copyIdx = 0; copyIdx < capturedNumberOfCopy; copyIdx++)
                                {
                                    FrameworkElement element = null;
                                    int savedCounter = snapshot.PrintCounter;
                                    // Each copy is rendered with the counter raised by its index,
                                    // and the `finally` block puts the base value back. With a
                                    // counter of 10 and 2 copies, the copies show 10 and 11, and
                                    // the next printer also starts at 10.
                                    snapshot.PrintCounter = savedCounter + copyIdx;
                                    try
                                    {
                                        var receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(p, snapshot.ShopSetting);
                                        element = OffScreenReceiptRenderer.CreateRenderedElement(snapshot, receiptTemplate, p.PrintWidth);
                                        try
                                        {
                                            // A failure for one copy is logged and reported to the
                                            // user, and the loop moves on to the next copy.
                                            await PrintReciptForAllDeviceAsync(p, element, true, 1, false, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            _jobLogger?.SetError(ex.Message);
                                            _logError.Error(ex, ex.Message);
                                            await Application.Current.Dispatcher.InvokeAsync(() => notifier.ShowError($"พิมพ์ใบเสร็จล้มเหลว (AllDevice): {p.PrinterName}"));
                                        }
                                    }
                                    finally
                                    {
                                        if (element != null)
                                        {
                                            // The rendered element is released even when printing
                                            // throws, so off-screen elements do not pile up across
                                            // copies.
                                            OffScreenReceiptRenderer.ReleaseRenderedElement(element);
                                        }
                                        snapshot.PrintCounter = savedCounter;
                                    }
                                }
                            });
                        }
                    }
                    else if (string.IsNullOrEmpty(printers[0].printerInterface ?? printers[0].PrinterInterface))
                    {
                        await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                        {
                            try
                            {
                                var selectedPrinter = printers[0];
                                var receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(selectedPrinter, snapshot.ShopSetting);
                                var element = OffScreenReceiptRenderer.CreateRenderedElement(snapshot, receiptTemplate, selectedPrinter.PrintWidth);
                                try
                                {
                                    var stepStopwatch = Stopwatch.StartNew();

                                    // The receipt is captured to a JPG file, passing the receipt
                                    // code and the folder name "oblarex_receipts". The path that
                                    // comes back is shown to the user in a toast.
                                    string path = Utility.Instance.CaptureElementToJpgFile(element, snapshot.TransactionReceipt.code, false, "oblarex_receipts");

                                    stepStopwatch.Stop();

                                    _jobLogger?.AddStepWithDuration("SAVE_IMAGE", stepStopwatch.ElapsedMilliseconds,
                                        selectedPrinter.PrinterName, "auto-save", "", null, null, null);

                                    ToastMessage($"Receipt image was saved in {path}", true, "success");
                                }
                                finally
                                {
                                    OffScreenReceiptRenderer.ReleaseRenderedElement(element);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors while saving the image are logged only. The job is still
                                // marked successful further down.
                                _logError.Error(ex, ex.Message);
                            }
                        });
                    }
                    else
                    {
                        // In every remaining case, each chosen printer gets `numberOfCopy` copies,
                        // rendered to bytes and sent directly to the device.
                        foreach (var printer in printers)
                        {
                            // The printer and its settings are copied into locals before
                            // `Task.Run`, so the background loop reads fixed values for this
                            // printer.
                            var capturedPrinter = printer;
                            int capturedPrintWidth = printer.PrintWidth;
                            int capturedPrintScale = printer.PrintScale;
                            int capturedPrintImageMode = printer.PrintImageMode;
                            int capturedFeedBeforeCut = printer.FeedBeforeCut;
                            string _pInterface = printer.printerInterface == null ? printer.PrinterInterface : printer.printerInterface;
                            int capturedNumberOfCopy = receipt.numberOfCopy;

                            // The background task for each printer is awaited before the next
                            // printer starts, so printers are served one at a time.
                            await Task.Run(async () =>
                            {
                                for (int copyIdx = 0; copyIdx < capturedNumberOfCopy; copyIdx++)
                                {
                                    int capturedCopyIdx = copyIdx;
                                    byte[] imageBytes = null;
                                    string captureError = null;
                                    var renderStopwatch = Stopwatch.StartNew();
                                    // Rendering runs on `OffScreenRenderDispatcher`, and the
                                    // thread-pool task waits for it. The counter offset and its
                                    // restore follow the same rule as in the `PosType` 1 branch.
                                    await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                                    {
                                        int savedCounter = snapshot.PrintCounter;
                                        snapshot.PrintCounter = savedCounter + capturedCopyIdx;
                                        try
                                        {
                                            var receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(capturedPrinter, snapshot.ShopSetting);
                                            imageBytes = OffScreenReceiptRenderer.RenderReceipt(snapshot, receiptTemplate, capturedPrintWidth, capturedPrintScale, capturedPrintImageMode, capturedFeedBeforeCut);
                                        }
                                        catch (Exception ex)
                                        {
                                            captureError = ex.Message;
                                        }
                                        finally
                                        {
                                            snapshot.PrintCounter = savedCounter;
                                        }
                                    });
                                    renderStopwatch.Stop();

                                    // A render that takes more than 2000 ms is logged as a
                                    // warning, but it still goes on to be sent.
                                    if (renderStopwatch.ElapsedMilliseconds > 2000)
                                    {
                                        Serilog.Log.Warning("[OffScreenRender] slow Receipt render: {Ms}ms for printer '{Name}' copy {Copy} (>{Threshold}ms threshold)",
                                            renderStopwatch.ElapsedMilliseconds, capturedPrinter.PrinterName, capturedCopyIdx, 2000);
                                    }

                                    // Only the first copy adds a `BITMAP_CAPTURE` step, so the job
                                    // log holds one render entry per printer.
                                    if (_jobLogger != null && capturedCopyIdx == 0)
                                    {
                                        _jobLogger.AddStepWithDuration("BITMAP_CAPTURE", renderStopwatch.ElapsedMilliseconds,
                                            capturedPrinter.PrinterName, "Thermal", _pInterface,
                                            captureError != null ? "error" : null, captureError,
                                            new Dictionary<string, string>
                                            {
                                                { "printWidth", capturedPrintWidth.ToString() },
                                                { "printScale", capturedPrintScale.ToString("F2") },
                                                { "feedBeforeCut", capturedFeedBeforeCut.ToString() },
                                                { "imageBytes", imageBytes == null ? "0" : imageBytes.Length.ToString() },
                                                { "totalCopies", capturedNumberOfCopy.ToString() }
                                            });
                                    }

                                    // When rendering threw or produced no bytes, the user sees an
                                    // error that includes the exception text if there was one. The
                                    // loop then skips to the next copy without sending anything.
                                    if (captureError != null || imageBytes == null || imageBytes.Length == 0)
                                    {
                                        await Application.Current.Dispatcher.InvokeAsync(() =>
                                            notifier.ShowError($"พิมพ์ใบเสร็จล้มเหลว: {capturedPrinter.PrinterName}{(captureError != null ? $" - {captureError}" : "")}"));
                                        continue;
                                    }

                                    byte[] bytes = imageBytes;
                                    try
                                    {
                                        // Falls back to 5000 ms when no technical
                                        // printer configuration is loaded.
                                        int timeoutMs = _technicalPrinterConfiguration != null ? _technicalPrinterConfiguration.networkPrinterTimeoutMs : 5000;
                                        // The copy count sent is 1, because copies are repeated by
                                        // the surrounding loop.
                                        OffScreenReceiptRenderer.SendToPrinter(bytes, capturedPrinter, capturedPrintImageMode, capturedFeedBeforeCut, receipt.isForcePrint, 1, receipt.isOpenCashdrawer, SolveNorettings, _jobLogger, timeoutMs);
                                    }
                                    catch (Exception ex)
                                    {
                                        _jobLogger?.SetError($"Send failed: {ex.Message}");

                                        // Builds a short label for the failed receipt. `codeTmp`
                                        // is preferred over `code` when it is not blank, and the
                                        // total is grand total plus rounding, so 99.75 and 0.25
                                        // give 100.00. When the snapshot has no transaction
                                        // receipt, the summary stays null.
                                        string receiptSummary = null;
                                        if (snapshot.TransactionReceipt != null)
                                        {
                                            var transactionReceipt = snapshot.TransactionReceipt;
                                            string code = !string.IsNullOrWhiteSpace(transactionReceipt.codeTmp) ? transactionReceipt.codeTmp : transactionReceipt.code;
                                            double total = transactionReceipt.grand_total + transactionReceipt.rounding_amount;
                                            int itemCount = snapshot.OrderListReceipt != null ? snapshot.OrderListReceipt.Count : 0;
                                            receiptSummary = string.Format("{0} ({1} รายการ, {2:N2} บาท)", code, itemCount, total);
                                        }

                                        // The connection error handler receives a retry delegate.
                                        // The delegate renders this same copy again with the same
                                        // counter offset and sends it with the same settings and
                                        // timeout, but only if the new render produced bytes.
                                        await HandlePrinterConnectionErrorAsync(capturedPrinter, async () =>
                                        {
                                            byte[] retryBytes = null;
                                            await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                                            {
                                                int savedCounter = snapshot.PrintCounter;
                                                snapshot.PrintCounter = savedCounter + capturedCopyIdx;
                                                try
                                                {
                                                    var receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(capturedPrinter, snapshot.ShopSetting);
                                                    retryBytes = OffScreenReceiptRenderer.RenderReceipt(snapshot, receiptTemplate, capturedPrintWidth, capturedPrintScale, capturedPrintImageMode, capturedFeedBeforeCut);
                                                }
                                                catch (Exception retryException)
                                                {
                                                    _logError.Error(retryException, retryException.Message);
                                                }
                                                finally
                                                {
                                                    snapshot.PrintCounter = savedCounter;
                                                }
                                            });

                                            if (retryBytes != null && retryBytes.Length != 0)
                                            {
                                                int retryTimeoutMs = _technicalPrinterConfiguration != null ? _technicalPrinterConfiguration.networkPrinterTimeoutMs : 5000;
                                                OffScreenReceiptRenderer.SendToPrinter(retryBytes, capturedPrinter, capturedPrintImageMode, capturedFeedBeforeCut, receipt.isForcePrint, 1, receipt.isOpenCashdrawer, SolveNorettings, _jobLogger, retryTimeoutMs);
                                            }
                                        }, "PrintReceipt", _jobLogger, receiptSummary);
                                    }
                                }
                            });
                        }
                    }

                    // Reached whenever no exception escapes to the outer catch. This includes runs
                    // where single copies failed but were handled inside the loops.
                    _jobLogger?.SetSuccess();
                }
            }
            catch (Exception exception)
            {
                _jobLogger?.SetError(exception.Message);

                _logger.Debug("Exception: " + exception);
                // Besides logging, a failed auto-print calls `CleanupJustPrintBarcode` before the
                // error is shown to the user.
                CleanupJustPrintBarcode();
                _logError.Error(exception, exception.Message);
                notifier.ShowError($"มีข้อผิดพลาดในการออกใบเสร็จอัตโนมัติ! {exception.Message}");
            }
            finally
            {
                // The job log is written to file only when a logger was created, which means a
                // printer was chosen and the snapshot was built. Otherwise the null-conditional
                // call does nothing.
                _jobLogger?.LogToFile();
            }
        }
    }
}
