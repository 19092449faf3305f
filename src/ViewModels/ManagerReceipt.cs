/*
 * Prints receipts and barcode labels, and opens the cash drawer, using the printer rows stored
 * through SQLiteHelper. The printer paths load every printer, take the first one that is both
 * enabled and default, and use a blank Printer if none matches. PrinterInterface then picks the
 * route: 0 sends to a USB printer by name, and 1 sends to a network printer by IP and port. Images
 * arrive as base64 and are decoded by base64ToImage, while printReceiptNative publishes a
 * PrintReceiptSentEvent on the injected Prism aggregator instead of printing itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Extensions;
using Prism.Events;
using System.Media;
using System.Windows;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;

namespace solbeto.ViewModels
{
    public class ManagerReceipt
    {
        /// <summary>
        /// Used only by printReceiptNative to publish print requests.
        /// </summary>
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Only ShowAlert uses this dialog host; the other alerts in this class go to
        /// "RootDialogHost".
        /// </summary>
        private const string SHOP_DIALOG_HOST = "ShopDialogHost";

        public ManagerReceipt(IEventAggregator ea)
        {
            _ea = ea;
        }

        /// <summary>
        /// Blocks on the async query through Result. It returns the width of the enabled default
        /// printer, the width of a new Printer when there is none, or 0 if loading throws.
        /// </summary>
        public int getPrinterMode()
        {
            try
            {
                List<Printer> list = SQLiteHelper.Instance.GetPrinterAllAsync().Result;
                Printer defaultPrinter = list
                    .Where((Printer item) => item.isEnablePrinter && item.isDefault)
                    .FirstOrDefault();
                return ((defaultPrinter != null) ? defaultPrinter : new Printer()).PrintWidth;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// msg must be bare base64, because base64ToImage does not strip a data URI prefix. Decode,
        /// parse and print failures all end in the catch and are shown as an alert.
        /// </summary>
        public async void printReceipt(string msg)
        {
            try
            {
                var list = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // Falls back to a blank Printer when no printer is both enabled and default.
                // int.Parse below throws on a missing or non-numeric scale, or port for a network
                // printer, and the catch turns that into an alert.
                var data = list.Where((Printer item) => item.isEnablePrinter && item.isDefault).FirstOrDefault() ?? new Printer();
                using (Bitmap bmp = (Bitmap)this.base64ToImage(msg))
                {
                    // The settings are copied into locals so the background lambda below captures
                    // plain values rather than the row.
                    int printInterface = data.PrinterInterface;
                    int printWidth = data.PrintWidth;
                    int printerType = data.PrinterType;
                    int printScale = int.Parse(data.PrintScaleThermal);
                    bool isEnableCutPaper = data.isEnableCutPaper;
                    bool isEnableBeepSound = data.isEnableBeepSound;
                    string printerName = data.PrinterName;
                    string ipAddress = data.IpAddress;
                    // Port is parsed only for the network interface, so a USB printer with an
                    // empty port does not throw.
                    int port = (printInterface == 1) ? int.Parse(data.Port) : 0;
                    // Any nonzero PrinterType maps to image mode 1, so types 1 and 2 both give 1.
                    int printImageMode = (printerType != 0) ? 1 : 0;

                    // An interface value other than 0 or 1, an empty printer name, or an empty IP
                    // prints nothing and raises no alert.
                    if (printInterface == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(printerName))
                        {
                            RawPrinterHelper.PrinterReceiptUSB(bmp, printWidth, printScale, printerName, isEnableCutPaper, 24, printImageMode, 2);
                        }
                    }
                    else if (printInterface == 1)
                    {
                        if (!string.IsNullOrWhiteSpace(ipAddress))
                        {
                            // The network send runs on a pool thread with its own copy. Both using
                            // blocks dispose their bitmaps only after the awaited task returns.
                            using (var clonedBitmap = (Bitmap)bmp.Clone())
                            {
                                await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(clonedBitmap, printWidth, printScale, ipAddress, port, isEnableCutPaper, isEnableBeepSound, 24, printImageMode, 2, 5000));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an await this code may not be on the UI thread, so the alert is queued on
                // the dispatcher. It is skipped when there is no application or dispatcher.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    _ = Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost", null);
                }));
            }
        }

        /// <summary>
        /// Shows message as the dialog title on the UI thread, in the shop dialog host.
        /// </summary>
        private async void ShowAlert(string message)
        {
             await Application.Current.Dispatcher.Invoke(async () => 
             {
                  await Utility.Instance.ShowAlertDialogAsync(message, "", "", ManagerReceipt.SHOP_DIALOG_HOST, null);
             });
        }

        public void printBarcodeLabel(int amount, string base64)
        {
            try
            {
                // A sticker printer mode of "chrome", in any letter case, stops native printing
                // with a fixed alert message.
                if (Helper.Utility.Instance.OrderStickerSetting.printerMode.ToLower() == "chrome")
                {
                    ShowAlert("กรุณาเปลี่ยนโหมดการพิมพ์ Sticker เป็นแบบ LAN/WIFI/USB ก่อน");
                    return;
                }

                var labelData = new List<Bitmap>();
                try
                {
                    // One bitmap is decoded per copy, so amount 3 sends three identical images. An
                    // amount of zero or less sends an empty array.
                    for (int i = 0; i < amount; i++)
                    {
                        // Only the PNG data URI prefix is removed. Any other prefix makes
                        // FromBase64String throw, and the outer catch discards that.
                        var bmp = (Bitmap)this.base64ToImage(base64.Replace("data:image/png;base64,", ""));
                        labelData.Add(bmp);
                    }
                    LabelPrinter.LabelPrinterService.Instance.PrintOrderLabelWithNative(labelData.ToArray(), null);
                }
                finally
                {
                    // Disposes every bitmap decoded so far, even when decoding or printing throws
                    // partway through.
                    foreach (var bmp in labelData) bmp?.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Printing is left to whatever handles PrintReceiptSentEvent. Deserialization or publish
        /// errors are discarded without an alert.
        /// </summary>
        public void printReceiptNative(string transactionJson)
        {
            try
            {
                // Parse JSON to CSharpObject
                var _transaction = Utility.Instance.DeserializeObject<TransactionData>(transactionJson);

                var printReceipt = new PrintReceipt
                {
                    transaction = _transaction,
                    type = PrintReceiptType.Receipt,
                    isForcePrint = true,
                    isOpenCashdrawer = false,
                    isViaWebview = true
                };

                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }
            catch (Exception)
            {
            }
        }


        public async void openCashDrawer()
        {
            try
            {
                // A CashDrawerType of "Printer" opens the drawer through the default printer. Any
                // other value uses the COM port setting.
                var SolveNorettings = Utility.Instance.SolveNorettings;
                var list = await SQLiteHelper.Instance.GetPrinterAllAsync();
                var data = list.Where((Printer item) => item.isEnablePrinter && item.isDefault).FirstOrDefault() ?? new Printer();
                int printInterface = data.PrinterInterface;
                string printerName = data.PrinterName;
                string ipAddress = data.IpAddress;
                // Port is parsed only for a network printer of type "Printer", so serial drawers
                // need no valid port.
                int port = (printInterface == 1 && SolveNorettings.CashDrawerType.Equals("Printer")) ? int.Parse(data.Port) : 0;
                string cashDrawerType = SolveNorettings.CashDrawerType;
                string portCOMCashDrawer = SolveNorettings.PortCOMCashDrawer;

                if (cashDrawerType.Equals("Printer"))
                {
                    if (printInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                    {
                        RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer);
                    }
                    else if (printInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                    {
                        // Connecting runs on a pool thread, and ConnectCallback completes the
                        // send.
                        await Task.Run((Action)delegate
                        {
                            RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, ConnectCallback);   
                        });
                    }
                }
                else
                {
                    RawPrinterHelper.OpenCashDrawerSerialPort(portCOMCashDrawer);
                }

                // This clears only the local reference, not the shared settings.
                SolveNorettings = null;
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    _ = Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost", null);
                }));
            }
        }

        /// <summary>
        /// connectDone is set before EndConnect, so the waiting side is released before the outcome
        /// is known. A failed connect or send then shows a fixed alert.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar, byte[] bytesValue, string host,ManualResetEvent connectDone)
        {
            try
            {
                // Signal that the connection has been made
                connectDone.Set();

                // Retrieve the socket from the asynchronous state object
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection
                client.EndConnect(ar);
                // bytesValue is written to the connected socket before it is disconnected.
                RawPrinterHelper.Send(client, bytesValue);
                RawPrinterHelper.DisconnectClient(client);
            }
            catch (Exception)
            {
                // The alert is started without awaiting it, and callback errors do not reach
                // openCashDrawer's catch.
                Utility.Instance.ShowAlertDialogWithForegroundAsync("ไม่สามารถเชื่อมต่อลิ้นชักได้", "", "", "RootDialogHost");
            }
        }

    
        /// <summary>
        /// Input that is not valid base64 throws FormatException, and bytes that are not an image
        /// make FromStream throw. Callers dispose the returned image.
        /// </summary>
        public Image base64ToImage(string base64)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            // The stream stays open for the image's lifetime, as GDI+ requires.
            MemoryStream mStream = new MemoryStream(bytes);
            return Image.FromStream(mStream);
        }
    }
}
