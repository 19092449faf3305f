/*
 * Prints a restaurant order list to a set of printers by building an order snapshot once and then
 * rendering and sending each copy off-screen. The split entry point groups printers by their
 * strategy value ("Full", "Category", "Item") and starts one snapshot-plus-delivery job per
 * product subset, each with its own job logger. Each job takes a copy of the order's products and
 * splits the printers into two lanes. The thermal lane renders bitmaps on the render dispatcher
 * from thread-pool workers and sends raw bytes. The AllDevice/DotMatrix lane queues element
 * rendering and PrintDialog printing onto that dispatcher. Both lanes share the snapshot's
 * PrintCounter, which each render raises by the copy index and then restores, and a single
 * 20-second wait bounds how long the job waits for them.
 */
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace solbeto.Services
{
    /// <summary>
    /// OrderList printing via the off-screen path: snapshot on the UI thread, then
    /// render + send wholly off-screen, in two parallel lanes (thermal worker +
    /// dispatcher-batched AllDevice). No UI visual tree, no emulated Show.
    /// </summary>
    public class OrderListPrintService
    {
        /// <summary>
        /// Receives failures from both delivery lanes and the outer catch of the print job.
        /// </summary>
        private readonly ILogger _logError;
        /// <summary>
        /// Receives only the job summary that the job logger returns when it completes.
        /// </summary>
        private readonly ILogger _logPrinter;
        /// <summary>
        /// Optional retry handler, given the printer, a delegate that repeats the send, the
        /// operation name, the job logger and the table name. Both call sites skip it when it is
        /// null.
        /// </summary>
        private readonly Func<Printer, Func<Task>, string, PrintJobLogger, string, Task> _handlePrinterError;

        /// <summary>
        /// All three dependencies are stored as given. A null error handler only turns off the
        /// retry step after a send failure.
        /// </summary>
        public OrderListPrintService(
            ILogger logError,
            ILogger logPrinter,
            Func<Printer, Func<Task>, string, PrintJobLogger, string, Task> handlePrinterError)
        {
            _logError = logError;
            _logPrinter = logPrinter;
            _handlePrinterError = handlePrinterError;
        }

        /// <summary>
        /// Lean off-screen print path with parallel DELIVERY for order-list prints.
        ///
        /// Architecture:
        ///   SNAPSHOT — build OrderListSnapshot, generate the QR when needed, optionally save an image.
        ///   Then two parallel lanes:
        ///     Lane A (thermal): per-printer worker renders each copy off-screen through the
        ///            render dispatcher and sends it to the printer. Workers run in parallel
        ///            via <see cref="Task.Run(Func{Task})"/>.
        ///     Lane B (AllDevice / label): per-printer render on the render dispatcher, converted
        ///            with GetFixedDocumentForTermal and printed via PrintDialog.
        ///   Both lanes are awaited together with a 20 s timeout.
        ///
        /// PrintCounter is restored after each capture so the same order can produce
        /// distinct cashier / kitchen / order copies without state leaking.
        /// </summary>
        public async Task PrintOrderListOffScreenAsync(
            OrderListPrintRequest request,
            List<Printer> printerList,
            Shop shopSetting,
            SolveNorettings solveNorettings,
            RawSummaryReceipt rawSummaryReceipt,
            TemplatePauseSale templatePauseSale,
            BankAccount bankAccount = null)
        {
            // Sub-jobs from the split strategy arrive with their own logger. Direct callers get
            // one built from the request's table, products and staff.
            PrintJobLogger jobLogger = request.Logger ?? BuildDefaultLogger(request);

            try
            {
                // === SNAPSHOT (UI thread runs this method) ===
                jobLogger.LogStep("DATA_PREPARE");
                // The snapshot captures the request, the printer list and the templates. Every
                // later step reads from it rather than from the arguments.
                OrderListSnapshot snapshot = OrderListSnapshotBuilder.Build(
                    request, printerList, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale);
                jobLogger.EndCurrentStep(metadata: new Dictionary<string, string>
                {
                    { "orderCount", snapshot.PauseSaleProductList?.Count.ToString() ?? "0" },
                    { "printType", snapshot.PrintPauseSaleType.ToString() },
                    { "printerCount", snapshot.PrinterList.Count.ToString() }
                });

                // Nothing is printed when the snapshot kept no printers. The finally block still
                // completes the logger and writes its summary.
                if (snapshot.PrinterList.Count == 0)
                    return;

                jobLogger.SetContext(snapshot.PauseSaleProductList?.Count ?? 0, snapshot.PrinterList.Count);

                // The QR image is only generated when the snapshot asks for it and does not
                // already carry an image. Requests that pass an image in skip the generation step.
                if (snapshot.isShowQRCodePromtPay && snapshot.QRCodePromtPayImage == null)
                {
                    jobLogger.LogStep("QR_GEN");
                    await OrderListSnapshotBuilder.GenerateQRAsync(snapshot, bankAccount);
                    jobLogger.EndCurrentStep();
                }

                // This reads the setting from Utility.Instance, not from the solveNorettings
                // argument.
                if (Utility.Instance.SolveNorettings.isEnableAutoSaveReceiptImage)
                {
                    try
                    {
                        jobLogger.LogStep("SAVE_IMAGE");
                        // Only the first template is used for the saved image, whichever printer
                        // it belongs to. With no templates, the step ends without saving anything.
                        ReceiptTemplate defaultTemplate = snapshot.Templates.FirstOrDefault();
                        if (defaultTemplate != null)
                        {
                            // The element is built, captured and released inside one dispatcher
                            // call, so it never leaves the render dispatcher.
                            await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                            {
                                var imageElement = OffScreenReceiptRenderer.CreateRenderedOrderListElement(
                                    snapshot, defaultTemplate, defaultTemplate.ReceiptWidth);
                                try
                                {
                                    // The file name joins the pause-sale name with a timestamp to
                                    // the second. Two saves of the same order within one second
                                    // produce the same name.
                                    string fileName = "OrderList_" + snapshot.PauseSaleForPrint.name + "_" +
                                                      DateTime.Now.ToString("yyyyMMdd_HHmmss");
                                    // The rendered element is released in the finally below, even
                                    // when capturing it to a file throws.
                                    Utility.Instance.CaptureElementToJpgFile(imageElement, fileName);
                                }
                                finally
                                {
                                    OffScreenReceiptRenderer.ReleaseRenderedElement(imageElement);
                                }
                            });
                        }
                        jobLogger.EndCurrentStep();
                    }
                    catch (Exception ex)
                    {
                        // A failed image save is recorded on the step but is not rethrown, so
                        // printing continues.
                        jobLogger.EndCurrentStep(status: "error", detail: ex.Message);
                    }
                }

                // === DELIVERY (parallel lanes) ===
                List<Task> deliveryTasks = new List<Task>();

                // Filter printers into the two delivery paths
                List<Product> productListToPrint = snapshot.PauseSaleProductList.ToList();
                // Only Thermal and GSv0 printers go to the bitmap lane. AllDevice and DotMatrix
                // printers are picked up for the other lane below.
                List<Printer> thermalPrinters = snapshot.PrinterList
                    .Where(p => p.PrinterType == (int)PrinterType.Thermal
                             || p.PrinterType == (int)PrinterType.GSv0)
                    .ToList();

                // Lane A: Thermal — partition once on UI thread, then N parallel worker chains
                if (thermalPrinters.Count > 0)
                {
                    var thermalParams = new List<ThermalRenderParam>();
                    foreach (Printer printer in thermalPrinters)
                    {
                        // Templates are matched to printers by exact printer name. A printer
                        // without a template is skipped silently.
                        ReceiptTemplate template = snapshot.Templates.FirstOrDefault(t => t.PrinterName == printer.PrinterName);
                        // Outside cashier mode, a printer whose category filter matches none of
                        // the products gets no job.
                        if (template == null || !HasCategorizedOrders(snapshot, printer, productListToPrint))
                            continue;

                        // Only Thermal and GSv0 reach this point, so Thermal gets image mode 0 and
                        // GSv0 gets 1.
                        int printImageMode = printer.PrinterType != (int)PrinterType.Thermal ? 1 : 0;
                        // The footer space has a floor of 200, and the feed count is that value
                        // divided by 100, rounded up. For example, 250 gives ceil(2.5) = 3, and
                        // 150 is raised to 200, which gives 2.
                        int whiteSpaceHeight = printer.WhiteSpaceFooterReceipt > 200 ? printer.WhiteSpaceFooterReceipt : 200;
                        int feedBeforeCut = (int)Math.Ceiling(whiteSpaceHeight / 100.0);
                        int printScale = 1;
                        // TryParse writes 0 when parsing fails, which overwrites the initial 1.
                        // The next check turns that 0, and any negative value, back into a scale
                        // of 1.
                        int.TryParse(printer.PrintScaleThermal, out printScale);
                        if (printScale <= 0) printScale = 1;

                        // Each printer's render settings are worked out once here, before any
                        // worker starts, so the workers only read them.
                        thermalParams.Add(new ThermalRenderParam
                        {
                            Printer = printer,
                            Template = template,
                            PrintImageMode = printImageMode,
                            FeedBeforeCut = feedBeforeCut,
                            PrintScale = printScale
                        });
                    }

                    if (thermalParams.Count > 0)
                    {
                        // The stopwatch covers only queuing the workers, because Task.Run returns
                        // at once. It does not include rendering or sending time.
                        jobLogger.LogStep("BITMAP_CAPTURE");
                        Stopwatch bmpSw = Stopwatch.StartNew();
                        foreach (ThermalRenderParam p in thermalParams)
                        {
                            ThermalRenderParam captured = p;
                            // The copy count is fixed per printer before its worker starts, and it
                            // is never below 1.
                            int capturedCopies = GetCopyCountForPrintType(captured.Printer, snapshot.PrintPauseSaleType);
                            // Each printer gets one thread-pool worker. Printers run in parallel
                            // with each other, while one printer's copies run strictly in order.
                            deliveryTasks.Add(Task.Run(async () =>
                            {
                                int copyIdx = 0;
                                while (copyIdx < capturedCopies)
                                {
                                    // The copy index is frozen for this iteration, so the
                                    // dispatcher delegate and the log calls see the copy being
                                    // rendered.
                                    int capturedCopyIdx = copyIdx;
                                    byte[] imageBytes = null;
                                    string captureError = null;

                                    Stopwatch renderSw = Stopwatch.StartNew();
                                    // Rendering runs on the render dispatcher. The image bytes and
                                    // any error are set inside the delegate and read here after
                                    // the await.
                                    await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
                                    {
                                        // Copy k renders with the counter raised by k, and the
                                        // counter is restored in the finally. For example, with a
                                        // counter of 5 and three copies, the copies render with 5,
                                        // 6 and 7, and the snapshot ends back at 5.
                                        int saved = snapshot.PrintCounter;
                                        snapshot.PrintCounter = saved + capturedCopyIdx;
                                        try
                                        {
                                            imageBytes = OffScreenReceiptRenderer.RenderOrderList(
                                                snapshot, captured.Template, captured.Printer.PrintWidth,
                                                captured.PrintScale, captured.PrintImageMode, captured.FeedBeforeCut);
                                        }
                                        catch (Exception captureEx)
                                        {
                                            captureError = captureEx.Message;
                                        }
                                        finally
                                        {
                                            snapshot.PrintCounter = saved;
                                        }
                                    });
                                    renderSw.Stop();
                                    // A render slower than 2000 ms only logs a warning through the
                                    // static Serilog logger. The copy is still sent.
                                    if (renderSw.ElapsedMilliseconds > 2000)
                                    {
                                        Log.Warning("[OffScreenRender] slow OrderList render: {Ms}ms for printer '{Name}' copy {Copy} (>{Threshold}ms threshold)",
                                            renderSw.ElapsedMilliseconds,
                                            captured.Printer.PrinterName,
                                            capturedCopyIdx,
                                            2000);
                                    }

                                    // A failed render skips only this copy. The loop moves on to
                                    // the next copy index.
                                    if (captureError != null)
                                    {
                                        _logError.Error("[ORDERLIST-PRINT] Printer '{PrinterName}' copy {Copy} render failed: {Err}",
                                            captured.Printer.PrinterName, capturedCopyIdx, captureError);
                                        copyIdx++;
                                        continue;
                                    }

                                    try
                                    {
                                        // One copy per call, because each loop pass has already
                                        // rendered its own copy with its own counter value.
                                        OffScreenReceiptRenderer.SendToPrinter(
                                            imageBytes, captured.Printer,
                                            captured.PrintImageMode, captured.FeedBeforeCut,
                                            request.isForcePrint, numberOfCopy: 1, isForceOpenCashDrawer: false,
                                            solveNorettings: solveNorettings, jobLogger: jobLogger);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logError.Error(ex, "[ORDERLIST-PRINT] Printer '{PrinterName}' copy {Copy} send failed",
                                            captured.Printer.PrinterName, capturedCopyIdx);
                                        if (_handlePrinterError != null)
                                        {
                                            // The retry delegate resends the bytes that were
                                            // already rendered. It returns a completed task
                                            // because the send call here is synchronous.
                                            byte[] retryBytes = imageBytes;
                                            await _handlePrinterError(captured.Printer, () =>
                                            {
                                                OffScreenReceiptRenderer.SendToPrinter(
                                                    retryBytes, captured.Printer,
                                                    captured.PrintImageMode, captured.FeedBeforeCut,
                                                    request.isForcePrint, numberOfCopy: 1, isForceOpenCashDrawer: false,
                                                    solveNorettings: solveNorettings, jobLogger: jobLogger);
                                                return Task.CompletedTask;
                                            }, "PrintOrderList", jobLogger, snapshot.TableName);
                                        }
                                    }
                                    // The index advances after a send or after a failed send and
                                    // retry, so every copy gets exactly one attempt before any
                                    // retry.
                                    copyIdx++;
                                }
                            }));
                        }
                        // The step metadata reports how many printers were queued, not how many
                        // copies were printed.
                        bmpSw.Stop();
                        jobLogger.EndCurrentStep(metadata: new Dictionary<string, string>
                            { { "printerCount", thermalParams.Count.ToString() },
                              { "durationMs", bmpSw.ElapsedMilliseconds.ToString() } });
                    }
                }

                // Lane B: AllDevice — per-printer dispatcher-batched render + WPF print.
                List<Printer> alldevicePrinters = snapshot.PrinterList
                    .Where(p => p.PrinterType == (int)PrinterType.AllDevice
                             || p.PrinterType == (int)PrinterType.DotMatrix)
                    .ToList();

                // Each AllDevice or DotMatrix printer with a matching template and products gets
                // one delegate. That delegate prints all of the printer's copies in order.
                foreach (Printer printer in alldevicePrinters)
                {
                    ReceiptTemplate template = snapshot.Templates.FirstOrDefault(t => t.PrinterName == printer.PrinterName);
                    if (template == null || !HasCategorizedOrders(snapshot, printer, productListToPrint))
                        continue;

                    // Capture loop variables for the closure
                    ReceiptTemplate capturedTemplate = template;
                    // These locals fix the loop's printer, template and copy count for the queued
                    // delegate.
                    Printer capturedPrinter = printer;
                    int capturedCopies = GetCopyCountForPrintType(printer, snapshot.PrintPauseSaleType);

                    // The whole copy loop for one printer is queued to the render dispatcher as a
                    // single async delegate at Normal priority.
                    deliveryTasks.Add(OffScreenRenderDispatcher.Instance.InvokeAsync(async () =>
                    {
                        int copyIdx = 0;
                        while (copyIdx < capturedCopies)
                        {
                            FrameworkElement imageElement = null;
                            // The counter is read again for each copy, so with a base of 5 the
                            // copies render as 5, 6, 7.
                            int savedCounter = snapshot.PrintCounter;
                            snapshot.PrintCounter = savedCounter + copyIdx;
                            try
                            {
                                // The element is laid out at the template's receipt width. Its
                                // size later becomes the print page size in
                                // PrintForAllDeviceAsync.
                                imageElement = OffScreenReceiptRenderer.CreateRenderedOrderListElement(
                                    snapshot, capturedTemplate, capturedTemplate.ReceiptWidth);
                                // Put the counter back once rendered, before the awaited print lets other jobs run.
                                snapshot.PrintCounter = savedCounter;
                                try
                                {
                                    // Printing reuses the rendered element directly. The element
                                    // is released only after printing and any retry have finished.
                                    await PrintForAllDeviceAsync(capturedPrinter, imageElement);
                                }
                                catch (Exception ex)
                                {
                                    // The copy index here is the live loop variable, which is
                                    // unchanged until the finally block has run.
                                    _logError.Error(ex, "[ORDERLIST-PRINT] AllDevice '{PrinterName}' copy {Copy} failed",
                                        capturedPrinter.PrinterName, copyIdx);
                                    if (_handlePrinterError != null)
                                    {
                                        // The retry prints the same rendered element again. The
                                        // element stays alive because the finally block waits for
                                        // the awaited handler to finish.
                                        FrameworkElement retryElement = imageElement;
                                        await _handlePrinterError(capturedPrinter, async () =>
                                        {
                                            await PrintForAllDeviceAsync(capturedPrinter, retryElement);
                                        }, "PrintOrderList", jobLogger, snapshot.TableName);
                                    }
                                }
                            }
                            finally
                            {
                                // Releasing here covers success, print failure and retry alike.
                                // When rendering itself threw, the element is still null and
                                // nothing is released.
                                if (imageElement != null)
                                    OffScreenReceiptRenderer.ReleaseRenderedElement(imageElement);
                                // Restore before next copy (so counter increments correctly across copies)
                                snapshot.PrintCounter = savedCounter;
                                imageElement = null;
                            }
                            copyIdx++;
                        }
                    }, DispatcherPriority.Normal));
                }

                // Wait for both lanes (20s overall timeout)
                if (deliveryTasks.Count > 0)
                {
                    // The job waits for whichever finishes first, all lanes or a 20 s delay. A
                    // timeout only records an error: the tasks are not cancelled, and their output
                    // may still print after this method returns.
                    Task allTasks = Task.WhenAll(deliveryTasks);
                    Task timeout = Task.Delay(TimeSpan.FromSeconds(20));
                    if (await Task.WhenAny(allTasks, timeout) != allTasks)
                        jobLogger.SetError("timeout: off-screen order list print tasks exceeded 20s");
                }
            }
            catch (Exception ex)
            {
                // Errors from outside the lanes' own handlers, such as building the snapshot or
                // generating the QR code, end the job here and are recorded on the job logger.
                jobLogger.SetError(ex.Message);
                _logError.Error(ex, "[ORDERLIST-PRINT] {Message}", ex.Message);
            }
            finally
            {
                // Complete returns null in some cases, and then no summary line is written.
                string summary = jobLogger.Complete();
                if (summary != null) _logPrinter.Information("{PrintJob}", summary);
            }
        }

        /// <summary>
        /// AllDevice print path: print the off-screen element directly via PrintDialog. No emulated Show.
        /// </summary>
        private static async Task PrintForAllDeviceAsync(Printer printer, FrameworkElement element)
        {
            // A printer without a name gets neither a print nor a paper cut.
            if (String.IsNullOrWhiteSpace(printer.PrinterName)) return;

            PrintDialog printDialog = new PrintDialog();
            if (printer.PrinterType == (int)PrinterType.AllDevice || printer.PrinterType == (int)PrinterType.DotMatrix)
            {
                // The page size comes from the element's actual laid-out size, so the element must
                // already have been measured and arranged.
                PageMediaSize myPageMediaSize = new PageMediaSize(element.ActualWidth, element.ActualHeight);
                printDialog.PrintTicket.PageMediaSize = myPageMediaSize;

                PrintQueueCollection printQueues;
                // The print server is disposed once the queue collection has been fetched. The
                // queues are then searched outside the using block.
                using (PrintServer printServer = new PrintServer()) { printQueues = printServer.GetPrintQueues(); }

                // Match against the received PrinterName, not the System's DefaultPrintQueue
                PrintQueue desiredQueue = printQueues.FirstOrDefault(item => item.Name.Equals(printer.PrinterName));
                // The name match is an exact, case-sensitive Equals. With no match, the dialog
                // keeps whatever queue it started with.
                if (desiredQueue != null)
                    printDialog.PrintQueue = desiredQueue;

                await Task.Delay(300);
                // The element is wrapped in a FixedDocument sized by the dialog's ticket and sent
                // as a single document.
                FixedDocument fd = PrinterHelper.GetFixedDocumentForTermal(element, printDialog);
                printDialog.PrintDocument(fd.DocumentPaginator, "OBLAREX OrderList");
            }

            // The cut is sent by printer name through the raw USB helper, after the document has
            // been handed to the print queue.
            if (printer.isEnableCutPaper)
                RawPrinterHelper.CutPageUSB(printer.PrinterName);
        }

        /// <summary>
        /// Filter check — Cashier mode always prints; every other mode requires categorized orders to exist.
        /// </summary>
        private static bool HasCategorizedOrders(OrderListSnapshot snapshot, Printer printer, List<Product> productList)
        {
            // Cashier copies carry the whole order, so category filtering is bypassed.
            if (snapshot.PrintPauseSaleType == PrintPauseSaleType.Cashier)
                return true;

            // The printer's category list decides which products it receives. An empty result
            // means the printer has nothing to print for this order.
            var categorizedOrders = ShopHelper.Instance.GetCategorizedOrders(productList, printer.SpecificPrintingCatelgoies);
            return categorizedOrders.Count > 0;
        }

        /// <summary>
        /// Per-printer copy count by print type.
        /// </summary>
        private static int GetCopyCountForPrintType(Printer printer, PrintPauseSaleType type)
        {
            int count;
            switch (type)
            {
                case PrintPauseSaleType.Cashier:
                    count = printer.NumberCopyReceipt;
                    break;
                case PrintPauseSaleType.Order:
                    count = printer.NumberCopyOrder;
                    break;
                default: // Kitchen, TakeHome, or any other
                    count = printer.NumberCopyPauseSale;
                    break;
            }
            // A zero or negative setting still yields one copy. For example, NumberCopyOrder = 0
            // prints once.
            return count <= 0 ? 1 : count;
        }

        /// <summary>
        /// Multi-job entry point: run one snapshot+delivery pipeline per matching printer group,
        /// each with its own <see cref="PrintJobLogger"/>.
        ///
        /// Strategy mapping (driven by <see cref="Printer.PrintPauseSaleType"/>):
        ///   "Full"     — printers that print the WHOLE order. One job for all such printers,
        ///                containing every product in <c>baseRequest.ProductList</c>.
        ///   "Category" — printers that print only a subset of the order. We split products by
        ///                <c>product.category._id</c> and create one job per category.
        ///                Each job builder will further filter by <c>printer.SpecificPrintingCatelgoies</c>.
        ///   "Item"     — per-item routing. One job per item.
        ///
        /// Each sub-job runs in parallel via Task.WhenAll.
        /// </summary>
        public async Task PrintOrderListWithSplitStrategyAsync(
            OrderListPrintRequest baseRequest,
            List<Printer> printerList,
            Shop shopSetting,
            SolveNorettings solveNorettings,
            RawSummaryReceipt rawSummaryReceipt,
            TemplatePauseSale templatePauseSale,
            BankAccount bankAccount = null)
        {
            // An empty or null product list returns without creating a logger or writing any log.
            if (baseRequest.ProductList == null || baseRequest.ProductList.Count == 0)
                return;

            // Cashier copy prints the FULL pause sale by design — always single-job
            if (baseRequest.PrintType == PrintPauseSaleType.Cashier)
            {
                // The cashier path passes the full printer list straight to the print job. Each
                // printer's strategy value and enable flags are not consulted here.
                await PrintOrderListOffScreenAsync(baseRequest, printerList, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale, bankAccount);
                return;
            }

            // Kitchen / TakeHome / Order — apply strategy split
            List<Printer> fullPrinters = FilterByStrategyAndType(printerList, baseRequest.PrintType, "Full", baseRequest.isForcePrint);
            List<Printer> categoryPrinters = FilterByStrategyAndType(printerList, baseRequest.PrintType, "Category", baseRequest.isForcePrint);
            List<Printer> itemPrinters = FilterByStrategyAndType(printerList, baseRequest.PrintType, "Item", baseRequest.isForcePrint);

            var subTasks = new List<Task>();

            // One "Full" job — all matching printers, all products
            if (fullPrinters.Count > 0)
            {
                // The "Full" job gets the unfiltered product list, so every matching printer
                // receives the whole order.
                subTasks.Add(PrintSubsetAsync(baseRequest, baseRequest.ProductList, fullPrinters, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale, bankAccount));
            }

            // One "Category" job per category — products in that category only
            if (categoryPrinters.Count > 0)
            {
                // Products are grouped by category id, and products without a category are left
                // out of category jobs. For example, A(c1), B(c2), C(c1), D(none) gives two jobs,
                // [A, C] and [B].
                var productsByCategory = baseRequest.ProductList
                    .Where(p => p.category != null)
                    .GroupBy(p => p.category._id)
                    .Select(g => g.ToList())
                    .ToList();

                foreach (var categoryProducts in productsByCategory)
                {
                    // Every category job is sent to all category printers. Each printer's own
                    // category filter then drops the jobs that do not concern it.
                    subTasks.Add(PrintSubsetAsync(baseRequest, categoryProducts, categoryPrinters, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale, bankAccount));
                }
            }

            // One "Item" job per item — single product
            if (itemPrinters.Count > 0)
            {
                foreach (var product in baseRequest.ProductList)
                {
                    // Each product becomes its own job sent to every item printer. For example, 3
                    // products and 2 printers make 3 jobs, each sent to both printers.
                    subTasks.Add(PrintSubsetAsync(baseRequest, new List<Product> { product }, itemPrinters, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale, bankAccount));
                }
            }

            // All sub-jobs run concurrently. Each one builds its own snapshot and has its own 20 s
            // wait, so this await can take longer than 20 s overall.
            if (subTasks.Count > 0)
                await Task.WhenAll(subTasks);
        }

        private static List<Printer> FilterByStrategyAndType(List<Printer> printerList, PrintPauseSaleType printType, string strategy, bool isForcePrint)
        {
            // The strategy string must match exactly. The enable flags then depend on the print
            // type, and for Cashier or any other type no printer passes.
            return printerList.Where(p =>
                p.PrintPauseSaleType != null
                && p.PrintPauseSaleType.Equals(strategy)
                && (printType == PrintPauseSaleType.Kitchen
                    ? (p.isEnablePrinter && p.isEnablePauseSale)
                    : printType == PrintPauseSaleType.TakeHome
                        ? (p.isEnablePrinter && p.isEnablePauseSale && p.isEnableTakeHome)
                        : printType == PrintPauseSaleType.Order
                            ? (p.isEnablePrinter && p.isEnableOrder || p.isDefault)
                            : false)
            ).ToList();
        }

        private Task PrintSubsetAsync(
            OrderListPrintRequest baseRequest,
            List<Product> subsetProducts,
            List<Printer> printers,
            Shop shopSetting,
            SolveNorettings solveNorettings,
            RawSummaryReceipt rawSummaryReceipt,
            TemplatePauseSale templatePauseSale,
            BankAccount bankAccount)
        {
            // A table name gives "#name", and a missing or blank name gives "-".
            // BuildDefaultLogger below uses the same labels.
            string table = baseRequest.PauseSale?.name;
            string tableDisplay = !String.IsNullOrWhiteSpace(table) ? "#" + table : "-";
            var subLogger = new PrintJobLogger(tableDisplay, "OrderList");
            subLogger.SetPrintType(baseRequest.PrintType.ToString());
            // The logger records the subset's product count but the whole pause-sale total.
            subLogger.SetTransactionInfo(subsetProducts.Count, baseRequest.PauseSale != null ? baseRequest.PauseSale.total : 0);
            subLogger.SetProductSummary(BuildProductSummary(subsetProducts));
            subLogger.SetStaffName(BuildStaffNameFromPauseSale(baseRequest.PauseSale));

            // The sub-request copies the display and print flags from the base request, swaps in
            // the product subset and the sub-logger, and keeps the same PrintCounter base.
            var subRequest = new OrderListPrintRequest
            {
                PauseSale = baseRequest.PauseSale,
                ProductList = subsetProducts,
                PrintType = baseRequest.PrintType,
                ViewPrintPauseSaleType = baseRequest.ViewPrintPauseSaleType,
                isShowPriceProduct = baseRequest.isShowPriceProduct,
                isShowPricePerUnit = baseRequest.isShowPricePerUnit,
                isShowDiscountPerUnit = baseRequest.isShowDiscountPerUnit,
                isShowBillDiscount = baseRequest.isShowBillDiscount,
                isShowQRCodePromtPay = baseRequest.isShowQRCodePromtPay,
                hideZeroPriceOrders = baseRequest.hideZeroPriceOrders,
                isForcePrint = baseRequest.isForcePrint,
                isReceiptCopied = baseRequest.isReceiptCopied,
                PrintCounter = baseRequest.PrintCounter,
                QRCodePromtPayImage = baseRequest.QRCodePromtPayImage,
                Logger = subLogger
            };

            // The job task is returned without awaiting, so the split method can start every
            // sub-job before it waits on any of them.
            return PrintOrderListOffScreenAsync(subRequest, printers, shopSetting, solveNorettings, rawSummaryReceipt, templatePauseSale, bankAccount);
        }

        /// <summary>
        /// Used when the caller supplies no logger. A null product list is counted as zero and
        /// summarised as an empty string.
        /// </summary>
        private static PrintJobLogger BuildDefaultLogger(OrderListPrintRequest request)
        {
            string table = request.PauseSale?.name;
            string tableDisplay = !String.IsNullOrWhiteSpace(table) ? "#" + table : "-";
            var logger = new PrintJobLogger(tableDisplay, "OrderList");
            logger.SetPrintType(request.PrintType.ToString());
            logger.SetTransactionInfo(request.ProductList != null ? request.ProductList.Count : 0,
                request.PauseSale != null ? request.PauseSale.total : 0);
            logger.SetProductSummary(BuildProductSummary(request.ProductList));
            logger.SetStaffName(BuildStaffNameFromPauseSale(request.PauseSale));
            return logger;
        }

        /// <summary>
        /// Produces one numbered line per product, such as "1. &lt;full name&gt; x2", where the
        /// number after x is the product's stock field.
        /// </summary>
        internal static string BuildProductSummary(List<Product> products)
        {
            if (products == null || products.Count == 0) return "";
            return String.Join("\n", products.Select((p, i) =>
                $"{i + 1}. {ShopHelper.Instance.GetProductFullName(p)} x{p.stock}"));
        }

        /// <summary>
        /// The name is chosen in order: name on receipt, then first and last name, then username,
        /// then an empty string. With only a last name set, the leading space from the join is
        /// trimmed away.
        /// </summary>
        internal static string BuildStaffName(Staff staff)
        {
            if (staff == null) return "";
            if (!String.IsNullOrWhiteSpace(staff.name_on_receipt)) return staff.name_on_receipt;
            string name = (staff.firstname + " " + staff.lastname).Trim();
            if (!String.IsNullOrWhiteSpace(name)) return name;
            return staff.username ?? "";
        }

        /// <summary>
        /// The staff detail in actual_staff_detail comes first. The staff field is only read when
        /// that detail does not deserialize to a staff object.
        /// </summary>
        internal static string BuildStaffNameFromPauseSale(PauseSale pauseSale)
        {
            if (pauseSale == null) return "";
            var staff = Utility.Instance.DeserializeObject<Staff>(pauseSale.actual_staff_detail);
            if (staff != null) return BuildStaffName(staff);
            staff = Utility.Instance.DeserializeObject<Staff>(pauseSale.staff);
            return BuildStaffName(staff);
        }

        /// <summary>
        /// Holds per-printer render settings computed before the thermal workers start. The workers
        /// only read these values.
        /// </summary>
        private class ThermalRenderParam
        {
            public Printer Printer { get; set; }
            public ReceiptTemplate Template { get; set; }
            public int PrintImageMode { get; set; }
            public int FeedBeforeCut { get; set; }
            public int PrintScale { get; set; }
        }
    }
}
