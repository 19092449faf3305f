/*
 * Sends rendered WPF elements, receipts and orders, to configured printers and opens cash drawers.
 * There are two printing routes: AllDevice and DotMatrix printers go through a WPF PrintDialog
 * with a fixed document sized to the element, while thermal-style printers get raw image data over
 * USB by printer name or over a TCP connection by IP and port, with network sends run on the
 * thread pool. Receipt methods follow the flags on the Printer record (receipt, cash drawer, cut
 * paper, beep) and repeat output per copy, pausing 300 ms after each copy in the thermal paths.
 * Order methods print as many copies as the larger of the pause-sale and order counts. Cash
 * drawers open through the printer or through a serial port, chosen by
 * SolveNorettings.CashDrawerType, and network drawer commands finish in ConnectCallback.
 */
#region using

using Serilog;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PrintDialog = System.Windows.Controls.PrintDialog;
using System.Windows.Threading;
using System.Net.Sockets;
using Brushes = System.Windows.Media.Brushes;
using Bitmap = System.Drawing.Bitmap;
using PrinterTypeEnum = solbeto.Model.Enum.PrinterType;
using solbeto.Extensions;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Data.Common;
using System.Text.Json;
using System.Windows.Media.Animation;
#endregion

namespace solbeto.ViewModels
{ 
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region PrinterService

        /// <summary>
        /// Acts only for a USB printer with a non-blank name whose type is AllDevice or DotMatrix.
        /// Other printer types, and IP printers, return without printing anything.
        /// </summary>
        private async Task PrintElementForAllDeviceAsync(Printer printer, FrameworkElement element)
        {
            // Queuing an identity delegate at Render priority on the current dispatcher means the
            // element is read only after work already queued at higher priority has run. That
            // gives earlier binding and layout a chance to settle before ActualWidth and
            // ActualHeight are used.
            var elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() => { return element; }, DispatcherPriority.Render);
            string printerName = printer.PrinterName;
            int printerType = printer.PrinterType;
            int printerInterface = printer.PrinterInterface;
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                var printDialog = new PrintDialog();
                if (printerType == (int)PrinterTypeEnum.AllDevice || printerType == (int)PrinterTypeEnum.DotMatrix)
                {
                    // The page matches the element's rendered size in device-independent units
                    // (1/96 inch). For example, a 280 x 600 element gives a 280 x 600 page, so a
                    // receipt prints as one page at its natural length.
                    PageMediaSize receiptPageSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                    printDialog.PrintTicket.PageMediaSize = receiptPageSize;
                    PrintQueueCollection printQueues;
                    using (PrintServer printServer = new PrintServer())
                    {
                        printQueues = printServer.GetPrintQueues();
                    }
                    // The queue is matched by exact, case-sensitive name, and FirstOrDefault
                    // yields null when no local queue has that name.
                    PrintQueue printQueue = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                    printDialog.PrintQueue = printQueue;
                    // A fixed 300 ms pause comes before the document is built from the element.
                    await Task.Delay(300);
                    // The helper builds the fixed document from both the element and the dialog,
                    // so the page size and queue must already be set on the dialog at this point.
                    var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);
                    printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                }
            }
        }

        /// <summary>
        /// Captures the element to a GDI+ bitmap and sends it as raw printer data, over USB or the
        /// network. Both send calls pass true for the cut/paper flag and a line spacing of 24. The
        /// bitmap is disposed in the finally block whichever way the method ends.
        /// </summary>
        private async Task PrintElementForThermalAsync(Printer printer, FrameworkElement element)
        {
            Bitmap rawImageBitmap = null;
            try
            {
            // The capture runs directly on the calling thread, without the Render-priority wait
            // that PrintOrderForThermalAsync uses before capturing.
            rawImageBitmap = Utility.Instance.CaptureElementToBitmap(element);
            string printerName = printer.PrinterName;
            int printerType = printer.PrinterType;
            int printerInterface = printer.PrinterInterface;
            int printWidth = printer.PrintWidth;
            // Thermal and GSv0 printers use the thermal scale string, and all other types use the
            // all-device one. A non-numeric value makes int.Parse throw, and the finally block
            // still disposes the captured bitmap.
            int printScale = ((printer.PrinterType == (int)PrinterTypeEnum.Thermal || printer.PrinterType == (int)PrinterTypeEnum.GSv0)) ? int.Parse(printer.PrintScaleThermal) : int.Parse(printer.PrintScaleAllDevice);
            string ipAddress = printer.IpAddress;
            // Port must parse as an integer for network printers, or the method throws before
            // anything is printed.
            int port = printerInterface == (int)PrinterInterface.IP ? int.Parse(printer.Port) : 0;
            // Thermal printers get image mode 0 and every other type, including GSv0, gets mode 1.
            int printImageMode = (printerType != (int)PrinterTypeEnum.Thermal) ? 1 : 0;
            // The footer whitespace has a floor of 200: a setting of 150 becomes 200, and 350
            // stays 350.
            int printWhiteSpaceFooter = (printer.WhiteSpaceFooterReceipt < 200 ? 200 : printer.WhiteSpaceFooterReceipt);
            // Feed lines before the cut are the footer divided by 100, rounded up: 200 gives 2 and
            // 350 gives 4, since 3.5 rounds up.
            int feedBeforeCut = Math.Ceiling((double)printWhiteSpaceFooter / 100).ToInt();
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, true, 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
            }
            else if (printerInterface == (int)PrinterInterface.IP && !String.IsNullOrWhiteSpace(ipAddress))
            {
                // The background send works on its own copy of the bitmap. The using block
                // disposes that copy only after the awaited send has finished, and the original is
                // disposed in finally.
                using (var cloned = (Bitmap)rawImageBitmap.Clone())
                {
                    await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(cloned, printWidth, printScale, ipAddress, port, true, false, 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut, limitPerRequest: LIMIT_PER_REQUEST));
                }
            }
            }
            finally
            {
                // This runs on success and also after a parse or send exception, so the captured
                // bitmap is released in every case.
                if (rawImageBitmap != null)
                {
                    rawImageBitmap.Dispose();
                    rawImageBitmap = null;
                }
            }
        }

        /// <summary>
        /// Prints receipts through the WPF print path for USB printers and opens the cash drawer
        /// first when that is allowed. IP printers get nothing from this method, not even a log
        /// entry. The dialog and print server are kept in shared fields and reused across calls.
        /// </summary>
        private async Task PrintReciptForAllDeviceAsync(Printer printer, FrameworkElement element, bool isForcePrint = false, int numberOfCopy = 1, bool isForceOpenceCashDrawer = true, bool isSchedulePrint = false)
        {
            // The logger may be absent; every logging call below uses a null-conditional call, so
            // logging is simply skipped.
            var _jobLogger = Utility.Instance.StatusPrinterReceipt?.printReceipt.logger;
            // This label is used only in the log entry. Any type other than DotMatrix is reported
            // as AllDevice.
            string _pType = printer.PrinterType == (int)PrinterTypeEnum.DotMatrix ? "DotMatrix" : "AllDevice";
            var elementForPrint = await Dispatcher.CurrentDispatcher.InvokeAsync(() => { return element; }, DispatcherPriority.Render);
            string printerName = printer.PrinterName;
            int printerInterface = printer.PrinterInterface;
            bool isEnableReceipt = printer.isEnableReceipt;
            bool isEnableCashDrawer = printer.isEnableCashDrawer;
            bool isEnableCutPaper = printer.isEnableCutPaper;
            var cashDrawerType = SolveNorettings.CashDrawerType;
            var serialOpenCashDrawer = SolveNorettings.PortCOMCashDrawer;
            // This delay setting is passed to DelayForPrinterInSec before each document is built.
            double microsDelay = _technicalPrinterConfiguration.microDelay;
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                // The drawer opens only when the printer has it enabled, the print is not forced,
                // and the caller has not turned off drawer opening. This happens before any paper
                // output.
                if (isEnableCashDrawer && !isForcePrint && isForceOpenceCashDrawer)
                {
                    // Only the exact, case-sensitive value "Printer" sends the drawer command
                    // through the USB printer. Any other value goes to the configured serial port.
                    if (cashDrawerType.Equals("Printer"))
                    {
                        RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer);
                    }
                    else
                    {
                        RawPrinterHelper.OpenCashDrawerSerialPort(serialOpenCashDrawer);
                    }
                }

                // Both shared fields are created together on first use, and only _printDialog is
                // checked. Later calls reuse the same dialog, so its PrintTicket and PrintQueue
                // are overwritten on every print.
                if (_printDialog == null)
                {
                    _printDialog = new PrintDialog();
                    _printServer = new PrintServer();
                }

                // The timing covers all copies and cut commands together, and it is logged as a
                // single PRINTER_SEND step.
                var swPrint = Stopwatch.StartNew();
                // A forced print ignores isEnableReceipt and numberOfCopy and prints exactly one
                // copy. For printer types other than AllDevice and DotMatrix, only the cut command
                // is sent.
                if (isForcePrint)
                {
                    if (printer.PrinterType == (int)PrinterTypeEnum.AllDevice || printer.PrinterType == (int)PrinterTypeEnum.DotMatrix)
                    {
                        PageMediaSize receiptPageSize = new PageMediaSize(elementForPrint.ActualWidth, elementForPrint.ActualHeight);
                        _printDialog.PrintTicket.PageMediaSize = receiptPageSize;
                        // Print queues are listed again on every print, so the lookup reflects the
                        // current set of local queues.
                        var printQueues = _printServer.GetPrintQueues();
                        PrintQueue printQueue = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                        _printDialog.PrintQueue = printQueue;
                        await DelayForPrinterInSec(microsDelay);
                        var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrint, _printDialog);
                        _printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                    }

                    if (isEnableCutPaper)
                    {
                        RawPrinterHelper.CutPageUSB(printerName);
                    }
                }
                else if (isEnableReceipt)
                {
                    // A numberOfCopy of zero or less prints nothing, but the PRINTER_SEND step is
                    // still logged with that count.
                    for (int i = 0; i < numberOfCopy; i++)
                    {
                        if (printer.PrinterType == (int)PrinterTypeEnum.AllDevice || printer.PrinterType == (int)PrinterTypeEnum.DotMatrix)
                        {
                            PageMediaSize receiptPageSize = new PageMediaSize(elementForPrint.ActualWidth, elementForPrint.ActualHeight);
                            _printDialog.PrintTicket.PageMediaSize = receiptPageSize;
                            var printQueues = _printServer.GetPrintQueues();
                            PrintQueue printQueue = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                            _printDialog.PrintQueue = printQueue;
                            await DelayForPrinterInSec(microsDelay);
                            var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrint, _printDialog);
                            _printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                        }

                        if (isEnableCutPaper)
                        {
                            RawPrinterHelper.CutPageUSB(printerName);
                        }
                    }
                }
                swPrint.Stop();
                _jobLogger?.AddStepWithDuration("PRINTER_SEND", swPrint.ElapsedMilliseconds, printerName, _pType, "USB",
                    metadata: new Dictionary<string, string> { { "copies", numberOfCopy.ToString() } });
            }
        }

        /// <summary>
        /// Renders the receipt once into raw image bytes and sends those bytes once per copy, over
        /// USB or TCP, opening the cash drawer first when allowed. The capture step and each send
        /// step are timed and logged. If capture fails or yields no bytes, the method returns
        /// before any drawer or printer action.
        /// </summary>
        private async Task PrintReciptForThermalAsync(Printer printer, FrameworkElement element, bool isForcePrint = false, int numberOfCopy = 1, bool isForceOpenceCashDrawer = true, bool isSchedulePrint = false)
        {
            var _jobLogger = Utility.Instance.StatusPrinterReceipt?.printReceipt.logger;
            string _pInterface = printer.PrinterInterface == (int)PrinterInterface.USB ? "USB" : "Network";
            string _pType = "Thermal";
            // The configured printer delay runs before any settings are read or anything is
            // captured.
            await DelayForPrinterInSec(_technicalPrinterConfiguration.microDelay);
            int printerInterface = printer.PrinterInterface;
            int printWidth = printer.PrintWidth;
            int printerType = printer.PrinterType;
            // A non-numeric scale or port string throws here, outside the try block, so the
            // exception faults the returned task.
            int printScale = ((printer.PrinterType == (int)PrinterTypeEnum.Thermal || printer.PrinterType == (int)PrinterTypeEnum.GSv0)) ? int.Parse(printer.PrintScaleThermal) : int.Parse(printer.PrintScaleAllDevice);
            string printerName = printer.PrinterName;
            string ipAddress = printer.IpAddress;
            int port = printerInterface == (int)PrinterInterface.IP ? int.Parse(printer.Port) : 0;
            bool isEnableReceipt = printer.isEnableReceipt;
            bool isEnableCashDrawer = printer.isEnableCashDrawer;
            bool isEnableCutPaper = printer.isEnableCutPaper;
            bool isEnableBeepSound = printer.isEnableBeepSound;
            var cashDrawerType = SolveNorettings.CashDrawerType;
            var serialOpenCashDrawer = SolveNorettings.PortCOMCashDrawer;
            // Image mode, the footer floor of 200 and the rounded-up feed count are worked out the
            // same way as in PrintElementForThermalAsync.
            int printImageMode = (printerType != (int)PrinterTypeEnum.Thermal) ? 1 : 0;
            int printWhiteSpaceFooter = (printer.WhiteSpaceFooterReceipt < 200 ? 200 : printer.WhiteSpaceFooterReceipt);
            int feedBeforeCut = Math.Ceiling((double)printWhiteSpaceFooter / 100).ToInt();
            var swBitmap = Stopwatch.StartNew();
            BitmapData bitmapData = null;
            byte[] imageBytes = null;
            string captureError = null;
            try
            {
                // Bitmap extraction and byte encoding run together in one dispatcher callback at
                // Render priority. The tuple carries both results out so the image size can be
                // logged as well as the byte array.
                var result = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                {
                    var bmpData = RawPrinterHelper.GetBitmapDataFromElement(element, printWidth, printScale);
                    var bytes = RawPrinterHelper.GetImageBytesFromBitmapData(bmpData, lineSpacing: 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
                    return (Data: bmpData, Bytes: bytes);
                }, DispatcherPriority.Render);
                bitmapData = result.Data;
                imageBytes = result.Bytes;
            }
            catch (Exception ex)
            {
                // Only the message is kept. It marks the BITMAP_CAPTURE step as an error, and the
                // null byte array then stops the method at the empty check below.
                captureError = ex.Message;
            }
            swBitmap.Stop();
            // When capture failed, width, height and byte count fall back to "0" in the metadata.
            _jobLogger?.AddStepWithDuration("BITMAP_CAPTURE", swBitmap.ElapsedMilliseconds, printerName, _pType, _pInterface, status: captureError != null ? "error" : null, detail: captureError,
                metadata: new Dictionary<string, string> { { "width", bitmapData?.Width.ToString() ?? "0" }, { "height", bitmapData?.Height.ToString() ?? "0" }, { "imageBytes", imageBytes?.Length.ToString() ?? "0" } });
            // This check comes before the drawer step, so a failed capture also leaves the cash
            // drawer closed.
            if (imageBytes == null || imageBytes.Length == 0) return;
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                if (isEnableCashDrawer && !isForcePrint && isForceOpenceCashDrawer)
                {
                    if (cashDrawerType.Equals("Printer"))
                    {
                        RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer);
                    }
                    else
                    {
                        RawPrinterHelper.OpenCashDrawerSerialPort(serialOpenCashDrawer);
                    }
                }

                var swPrintUsb = Stopwatch.StartNew();
                if (isForcePrint)
                {
                    // A forced print sends one copy regardless of isEnableReceipt and
                    // numberOfCopy.
                    RawPrinterHelper.PrinterReceiptUSB(imageBytes, printerName, isCutPaper: isEnableCutPaper, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
                }
                else if (isEnableReceipt)
                {
                    for (int i = 0; i < numberOfCopy; i++)
                    {
                        RawPrinterHelper.PrinterReceiptUSB(imageBytes, printerName, isCutPaper: isEnableCutPaper, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
                        // The 300 ms gap follows every copy, including the last one, so it adds to
                        // the logged send time.
                        await Task.Delay(300);
                    }
                }
                swPrintUsb.Stop();
                _jobLogger?.AddStepWithDuration("PRINTER_SEND", swPrintUsb.ElapsedMilliseconds, printerName, _pType, "USB",
                    metadata: new Dictionary<string, string> { { "copies", numberOfCopy.ToString() } });
            }
            else if (printerInterface == (int)PrinterInterface.IP && !String.IsNullOrWhiteSpace(ipAddress))
            {
                if (isEnableCashDrawer && !isForcePrint && isForceOpenceCashDrawer)
                {
                    if (cashDrawerType.Equals("Printer"))
                    {
                        // The network drawer command starts on the thread pool and is not awaited,
                        // so receipt sending begins without waiting for the drawer.
                        _ = Task.Run(() =>
                        {
                            RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, ConnectCallback);
                        });
                    }
                    else
                    {
                        // With a non-"Printer" drawer type, the serial drawer is opened
                        // synchronously on the calling thread even though the receipt goes over
                        // the network.
                        RawPrinterHelper.OpenCashDrawerSerialPort(serialOpenCashDrawer);
                    }
                }
                var swPrintNet = Stopwatch.StartNew();
                if (isForcePrint)
                {
                    // The same byte array is reused for every send, and nothing is re-rendered
                    // between copies.
                    await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(imageBytes, ipAddress, port, isCutPaper: isEnableCutPaper, isBeepSound: isEnableBeepSound, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut, limitPerRequest: LIMIT_PER_REQUEST));
                }
                else if (isEnableReceipt)
                {
                    for (int i = 0; i < numberOfCopy; i++)
                    {
                        await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(imageBytes, ipAddress, port, isCutPaper: isEnableCutPaper, isBeepSound: isEnableBeepSound, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut, limitPerRequest: LIMIT_PER_REQUEST));
                        await Task.Delay(300);
                    }
                }
                swPrintNet.Stop();
                _jobLogger?.AddStepWithDuration("PRINTER_SEND", swPrintNet.ElapsedMilliseconds, printerName, _pType, "Network",
                    metadata: new Dictionary<string, string> { { "copies", numberOfCopy.ToString() }, { "ipAddress", ipAddress } });
            }
        }

        /// <summary>
        /// Opens the cash drawer for the default printer, or for a standalone serial drawer when
        /// there is no default printer. The method is not async: the USB and IP printer branches
        /// return a Task.Run task the caller can await, and every other branch does its work
        /// synchronously and returns a completed task.
        /// </summary>
        private Task OpenCashDrawerAsync()
        {
            
            _log.Information($"\n[CashDrawer] OpenCashDrawer ENTER starting..");

            // The default printer is the first enabled printer marked default; if several are
            // marked, list order decides.
            var defaultPrinter = PrinterList.Where(item => item.isEnablePrinter && item.isDefault).FirstOrDefault();
            var cashDrawerType = SolveNorettings.CashDrawerType;
            var portCom = SolveNorettings.PortCOMCashDrawer;

            _log.Information($"[CashDrawer] OpenCashDrawer ENTER thread={System.Threading.Thread.CurrentThread.ManagedThreadId} cashDrawerType={cashDrawerType} hasDefaultPrinter={defaultPrinter != null}");

            if (defaultPrinter != null)
            {
                int interfaceType = defaultPrinter.PrinterInterface;
                var printerName = defaultPrinter.PrinterName;
                var isEnableCashDrawer = defaultPrinter.isEnableCashDrawer;
                var ipAddress = defaultPrinter.IpAddress;
                // Port is parsed only when the default printer is on the network. This method is
                // not async, so a FormatException from int.Parse reaches the caller directly
                // instead of a faulted task.
                int port = interfaceType == (int)PrinterInterface.IP ? int.Parse(defaultPrinter.Port) : 0;

                _log.Information($"[CashDrawer] defaultPrinter={printerName} interface={(PrinterInterface)interfaceType} isEnableCashDrawer={isEnableCashDrawer} ip={ipAddress}:{port}");

                // When a default printer exists but has its drawer disabled, nothing opens, even
                // when the drawer type points at a serial port.
                if (!isEnableCashDrawer)
                {
                    _log.Information("[CashDrawer] SKIP — isEnableCashDrawer=false on default printer");
                    return Task.CompletedTask;
                }

                if (cashDrawerType.Equals("Printer"))
                {
                    if (interfaceType == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
                    {
                        _log.Information($"[CashDrawer] dispatch USB printer branch => printer={printerName}");
                        // The USB drawer command runs on the thread pool, and the returned task
                        // finishes when that command returns.
                        return Task.Run(() => RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer));
                    }
                    else if (interfaceType == (int)PrinterInterface.IP && !String.IsNullOrWhiteSpace(ipAddress))
                    {
                        _log.Information($"[CashDrawer] dispatch IP printer branch => {ipAddress}:{port}");
                        return Task.Run(() => RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, ConnectCallback));
                    }
                    else
                    {
                        // If no interface branch matches, the method logs a warning and returns a
                        // completed task without opening anything.
                        _log.Warning($"[CashDrawer] NO MATCHING BRANCH — interface={interfaceType}, printerNameEmpty={String.IsNullOrWhiteSpace(printerName)}, ipEmpty={String.IsNullOrWhiteSpace(ipAddress)}");
                    }
                }
                else
                {
                    _log.Information($"[CashDrawer] dispatch dedicated serial/USB drawer branch => port={portCom}");
                    // The serial drawer opens synchronously before the completed task is returned.
                    RawPrinterHelper.OpenCashDrawerSerialPort(portCom);
                }
            }
            else if (cashDrawerType.Equals("USB"))
            {
                // Without a default printer, only the exact value "USB" opens a drawer through the
                // serial port; "Printer" or any other value is skipped.
                _log.Information($"[CashDrawer] dispatch dedicated serial/USB drawer branch (no default printer) => port={portCom}");
                RawPrinterHelper.OpenCashDrawerSerialPort(portCom);
            }
            else
            {
                _log.Information("[CashDrawer] SKIP — no default printer and cashDrawerType != USB");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Prints an order through the WPF print path for a USB printer. It builds a new dialog per
        /// call and lists queues through a new print server for every copy.
        /// </summary>
        private async Task PrintOrderForAllDeviceAsync(Printer printer, FrameworkElement element)
        {
            await Task.Delay(300);
            var elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() => { return element; }, DispatcherPriority.Render);
            string printerName = printer.PrinterName;
            bool isEnableCutPaper = printer.isEnableCutPaper;
            int printerInterface = printer.PrinterInterface;
            int numberCopyPauseSale = printer.NumberCopyPauseSale;
            int numberCopyOrder = printer.NumberCopyOrder;
            // The copy count is the larger of the two settings: pause-sale 1 and order 3 print 3
            // copies, and both at 0 print nothing.
            int numberCopy = Math.Max(numberCopyPauseSale, numberCopyOrder);
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                var printDialog = new PrintDialog();
                for (int i = 0; i < numberCopy; i++)
                {
                    if (printer.PrinterType == (int)PrinterTypeEnum.AllDevice || printer.PrinterType == (int)PrinterTypeEnum.DotMatrix)
                    {
                        PageMediaSize receiptPageSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                        printDialog.PrintTicket.PageMediaSize = receiptPageSize;
                        PrintQueueCollection printQueues;
                        using (PrintServer printServer = new PrintServer())
                        {
                            printQueues = printServer.GetPrintQueues();
                        }
                        PrintQueue printQueue = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                        printDialog.PrintQueue = printQueue;
                        await Task.Delay(300);
                        var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);
                        printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                    }

                    // A cut is sent after every copy, also for printer types that skip the
                    // document step above.
                    if (isEnableCutPaper)
                    {
                        RawPrinterHelper.CutPageUSB(printerName);
                    }
                }
            }
        }

        /// <summary>
        /// Captures the order element once and sends it as raw data over USB or TCP. A forced print
        /// sends one copy; otherwise it sends the larger of the two copy settings. No cash drawer
        /// step or job logging happens here, and the bitmap is disposed in finally.
        /// </summary>
        private async Task PrintOrderForThermalAsync(Printer printer, FrameworkElement element, bool isForcePrint = false)
        {
            await Task.Delay(300);
            Bitmap rawImageBitmap = null;
            try
            {
            // The capture runs as a Render-priority dispatcher callback, after a fixed 300 ms
            // wait, so the element is read after queued layout work.
            rawImageBitmap = await Dispatcher.CurrentDispatcher.InvokeAsync(() => { return Utility.Instance.CaptureElementToBitmap(element);}, DispatcherPriority.Render);
            int printerInterface = printer.PrinterInterface;
            int printWidth = printer.PrintWidth;
            int printerType = printer.PrinterType;
            int printScale = ((printer.PrinterType == (int)PrinterTypeEnum.Thermal || printer.PrinterType == (int)PrinterTypeEnum.GSv0)) ? int.Parse(printer.PrintScaleThermal) : int.Parse(printer.PrintScaleAllDevice);
            string printerName = printer.PrinterName;
            string ipAddress = printer.IpAddress;
            int port = printerInterface == (int)PrinterInterface.IP ? int.Parse(printer.Port) : 0;
            int numberCopyPauseSale = printer.NumberCopyPauseSale;
            bool isEnableCutPaper = printer.isEnableCutPaper;
            bool isEnableBeepSound = printer.isEnableBeepSound;
            int numberCopyOrder = printer.NumberCopyOrder;
            int numberCopy = Math.Max(numberCopyPauseSale, numberCopyOrder);
            int printImageMode = (printerType != (int)PrinterTypeEnum.Thermal) ? 1 : 0;
            int printWhiteSpaceFooter = (printer.WhiteSpaceFooterReceipt < 200 ? 200 : printer.WhiteSpaceFooterReceipt);
            int feedBeforeCut = Math.Ceiling((double)printWhiteSpaceFooter / 100).ToInt();
            if (printerInterface == (int)PrinterInterface.USB && !String.IsNullOrWhiteSpace(printerName))
            {
                if (isForcePrint)
                {
                    // On USB, the cut follows the printer's cut-paper setting, and the feed count
                    // comes from the footer setting.
                    RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isEnableCutPaper, 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
                }
                else
                {
                    for (int i = 0; i < numberCopy; i++)
                    {
                        RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isEnableCutPaper, 24, printImageMode: printImageMode, feedBeforeCut: feedBeforeCut);
                        await Task.Delay(300);
                    }
                }
            }
            else if (printerInterface == (int)PrinterInterface.IP && !String.IsNullOrWhiteSpace(ipAddress))
            {
                if (isForcePrint)
                {
                    using (var cloned = (Bitmap)rawImageBitmap.Clone())
                    {
                        // Network order sends use a fixed feed count of 2, while the USB branch
                        // uses the count derived from the footer setting.
                        await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(cloned, printWidth, printScale, ipAddress, port, isEnableCutPaper, isEnableBeepSound, 24, printImageMode: printImageMode, feedBeforeCut: 2, limitPerRequest: LIMIT_PER_REQUEST));
                    }
                }
                else
                {
                    for (int i = 0; i < numberCopy; i++)
                    {
                        // Each copy gets a fresh clone, disposed once that copy's background send
                        // completes. The original bitmap stays intact for the next copy.
                        using (var cloned = (Bitmap)rawImageBitmap.Clone())
                        {
                            await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(cloned, printWidth, printScale, ipAddress, port, isEnableCutPaper, isEnableBeepSound, 24, printImageMode: printImageMode, feedBeforeCut: 2, limitPerRequest: LIMIT_PER_REQUEST));
                        }
                        await Task.Delay(300);
                    }
                }
            }
            }
            finally
            {
                // The finally block releases the captured bitmap after success, parse errors or
                // send failures alike.
                if (rawImageBitmap != null)
                {
                    rawImageBitmap.Dispose();
                    rawImageBitmap = null;
                }
            }
        }

        #endregion

        #region Event

        /// <summary>
        /// Completes an asynchronous socket connect for a network drawer command: it takes the
        /// socket from the async state, ends the connect, sends the given bytes and disconnects. It
        /// sets the wait handle first, so whoever waits on connectDone is released even when
        /// EndConnect then throws.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar, byte[] bytesValue, string host, ManualResetEvent connectDone)
        {
            try
            {
                // Signal that the connection has been made.
                connectDone.Set();

                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                // Sends the caller-supplied command bytes over the connected socket.
                RawPrinterHelper.Send(client, bytesValue);

                RawPrinterHelper.DisconnectClient(client);

            }
            catch (Exception exc)
            {
                _logError.Error(exc, exc.Message);
                // Any failure is logged with its exception and shown as an alert in the shop
                // dialog host. The alert call is not awaited, so the callback returns straight
                // away.
                Utility.Instance.ShowAlertDialogWithForegroundAsync("ไม่สามารถเชื่อมต่อลิ้นชักได้", "", "", SHOP_DIALOG_HOST);
            }
        }

        #endregion

        #region OrderLines updatePrice

        /// <summary>
        /// Restores both price and special_price from price_before_update and clears the two edit
        /// flags. It then recalculates totals for this product only, without refreshing the payment
        /// view or the customer display.
        /// </summary>
        private void OnUndoProductPriceForSelectedMember(Product product)
        {
            product.is_update_price_order_lines = false;
            product.status_edited_price = false;
            product.special_price = product.price_before_update;
            product.price = product.price_before_update;
            UpdateTotalPaidToOrderView(product);
        }

        /// <summary>
        /// Opens the numpad dialog with the product's current price and kiosk mode. Nothing changes
        /// unless the dialog closes with OK.
        /// </summary>
        private void OpenNumpadForChangeValueUpdatePriceProduct(Product product)
        {
            var parameters = new DialogParameters();
            parameters.Add("Title", "ราคาขายต่อหน่วย");
            parameters.Add("ValueNumpad", product.price);
            parameters.Add("NumpadType", NumpadType.UpdatePrice);
            parameters.Add("isKioskMode", isKioskMode);
            _dialogService.ShowDialogSafe("NumpadView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var price = r.Parameters.GetValue<double>("ValueNumpad");
                    product.is_update_price_order_lines = true;
                    product.status_edited_price = true;
                    // When rounding is enabled for the product, the entered price goes through the
                    // order price rounding rule and value from settings. Otherwise it is used as
                    // entered.
                    var roundPrice = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(price, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue) : price;
                    product.special_price = roundPrice;
                    product.price = roundPrice;
                    // Line totals are updated first, then the payment view and the customer
                    // display, and finally an analytics event is sent.
                    UpdateTotalPaidToOrderView(product);
                    UpdateTotalPaidToPaymentView();
                    UpdateCustomerDisplayData(product);
                    SendTrackAnlytics("UpdatePriceProduct", "OrderItemView");
                }
            });
        }

        #endregion
    }
}
