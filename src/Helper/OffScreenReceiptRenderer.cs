/*
 * Turns receipt and order-list templates into printer image bytes by laying out WPF views off
 * screen, and sends those bytes to USB or network printers one job at a time per device. Rendering
 * builds a Canvas whose DataContext is the snapshot, hosts a template view bound to the template,
 * and runs layout twice with dispatcher pumping in between. It then hands the view to
 * RawPrinterHelper for bitmap and byte conversion. Sending serializes work per printer key through
 * a shared semaphore map and spaces consecutive prints by a minimum gap kept in a second shared
 * map. Rendering must run on a thread with a WPF dispatcher, since it pumps
 * Dispatcher.CurrentDispatcher.
 */
using solbeto;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using ScreenHelper = WpfScreenHelper.Screen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace solbeto.Helper
{
    /// <summary>
    /// All state is static and shared by callers on any thread; both dictionaries use the same
    /// keys, built by UsbKey and NetKey.
    /// </summary>
    public static class OffScreenReceiptRenderer
    {
        /// <summary>
        /// Minimum milliseconds between the end of one print and the start of the next on the same
        /// key; if the last print finished 180 ms ago, the next one waits 320 ms.
        /// </summary>
        private const int INTER_PRINT_GAP_MS = 500;

        /// <summary>
        /// One SemaphoreSlim per printer key, created on first use and never removed, so each
        /// printer's jobs run one at a time while different printers proceed in parallel.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _perPrinterLocks 
            = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// UTC completion time of the latest successful copy per key; a key absent here means no
        /// gap is enforced.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _printerLastDoneUtc 
            = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// The prefixes keep USB and network keys apart in the shared maps; the network key
        /// includes the port, so two ports on one IP get separate locks.
        /// </summary>
        private static string UsbKey(string printerName) => "usb:" + printerName;
        private static string NetKey(string ipAddress, int port) => "net:" + ipAddress + ":" + port;

        private static SemaphoreSlim GetPrinterLock(string key)
        {
            // GetOrAdd may build a spare semaphore under a race, but only one instance is stored
            // and returned to every caller.
            return _perPrinterLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Blocks the calling thread for whatever remains of the gap and returns the milliseconds
        /// slept, or 0 when the key has no recorded print or the gap has already passed. Callers
        /// hold the key's lock here, so no other print on that key runs between the read and the
        /// sleep.
        /// </summary>
        private static int EnforceInterPrintGap(string key)
        {
            DateTime last;
            if (!_printerLastDoneUtc.TryGetValue(key, out last))
                return 0;

            var elapsed = (DateTime.UtcNow - last).TotalMilliseconds;
            if (elapsed >= INTER_PRINT_GAP_MS)
                return 0;

            // Ceiling rounds up so the full gap is kept; 499.2 ms elapsed gives a 1 ms sleep
            // rather than 0.
            var sleepMs = (int)Math.Ceiling(INTER_PRINT_GAP_MS - elapsed);
            // Logging errors are swallowed so a logger problem cannot stop the print.
            try { Serilog.Log.Information("[RawPrinter] cool-down sleep={Ms}ms key={Key} (last print {Elapsed:F0}ms ago, gap={Gap}ms)", sleepMs, key, elapsed, INTER_PRINT_GAP_MS); } catch { }
            System.Threading.Thread.Sleep(sleepMs);
            return sleepMs;
        }

        private static void RecordPrintCompletion(string key)
        {
            // The indexer overwrites any earlier value, so only the latest completion is kept.
            _printerLastDoneUtc[key] = DateTime.UtcNow;
        }

        /// <summary>
        /// Produces printer bytes for a receipt. The snapshot is the Canvas DataContext while the
        /// view's own DataContext is the template, so bindings inside the view can reach both. The
        /// view width is the template's ReceiptWidth when positive, otherwise printWidth;
        /// ReceiptWidth 0 and printWidth 576 give 576.
        /// </summary>
        public static byte[] RenderReceipt(ReceiptSnapshot snapshot, ReceiptTemplate template, int printWidth, int printScale, int printImageMode, int feedBeforeCut)
        {
            var container = new Canvas();
            container.DataContext = snapshot;

            var receiptTemplateView = new ReceiptTemplateView();
            receiptTemplateView.IsOffScreen = true;
            receiptTemplateView.DataContext = template;
            receiptTemplateView.Width = template.ReceiptWidth > 0 ? template.ReceiptWidth : printWidth;

            try
            {
                container.Children.Add(receiptTemplateView);

                // An infinite available size lets the content take its natural height, which then
                // becomes the arrange rectangle.
                container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                container.Arrange(new Rect(container.DesiredSize));
                container.UpdateLayout();
                // Pumping at Background priority lets queued binding and render work finish before
                // the next pass.
                PumpDispatcher();

                // The second layout pass picks up size changes from bindings or deferred work that
                // only completed during the first pump.
                container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                container.Arrange(new Rect(container.DesiredSize));
                container.UpdateLayout();
                PumpDispatcher();

                // Conversion runs inside the try so the finally still detaches the view if bitmap
                // creation throws.
                var bitmapData = RawPrinterHelper.GetBitmapDataFromElement(receiptTemplateView, printWidth, printScale);
                var imageBytes = RawPrinterHelper.GetImageBytesFromBitmapData(bitmapData, 24, printImageMode, feedBeforeCut);
                return imageBytes;
            }
            finally
            {
                // Clearing both DataContexts and the children unhooks the view from the snapshot
                // and template after each render, whether conversion succeeded or threw.
                receiptTemplateView.DataContext = null;
                container.DataContext = null;
                container.Children.Clear();
            }
        }

        /// <summary>
        /// Sends rendered bytes to the printer, choosing the USB or network path by
        /// PrinterInterface; when neither path's condition holds, nothing is sent. Each path holds
        /// the per-printer lock for the whole job, including the optional cash-drawer opening and
        /// every copy. It rethrows any print exception after recording a PRINTER_SEND step on
        /// jobLogger, when one is given.
        /// </summary>
        public static void SendToPrinter(byte[] imageBytes, Printer printer, int printImageMode, int feedBeforeCut,
            bool isForcePrint, int numberOfCopy, bool isForceOpenCashDrawer,
            SolveNorettings solveNorettings, PrintJobLogger jobLogger = null, int connectTimeoutMs = 5000)
        {
            // Null or empty bytes return before any lock is taken, so nothing is timed or logged.
            if (imageBytes == null || imageBytes.Length == 0) return;

            var printerInterface = printer.PrinterInterface;
            var printerName = printer.PrinterName;
            var ipAddress = printer.IpAddress;
            // Port must parse as an integer for network printers, or this throws before anything
            // prints.
            var port = printerInterface == (int)Model.Enum.PrinterInterface.IP ? int.Parse(printer.Port) : 0;
            var isEnableCashDrawer = printer.isEnableCashDrawer;
            var isEnableCutPaper = printer.isEnableCutPaper;
            var isEnableBeepSound = printer.isEnableBeepSound;
            var cashDrawerType = solveNorettings.CashDrawerType;
            var portCOMCashDrawer = solveNorettings.PortCOMCashDrawer;
            // Any interface other than USB is labeled Network in the job log.
            var jobDestination = printerInterface == (int)Model.Enum.PrinterInterfaceEnum.USB ? "USB" : "Network";

            if (printerInterface == (int)Model.Enum.PrinterInterfaceEnum.USB && !string.IsNullOrWhiteSpace(printerName))
            {
                var usbKey = UsbKey(printerName);
                var usbLock = GetPrinterLock(usbKey);
                // Measures how long this job queued behind others on the same printer; waits over
                // 50 ms are logged, and the time is reported as queueWaitMs.
                var lockSw = System.Diagnostics.Stopwatch.StartNew();
                // Wait has no timeout, so a job blocks until the current holder releases the lock
                // in its finally block.
                usbLock.Wait();
                lockSw.Stop();

                int coolDownMs = 0;
                try
                {
                    if (jobLogger != null && lockSw.ElapsedMilliseconds > 50)
                    {
                        try { Serilog.Log.Information("[RawPrinter] queued waitMs={WaitMs} key=usb:{Name}", lockSw.ElapsedMilliseconds, printerName); } catch { }
                    }

                    // Only the gap before the first copy is reported as coolDownMs; the gaps
                    // between later copies are not added to it.
                    coolDownMs = EnforceInterPrintGap(usbKey);

                    // The drawer opens only when the printer enables it, the call is not a forced
                    // print, and the caller asks for it; it opens once per job, before any copy.
                    if (isEnableCashDrawer && !isForcePrint && isForceOpenCashDrawer)
                    {
                        // Any CashDrawerType other than "Printer" uses the serial port named in
                        // the settings.
                        if (cashDrawerType.Equals("Printer"))
                        {
                            RawPrinterHelper.OpenCashDrawerUSB(printerName, solveNorettings.CustomCommandOpenCashDrawer);
                        }
                        else
                        {
                            RawPrinterHelper.OpenCashDrawerSerialPort(portCOMCashDrawer);
                        }
                    }

                    var printSw = System.Diagnostics.Stopwatch.StartNew();
                    string failureReason = null;
                    try
                    {
                        // A zero or negative copy count still prints once; numberOfCopy 0 gives
                        // one copy, while the logged copies value is the raw numberOfCopy.
                        var totalCopies = numberOfCopy > 0 ? numberOfCopy : 1;
                        for (int c = 0; c < totalCopies; c++)
                        {
                            if (c > 0)
                            {
                                // Later copies wait out the gap measured from the previous copy's
                                // recorded completion.
                                EnforceInterPrintGap(usbKey);
                            }
                            RawPrinterHelper.PrinterReceiptUSB(imageBytes, printerName, isEnableCutPaper, printImageMode, feedBeforeCut);
                            // Completion is recorded per copy, so a failure partway through the
                            // loop leaves the time of the last copy that finished.
                            RecordPrintCompletion(usbKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        failureReason = ex.Message;
                        // A bare throw keeps the original stack; the finally below logs the
                        // failure before the exception leaves.
                        throw;
                    }
                    finally
                    {
                        printSw.Stop();
                        if (jobLogger != null)
                        {
                            jobLogger.AddStepWithDuration(
                                "PRINTER_SEND",
                                printSw.ElapsedMilliseconds,
                                printerName,
                                "Thermal",
                                jobDestination,
                                failureReason == null ? "ok" : "error",
                                failureReason,
                                new Dictionary<string, string> { { "copies", numberOfCopy.ToString() }, { "queueWaitMs", lockSw.ElapsedMilliseconds.ToString() }, { "coolDownMs", coolDownMs.ToString() } }
                            );
                        }
                    }
                }
                finally
                {
                    // Released in finally so an exception from the drawer, the printer or the
                    // logger cannot leave the printer locked.
                    usbLock.Release();
                }
            }

            if (printerInterface == (int)Model.Enum.PrinterInterfaceEnum.NETWORK && !string.IsNullOrWhiteSpace(ipAddress))
            {
                var netKey = NetKey(ipAddress, port);
                var netLock = GetPrinterLock(netKey);
                var lockSw = System.Diagnostics.Stopwatch.StartNew();
                netLock.Wait();
                lockSw.Stop();

                int coolDownMs = 0;
                try
                {
                    // Unlike the USB path, this queue-wait log line is written whether or not a
                    // jobLogger is passed.
                    if (lockSw.ElapsedMilliseconds > 50)
                    {
                        try { Serilog.Log.Information("[RawPrinter] queued waitMs={WaitMs} key=net:{Ip}:{Port}", lockSw.ElapsedMilliseconds, ipAddress, port); } catch { }
                    }

                    coolDownMs = EnforceInterPrintGap(netKey);

                    if (isEnableCashDrawer && !isForcePrint && isForceOpenCashDrawer)
                    {
                        if (cashDrawerType.Equals("Printer"))
                        {
                            // Null is passed as the custom command, so CustomCommandOpenCashDrawer
                            // from the settings is only used on the USB path.
                            RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, null);
                        }
                        else
                        {
                            RawPrinterHelper.OpenCashDrawerSerialPort(portCOMCashDrawer);
                        }
                    }

                    var printSw = System.Diagnostics.Stopwatch.StartNew();
                    string failureReason = null;
                    // Sums automatic retry attempts over all copies for the job logger.
                    int totalAutoRetries = 0;
                    try
                    {
                        var totalCopies = numberOfCopy > 0 ? numberOfCopy : 1;
                        for (int c = 0; c < totalCopies; c++)
                        {
                            if (c > 0)
                            {
                                EnforceInterPrintGap(netKey);
                            }
                            // Each call returns how many automatic retries it needed, and
                            // connectTimeoutMs applies to every copy.
                            totalAutoRetries += RawPrinterHelper.PrinterReceiptNetwork(imageBytes, ipAddress, port, isEnableCutPaper, isEnableBeepSound, printImageMode, feedBeforeCut, connectTimeoutMs);
                            RecordPrintCompletion(netKey);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing call returns no count, so its retries are read from
                        // LastAutoRetryAttempts and added to those of the earlier copies.
                        totalAutoRetries += RawPrinterHelper.LastAutoRetryAttempts.Value;
                        failureReason = ex.Message;
                        throw;
                    }
                    finally
                    {
                        printSw.Stop();
                        if (jobLogger != null)
                        {
                            // Retries are added to the logger before the step, so both are
                            // recorded on success and on failure.
                            jobLogger.AddAutoRetryAttempts(totalAutoRetries);
                            jobLogger.AddStepWithDuration(
                                "PRINTER_SEND",
                                printSw.ElapsedMilliseconds,
                                printerName,
                                "Thermal",
                                jobDestination,
                                failureReason == null ? "ok" : "error",
                                failureReason,
                                new Dictionary<string, string> { { "copies", numberOfCopy.ToString() }, { "autoRetries", totalAutoRetries.ToString() }, { "queueWaitMs", lockSw.ElapsedMilliseconds.ToString() }, { "coolDownMs", coolDownMs.ToString() } }
                            );
                        }
                    }
                }
                finally
                {
                    netLock.Release();
                }
            }
        }

        /// <summary>
        /// Lays out a receipt view the same way as RenderReceipt, but returns it still hosted in
        /// its Canvas and bound, for callers that convert it themselves. ReleaseRenderedElement
        /// undoes the bindings and the parent link set up here.
        /// </summary>
        public static FrameworkElement CreateRenderedElement(ReceiptSnapshot snapshot, ReceiptTemplate template, double printWidth)
        {
            var container = new Canvas();
            container.DataContext = snapshot;

            var receiptTemplateView = new ReceiptTemplateView();
            receiptTemplateView.IsOffScreen = true;
            receiptTemplateView.DataContext = template;
            receiptTemplateView.Width = template.ReceiptWidth > 0 ? template.ReceiptWidth : printWidth;

            container.Children.Add(receiptTemplateView);

            container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            container.Arrange(new Rect(container.DesiredSize));
            container.UpdateLayout();
            PumpDispatcher();

            container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            container.Arrange(new Rect(container.DesiredSize));
            container.UpdateLayout();
            PumpDispatcher();

            return receiptTemplateView;
        }

        /// <summary>
        /// Reverses CreateRenderedElement or CreateRenderedOrderListElement by clearing the hosting
        /// Panel's DataContext and children, which detaches the element, then the element's own
        /// DataContext; null input is ignored.
        /// </summary>
        public static void ReleaseRenderedElement(FrameworkElement element)
        {
            if (element == null) return;
            // Parent is read before clearing, since removing the element from Children resets its
            // parent.
            if (element.Parent is Panel panel)
            {
                panel.DataContext = null;
                panel.Children.Clear();
            }
            element.DataContext = null;
        }

        /// <summary>
        /// Same flow as RenderReceipt but for an order-list view built by SetupOrderListView;
        /// cleanup reaches the Canvas through the view's Parent.
        /// </summary>
        public static byte[] RenderOrderList(OrderListSnapshot snapshot, ReceiptTemplate template, int printWidth, int printScale, int printImageMode, int feedBeforeCut)
        {
            var receiptTemplateView = SetupOrderListView(snapshot, template, printWidth);
            try
            {
                var bitmapData = RawPrinterHelper.GetBitmapDataFromElement(receiptTemplateView, printWidth, printScale);
                var imageBytes = RawPrinterHelper.GetImageBytesFromBitmapData(bitmapData, 24, printImageMode, feedBeforeCut);
                return imageBytes;
            }
            finally
            {
                receiptTemplateView.DataContext = null;
                if (receiptTemplateView.Parent is Panel panel)
                {
                    panel.DataContext = null;
                    panel.Children.Clear();
                }
            }
        }

        /// <summary>
        /// Returns the laid-out order-list view still hosted and bound; ReleaseRenderedElement
        /// detaches it.
        /// </summary>
        public static FrameworkElement CreateRenderedOrderListElement(OrderListSnapshot snapshot, ReceiptTemplate template, double printWidth)
        {
            return SetupOrderListView(snapshot, template, printWidth);
        }

        /// <summary>
        /// Builds and lays out a PrintContentPauseSaleView like the receipt path, also putting the
        /// template's PrinterName in Tag. After layout it calls
        /// OrderListGrid_TargetUpdated_OffScreen and pumps once more, so that method's changes are
        /// processed before the view is returned.
        /// </summary>
        private static PrintContentPauseSaleView SetupOrderListView(OrderListSnapshot snapshot, ReceiptTemplate template, double printWidth)
        {
            var container = new Canvas();
            container.DataContext = snapshot;

            var receiptTemplateView = new PrintContentPauseSaleView();
            receiptTemplateView.IsOffScreen = true;
            receiptTemplateView.DataContext = template;
            receiptTemplateView.Tag = template.PrinterName;
            receiptTemplateView.Width = template.ReceiptWidth > 0 ? template.ReceiptWidth : printWidth;

            container.Children.Add(receiptTemplateView);

            container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            container.Arrange(new Rect(container.DesiredSize));
            container.UpdateLayout();
            PumpDispatcher();

            container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            container.Arrange(new Rect(container.DesiredSize));
            container.UpdateLayout();
            PumpDispatcher();

            receiptTemplateView.OrderListGrid_TargetUpdated_OffScreen(template);
            PumpDispatcher();

            return receiptTemplateView;
        }

        /// <summary>
        /// Runs a nested dispatcher loop that processes the work queued ahead of this Background
        /// item, at that priority or higher, until the item clears frame.Continue and the loop
        /// exits. It uses the calling thread's CurrentDispatcher, so it must run on the thread that
        /// owns the visuals.
        /// </summary>
        private static void PumpDispatcher()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { frame.Continue = false; }));
            Dispatcher.PushFrame(frame);
        }
    }
}
