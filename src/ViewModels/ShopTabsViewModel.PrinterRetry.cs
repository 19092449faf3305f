/*
 * Prints labels, PromptPay receipts, tickets and off-screen order receipts, and collects printer
 * failures into one shared retry dialog. Label stickers are printed by rendering a one-item list,
 * capturing each rendered item view as a bitmap and sending the bitmaps to the label printer.
 * PromptPay and ticket printing pick the matching printers, build per-printer contents, wait a
 * configured debounce and print to every match in parallel. A failure reported to
 * HandlePrinterConnectionErrorAsync is recorded in `_failedPrinters` under `_failedPrintersLock`,
 * together with a retry closure, and after a short wait the last pending handler opens one
 * combined dialog. `_pendingDialogHandlers` and `_isRetryDialogShowing` make sure only one such
 * dialog is open at a time, and a successful print removes its own entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MathNet.Numerics.Random;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using OpenCvSharp;
using solbeto.Constants;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.LabelPrinter;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using solbeto.Views.ItemViews;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using ZXing.QrCode;
using Size = System.Windows.Size;

namespace solbeto.ViewModels;

public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    // Selected buffet promotion id/title
    public string SelectedBuffetPromotionId { get => _selectedBuffetPromotionId; set => SetProperty(ref _selectedBuffetPromotionId, value); }
    public string SelectedBuffetPromotionTitle { get => _selectedBuffetPromotionTitle; set => SetProperty(ref _selectedBuffetPromotionTitle, value); }

    public bool showOnlyBuffet { get => _showOnlyBuffet; set => SetProperty(ref _showOnlyBuffet, value); }

    private int _printerType;
    public int PrinterType
    {
        get => _printerType;
        set => SetProperty(ref _printerType, value);
    }

    #region Label Sticker
    /// <summary>
    /// Print label sticker with weight for weighing products
    /// </summary>
    /// <param name="model">Label sticker containing product and weight information</param>
    private async void PrintLabelStickerWeight(LabelSticker model)
    {
        // Generate barcode image
        var barcodeImage = await GenerateProductBarcodeImage(model.Barcode);
        // The image is set on the model before the model becomes the list's only item, so the item
        // template already has the barcode when it renders during the delay below.
        model.BarcodeImage = barcodeImage;

        // Prepare data
        LabelStickerList = new ObservableCollection<LabelSticker>([model]);

        // Delay ให้ WPF render
        await Task.Delay(500);

        // If the shop view has no element of that name, or the element is not a LabelTemplateView,
        // the method returns without printing or logging.
        var labelTemplateView = _ShopView.FindName("LabelTemplateView") as DependencyObject;
        if (labelTemplateView is not LabelTemplateView view) return;

        var listView = FindVisualChild<ListView>(view);
        if (listView == null) return;

        var bitmapList = new List<Bitmap>();
        try
        {
            // An item whose container, presenter or item view cannot be found is skipped without
            // notice, so the array sent to the printer can be shorter than the list, or even
            // empty.
            for (int j = 0; j < listView.Items.Count; j++)
            {
                var container = listView.ItemContainerGenerator.ContainerFromItem(listView.Items[j]) as ListViewItem;
                if (container == null) continue;

                var presenter = FindVisualChild<ContentPresenter>(container);
                if (presenter == null) continue;

                var template = presenter.ContentTemplate;
                // The named element is first looked up inside the item's data template, and the
                // visual tree of the container is searched only when that lookup returns null.
                var labelItemView = template.FindName("LabelTemplateItemView", presenter) as LabelTemplateItemView
                                    ?? FindVisualChild<LabelTemplateItemView>(container);

                if (labelItemView == null) continue;

                // Capture as Bitmap
                var bmp = Utility.Instance.CaptureElementToBitmap(labelItemView);
                bitmapList.Add(bmp);
            }

            // for Print
            LabelPrinterService.Instance.PrintOrderLabelWithNative(bitmapList.ToArray(), null);
        }
        catch (Exception ex)
        {
            // A failure while capturing or printing is only logged; the finally block below still
            // runs.
            _logError.Error(ex, "Error capturing label bitmaps: " + ex.Message);
        }
        finally
        {
            // The bitmaps are disposed as soon as the print call returns, whether it succeeded or
            // not, so the printer call must be finished with them by then.
            foreach (var bmp in bitmapList)
                bmp?.Dispose();
            bitmapList.Clear();
        }
    }
    #endregion
    #region printer config
    private void SetupTicketContentsForPrint()
    {
        // The result replaces TicketContents; OnPrintTicketAsync later selects the entry whose Tag
        // equals a printer's name.
        TicketContents = ExtractPrintContentsFromListView<PrintTicketContentView>("TicketContentListView", "TicketContent");
    }
    #endregion

    #region print paysale prompt pay coupon
    /// <summary>
    /// Because the method is async void, exceptions that escape it are not seen by callers. A
    /// printer is selected when it is enabled and has receipt or cash drawer enabled; a default
    /// printer with neither is selected only when isForcePrint is true.
    /// </summary>
    private async void OnPrintPromptPayList(bool isForcePrint = false)
    {
        var printerReceipt = PrinterList.Where(printer =>
                printer.isEnablePrinter &&
                (printer.isEnableReceipt ||
                 printer.isEnableCashDrawer ||
                (printer.isDefault && isForcePrint)))
            .ToList();

        // With no matching printer, the method returns before any content is built.
        if (printerReceipt.Count <= 0)
            return;

        // Contents are built before the debounce delay, and the print tasks read them only after
        // it.
        SetupPromptPayContentsForPrint();

        // The debounce value is read as seconds; for example, 1.5 waits 1500 ms.
        await Task.Delay(TimeSpan.FromSeconds(_technicalPrinterConfiguration.debounce));

        var tasks = new List<Task>();
        printerReceipt.ForEach(printer =>
        {
            if (printer.isEnablePrinter)
                tasks.Add(OnPrintPromptPayAsync(printer, isForcePrint));
        });

        // OnPrintPromptPayAsync catches its own errors, so this await does not fault because of a
        // print error. When one of the failures opens the retry dialog, however, this await can
        // last until the user answers it.
        await Task.WhenAll(tasks);
    }
    #endregion

    #region print off-screen order receipt
    /// <summary>
    /// Order items are turned into print Products, described in a PauseSale stub, and handed to
    /// OrderListPrintService. That service gets HandlePrinterConnectionErrorAsync as its failure
    /// callback, so its failures join the same retry dialog.
    /// </summary>
    private async void PrintOrderReceiptOffScreen(bool isForcePrint = false, int queuePauseSale = -1)
    {
        try
        {
            var pauseSaleList = new List<solbeto.Model.Product>();
            // Each order item is serialized to JSON and read back as solbeto.Model.Product, so the
            // print list holds new Product objects of the print model type.
            TransactionReceipt.order_list.ToList().ForEach(item =>
            {
                string json = JsonConvert.SerializeObject(item);
                var product = JsonConvert.DeserializeObject<solbeto.Model.Product>(json);
                pauseSaleList.Add(product);
            });

            // An empty order stops here, before any logger is created; the finally block still
            // clears the loading flag.
            if (pauseSaleList.Count == 0) return;

            // The job is labelled "#" plus the receipt code, or "-" when the code is blank.
            var logger = new PrintJobLogger(
                !string.IsNullOrWhiteSpace(TransactionReceipt.code) ? $"#{TransactionReceipt.code}" : "-",
                "OrderList");
            logger.SetPrintType("Order");
            // The logged total includes rounding; for example, a grand total of 99.75 with
            // rounding 0.25 is logged as 100.
            logger.SetTransactionInfo(pauseSaleList.Count, TransactionReceipt.grand_total + TransactionReceipt.rounding_amount);
            logger.SetProductSummary(OrderListPrintService.BuildProductSummary(pauseSaleList));
            logger.SetStaffName(OrderListPrintService.BuildStaffName(SelectedActualStaff ?? TransactionReceipt.staff_detail));

            // The job is sent as an Order print but laid out with the Kitchen view, and every
            // price, discount and PromptPay QR option is switched off.
            var request = new OrderListPrintRequest
            {
                PauseSale = BuildPauseSaleStubFromTransaction(TransactionReceipt, pauseSaleList, queuePauseSale),
                ProductList = pauseSaleList,
                PrintType = PrintPauseSaleType.Order,
                ViewPrintPauseSaleType = PrintPauseSaleType.Kitchen,
                isShowPriceProduct = false,
                isShowPricePerUnit = false,
                isShowDiscountPerUnit = false,
                isShowBillDiscount = false,
                isShowQRCodePromtPay = false,
                hideZeroPriceOrders = false,
                isForcePrint = isForcePrint,
                Logger = logger
            };

            await GetOrderListPrintService().PrintOrderListOffScreenAsync(
                request,
                PrinterList,
                ShopSetting,
                SolveNorettings,
                BuildRawSummaryReceipt(),
                TemplatePauseSale,
                Utility.Instance.BankAccountDefault);
        }
        catch (Exception ex)
        {
            _logError.Error(ex, ex.Message);
        }
        finally
        {
            // The receipt loading flag is cleared on every exit, whether printing succeeded,
            // failed or stopped early.
            if (Utility.Instance.StatusPrinterReceipt != null)
                Utility.Instance.StatusPrinterReceipt.active = false;
        }
    }

    private RawSummaryReceipt BuildRawSummaryReceipt()
    {
        // The promotion, coupon and merchant fee lists go through ObjectCopier.Clone, while the
        // settings and the two price relation dictionaries are passed as they are.
        return new RawSummaryReceipt
        {
            Promotions = ObjectCopier.Clone(PromotionList),
            DiscountCoupons = ObjectCopier.Clone(DiscountCouponList),
            SolveNorettings = SolveNorettings,
            ShopSetting = ShopSetting,
            RelationPriceParentDict = RelationPriceParentDict,
            RelationPriceDict = RelationPriceDict,
            MerchantFeeList = ObjectCopier.Clone(MerchantFeeList)
        };
    }

    /// <summary>
    /// Builds a PauseSale that is not tied to a table: it has an empty name, table_no -1 and the
    /// caller's queue number (-1 by default). Numeric totals are copied from the transaction, while
    /// buyer, staff, products and merchant fee are stored as serialized strings.
    /// </summary>
    private PauseSale BuildPauseSaleStubFromTransaction(
        TransactionData transaction,
        List<solbeto.Model.Product> orderProducts,
        int queueNumber = -1)
    {
        // The printed staff is the actual staff when there is one, otherwise the requesting staff;
        // request_staff always keeps the requesting staff.
        var staffForPrint = transaction.actual_staff_detail ?? transaction.staff_detail;

        // The timestamp falls back to the current time in round-trip "o" format.
        // sub_total_include_vat reuses sub_total, and service charge counts as used only when its
        // total is above zero.
        return new PauseSale
        {
            name = "",
            table_no = -1,
            timestamp = !string.IsNullOrEmpty(transaction.timestamp)
                ? transaction.timestamp
                : DateTime.Now.ToString("o"),
            queue_number = queueNumber,
            member = Utility.Instance.SerializeObject(transaction.buyer_detail),
            staff = Utility.Instance.SerializeObject(staffForPrint),
            actual_staff_detail = Utility.Instance.SerializeObject(transaction.actual_staff_detail),
            request_staff = Utility.Instance.SerializeObject(transaction.staff_detail),
            product_list = Utility.Instance.SerializeObject(orderProducts),
            amount = orderProducts.Count,
            note = transaction.comment ?? string.Empty,
            reference_receipt_code = transaction.code,
            total = transaction.grand_total,
            sub_total = transaction.sub_total,
            sub_total_include_vat = transaction.sub_total,
            sub_total_exclude_vat = transaction.sub_total_exclude_vat,
            total_vat = transaction.total_vat,
            discount_all = transaction.discount,
            discount_point = transaction.discount_by_points,
            discount_type = 0,
            discount_rate = 0,
            discount_coupon = null,
            use_point_value = 0,
            is_use_service_charge = transaction.service_charge_total > 0,
            service_charge_total = transaction.service_charge_total,
            before_service_charge = transaction.before_service_charge,
            rounding_amount = transaction.rounding_amount,
            rounding_amount_exclude_vat = transaction.rounding_amount_exclude_vat,
            merchant_fee = Utility.Instance.SerializeObject(transaction.merchant_fee),
            merchant_fee_total = transaction.merchant_fee_total,
            merchant_fee_total_exclude_vat = transaction.merchant_fee_total_exclude_vat,
            enable_avoid_vat = transaction.enable_avoid_vat
        };
    }

    /// <summary>
    /// When the message names a printer, only the enabled pause-sale printer with that _id is used;
    /// otherwise every enabled pause-sale printer is used.
    /// </summary>
    private async Task OnPrintTicketList(TicketMessage messageTicket)
    {
        var printerTickets = PrinterList.Where(printer =>
            messageTicket.printer != null
                ? printer.isEnablePrinter && printer.isEnablePauseSale && messageTicket.printer._id.Equals(printer._id)
                : printer.isEnablePrinter && printer.isEnablePauseSale).ToList();

        if (printerTickets.Count == 0)
        {
            return;
        }

        // Contents are built before the debounce delay, as in the PromptPay flow.
        SetupTicketContentsForPrint();

        await Task.Delay(TimeSpan.FromSeconds(_technicalPrinterConfiguration.debounce));

        var tasks = new List<Task>();
        printerTickets.ForEach(printer =>
        {
            tasks.Add(OnPrintTicketAsync(printer));
        });

        // Ticket printing has no retry path: each failure is logged and shown as an alert by
        // OnPrintTicketAsync.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Prints to one printer. Types 0 and 3 use the thermal path and every other type uses the
    /// all-device path. On success it removes only this printer's PrintPromptPay entry. On failure
    /// it registers a closure that calls this method again with the same arguments, so a retry from
    /// the dialog repeats the same job.
    /// </summary>
    private async Task OnPrintPromptPayAsync(Printer printer, bool isForcePrint = false, int numberOfCopy = 1, bool isForceOpenceCashDrawer = true)
    {
        try
        {
            // Content is matched by the Tag string against the printer name; when nothing matches,
            // null is passed on to the print call.
            var promptPayContent = PromptPayContents.Where(content => ((string)content.Tag).Equals(printer.PrinterName)).FirstOrDefault();

            if (printer.PrinterType == 0 || printer.PrinterType == 3)
                await PrintReciptForThermalAsync(printer, promptPayContent, isForcePrint, numberOfCopy, isForceOpenceCashDrawer);
            else
                await PrintReciptForAllDeviceAsync(printer, promptPayContent, isForcePrint, numberOfCopy, isForceOpenceCashDrawer);

            // Print successful - remove from failed charge printers list
            RemoveSuccessfulPrinter(printer, "PrintPromptPay");
        }
        catch (Exception ex)
        {
            // The error is logged first; the handler then adds the printer to the failed list and
            // may wait for the combined dialog.
            _logError.Error(ex, ex.Message);
            // เพิ่ม printer นี้เข้า failed list ก่อน แล้วค่อย delay ให้ printer อื่นที่ fail ตามมา เพื่อให้ dialog เดียวจบ
            await HandlePrinterConnectionErrorAsync(printer,
                async () => await OnPrintPromptPayAsync(printer, isForcePrint, numberOfCopy, isForceOpenceCashDrawer),
                "PrintPromptPay");
        }
    }

    /// <summary>
    /// Checks whether a dialog whose view's type name equals <paramref name="viewName"/> is currently
    /// presented in a separate visible Window.
    /// </summary>
    private bool IsDialogServiceOpen(string viewName)
    {
        // A blank name returns false without checking any window.
        if (string.IsNullOrWhiteSpace(viewName))
            return false;

        // The main window is never counted, and only visible windows that have content are
        // checked. This reads WPF windows, which is why callers run it through the Dispatcher.
        foreach (System.Windows.Window window in Application.Current.Windows)
        {
            if (window == Application.Current.MainWindow)
                continue;

            if (window.IsVisible && window.Content != null)
            {
                object content = window.Content;
                Type t = content.GetType();
                // Either the short type name matches exactly, or the full name ends in "." plus
                // the view name; for example, "A.Views.TransactionSuccessView" matches
                // "TransactionSuccessView".
                if (t.Name.Equals(viewName))
                    return true;

                // Also accept if the full type name ends with ".<viewName>"
                var full = t.FullName;
                if (full != null && full.EndsWith("." + viewName))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes a printer from the failed printers list after successful print.
    /// Only removes the specific action type entry, not the entire printer.
    /// </summary>
    private void RemoveSuccessfulPrinter(Printer printer, string actionType)
    {
        // An entry is identified by IP address, printer name and action type, so the same
        // printer's entries for other actions stay in the list.
        lock (_failedPrintersLock)
        {
            _failedPrinters.RemoveAll(p =>
                p.printer.IpAddress == printer.IpAddress &&
                p.printer.PrinterName == printer.PrinterName &&
                p.actionType == actionType);
        }

        // Clear loading status
        if (Utility.Instance.StatusPrinterReceipt != null)
        {
            // The loading flag is cleared even when other failed entries are still waiting.
            Utility.Instance.StatusPrinterReceipt.active = false;
        }
    }

    // Lazy instance of OrderListPrintService
    private OrderListPrintService GetOrderListPrintService()
    {
        // The service is created on first use and then reused. It receives
        // HandlePrinterConnectionErrorAsync so that its failures enter the same failed list and
        // dialog.
        if (_orderListPrintService == null)
        {
            _orderListPrintService = new OrderListPrintService(_logError, _logPrinter, HandlePrinterConnectionErrorAsync);
        }
        return _orderListPrintService;
    }

    /// <summary>
    /// Handles printer connection error by adding to failed printers list and showing retry dialog
    /// </summary>
    /// <param name="printer">The printer that failed</param>
    /// <param name="retryAction">Action to execute when retry is requested</param>
    /// <param name="actionType">Type of action that failed (for logging)</param>
    private async Task HandlePrinterConnectionErrorAsync(Printer printer, Func<Task> retryAction, string actionType, solbeto.Helper.PrintJobLogger logger = null, string receiptInfo = null)
    {
        // Registers a failure, waits 1.5 s so that other printers failing at about the same time
        // can join, and opens the combined dialog only if this is the last handler still waiting
        // and no dialog is already showing.
        bool shouldShowDialog = false;
        int pendingCount = 0;

        // Capture logger before async gap
        var capturedLogger = logger;

        // The pending counter is raised under the same lock that guards the list, so the count and
        // the entries stay consistent.
        lock (_failedPrintersLock)
        {
            _pendingDialogHandlers++;
            pendingCount = _pendingDialogHandlers;

            // Check if this printer is already in the failed list
            var existingEntry = _failedPrinters.FirstOrDefault(p =>
                p.printer.IpAddress == printer.IpAddress &&
                p.printer.PrinterName == printer.PrinterName &&
                p.actionType == actionType);

            // FirstOrDefault on a tuple list returns a default tuple when nothing matches, and its
            // null printer marks "not found".
            if (existingEntry.printer == null)
            {
                _failedPrinters.Add((printer, retryAction, actionType, capturedLogger, receiptInfo));
            }
            else
            {
                // Complete old logger and replace with updated one
                if (existingEntry.logger != null && existingEntry.logger != capturedLogger)
                {
                    // The replaced logger is completed and its summary written before the entry is
                    // dropped, so the earlier attempt's record is kept.
                    var oldSummary = existingEntry.logger.Complete();
                    if (oldSummary != null)
                        _logPrinter?.Information("{PrintJob}", oldSummary);
                }
                // The old entry is replaced rather than kept, so the dialog retries with the
                // newest retry action and receipt info.
                _failedPrinters.Remove(existingEntry);
                _failedPrinters.Add((printer, retryAction, actionType, capturedLogger, receiptInfo));
            }
        }

        // Wait to allow other printers that are also failing to add to the list
        await Task.Delay(1500);

        // For example, if three printers fail within 1.5 s, the counter rises to 1, 2 and 3, then
        // drops to 2, 1 and 0 as each delay ends. Only the third handler sees 0 and opens a dialog
        // listing all three.
        lock (_failedPrintersLock)
        {
            // The dialog code can reset the counter to 0 while handlers are still waiting, so the
            // counter is lowered only when it is above zero, which keeps it from going negative.
            if (_pendingDialogHandlers > 0)
                _pendingDialogHandlers--;
            // Only the last handler to finish waiting shows the dialog, if the failed list is non-empty
            if (_pendingDialogHandlers == 0 && !_isRetryDialogShowing && _failedPrinters.Count > 0)
            {
                _isRetryDialogShowing = true;
                shouldShowDialog = true;
            }
        }

        // Handlers that do not show the dialog return right after the delay; the one that shows it
        // waits here until the user answers.
        if (shouldShowDialog)
        {
            await ShowFailedPrintersRetryDialogAsync();
        }
    }

    /// <summary>
    /// Shows a combined dialog for all failed printers with retry options
    /// </summary>
    private async Task ShowFailedPrintersRetryDialogAsync()
    {
        // Every exit, including the catch block below, resets the dialog flag and the pending
        // counter so that later failures can open a dialog again.
        try
        {
            // Check if Application and Dispatcher are available
            if (Application.Current?.Dispatcher == null)
            {
                // Without a dispatcher no dialog can be shown; the flags are reset, but the
                // entries stay in the list.
                lock (_failedPrintersLock)
                {
                    _isRetryDialogShowing = false;
                    _pendingDialogHandlers = 0;
                }
                return;
            }

            // The dialog callback completes this source, so the method does not return until the
            // user has answered.
            var taskCompletionSource = new TaskCompletionSource<bool>();

            List<(Printer printer, Func<Task> retryAction, string actionType, solbeto.Helper.PrintJobLogger logger, string receiptInfo)> currentFailedPrinters;
            lock (_failedPrintersLock)
            {
                // A snapshot is taken so that printers failing after this point are not part of
                // this dialog; they stay in the list for a follow-up dialog.
                currentFailedPrinters = new List<(Printer printer, Func<Task> retryAction, string actionType, solbeto.Helper.PrintJobLogger logger, string receiptInfo)>(_failedPrinters);
            }

            if (currentFailedPrinters.Count == 0)
            {
                lock (_failedPrintersLock)
                {
                    _isRetryDialogShowing = false;
                    _pendingDialogHandlers = 0;
                }
                return;
            }

            // The printer-failure statistic is raised once for each dialog that reaches this
            // point.
            Utility.Instance.IncreaseStatCount(StatCountKey.fa_printer);

            // Build printer info with name and receipt info
            var printerInfoList = currentFailedPrinters
                .Select(p =>
                {
                    // Each printer appears as "- name", with its receipt info indented on the next
                    // line when there is any.
                    var info = $"- {p.printer.PrinterName}";
                    if (!string.IsNullOrEmpty(p.receiptInfo))
                        info += $"\n  {p.receiptInfo}";
                    return info;
                })
                .ToList();

            // A single failure gets a message with just that printer's line, while several
            // failures get a message with the count and one line per printer.
            string message = currentFailedPrinters.Count == 1
                ? $"เชื่อมต่อเครื่องพิมพ์ไม่ได้:\n{printerInfoList[0]}\n\nต้องการลองใหม่อีกครั้งหรือไม่"
                : $"เชื่อมต่อเครื่องพิมพ์ไม่ได้ {currentFailedPrinters.Count} เครื่อง:\n{string.Join("\n", printerInfoList)}\n\nต้องการลองใหม่ทั้งหมดอีกครั้งหรือไม่";

            // When auto-close setting is on, wait (up to 15 seconds) for the transaction success
            // dialog to close before presenting the retry dialog.
            if (SolveNorettings.isEnableCloseTransactionSuccessAuto)
            {
                // The check runs on the UI thread and is repeated every 500 ms while the success
                // view is open, giving up after 15000 ms, which is at most 30 waits.
                var isSuccessViewOpen = await Application.Current.Dispatcher.InvokeAsync(() => IsDialogServiceOpen("TransactionSuccessView"));
                for (int waitMs = 0; isSuccessViewOpen && waitMs < 15000; waitMs += 500)
                {
                    await Task.Delay(500);
                    isSuccessViewOpen = await Application.Current.Dispatcher.InvokeAsync(() => IsDialogServiceOpen("TransactionSuccessView"));
                }
            }

            // The stopwatch is read when the callback starts, so the logged RETRY_DIALOG duration
            // covers the time the dialog was open.
            var dialogStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The user's answer reaches the outer await through the completion source set in the
            // callback, not through this InvokeAsync.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Utility.Instance.ShowConfirmDialog(
                    $"เชื่อมต่อเครื่องพิมพ์ไม่ได้",
                    message,
                    StringExtenstions.Translate("Yes"),
                    StringExtenstions.Translate("No"),
                    SHOP_DIALOG_HOST,
                    async (result) =>
                    {
                        long dialogDurationMs = dialogStopwatch.ElapsedMilliseconds;
                        try
                        {
                            if (result)
                            {
                                // User clicked "Yes" - remove from list FIRST
                                lock (_failedPrintersLock)
                                {
                                    // The entries shown in this dialog and the flags are reset
                                    // before the retries start. A
                                    // retry that fails inside its own print method goes back
                                    // through HandlePrinterConnectionErrorAsync, and this reset
                                    // lets it build a fresh dialog instead of being dropped while
                                    // this one is still marked as showing.
                                    _failedPrinters.RemoveAll(p => currentFailedPrinters.Contains(p));
                                    _isRetryDialogShowing = false;
                                    _pendingDialogHandlers = 0;
                                }

                                // Delay to ensure dialog is fully gone before retry
                                await Task.Delay(200);

                                // Log user's decision + retry on each unique logger
                                var retriedLoggers = new HashSet<solbeto.Helper.PrintJobLogger>();
                                // Every entry gets a RETRY_DIALOG step, but a logger shared by
                                // several entries counts only one manual retry, because
                                // HashSet.Add returns false for a logger already seen.
                                foreach (var fp in currentFailedPrinters)
                                {
                                    if (fp.logger != null)
                                    {
                                        fp.logger.AddStepWithDuration("RETRY_DIALOG", dialogDurationMs, status: "ok", detail: fp.printer.PrinterName);
                                        if (retriedLoggers.Add(fp.logger))
                                            fp.logger.IncrementManualRetry();
                                    }
                                }

                                // Retry all printers in parallel
                                var printTasks = new List<Task>();
                                var stillFailed = new List<(Printer printer, Func<Task> retryAction, string actionType, solbeto.Helper.PrintJobLogger logger, string receiptInfo)>();
                                // The retries run in parallel on the thread pool, so additions to
                                // stillFailed are guarded by this lock.
                                object lockObj = new object();

                                foreach (var failedPrinter in currentFailedPrinters)
                                {
                                    // An entry without a retry action has already been removed
                                    // from the list and is not retried.
                                    if (failedPrinter.retryAction != null)
                                    {
                                        var printerInfo = failedPrinter;
                                        // SkipAutoRetry is set inside the task that runs the retry
                                        // and is cleared in its finally block, so automatic
                                        // retries are skipped only while this manual retry runs.
                                        printTasks.Add(Task.Run(async () =>
                                        {
                                            // Skip the automatic retry while this manual retry runs
                                            RawPrinterHelper.SkipAutoRetry.Value = true;
                                            try
                                            {
                                                // A retry such as OnPrintPromptPayAsync catches its
                                                // own errors and goes back through
                                                // HandlePrinterConnectionErrorAsync; stillFailed
                                                // only collects exceptions that escape the retry
                                                // action.
                                                await printerInfo.retryAction();
                                            }
                                            catch (Exception ex)
                                            {
                                                _logError?.Error(ex, $"Error retrying printer {printerInfo.printer.PrinterName}: {ex.Message}");
                                                printerInfo.logger?.SetError(ex.Message);
                                                lock (lockObj) { stillFailed.Add(printerInfo); }
                                            }
                                            finally
                                            {
                                                RawPrinterHelper.SkipAutoRetry.Value = false;
                                            }
                                        }));
                                    }
                                }

                                await Task.WhenAll(printTasks);

                                // Check if any printers still failed
                                if (stillFailed.Count > 0)
                                {
                                    // Some or all printers still failed - show dialog again
                                    lock (_failedPrintersLock)
                                    {
                                        // The entries that still fail are added back, and the
                                        // showing flag is set before the dialog is called again
                                        // without being awaited. This makes waiting handlers and
                                        // the check further down skip opening a second dialog.
                                        foreach (var failed in stillFailed)
                                        {
                                            _failedPrinters.Add(failed);
                                        }
                                        _isRetryDialogShowing = true; // The dialog is shown again below
                                    }

                                    // Show dialog again
                                    ShowFailedPrintersRetryDialogAsync();
                                }
                                else
                                {
                                    // All succeeded - complete all loggers
                                    var completedLoggers = new HashSet<solbeto.Helper.PrintJobLogger>();
                                    // When no retry threw, each distinct logger is completed once
                                    // and its summary logged.
                                    foreach (var fp in currentFailedPrinters)
                                    {
                                        if (fp.logger != null && completedLoggers.Add(fp.logger))
                                        {
                                            var summary = fp.logger.Complete();
                                            if (summary != null)
                                                _logPrinter.Information("{PrintJob}", summary);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // User clicked "No" - log skip and complete ALL loggers
                                var skipLoggers = new HashSet<solbeto.Helper.PrintJobLogger>();
                                // On "No", each distinct logger is marked as cancelled, gets an
                                // error RETRY_DIALOG step and is completed once.
                                foreach (var fp in currentFailedPrinters)
                                {
                                    if (fp.logger != null && skipLoggers.Add(fp.logger))
                                    {
                                        fp.logger.SetError("user cancelled retry");
                                        fp.logger.AddStepWithDuration("RETRY_DIALOG", dialogDurationMs, status: "error", detail: "user cancelled");
                                        var summary = fp.logger.Complete();
                                        if (summary != null)
                                            _logPrinter.Information("{PrintJob}", summary);
                                    }
                                }

                                // Clear receipt printing loading overlay
                                if (Utility.Instance.StatusPrinterReceipt != null)
                                {
                                    Utility.Instance.StatusPrinterReceipt.active = false;
                                }

                                // Reset state
                                lock (_failedPrintersLock)
                                {
                                    // Only the entries shown in this dialog are removed; entries
                                    // added while it was open stay for the check below.
                                    _failedPrinters.RemoveAll(p => currentFailedPrinters.Contains(p));
                                    _isRetryDialogShowing = false;
                                    _pendingDialogHandlers = 0;
                                }
                            }

                            // Printers that failed while this dialog was open get their own dialog.
                            bool showRemaining = false;
                            // For example, if printer B fails while the dialog for printer A is
                            // open, B's handler finds the flag set and returns. Once A's answer
                            // has been handled, this check opens a dialog for B.
                            lock (_failedPrintersLock)
                            {
                                if (_pendingDialogHandlers == 0 && !_isRetryDialogShowing && _failedPrinters.Count > 0)
                                {
                                    _isRetryDialogShowing = true;
                                    showRemaining = true;
                                }
                            }
                            if (showRemaining)
                            {
                                ShowFailedPrintersRetryDialogAsync();
                            }

                            // Completing the source releases the outer await with the user's
                            // answer.
                            taskCompletionSource.SetResult(result);
                        }
                        catch (Exception ex)
                        {
                            // Ensure state is reset on any exception
                            lock (_failedPrintersLock)
                            {
                                // SetException makes the outer await throw, so the catch block
                                // below also logs the error and resets the flags.
                                _isRetryDialogShowing = false;
                                _pendingDialogHandlers = 0;
                            }
                            taskCompletionSource.SetException(ex);
                        }
                    });
            });

            // Wait for dialog response
            await taskCompletionSource.Task;
        }
        catch (Exception ex)
        {
            // Ensure cleanup on any error
            _logError?.Error(ex, $"[DIALOG-ERROR] Error showing failed printers retry dialog: {ex.Message}");
            lock (_failedPrintersLock)
            {
                _isRetryDialogShowing = false;
                _pendingDialogHandlers = 0;
            }
        }
    }

    /// <summary>
    /// Prints one ticket, using the thermal path for types 0 and 3 and the all-device path for
    /// every other type. A failure is not added to the retry list; it is logged and shown as an
    /// alert carrying the exception message.
    /// </summary>
    private async Task OnPrintTicketAsync(Printer printer)
    {
        try
        {
            var content = TicketContents.Where(content => ((string)content.Tag).Equals(printer.PrinterName)).FirstOrDefault();

            if (printer.PrinterType is 0 or 3)
                await PrintOrderForThermalAsync(printer, content, false);
            else
                await PrintOrderForAllDeviceAsync(printer, content);
        }
        catch (Exception ex)
        {
            _logError.Error(ex, ex.Message);
            // The alert call is not awaited, so this method returns without waiting for the alert
            // to close.
            Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
        }
    }
    #endregion
}
