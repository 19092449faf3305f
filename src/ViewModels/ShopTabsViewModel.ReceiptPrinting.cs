/*
 * Prints receipts, reprints them and routes QR-code payment data for the shop screen's view model.
 * PrintReceiptOffScreenAsync builds a snapshot of the receipt, generates its images, and then
 * sends it to every matching printer at once: thermal printers on thread-pool tasks, and WPF or A5
 * printers on the off-screen dispatcher. Every stage reports to the receipt's optional job logger,
 * which is completed once in a finally block. OnPrintReceiptAgain dispatches on the receipt type.
 * It either pushes QR or bank data to the customer display or activity publishers, or it loads the
 * transaction into view-model properties and then calls the off-screen printer. The other methods
 * save a PromptPay slip as a JPG, pull rendered template elements out of list views, and build,
 * render and print order label stickers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Prism.Mvvm;
using Prism.Regions;
using LibVLCSharp.Shared;
using OpenCvSharp;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.LabelPrinter;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using solbeto.Views.ItemViews;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Every stage is bracketed by LogStep/EndCurrentStep on the optional logger, so a null
        /// logger silently skips all diagnostics. An early return, an exception or a timeout still
        /// reaches the finally block, which completes the log exactly once.
        /// </summary>
        private async Task PrintReceiptOffScreenAsync(PrintReceipt receipt)
        {
            var _jobLogger = receipt.logger;
            try
            {
                // The drawer is opened before any data is prepared, so a later failure in
                // rendering or printing does not stop the drawer from opening.
                if (receipt.isOpenCashdrawer)
                {
                    _jobLogger?.LogStep("CASH_DRAWER");
                    await OpenCashDrawerAsync();
                    _jobLogger?.EndCurrentStep();
                }

                _jobLogger?.LogStep("DATA_PREPARE");
                // Every later stage reads from this snapshot rather than from the receipt, and the
                // builder also receives this view model as a source.
                var snapshot = ReceiptSnapshotBuilder.Build(receipt, this);
                // The metadata records the order count, with 0 when the list is null, and whether
                // installment history exists, for example orderCount=3, hasInstallments=False.
                _jobLogger?.EndCurrentStep(metadata: new Dictionary<string, string>
                {
                    ["orderCount"] = snapshot.OrderListReceipt != null ? snapshot.OrderListReceipt.Count.ToString() : "0",
                    ["hasInstallments"] = (snapshot.InstallmentsHistory != null).ToString()
                });

                // The same image generation runs in both branches: once when the shop's barcode
                // setting is on, or else when the transaction carries a non-blank e-tax code. The
                // branches differ only in the step name they log.
                if (ShopSetting.barcode_status)
                {
                    _jobLogger?.LogStep("BARCODE_GEN");
                    await ReceiptSnapshotBuilder.GenerateImagesAsync(snapshot, ShopSetting);
                    _jobLogger?.EndCurrentStep();
                }
                else if (snapshot.TransactionReceipt.reference_tax_invoice_abbreviate != null &&
                         !string.IsNullOrWhiteSpace(snapshot.TransactionReceipt.reference_tax_invoice_abbreviate.etax_code))
                {
                    _jobLogger?.LogStep("ETAX_QR_GEN");
                    await ReceiptSnapshotBuilder.GenerateImagesAsync(snapshot, ShopSetting);
                    _jobLogger?.EndCurrentStep();
                }

                // PromptPay QR generation runs for every receipt and is not bracketed as a logged
                // step.
                await ReceiptSnapshotBuilder.GeneratePromptPayQRCodeAsync(snapshot, BankAccountList);

                if (snapshot.InstallmentsHistory != null)
                {
                    _jobLogger?.LogStep("LOAD_INSTALLMENT");
                    await ReceiptSnapshotBuilder.LoadInstallmentAsync(snapshot, _repository);
                    _jobLogger?.EndCurrentStep();
                }

                // Delivery receipts also go to printers flagged only for the cash drawer, while
                // other receipts go to receipt-enabled or default printers only.
                bool isDeliveryReceipt = receipt.type == PrintReceiptType.ReceiptDelivery;

                // Select target printers
                var printers = isDeliveryReceipt
                    ? PrinterList.Where(p => p.isEnableReceipt || p.isEnableCashDrawer || p.isDefault).ToList()
                    : PrinterList.Where(p => p.isEnableReceipt || p.isDefault).ToList();

                // With no target printers the method returns here, after the drawer and image work
                // have already run.
                if (printers.Count == 0) return;

                _jobLogger?.SetContext(snapshot.OrderListReceipt?.Count ?? 0, printers.Count);

                // Only wait for this save if the user has opted in to auto-saving.
                if (Utility.Instance.SolveNorettings.isEnableAutoSaveReceiptImage)
                {
                    // Awaiting an empty callback at Normal priority lets work already queued on
                    // the off-screen dispatcher at that priority run before printing starts.
                    await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                    {
                    }, DispatcherPriority.Normal);
                }

                // ── PARALLEL PRINT (ยิงพร้อมกัน ไม่ต้องรอกัน) ──────────────────────
                var allTasks = new List<Task>();
                
                // 1) Pre-load ALL thermal printer bitmaps in parallel using PrintEscPosContentAsync
                var thermalPrinters = printers
                    .Where(p => p.isEnablePrinter && (p.PrinterType == (int)Model.Enum.PrinterType.NativePrinter || p.PrinterType == (int)Model.Enum.PrinterType.AdapterPrinter))
                    .ToList();

                // Native and adapter printer types take the ESC/POS path, and each gets its own
                // thread-pool task, so slow printers do not hold each other up.
                if (thermalPrinters.Count > 0)
                {
                    foreach (var printer in thermalPrinters)
                    {
                        // Capture loop-invariant values as local constants so no closure
                        // depends on printer.PrinterInterface / printer.PrinterType.
                        var capturedPrinter         = printer;
                        var capturedPrintWidth      = printer.PrintWidth;
                        // A non-numeric PrintScaleThermal throws here, outside the task. The outer
                        // catch then reports it, and tasks already queued are not awaited.
                        var capturedPrintScale      = int.Parse(printer.PrintScaleThermal);
                        // Image mode is 1 for the native type and 0 for the adapter type.
                        var capturedPrintImageMode  = printer.PrinterType == (int)Model.Enum.PrinterType.NativePrinter ? 1 : 0;
                        // The footer whitespace is raised to at least 200 and then divided by 100
                        // and rounded up. A value of 150 becomes 200 and gives a feed of 2, while
                        // 350 gives ceil(3.5) = 4.
                        var minEscPosFooter5mm      = printer.WhiteSpaceFooterReceipt > 200 ? printer.WhiteSpaceFooterReceipt : 200;
                        var capturedFeedBeforeCut   = Math.Ceiling(minEscPosFooter5mm / 100.0).ToInt();
                        var capturedNumberOfCopy    = isDeliveryReceipt
                            ? printer.NumberCopyReceiptDelivery
                            : printer.NumberCopyReceipt;
                        // A copy count of zero or less is treated as one copy, so a misconfigured
                        // count still prints once.
                        if (capturedNumberOfCopy <= 0) capturedNumberOfCopy = 1;
                        // Interface code 0 maps to USB, and any other value maps to Network.
                        var capturedPInterface = printer.PrinterInterface == 0 ? "USB" : "Network";

                        allTasks.Add(Task.Run(async () =>
                        {
                            // Each task catches its own exception and records it on the logger, so
                            // one failing printer neither faults Task.WhenAll nor stops the
                            // others.
                            try
                            {
                                await Utility.Instance.PrintEscPosContentAsync(
                                    snapshot,
                                    capturedPrintWidth,
                                    capturedPrintScale,
                                    capturedPrintImageMode,
                                    capturedFeedBeforeCut,
                                    capturedNumberOfCopy,
                                    capturedPInterface,
                                    capturedPrinter);
                            }
                            catch (Exception escEx)
                            {
                                _jobLogger?.SetError($"ThermalPrint({capturedPInterface}): {escEx.Message}");
                            }
                        }));
                    }
                }

                // 2) Loop over all printers for WPF/A5 rendering.
                foreach (var printer in printers)
                {
                    // This loop acts only on the WPF and A5 types among enabled printers, so
                    // thermal printers picked up above are skipped by the type check below.
                    if (!printer.isEnablePrinter) continue;
                    var p = printer;

                    // WPF These must run on the OffScreen STA thread.
                    if (p.PrinterType == (int)Model.Enum.PrinterType.WpfPrinter || p.PrinterType == (int)Model.Enum.PrinterType.A5Printer)
                    {
                        // The same copy rule as the thermal path applies: the delivery count for
                        // delivery receipts, the normal count otherwise, and at least one copy.
                        var capturedNumberOfCopy = isDeliveryReceipt ? p.NumberCopyReceiptDelivery : p.NumberCopyReceipt;
                        if (capturedNumberOfCopy <= 0) capturedNumberOfCopy = 1;
                        allTasks.Add(OffScreenRenderDispatcher.Instance.InvokeAsync(async () =>
                        {
                            try
                            {
                                var templateView = ExtractPrintContentsFromListView<ReceiptTemplateView>(
                                    "ReceiptContentListView", "ReceiptContent", snapshot.ReceiptContentList);
                                // If the list view yields no template views, this printer gets
                                // nothing and its operation ends quietly.
                                if (templateView.Count == 0) return;

                                foreach (var view in templateView)
                                {
                                    // Only the first template whose Tag string occurs within the
                                    // printer name is filled from the snapshot. Matching is by
                                    // substring, not by equality.
                                    if (p.PrinterName.Contains((string)view.Tag)) { SetupReceiptContentsForPrint(view, snapshot); break; }
                                }

                                var printContentsForPrinter = ExtractPrintContentsFromListView<PrintOrderTemplateView>(
                                    "ReceiptContentListView", "ReceiptContent", snapshot.ReceiptContentList);

                                // Wait for WPF layout to emit its first pulse before rasterizing.
                                try { await Task.Delay(16); } catch { }

                                    if (p.PrinterType == (int)Model.Enum.PrinterType.WpfPrinter)
                                    {
                                        // Each rendered page is sent to the system print dialog
                                        // path in turn with the configured copy count, and null
                                        // pages are skipped.
                                        var bmps = Utility.Instance.RenderPrintContentsToBitmaps(printContentsForPrinter, 72, 3508, 2480, p.PrinterPaperSize, true);
                                        foreach (var bmp in bmps)
                                        {
                                            if (bmp != null) await A4Printer.PrintA4BitmapWithSystemDialogAsync(bmp, p.PrinterName, capturedNumberOfCopy);
                                        }
                                    }
                                else
                                {
                                    // A5 WPF Normal Document path
                                    await A5Printer.PrintOrderContentsWithStyle(printContentsForPrinter, p.PrinterName, capturedNumberOfCopy);
                                }
                            }
                            catch (Exception ex) { _jobLogger?.SetError($"WPF/A5 printer ({p.PrinterName}): {ex.Message}"); }
                        }, DispatcherPriority.Normal));
                    }
                }

                // Wait ALL off-screen print tasks (thermal bitmap + wpf/A5) to complete.
                // Timeout after 20s so the JobLogger is never left permanently incomplete.
                if (allTasks.Count > 0)
                {
                    // The 20-second race ends only the wait. Tasks still running keep going in the
                    // background after the timeout is logged.
                    var allOffScreenTasks = Task.WhenAll(allTasks);
                    var finished = await Task.WhenAny(allOffScreenTasks, Task.Delay(TimeSpan.FromSeconds(20)));
                    if (finished != allOffScreenTasks)
                        _jobLogger?.SetError("timeout: off-screen print tasks exceeded 20s");
                }

                return;
            }
            catch (Exception ex)
            {
                // Any exception escaping the stages is written to the job log and the error log,
                // and is then shown to the user in the shop dialog host.
                _jobLogger?.SetError(ex.Message);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
            finally
            {
                if (_jobLogger != null)
                {
                    // Complete may return null, in which case nothing is written to the printer
                    // log.
                    var logEntry = _jobLogger.Complete();
                    if (logEntry != null) _logPrinter.Information("{PrintJob}", logEntry);
                }
            }
        }

        /// <summary>
        /// Because the method is async void, the outer try/catch is the only place its exceptions
        /// are handled. Each branch dispatches on the receipt type and reads the matching payload
        /// object from the receipt.
        /// </summary>
        private async void OnPrintReceiptAgain(PrintReceipt receipt)
        {
            try
            {
                // The e-tax code and QR image are cleared on every call, so values from an earlier
                // receipt are not carried into this one.
                ETaxCode = "";
                ETaxQRCodeImage = null;

                if (receipt.type == PrintReceiptType.PromptPay)
                {
                    PromptPayQRCodeImage = receipt.promptPayData.promptPayBitmap;
                    PromptPayAmt = receipt.promptPayData.promptPayAmt;
                    // Only the KBank and Beam QR types keep a partner transaction id, and every
                    // other type resets it to empty.
                    if (receipt.promptPayData.qrcodeType.Equals("QRCodeKbank") ||
                        receipt.promptPayData.qrcodeType.Equals("QRCodeBeam"))
                    {
                        PartnerTxnUid = receipt.promptPayData.partnerTxnUid;
                    }
                    else
                    {
                        PartnerTxnUid = "";
                    }
                    notifier.ShowInformation("พิมพ์ใบแจ้งยอด คิวอาร์โค้ด");
                    OnPrintPromptPayList(true);
                }
                else if (receipt.type == PrintReceiptType.DownloadPromptPay)
                {
                    PromptPayQRCodeImage = receipt.promptPayData.promptPayBitmap;
                    PromptPayAmt = receipt.promptPayData.promptPayAmt;
                    PartnerTxnUid = receipt.promptPayData.partnerTxnUid;
                    notifier.ShowInformation("บันทึกใบแจ้งยอด คิวอาร์โค้ด");

                    OnDownloadPromptPay(receipt.promptPayData.promptPayAmt);
                }
                else if (receipt.type == PrintReceiptType.ShowPromptPayInCustomerDisplay)
                {
                    // These branches copy the payment data onto the shared customer display
                    // object, mark it "process", and publish it through the event aggregator.
                    CustomerDisplayData.promptPayQRCodeImage = receipt.promptPayData.promptPayBitmap;
                    CustomerDisplayData.kbankAccountName = receipt.promptPayData.kbankAccountName;
                    CustomerDisplayData.qrcodeCreateAt = receipt.promptPayData.qrcodeCreateAt;
                    CustomerDisplayData.isLoadingQRCodeKbank = receipt.promptPayData.isLoadingQRCodeKbank;
                    CustomerDisplayData.qrcodeType = receipt.promptPayData.qrcodeType;
                    CustomerDisplayData.status = "process";
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
                }
                else if (receipt.type == PrintReceiptType.ShowQRCODEInCustomerDisplay)
                {
                    CustomerDisplayData.onlinePayment = receipt.promptPayData.onlinePayment;
                    CustomerDisplayData.status = "process";
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
                }
                else if (receipt.type == PrintReceiptType.ShowBankAccountImageInCustomerDisplay)
                {
                    CustomerDisplayData.bankAccount = receipt.promptPayData.bankAccount;
                    CustomerDisplayData.status = "process";
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
                }
                else if (receipt.type == PrintReceiptType.SOLVENORhowPromptPay)
                {
                    // The SOLVENORhow branches pass the payment data and an amount read from
                    // solveNorhowPromptPay to their publish methods.
                    PublishSOLVENORhowQrCodePaymentActivity(receipt.solveNorhowPromptPay.code, receipt.solveNorhowPromptPay.amount);
                }
                else if (receipt.type == PrintReceiptType.SOLVENORhowOnlinePayment)
                {
                    // The amount comes from solveNorhowPromptPay, so that object must be set for
                    // this type too.
                    PublishSOLVENORhowOnlinePaymentActivity(receipt.promptPayData.onlinePayment, receipt.solveNorhowPromptPay.amount);
                }
                else if (receipt.type == PrintReceiptType.SOLVENORhowBankAccount)
                {
                    PublishSOLVENORhowBankAccountActivity(receipt.promptPayData.bankAccount, receipt.solveNorhowPromptPay.amount);
                }
                else if (receipt.type == PrintReceiptType.ReceiptDelivery)
                {
                    // The delivery branch loads the stored transaction into the view-model
                    // properties that receipt rendering reads, and then prints through the
                    // off-screen path.
                    TransactionReceipt = receipt.transaction;
                    isUseRegisterVat = TransactionReceipt.register_vat;
                    SelectedCashRegister = TransactionReceipt.cash_register;
                    isTaxExclusive = !TransactionReceipt.setting_shop_tax_inclusive;
                    SelectedActualStaff = TransactionReceipt.actual_staff_detail;
                    PrintReceiptType = receipt.type;

                    InstallmentsHistory = receipt.installmentsHistory;
                    var member = TransactionReceipt.buyer_detail;

                    // Round-tripping the orders through serialization gives separate objects, so
                    // the recalculation below does not change the transaction's own order_list.
                    var clonedOrders = Utility.Instance.DeserializeObjectList<Model.Order>(
                        Utility.Instance.SerializeObject(TransactionReceipt.order_list));

                    // The rounding, ceiling, tax-inclusive and discount-rounding rules are taken
                    // from the transaction, so the reprinted figures follow the settings saved
                    // with it.
                    ShopHelper.Instance.HandleUpdateOrderListForReceipt(
                        clonedOrders, member,
                        TransactionReceipt.order_price_rounding_rule,
                        TransactionReceipt.order_price_rounding_rule_value,
                        TransactionReceipt.ceiling_status,
                        TransactionReceipt.setting_shop_tax_inclusive,
                        TransactionReceipt.order_discount_rounding_rule,
                        TransactionReceipt.order_discount_rounding_rule_value);

                    OrderListReceipt = GetOrderListReceipt(clonedOrders);

                    // A non-empty segment list is used as is. Otherwise the single
                    // segment_detail_type is wrapped in a one-item list, which can hold null.
                    if (TransactionReceipt.segment_detail_type_list != null && TransactionReceipt.segment_detail_type_list.Count > 0)
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionReceipt.segment_detail_type_list);
                    else
                        SegmentDetailTypeList = new ObservableCollection<SegmentDetail> { TransactionReceipt.segment_detail_type };

                    // The first delivery-type segment with a non-blank reference number supplies
                    // FoodDeliveryNumber, and null is used otherwise.
                    var deliveryConfig = SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == (int)PaymentMethodType.delivery);
                    FoodDeliveryNumber = deliveryConfig != null && !string.IsNullOrWhiteSpace(deliveryConfig.reference_number)
                        ? deliveryConfig.reference_number
                        : null;
                    // The empty case is guarded because Max throws on an empty sequence.
                    StockOrderMax = clonedOrders.Count > 0 ? clonedOrders.Max(order => order.stock) : 0;

                    var currencyDecimal = Utility.Instance.ShopCurrency.decimal_places;
                    SubTotalExcludeVatValue = TransactionReceipt.sub_total_exclude_vat;
                    GrandTotalBeforeTax = TransactionReceipt.sub_total;

                    // Layout 4 shows the sum of the VAT-exclusive and VAT subtotals, and all other
                    // layouts show the grand total.
                    if (TransactionReceipt.vat_layout == (int)VatLayoutEnum.VATLAYOUT_4)
                        SubTotalAll = TransactionReceipt.sub_total_exclude_vat.Addition(TransactionReceipt.sub_total).ToDouble();
                    else
                        SubTotalAll = TransactionReceipt.grand_total;

                    TaxVat = ShopHelper.Instance.GetVatForReceipt(
                        TransactionReceipt.sub_total_exclude_vat, TransactionReceipt.sub_total,
                        TransactionReceipt.grand_total, currencyDecimal);

                    // A reprint is always forced and never opens the cash drawer.
                    receipt.isForcePrint = true;
                    receipt.isOpenCashdrawer = false;

                    // Start per-job diagnostics log BEFORE printing — correct stopwatch timing
                    if (receipt.logger == null)
                    {
                        // A logger is created only when the receipt lacks one. Its transaction
                        // info is the order count, with 0 when the list is null, and grand_total
                        // plus rounding_amount.
                        var reprintLogger = new PrintJobLogger(receipt.id, receipt.type.ToString());
                        if (receipt.transaction != null)
                            reprintLogger.SetTransactionInfo(
                                receipt.transaction.order_list?.Count ?? 0,
                                receipt.transaction.grand_total + receipt.transaction.rounding_amount);
                        receipt.logger = reprintLogger;
                    }

                    await PrintReceiptOffScreenAsync(receipt);

                }
                else if (receipt.type == PrintReceiptType.ReceiptOrder)
                {
                    // An order receipt builds a fresh pause-sale record from the transaction's
                    // comment, staff and code. It uses the actual staff when present, or else the
                    // recorded staff, and prints with the queue number.
                    TransactionReceipt = receipt.transaction;
                    PauseSaleForPrint = new PauseSale();
                    PauseSaleForPrint.note = TransactionReceipt.comment;
                    PauseSaleForPrint.staff = TransactionReceipt.staff;
                    PauseSaleForPrint.reference_receipt_code = TransactionReceipt.code;
                    PauseSaleStaff = TransactionReceipt.actual_staff_detail != null ? TransactionReceipt.actual_staff_detail : TransactionReceipt.staff_detail;
                    PrintOrderReceiptOffScreen(true, receipt.queueNumber);
                }
                else
                {
                    // All other types are printed as marked copies through the off-screen path,
                    // with a logger created first when none is attached.
                    if (receipt.logger == null)
                    {
                        var reprintLogger = new PrintJobLogger(receipt.id, receipt.type.ToString());
                        if (receipt.transaction != null)
                            reprintLogger.SetTransactionInfo(
                                receipt.transaction.order_list?.Count ?? 0,
                                receipt.transaction.grand_total + receipt.transaction.rounding_amount);
                        receipt.logger = reprintLogger;
                    }

                    receipt.isReceiptCopied = true;
                    receipt.isForcePrint = true;
                    await PrintReceiptOffScreenAsync(receipt);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        private async void OnDownloadPromptPay(double amount)
        {
            // Only enabled printers flagged for receipts, the cash drawer, or as default qualify,
            // and the first of them decides which rendered slip is saved.
            List<Printer> printerReceipt = PrinterList.Where(printer => printer.isEnablePrinter && (printer.isEnableReceipt || printer.isEnableCashDrawer || printer.isDefault)).ToList();

            if (printerReceipt.Count > 0)
            {
                SetupPromptPayContentsForPrint();

                // The slip is matched by exact equality between its Tag and the printer name, and
                // is null when no slip matches.
                var element = PromptPayContents.Where(content => ((string)content.Tag).Equals(printerReceipt[0].PrinterName)).FirstOrDefault();
                var nowDate = DateTime.Now.ToString("yyyyMMdd_HHmmss", new CultureInfo("en-US"));
                // The amount uses the current culture's N2 format. Under en-US, 150 gives a name
                // ending "_qrcode_150.00baht" after the en-US timestamp.
                var filename = string.Format("{0}_qrcode_{1}baht", nowDate, amount.ToString("N2"));

                // The pause and the Render-priority dispatch give the freshly set-up slip time to
                // lay out before it is captured.
                await Task.Delay(200);
                await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    Utility.Instance.CaptureElementToJpgFile(element, filename, true, null);
                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            else
            {
                notifier.ShowWarning("กรุณาตั้งค่าเครื่องพิมพ์ก่อนใช้งาน");
            }
        }

        #region Receipt DP Content
        /// <summary>
        /// Returns the named element from each list item's data template, and an empty list when
        /// the list view is not found.
        /// </summary>
        private List<T> ExtractPrintContentsFromListView<T>(string listViewName, string templateElementName) where T : FrameworkElement
        {
            var contentList = new List<T>();
            ListView listView = _ShopView.FindName(listViewName) as ListView;
            if (listView == null) return contentList;

            // UpdateLayout is called so that item containers exist before they are looked up.
            // Items still without a container are logged as a warning and skipped, not treated as
            // errors.
            listView.UpdateLayout();
            for (int i = 0; i < listView.Items.Count; i++)
            {
                var lvItem = listView.ItemContainerGenerator.ContainerFromItem(listView.Items[i]) as ListViewItem;
                if (lvItem == null) { _logError.Warning("ContainerFromItem returned null for item index {Index} in {ListView}", i, listViewName); continue; }

                var cp = FindVisualChild<ContentPresenter>(lvItem);
                if (cp == null) continue;

                DataTemplate dataTemplate = cp.ContentTemplate;
                if (dataTemplate == null) continue;

                T element = dataTemplate.FindName(templateElementName, cp) as T;
                if (element != null) contentList.Add(element);
            }

            return contentList;
        }

        #endregion

        #region Prompt Pay Contents

        private void SetupPromptPayContentsForPrint()
        {
            // Replaces PromptPayContents with the slips currently rendered in the PromptPay list
            // view.
            PromptPayContents = ExtractPrintContentsFromListView<PromptPayTemplateView>("PromptPayContentListView", "PromptPayContent");
        }

        #endregion
        #region LabelSticker
        /// <summary>
        /// The category setting is a single string checked with substring Contains. An empty value
        /// or "all" accepts every product. Otherwise, a setting such as "a1,b2" accepts a product
        /// whose own or parent category id is "b2".
        /// </summary>
        private bool isToPrintableLabelCategories(Product order)
        {
            var printableCategories = Utility.Instance.OrderStickerSetting.printableCategories;
            var categoryId = order.category._id;
            var parentCategoryId = order.category.parent_id;

            bool isAllCategory = string.IsNullOrEmpty(printableCategories) || printableCategories.Equals("all");

            bool containsCategory = isAllCategory || printableCategories.Contains(categoryId) ||
                            (parentCategoryId != null && printableCategories.Contains(parentCategoryId));

            return containsCategory;
        }

        private async void PrintLabelStickerNormal(TransactionData transaction, int queueNumber)
        {
            // In Chrome mode the whole job is handed to the label service and none of the native
            // rendering below runs.
            if (Utility.Instance.OrderStickerSetting.printerMode.ToLower() == "chrome")
            {
                LabelPrinterService.Instance.PrintOrderLabelWithChrome(TransactionReceipt, QueueNumber, false, false);
                return;
            }

            List<LabelSticker> labelStickerList = new List<LabelSticker>();
            var products = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(transaction.order_list));
            bool isEnableDigitalScale = Utility.Instance.SolveNorettings.isEnableDigitalScale;

            // The total feeds the "n/total" sequence text. With two printable products of stock 2
            // and 3 it is 5 labels. With the digital scale on, each printable product counts once,
            // giving 2.
            var allLabelQty = products.Select(order =>
            {
                var categoryId = order.category._id;
                var parentCategoryId = order.category.parent_id;

                if (isToPrintableLabelCategories(order))
                {
                    if (!isEnableDigitalScale) return order.stock;

                    return 1;
                }
                else return 0;

            }).Sum();

            int seq = 1;
            var extraSet = Utility.Instance.SolveNorettings.ExtraSettingsObj;
            var showQueueBarcode = extraSet != null && extraSet.showQueueBarCodeInOrderLabel && queueNumber > 0;
            // The queue barcode value is prefix, dash, receipt prefix, then number. With no extra
            // settings, no receipt prefix and queue 12, it reads "PQ-12".
            var queueBarcodePrefix = extraSet == null ? "PQ" : (extraSet.queueBarcodePrefix ?? "PQ");
            // The translated "NotShow" text is removed from the receipt prefix, so that setting
            // adds nothing to the barcode.
            var prefix2 = (Utility.Instance.SolveNorettings.QueueReceiptPrefix ?? "").Replace("NotShow".Translate(), "");
            var qNum2 = queueNumber.ToString();
            var queueBarcodeValue = queueBarcodePrefix + "-" + prefix2 + qNum2;

            // Pre-generate barcode ONCE outside the loop — this runs only once regardless of qty
            System.Windows.Media.Imaging.BitmapImage queueBarcodeImage = null;
            if (showQueueBarcode)
            {
                try
                {
                    // The CODE_128 image is encoded as PNG into memory. OnLoad caching reads the
                    // stream fully during EndInit, so the stream can be disposed when the using
                    // block ends.
                    queueBarcodeImage = new System.Windows.Media.Imaging.BitmapImage();
                    using (var ms = new System.IO.MemoryStream())
                    {
                        var writer = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions { Height = 50, Width = 300, Margin = 0, PureBarcode = true }
                        };
                        using (var bitmap = writer.Write(queueBarcodeValue))
                        {
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            ms.Position = 0;
                            queueBarcodeImage.BeginInit();
                            queueBarcodeImage.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                            queueBarcodeImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            queueBarcodeImage.StreamSource = ms;
                            queueBarcodeImage.EndInit();
                            queueBarcodeImage.Freeze(); // Cross-thread safe
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If generation fails, the labels are still built, with a null barcode image.
                    Serilog.Log.Error(ex, "ShopTabsViewModel: Error generating queue barcode for label");
                    queueBarcodeImage = null;
                }
            }

            products.ForEach(order =>
            {
                int i = 0;
                // Without the digital scale, one label is added per unit of stock. With it, the
                // loop adds a single label and breaks, and its name shows the weighed quantity and
                // unit.
                while (order.stock > i && isToPrintableLabelCategories(order))
                {
                    string sku = Utility.Instance.GetSKUName(order.sku_list);
                    string productName = Utility.Instance.ProductNameForPrintingKitchenOrder(order.name);

                    // Price shows the unit price when stock is 1 and total_paid otherwise, with
                    // spaces removed. Queue 0 gets fixed text instead of a queue label.
                    LabelSticker label = new LabelSticker()
                    {
                        Name = isEnableDigitalScale ? $"{productName} ({order.stock}{order.unit.name})" : order.name,
                        Sku = string.IsNullOrEmpty(sku) ? null : sku,
                        Price = Utility.Instance.DisplayCurrencyType(order.stock == 1 ? order.price : order.total_paid, DisplayCurrencyType.symbol).Replace(" ", ""),
                        Datetime = DateTime.Now.ToString("dd/MM/yy HH:mm:ss", new CultureInfo("en-US")),
                        Queue = queueNumber == 0 ? "OBLAREX" : $"{"Queue".Translate()}: {(Utility.Instance.SolveNorettings.QueueReceiptPrefix ?? "").Replace("NotShow".Translate(), "")}{queueNumber}",
                        Code = "#" + transaction.code,
                        Sequence = $"{seq}/{allLabelQty}",
                        Detail = order.enable_topping ? order.topping_display : null,
                        Note = string.IsNullOrEmpty(order.note_display) ? null : "Note: " + order.note_display,
                        LabelStyle = "Normal",
                        ShowQueueBarcode = showQueueBarcode,
                        QueueBarcode = queueBarcodeValue,
                        QueueBarcodeImage = queueBarcodeImage
                    };

                    labelStickerList.Add(label);
                    if (isEnableDigitalScale) { seq++; break; } // else add qty stickers

                    i++;
                    seq++;
                }
            });

            // Assign new collection to LabelStickerList
            LabelStickerList = new ObservableCollection<LabelSticker>(labelStickerList);

            // Wait for the UI controls to be rendered
            await Task.Delay(500);

            // Find the newly rendered LabelTemplateView
            var rootElement = _ShopView.FindName("LabelTemplateView") as DependencyObject;
            // If the template view or its list view is not found, the labels are assigned but
            // nothing is printed.
            var labelTemplateView = rootElement as LabelTemplateView;

            if (labelTemplateView != null)
            {
                var listView = FindVisualChild<System.Windows.Controls.ListView>(labelTemplateView);
                if (listView != null)
                {
                    var bitmaps = new List<System.Drawing.Bitmap>();
                    try
                    {
                        // Grab each rendered label bitmap
                        for (int i = 0; i < listView.Items.Count; i++)
                        {
                            var lvItem = (System.Windows.Controls.ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(listView.Items[i]);
                            if (lvItem != null)
                            {
                                var cp = FindVisualChild<ContentPresenter>(lvItem);
                                if (cp != null)
                                {
                                    var dataTemplate = cp.ContentTemplate;
                                    var element = dataTemplate.FindName("LabelTemplateItemView", cp) as LabelTemplateItemView;

                                    // When the template name lookup fails, the item's visual tree
                                    // is searched for the label view instead.
                                    if (element == null)
                                        element = FindVisualChild<LabelTemplateItemView>(lvItem);

                                    if (element != null)
                                    {
                                        var bitmap = Utility.Instance.CaptureElementToBitmap(element);
                                        bitmaps.Add(bitmap);
                                    }
                                }
                            }
                        }

                        // Use the native label printer driver
                        LabelPrinterService.Instance.PrintOrderLabelWithNative(bitmaps.ToArray(), null);
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, "Error capturing label bitmaps: " + ex.Message);
                    }
                    finally
                    {
                        foreach (var bitmap in bitmaps)
                        {
                            bitmap?.Dispose();
                        }
                        bitmaps.Clear();
                    }
                }
            }
        }
        #endregion
    }
}
