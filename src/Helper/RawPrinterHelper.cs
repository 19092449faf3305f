/*
 * Turns receipt images into ESC/POS byte streams and delivers them, with paper-cut, beep and
 * cash-drawer commands, to thermal printers through the Windows spooler, a serial port or a raw
 * TCP socket. A Bitmap or WPF element is scaled to a target dot width and thresholded into a
 * row-major BitArray (BitmapData), which one of several encoders packs into ESC * column bands, GS
 * v 0 raster slices or GS ( L / GS 8 L graphics. Spooler output goes through OpenPrinter,
 * StartDocPrinter and WritePrinter as a RAW job. Network output opens a new socket per attempt and
 * connects asynchronously; the connect callback sends the image, then an optional cut and beep,
 * and signals a ManualResetEvent the caller waits on. Network receipt sends are retried according
 * to application settings, with AsyncLocal values that skip retries for one flow or report how
 * many were used.
 */
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Properties;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Size = System.Windows.Size;

namespace solbeto.Helper
{
    /// <summary>
    /// All members are static. The print methods take either a Bitmap, encoded here, or bytes
    /// already encoded by GetImageBytesFromBitmapData, and the transport is chosen by which method
    /// is called.
    /// </summary>
    public class RawPrinterHelper
    {

        /// <summary>
        /// Managed mirror of the Win32 DOC_INFO_1A structure passed to StartDocPrinter at level 1.
        /// Sequential layout and ANSI LPStr marshaling keep the three string pointers in the order
        /// and encoding the A entry points expect. A null pOutputFile sends the job to the
        /// printer's port rather than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public class DOCINFOA
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string? pDocName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string? pOutputFile;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
            public string? pDataType;
        }

        #region Structure and API declarions:
        /// <summary>
        /// The spooler imports bind to the ANSI (A) exports where strings are involved, with
        /// ExactSpelling so no name suffix is probed. SetLastError lets Marshal.GetLastWin32Error
        /// report the reason when a call returns false.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool OpenPrinter([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szPrinter, ref IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true,
           CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, ref Int32 dwWritten);

        /// <summary>
        /// Per-call override: true — пропустить auto-retry для одного вызова
        /// <see cref="PrinterReceiptNetwork(byte[], string, int, bool, bool, int, int, int)"/>.
        /// AsyncLocal — значение привязано к текущему потоку выполнения вызова.
        /// </summary>
        public static System.Threading.AsyncLocal<bool> SkipAutoRetry { get; } = new();

        /// <summary>
        /// Число дополнительных попыток, израсходованных в последнем вызове
        /// <see cref="PrinterReceiptNetwork(byte[], string, int, bool, bool, int, int, int)"/> текущего
        /// потока выполнения. 0 если первая попытка удалась.
        /// </summary>
        public static System.Threading.AsyncLocal<int> LastAutoRetryAttempts { get; } = new();
        #endregion

        private static Dictionary<string, Socket> clients = new();

        /// <summary>
        /// Runs one spooler job for a block of unmanaged bytes: OpenPrinter, StartDocPrinter,
        /// StartPagePrinter, WritePrinter, then the matching End and Close calls in reverse order.
        /// Each End or Close call is made only when its opening call succeeded, so a failure at any
        /// stage still releases whatever was opened. The result is WritePrinter's return value, and
        /// any earlier failure leaves it false.
        /// </summary>
        private static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            Int32 dwError = 0, dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;

            // The RAW data type makes the spooler pass the bytes to the printer untouched, which
            // ESC/POS command streams need. The document name is what appears in the print queue.
            di.pDocName = "OBLAREX Print";
            di.pDataType = "RAW";

            // A six-hex-character id ties the START line to its OK or FAIL line when several jobs
            // log at once. Each log call sits in an empty catch, so a logger failure cannot abort
            // the print.
            var traceId = Guid.NewGuid().ToString("N").Substring(0, 6);
            var sw = Stopwatch.StartNew();
            try { Log.Information("\n[RawPrinter] WritePrinter START id={Id} printer={Printer} bytes={Bytes} thread={Tid}", traceId, szPrinterName, dwCount, Thread.CurrentThread.ManagedThreadId); } catch { }

            // The name is Unicode-normalized (form C) before it is marshaled as an ANSI string.
            if (OpenPrinter(szPrinterName.Normalize(), ref hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, ref dwWritten);
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }

            sw.Stop();
            if (!bSuccess)
            {
                // The error code is only logged; callers see just false.
                dwError = Marshal.GetLastWin32Error();
                try { Log.Warning("[RawPrinter] WritePrinter FAIL id={Id} printer={Printer} after={Ms}ms win32Error={Err}", traceId, szPrinterName, sw.ElapsedMilliseconds, dwError); } catch { }
            }
            else
            {
                try { Log.Information("[RawPrinter] WritePrinter OK id={Id} printer={Printer} after={Ms}ms written={Written}", traceId, szPrinterName, sw.ElapsedMilliseconds, dwWritten); } catch { }
            }
            return bSuccess;
        }

        /// <summary>
        /// Public entry for managed buffers. It copies the array into CoTaskMem so the native
        /// WritePrinter gets a fixed pointer, and it frees that memory in finally whether or not
        /// the send throws.
        /// </summary>
        public static bool SendBytesToPrinter(string szPrinterName, byte[] bytes)
        {
            // Null or empty input returns false without opening the printer, so callers treat it
            // like a failed send.
            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            IntPtr pUnmanagedBytes = IntPtr.Zero;
            bool bSuccess = false;
            try
            {
                int nLength = bytes.Length;
                pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
                Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
                bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            }
            finally
            {
                if (pUnmanagedBytes != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Encodes the bitmap for the chosen mode, sends it as one spooler job, then cuts. With
        /// printImageMode 1 and cutting on, the cut is appended to the same buffer. Otherwise a cut
        /// is a second job, sent by CutPageUSB only after a successful print. A failed send shows
        /// an alert instead of throwing.
        /// </summary>
        public static void PrinterReceiptUSB(Bitmap bitmap, int printWidth, int printScale, string printerName, bool isCutPaper, int lineSpacing = 24, int printImageMode = 0, int feedBeforeCut = 2)
        {
            byte[] bytesValue = GetByteFromBitmapESC(bitmap, printWidth, printScale, lineSpacing, printImageMode, feedBeforeCut);

            byte[] printBytes = bytesValue;
            bool cutAfterRaster = isCutPaper;
            if (printImageMode == 1 && isCutPaper)
            {
                // GS v 0 raster + GS V partial cut in one buffer avoids Windows spooler
                // dropping the command between separate WritePrinter calls.
                var combined = new List<byte>(bytesValue);
                // GS V 66 n feeds n units and then cuts, so feedBeforeCut controls the margin.
                // With feedBeforeCut 2 the appended bytes are 1D 56 42 02. Values above 255 wrap
                // in the byte cast.
                combined.AddRange(new byte[] { 0x1D, 0x56, 0x42, (byte)feedBeforeCut });
                printBytes = combined.ToArray();
                // The cut is already inside printBytes, so the separate CutPageUSB call below is
                // skipped.
                cutAfterRaster = false;
            }

            var isPrintSuccess = SendBytesToPrinter(printerName, printBytes);

            if (isPrintSuccess)
            {
                if (cutAfterRaster)
                {
                    CutPageUSB(printerName);
                }
            }
            else
            {
                // BeginInvoke queues the alert on the UI thread without waiting for it. If
                // Application.Current is null, the null-conditionals make this a no-op.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    Utility.Instance.ShowAlertDialogAsync("การเชื่อมต่อเครื่องพิมพ์ " + printerName + " ไม่สำเร็จ", "", "", "RootDialogHost");
                }));
            }
        }

        /// <summary>
        /// Пред-рендер-кеш: байты напрямую, без обратного пересчёта через GetBitmapData.
        /// </summary>
        public static void PrinterReceiptUSB(byte[] imageBytes, string printerName, bool isCutPaper, int printImageMode = 0, int feedBeforeCut = 2)
        {
            // Same flow as the Bitmap overload, but the bytes are sent as given. They must already
            // be encoded for printImageMode, for example by GetImageBytesFromBitmapData with the
            // same mode.
            byte[] printBytes = imageBytes;
            bool cutAfterRaster = isCutPaper;
            if (printImageMode == 1 && isCutPaper)
            {
                var combined = new List<byte>(imageBytes);
                combined.AddRange(new byte[] { 0x1D, 0x56, 0x42, (byte)feedBeforeCut });
                printBytes = combined.ToArray();
                cutAfterRaster = false;
            }

            var isPrintSuccess = SendBytesToPrinter(printerName, printBytes);

            if (isPrintSuccess)
            {
                if (cutAfterRaster)
                {
                    CutPageUSB(printerName);
                }
            }
            else
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    Utility.Instance.ShowAlertDialogAsync("การเชื่อมต่อเครื่องพิมพ์ " + printerName + " ไม่สำเร็จ", "", "", "RootDialogHost");
                }));
            }
        }

        /// <summary>
        /// Quick reachability probe for IP printers. Printers on other interfaces, or with a blank
        /// address, are reported ready without any check. A malformed address or port throws and
        /// lands in the outer catch, which returns false.
        /// </summary>
        public static bool isPrinterNetworkReady(Printer printer)
        {
            try
            {
                if (printer.PrinterInterface == (int)solbeto.Model.Enum.PrinterInterface.IP && !string.IsNullOrWhiteSpace(printer.IpAddress))
                {
                    var ipAddress = IPAddress.Parse(printer.IpAddress);
                    var port = int.Parse(printer.Port);

                    using (var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                    {
                        // Non-blocking mode makes Connect return at once, throwing WouldBlock or
                        // InProgress. The probe can then bound its wait with Poll instead of the
                        // system connect timeout.
                        socket.Blocking = false;
                        try
                        {
                            socket.Connect(ipAddress, port);
                        }
                        catch (SocketException ex)
                        {
                            if (ex.SocketErrorCode != SocketError.WouldBlock &&
                                ex.SocketErrorCode != SocketError.InProgress)
                            {
                                return false;
                            }
                        }

                        // Poll takes microseconds, so 500000 gives the socket half a second to
                        // become writable, which is when a non-blocking connect finishes.
                        if (!socket.Poll(500000, SelectMode.SelectWrite))
                        {
                            return false;
                        }

                        // A writable socket can also mean the connect failed; SO_ERROR is 0 only
                        // for an established connection.
                        int errorCode = (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                        return errorCode == 0;
                    }
                }
                // Reached for non-IP printers and for IP printers with a blank address.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-attempt handshake between PrinterReceiptNetworkOnce and ConnectCallback. The
        /// callback records any exception and sets ConnectDone; the caller waits on ConnectDone and
        /// then reads ConnectException. A new instance per attempt keeps a late callback from an
        /// abandoned attempt from signalling the next one.
        /// </summary>
        private class NetworkConnectCallState
        {
            public ManualResetEvent ConnectDone;
            public Exception? ConnectException;
            public string Host;
        }

        /// <summary>
        /// Отправляет картинку на сетевой принтер.
        /// </summary>
        /// <param name="host">IP-адрес принтера</param>
        /// <param name="port">Порт принтера</param>
        /// <param name="limitPerRequest">Таймаут соединения, мс. По умолчанию 5000</param>
        public static int PrinterReceiptNetwork(Bitmap bitmap, int printWidth, int printScale, string host, int port, bool isCutPaper, bool isBeepSound, int lineSpacing = 24, int printImageMode = 0, int feedBeforeCut = 2, int limitPerRequest = 5000)
        {
            // Encoding happens once here, so retries in the byte overload resend the same buffer
            // rather than re-rendering the bitmap.
            byte[] bytesValue = GetByteFromBitmapESC(bitmap, printWidth, printScale, lineSpacing, printImageMode, feedBeforeCut);
            return PrinterReceiptNetwork(bytesValue, host, port, isCutPaper, isBeepSound, printImageMode, feedBeforeCut, limitPerRequest);
        }

        /// <summary>
        /// Пред-рендер-кеш: отправляет готовые байты без обратного пересчёта через GetBitmapData.
        /// При ошибке повторяет вызов до NetworkAutoRetryCount раз с паузой NetworkRetryDelayMs
        /// (по умолчанию 500 мс) из настроек. Возвращает число использованных повторов.
        /// </summary>
        public static int PrinterReceiptNetwork(byte[] imageBytes, string host, int port, bool isCutPaper, bool isBeepSound, int printImageMode = 0, int feedBeforeCut = 2, int limitPerRequest = 5000)
        {
            // Retry count and delay are read from the settings object on every call, so changes
            // apply to the next print. A null settings object or non-positive values fall back to
            // no retries and 500 ms.
            var settings = Utility.Instance.SolveNorettings;
            // Per-call override: вызывающий может запросить только одну попытку.
            var maxRetries = SkipAutoRetry.Value
                ? 0
                : (settings is { NetworkAutoRetryCount: > 0 } ? settings.NetworkAutoRetryCount : 0);
            var delayMs = settings is { NetworkRetryDelayMs: > 0 } ? settings.NetworkRetryDelayMs : 500;

            Exception? lastError = null;
            var attemptsUsed = 0;
            // maxRetries counts extra attempts, so the loop runs maxRetries + 1 times. Example
            // with NetworkAutoRetryCount 2 and the default delay: up to 3 attempts and 2 × 500 ms
            // of sleep. Each attempt can also wait up to limitPerRequest, about 16 s in the worst
            // case at 5000 ms.
            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                try
                {
                    PrinterReceiptNetworkOnce(imageBytes, host, port, isCutPaper, isBeepSound, printImageMode, feedBeforeCut, limitPerRequest);
                    // Final outcome: 0 если первая попытка succeeded, иначе число retries.
                    LastAutoRetryAttempts.Value = attemptsUsed;
                    return attemptsUsed;
                }
                catch (Exception ex)
                {
                    // Only the most recent failure is kept; earlier ones are dropped.
                    lastError = ex;
                    // Only attempts followed by another one count as used retries. With maxRetries
                    // 2: failure, failure, success returns 2; failure then success returns 1;
                    // three failures leave attemptsUsed at 2 and rethrow the third error.
                    if (attempt < maxRetries)
                    {
                        attemptsUsed++;
                        // Блокирующий sleep: вызывающий тоже блокируется на этом socket-вызове.
                        Thread.Sleep(delayMs);
                    }
                }
            }

            // When every attempt fails, the count is still published before the last exception is
            // rethrown, so a caller that catches it can read LastAutoRetryAttempts.
            LastAutoRetryAttempts.Value = attemptsUsed;
            throw lastError!;
        }

        /// <summary>
        /// Одна попытка: BeginConnect + send + Disconnect. Самостоятельно не ретраит;
        /// обёрнута в <see cref="PrinterReceiptNetwork(byte[], string, int, bool, bool, int, int, int)"/>.
        /// </summary>
        private static void PrinterReceiptNetworkOnce(byte[] imageBytes, string host, int port, bool isCutPaper, bool isBeepSound, int printImageMode = 0, int feedBeforeCut = 2, int connectTimeoutMs = 5000)
        {
            try
            {
                byte[] bytesValue;
                // In raster mode the cut (GS V 66 n) and beep bytes are appended to the image
                // buffer and both flags are cleared, so ConnectCallback sends a single buffer. In
                // other modes the callback sends the image, then separate cut and beep commands.
                // These four beep bytes are the same ones BeepToneNetwork sends in two pieces.
                if (printImageMode == 1)
                {
                    var combined = new List<byte>(imageBytes);
                    if (isCutPaper)
                    {
                        combined.AddRange(new byte[] { 0x1D, 0x56, 0x42, (byte)feedBeforeCut });
                    }
                    if (isBeepSound)
                    {
                        combined.AddRange(new byte[] { 0x1B, 0x42, 0x04, 0x02 });
                    }
                    bytesValue = combined.ToArray();
                    isCutPaper = false;
                    isBeepSound = false;
                }
                else
                {
                    bytesValue = imageBytes;
                }

                // Парсинг IP
                var ipAddress = IPAddress.Parse(host);
                var remoteEP = new IPEndPoint(ipAddress, port);

                // Новый сокет на каждую попытку
                var client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, connectTimeoutMs);
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, connectTimeoutMs);
                // A five-second linger lets the Close in DisconnectClient block for up to five
                // seconds while queued data reaches the printer. Because ConnectDone is set before
                // that close, the wait happens on the callback thread, not on this one.
                client.LingerState = new LingerOption(enable: true, seconds: 5);
                // NoDelay turns off Nagle coalescing, so small command buffers such as a cut or
                // beep go out immediately.
                client.NoDelay = true;

                // 6-char call id связывает записи лога одного вызова.
                var callId = Guid.NewGuid().ToString("N").Substring(0, 6);
                var sw = Stopwatch.StartNew();
                try { Log.Information("[RawPrinter] send START id={Id} host={Host} bytes={Bytes} thread={Tid}", callId, host, bytesValue.Length, Thread.CurrentThread.ManagedThreadId); } catch { }

                // ConnectDone starts unsignalled, and only ConnectCallback sets it.
                var callState = new NetworkConnectCallState
                {
                    ConnectDone = new ManualResetEvent(false),
                    Host = host
                };

                // Асинхронное подключение
                client.BeginConnect(remoteEP, result =>
                {
                    // The socket itself is passed as the async state so the callback can call
                    // EndConnect on it. bytesValue and the flags are captured after the
                    // raster-mode adjustment above.
                    ConnectCallback(result, bytesValue, host, isCutPaper, isBeepSound, callId, callState);
                }, client);

                // Ждём не дольше connectTimeoutMs
                if (!callState.ConnectDone.WaitOne(connectTimeoutMs))
                {
                    // The wait covers the connect and every send, because the callback signals
                    // only after sending. Closing the socket here ends a still-pending connect or
                    // send; the callback then reports into this attempt's state object, which
                    // nothing reads any more.
                    sw.Stop();
                    try { Log.Warning("[RawPrinter] send TIMEOUT id={Id} host={Host} after={Ms}ms", callId, host, sw.ElapsedMilliseconds); } catch { }
                    client.Close();
                    throw new TimeoutException($"Connection to {host} timed out");
                }

                // ConnectCallback завершил работу, проверяем ошибку
                sw.Stop();
                // The callback finished but hit an error in EndConnect, sending or disconnecting.
                // The exception is wrapped with the host so the retry loop and its callers can see
                // which printer failed.
                if (callState.ConnectException != null)
                {
                    try { Log.Warning("[RawPrinter] send FAIL id={Id} host={Host} after={Ms}ms ex={Msg}", callId, host, sw.ElapsedMilliseconds, callState.ConnectException.Message); } catch { }
                    throw new Exception(
                        $"Network printer error ({host}): {callState.ConnectException.Message}",
                        callState.ConnectException
                    );
                }
                try { Log.Information("[RawPrinter] send OK id={Id} host={Host} after={Ms}ms", callId, host, sw.ElapsedMilliseconds); } catch { }

                // Если всё прошло без ошибок — ретраи не нужны
            }
            catch (Exception)
            {
                // Exceptions pass unchanged to the retry loop in PrinterReceiptNetwork.
                throw;
            }
        }

        /// <summary>
        /// Returns the drawer-kick bytes: the default ESC p sequence when no custom command is
        /// given, otherwise the comma-separated decimal values parsed one byte each. Any unparsable
        /// or out-of-range entry, such as "27,300", makes the whole custom command fall back to the
        /// default instead of throwing.
        /// </summary>
        public static byte[] GetOpenCashDrawerCommand(string printerName, string? customCommand = null)
        {
            // Default : ESC p 0 55 121.
            // customCommand — байты через запятую, например "27,112,1,55,121".
            byte[] defaultCmd = { 27, 112, 48, 55, 121 };
            try
            {
                if (string.IsNullOrEmpty(customCommand))
                    return defaultCmd;
                var parts = customCommand.Split(',');
                // byte.Parse accepts surrounding spaces, so "27, 112, 1" parses the same as
                // "27,112,1". An empty entry from a trailing comma throws and triggers the
                // fallback.
                var bytes = parts.Select(byte.Parse).ToArray();
                return bytes;
            }
            catch (Exception)
            {
                return defaultCmd;
            }
        }

        /// <summary>
        /// Sends the drawer command as its own RAW spooler job to the named printer, using the same
        /// unmanaged copy-and-free steps as the public SendBytesToPrinter.
        /// </summary>
        public static void OpenCashDrawerUSB(string printerName, string? customCommand = null)
        {
            byte[] bytesValue = GetOpenCashDrawerCommand(printerName, customCommand);

            var _DataSize = bytesValue.Length;
            IntPtr _UnManagedData = Marshal.AllocCoTaskMem(_DataSize);
            System.Runtime.InteropServices.Marshal.Copy(bytesValue, 0, _UnManagedData, _DataSize);

            SendBytesToPrinter(printerName, _UnManagedData, _DataSize);
            Marshal.FreeCoTaskMem(_UnManagedData);
        }

        /// <summary>
        /// Runs the serial write on a new thread so opening the port cannot block the caller, and
        /// returns as soon as that thread starts. Errors are logged and shown as an alert on the UI
        /// thread rather than thrown.
        /// </summary>
        public static void OpenCashDrawerSerialPort(string portCOM)
        {
            Thread thread = new Thread(() =>
            {
                var traceId = Guid.NewGuid().ToString("N").Substring(0, 6);
                var sw = Stopwatch.StartNew();
                try { Log.Information("\n[RawPrinter] cashDrawer SERIAL START id={Id} port={Port} thread={Tid}", traceId, portCOM, Thread.CurrentThread.ManagedThreadId); } catch { }
                try
                {
                    // The command is the single character with code 12, written through
                    // SerialPort's default text encoding.
                    string? commandValue = Convert.ToString((char)12);

                    using (var commandPort = new SerialPort())
                    {
                        commandPort.PortName = portCOM;
                        // The port runs at 9600 baud with 8 data bits, no parity and one stop bit.
                        // The using block closes it right after the write.
                        commandPort.BaudRate = 9600;
                        commandPort.Parity = Parity.None;
                        commandPort.DataBits = 8;
                        commandPort.StopBits = StopBits.One;
                        commandPort.Open();
                        commandPort.Write(commandValue);
                    }
                    sw.Stop();
                    try { Log.Information("[RawPrinter] cashDrawer SERIAL OK id={Id} port={Port} after={Ms}ms", traceId, portCOM, sw.ElapsedMilliseconds); } catch { }
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    try { Log.Warning("[RawPrinter] cashDrawer SERIAL FAIL id={Id} port={Port} after={Ms}ms ex={Msg}", traceId, portCOM, sw.ElapsedMilliseconds, ex.Message); } catch { }
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                    }));
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Connects to a network printer and sends the default ESC p drawer command through a
        /// callback. The caller waits at most 5 s on connectDone and ignores the result, so the
        /// method returns when the callback signals or after 5 s, whichever comes first. A supplied
        /// callback receives the event and must call Set on it, or every call waits the full 5 s.
        /// </summary>
        public static void OpenCashDrawerNetwork(string host, int port, Action<IAsyncResult, byte[], string, ManualResetEvent>? ConnectCallback)
        {
            byte[] codeOpenCashDrawer = { 27, 112, 48, 55, 121 };
            // Парсинг IP-адреса
            var ipAddress = IPAddress.Parse(host);
            var remoteEP = new IPEndPoint(ipAddress, port);

            var client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            ManualResetEvent connectDone = new ManualResetEvent(false);

            // Null selects DefaultCashDrawerConnectCallback. That callback signals before
            // connecting, so the caller returns almost at once and the send finishes in the
            // background.
            Action<IAsyncResult, byte[], string, ManualResetEvent> callback = ConnectCallback ?? DefaultCashDrawerConnectCallback;

            client.BeginConnect(remoteEP, result =>
            {
                try
                {
                    callback(result, codeOpenCashDrawer, host, connectDone);
                }
                catch (Exception ex)
                {
                    // A throwing callback is logged, its socket is closed and the event is set, so
                    // the waiting caller is released early.
                    Log.Error(ex, "OpenCashDrawerNetwork callback error for host {Host}", host);
                    try { client.Close(); } catch { }
                    try { connectDone.Set(); } catch (ObjectDisposedException) { }
                }
            }, client);

            connectDone.WaitOne(5000);
        }

        /// <summary>
        /// Default drawer callback: it signals connectDone first, then completes the connect, sends
        /// the bytes and disconnects. Failures are only logged, because the caller has already been
        /// released.
        /// </summary>
        private static void DefaultCashDrawerConnectCallback(
            IAsyncResult result,
            byte[] bytesValue,
            string host,
            ManualResetEvent connectDone)
        {
            try
            {
                connectDone.Set();
                var client = (Socket)result.AsyncState!;
                client.EndConnect(result);
                Send(client, bytesValue);
                DisconnectClient(client);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Cuts by sending a separate RAW job after the image. Printer names containing the
        /// substring checked below get their own feed-and-cut sequence; all other names get GS V
        /// 49.
        /// </summary>
        public static void CutPageUSB(string printerName)
        {
            if (printerName.Contains("Star "))
            {
                CutPageUSBForStarPrinter(printerName);
            }
            else
            {
                // GS V with m = 49 ('1') is the cut form that does not feed first.
                byte[] CutPaper = { 0x1D, 0x56, 49 };
                SendBytesToPrinter(printerName, CutPaper);
            }
        }

        public static void CutPageUSBForStarPrinter(string printerName)
        {
            // ESC d 2 (подача двух строк), затем команда отреза.
            byte[] CutPaper = { 0x1B, 0x64, 0x02, 0x1B, 0x1D, 0x56, 0x00 };
            // Sent as its own spooler job, just like the generic cut.
            SendBytesToPrinter(printerName, CutPaper);
        }

        /// <summary>
        /// Network cut, sent on the already connected socket after the image; it uses the same GS V
        /// 49 bytes as the spooler path.
        /// </summary>
        private static void CutPageNetwork(Socket client)
        {
            byte[] CutPaper = { 0x1D, 0x56, 49 };
            Send(client, CutPaper);
        }

        /// <summary>
        /// Sends ESC B, then the two parameter bytes 4 and 2 as a second send, which gives the same
        /// 1B 42 04 02 stream as the raster-mode append. Any exception, including a send failure,
        /// is swallowed, so a missing beep never fails the print.
        /// </summary>
        public static void BeepToneNetwork(Socket client)
        {
            try
            {
                byte[] command = new byte[2] { 0x1B, 0x42 };
                Send(client, command);

                var enc = System.Text.Encoding.ASCII;

                // The two control characters are ASCII-encoded to the bytes 0x04 and 0x02.
                var ch1 = Convert.ToChar(4);
                var ch2 = Convert.ToChar(2);
                var str = string.Concat(ch1.ToString(), ch2.ToString());
                char[] ctrlChars = str.ToCharArray();
                var array = enc.GetBytes(ctrlChars);

                Send(client, array);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Converts a WPF element into a BitmapData of printer dots. It lays the element out at its
        /// desired size, renders it in horizontal tiles, and samples each target dot from the
        /// nearest source pixel, marking it black when the weighted gray value is below the
        /// threshold. The output has the same layout as GetBitmapData and feeds
        /// GetImageBytesFromBitmapData.
        /// </summary>
        public static BitmapData GetBitmapDataFromElement(FrameworkElement element, int printWidth, int printScale)
        {
            // Ensure measure/arrange so element has correct geometry
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring with infinite space and arranging to DesiredSize gives ActualWidth and
            // ActualHeight values even for an element that was never shown.
            element.Arrange(new Rect(element.DesiredSize));

            // Определяем размеры исходного элемента
            int srcWidth = (int)element.ActualWidth;
            int srcHeight = (int)element.ActualHeight;

            // An element with no size yields an empty BitmapData instead of dividing by a zero
            // width below.
            if (srcWidth <= 0 || srcHeight <= 0)
            {
                return new BitmapData
                {
                    Dots = new BitArray(0),
                    Height = 0,
                    Width = 0
                };
            }

            // Tile-рендер: элемент рендерится блоками по TileRenderRowBlock строк,
            // пиксели читаются через CopyPixels с явным stride (BGRA32).
            int srcStride = srcWidth * 4;

            // printWidth 0 picks the 58 setting and the lower threshold 175; any other value picks
            // the 80 setting and 190. A nonzero printScale overrides the setting as the target
            // width in dots.
            int defaultScale58 = Settings.Default.ScaleDefault58;
            int defaultScale80 = Settings.Default.ScaleDefault80;
            int threshold = printWidth == 0 ? 175 : 190;

            // Определяем коэффициент масштабирования
            double actualScale = printScale == 0
                ? (printWidth == 0 ? defaultScale58 : defaultScale80)
                : printScale;

            // Width and height scale by the same factor, which keeps the aspect ratio. Example: a
            // 400 x 1000 element with actualScale 200 gives scaleCoef 0.5 and a 200 x 500 dot
            // image.
            double scaleCoef = actualScale / srcWidth;

            // Новые размеры (целочисленные)
            int targetWidth = (int)(srcWidth * scaleCoef);
            int targetHeight = (int)(srcHeight * scaleCoef);

            // Цельная BitArray для всего результата (targetWidth × targetHeight), индексация
            // через currentPosition в row-major: [rowOffset + colIndex].
            var bitmapBoolArray = new BitArray(targetWidth * targetHeight);
            // Running write index. Dots are written row by row, so it equals y * targetWidth + x.
            int currentPosition = 0;

            byte[]? tilePixels = null;
            int tileTop = -1;
            int tileRows = 0;

            for (int y = 0; y < targetHeight; y++)
            {
                // Nearest-neighbour lookup back into the source: with scaleCoef 0.5, target row 7
                // reads source row 14. The clamp covers rounding that lands one past the last row.
                int detectedY = (int)(y / scaleCoef);
                if (detectedY >= srcHeight)
                    detectedY = srcHeight - 1;

                // A new tile is rendered only when the needed source row falls outside the cached
                // tile. detectedY never decreases as y grows, so each tile is rendered once.
                if (tilePixels == null || detectedY < tileTop || detectedY >= tileTop + tileRows)
                {
                    // Tiles start at multiples of TileRenderRowBlock. In a 10000-row element, row
                    // 5000 gives tileTop 4096 with 4096 rows, and row 9000 gives tileTop 8192 with
                    // the remaining 1808 rows.
                    tileTop = (detectedY / TileRenderRowBlock) * TileRenderRowBlock;
                    tileRows = Math.Min(TileRenderRowBlock, srcHeight - tileTop);
                    tilePixels = RenderElementTileToPixels(element, srcWidth, srcHeight, tileTop, tileRows, srcStride);
                }

                // Rows inside the tile buffer are counted from tileTop, with srcStride bytes per
                // row.
                int rowOffset = (detectedY - tileTop) * srcStride;

                for (int x = 0; x < targetWidth; x++)
                {
                    int detectedX = (int)(x / scaleCoef);
                    if (detectedX >= srcWidth)
                        detectedX = srcWidth - 1;

                    // Each pixel takes four bytes in B, G, R, A order; alpha is not read.
                    int pixelOffset = rowOffset + detectedX * 4;

                    byte blue = tilePixels![pixelOffset];
                    byte green = tilePixels[pixelOffset + 1];
                    byte red = tilePixels[pixelOffset + 2];

                    // Weights 0.3, 0.59 and 0.11 are summed and truncated to int. Pure white gives
                    // 255 and stays blank; a color of (200, 100, 0) gives about 119 and prints at
                    // either threshold.
                    int grayValue = (int)(red * 0.3 + green * 0.59 + blue * 0.11);

                    // True marks a printed (dark) dot; any value at or above the threshold stays
                    // blank.
                    bitmapBoolArray[currentPosition] = grayValue < threshold;
                    currentPosition++;
                }
            }

            return new BitmapData
            {
                Dots = bitmapBoolArray,
                Height = targetHeight,
                Width = targetWidth
            };
        }

        // Блок строк исходного WPF-элемента, который рендерится за один раз
        // через VisualBrush+DrawingContext в BGRA32 pixel buffer.
        private const int TileRenderRowBlock = 4096;

        /// <summary>
        /// Renders rows tileTop through tileTop + tileRows - 1 of the element into a BGRA byte
        /// buffer at 96 DPI, so one device-independent unit maps to one pixel. When the tile covers
        /// the whole element it renders directly. Otherwise a VisualBrush whose Viewbox selects
        /// just that band is drawn into a bitmap the size of the band, which keeps each
        /// RenderTargetBitmap to at most TileRenderRowBlock rows.
        /// </summary>
        private static byte[] RenderElementTileToPixels(FrameworkElement element, int srcWidth, int srcHeight, int tileTop, int tileRows, int stride)
        {
            RenderTargetBitmap source;
            if (tileTop == 0 && tileRows == srcHeight)
            {
                source = new RenderTargetBitmap(srcWidth, srcHeight, 96, 96, PixelFormats.Pbgra32);
                source.Render(element);
            }
            else
            {
                var brush = new VisualBrush(element)
                {
                    Stretch = Stretch.Fill,
                    TileMode = TileMode.None,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, tileTop, srcWidth, tileRows),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, srcWidth, tileRows),
                };

                var drawingVisual = new DrawingVisual();
                using (var ctx = drawingVisual.RenderOpen())
                {
                    ctx.DrawRectangle(brush, null, new Rect(0, 0, srcWidth, tileRows));
                }

                source = new RenderTargetBitmap(srcWidth, tileRows, 96, 96, PixelFormats.Pbgra32);
                source.Render(drawingVisual);
            }

            // stride is srcWidth * 4, matching Pbgra32, so the buffer holds exactly tileRows rows.
            var pixels = new byte[stride * tileRows];
            source.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        /// <summary>
        /// Строит байты печати из уже готового BitmapData под режим принтера
        /// (ESC * или GS v 0).
        /// </summary>
        public static byte[] GetImageBytesFromBitmapData(BitmapData data, int lineSpacing = 24, int printImageMode = 0, int feedBeforeCut = 2)
        {
            // Mode 1 selects GS v 0 raster; any other value selects ESC * 24-dot bands, where
            // lineSpacing applies. feedBeforeCut affects only the raster encoder.
            if (printImageMode == 1) return GetByteFromBitmap_GS_v_0(data, feedBeforeCut);
            return GetByteFromBitmap_ESC_Star(data, lineSpacing);
        }

        /// <summary>
        /// Bitmap path used by the receipt methods: it scales and thresholds with GetBitmapData,
        /// then encodes with the same mode rule as GetImageBytesFromBitmapData.
        /// </summary>
        private static byte[] GetByteFromBitmapESC(Bitmap bitmap, int printWidth, int printScale, int lineSpacing = 24, int printImageMode = 0, int feedBeforeCut = 2)
        {
            BitmapData data = GetBitmapData(bitmap, printWidth, printScale);
            if (printImageMode == 1) return GetByteFromBitmap_GS_v_0(data, feedBeforeCut);
            return GetByteFromBitmap_ESC_Star(data, lineSpacing);
        }

        /// <summary>
        /// Encodes the dots as ESC * bands 24 dots tall, each followed by a line feed. ESC @ resets
        /// the printer first, and ESC 3 sets the feed amount used by those line feeds to
        /// lineSpacing.
        /// </summary>
        private static byte[] GetByteFromBitmap_ESC_Star(BitmapData data, int lineSpacing)
        {
            var contentBytes = new List<byte>();

            var bitmapArray = data.Dots;
            var width = data.Width;
            var heightPixels = data.Height;
            // BitConverter gives the width in little-endian order on the usual platforms, and its
            // first two bytes become nL and nH. Example: width 576 gives 0x40, 0x02.
            var widthBytes = BitConverter.GetBytes(width);

            var currentImagePosition = 0;

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('@'));

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('3'));
            contentBytes.Add((byte)lineSpacing);

            while (currentImagePosition < data.Height)
            {
                contentBytes.Add(0x1B);
                contentBytes.Add(Convert.ToByte('*'));
                // Mode 33 is 24-dot double density, which sends three bytes for each column.
                contentBytes.Add(33);
                contentBytes.Add(widthBytes[0]);
                contentBytes.Add(widthBytes[1]);

                for (var x = 0; x < data.Width; ++x)
                {
                    for (var k = 0; k < 3; ++k)
                    {
                        byte slice = 0;
                        for (var b = 0; b < 8; ++b)
                        {
                            // currentImagePosition is always a multiple of 24, so y equals
                            // currentImagePosition + 8k + b. In the second band (24), k = 1 and b
                            // = 3 read row 35. The top pixel of each byte sits in the most
                            // significant bit.
                            var y = (((currentImagePosition / 8) + k) * 8) + b;
                            var iPos = (y * data.Width) + x;

                            // Rows past the image height in the last band index beyond the array
                            // and print blank, which pads the final band to 24 dots.
                            var pixelValue = false;
                            // защита от выхода за пределы массива
                            if (iPos < bitmapArray.Length)
                            {
                                pixelValue = bitmapArray[iPos];
                            }
                            var v = Convert.ToByte(pixelValue);
                            slice |= (byte)(v << (7 - b));
                        }

                        contentBytes.Add(slice);
                    }
                }

                // Advance one band. The line feed below prints the band and feeds by the ESC 3
                // amount.
                currentImagePosition += 24;
                contentBytes.Add(0x0A);
            }

            // Установить шаг строки 30 для последующего текста.
            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('3'));
            contentBytes.Add((byte)30);

            return contentBytes.ToArray();
        }

        /// <summary>
        /// Variant of the ESC * encoder that skips ESC 3 and ends each band with ESC J lineSpacing
        /// instead, a one-off feed of that many units that leaves the printer's line-spacing
        /// setting unchanged.
        /// </summary>
        private static byte[] GetByteFromBitmap_ESC_Star_J(BitmapData data, int lineSpacing)
        {
            var contentBytes = new List<byte>();

            var bitmapArray = data.Dots;
            var width = data.Width;
            var heightPixels = data.Height;
            var widthBytes = BitConverter.GetBytes(width);

            var currentImagePosition = 0;

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('@'));

            while (currentImagePosition < data.Height)
            {
                contentBytes.Add(0x1B);
                contentBytes.Add(Convert.ToByte('*'));
                contentBytes.Add(33);
                contentBytes.Add(widthBytes[0]);
                contentBytes.Add(widthBytes[1]);

                for (var x = 0; x < data.Width; ++x)
                {
                    for (var k = 0; k < 3; ++k)
                    {
                        byte slice = 0;
                        for (var b = 0; b < 8; ++b)
                        {
                            var y = (((currentImagePosition / 8) + k) * 8) + b;
                            var iPos = (y * data.Width) + x;

                            var pixelValue = false;
                            // защита от выхода за пределы массива
                            if (iPos < bitmapArray.Length)
                            {
                                pixelValue = bitmapArray[iPos];
                            }
                            var v = Convert.ToByte(pixelValue);
                            slice |= (byte)(v << (7 - b));
                        }

                        contentBytes.Add(slice);
                    }
                }

                currentImagePosition += 24;

                contentBytes.Add(0x1B);
                contentBytes.Add(Convert.ToByte('J'));
                contentBytes.Add((byte)lineSpacing);
            }

            return contentBytes.ToArray();
        }

        /// <summary>
        /// Encodes the dots as GS v 0 raster images in normal mode (m = 0) and splits tall images
        /// into slices of up to 256 rows, each with its own header. Rows are packed eight dots per
        /// byte, leftmost dot in the high bit, and padded on the right to whole bytes.
        /// </summary>
        private static byte[] GetByteFromBitmap_GS_v_0(BitmapData data, int feedBeforeCut = 2)
        {
            // GS v 0 m xL xH yL yH d1..dk

            var contentBytes = new List<byte>();
            
            var bitmapArray = data.Dots;
            // Example: a width of 390 gives 49 bytes per row, and the last byte uses only its top
            // six bits.
            int widthBytes = (data.Width + 7) / 8;

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('@'));

            int currentY = 0;
            while (currentY < data.Height)
            {
                // Example: a 600-row image is sent as slices of 256, 256 and 88 rows.
                int sliceHeight = Math.Min(256, data.Height - currentY);

                contentBytes.Add(0x1D);
                contentBytes.Add(Convert.ToByte('v'));
                contentBytes.Add(Convert.ToByte('0'));
                contentBytes.Add(0x00); // m 

                // xL and xH give the row width in bytes, and yL and yH give the slice height in
                // dots, both little-endian.
                contentBytes.Add((byte)(widthBytes & 0xFF)); // xL
                contentBytes.Add((byte)((widthBytes >> 8) & 0xFF)); // xH
                contentBytes.Add((byte)(sliceHeight & 0xFF)); // yL
                contentBytes.Add((byte)((sliceHeight >> 8) & 0xFF)); // yH

                for (int y = currentY; y < currentY + sliceHeight; y++)
                {
                    for (int xByte = 0; xByte < widthBytes; xByte++)
                    {
                        byte b = 0x00;
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = xByte * 8 + bit;
                            if (x < data.Width)
                            {
                                int iPos = y * data.Width + x;
                                if (iPos < bitmapArray.Length && bitmapArray[iPos])
                                {
                                    // Bit 7 holds the leftmost dot of the byte. Dots past the
                                    // width stay 0, so the padding prints blank.
                                    b |= (byte)(0x80 >> bit);
                                }
                            }
                        }
                        contentBytes.Add(b);
                    }
                }
                currentY += sliceHeight;
            }
            // Подача feedBeforeCut строк после последней raster-строки,
            // чтобы последующий отрез не задел изображение.
            for (int i = 0; i < feedBeforeCut; i++)
            {
                contentBytes.Add(Convert.ToByte('\n'));
            }

            return contentBytes.ToArray();
        }

        /// <summary>
        /// Builds a GS ( L graphics stream: one command carrying the whole image, followed by a
        /// second short GS ( L command. Rows are packed exactly as in the GS v 0 encoder, but in a
        /// single block with no slicing.
        /// </summary>
        private static byte[] GetByteFromBitmap_GS_L(BitmapData data)
        {
            // Форм: GS ( L <pL> <pH> ... d1..dn
            var contentBytes = new List<byte>();

            var bitmapArray = data.Dots;
            int widthBytes = (data.Width + 7) / 8;  // округление вверх от (width / 8)
            int dataLen = widthBytes * data.Height;

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('@'));

            // pL and pH count every byte after themselves: the six bytes below plus xL, xH, yL and
            // yH make the 10, followed by the data. Example: width 576 and height 100 give 72 x
            // 100 = 7200 data bytes, a total of 7210, sent as pL 0x2A and pH 0x1C.
            int total = dataLen + 10;
            contentBytes.Add(0x1D);
            contentBytes.Add(Convert.ToByte('('));
            contentBytes.Add(Convert.ToByte('L'));

            contentBytes.Add((byte)(total & 0xFF));         // pL
            contentBytes.Add((byte)((total >> 8) & 0xFF));  // pH

            contentBytes.Add(0x30);   // 48
            contentBytes.Add(0x32);   // 50
            contentBytes.Add(0x30);   // 48
            contentBytes.Add(0x01);   // 1
            contentBytes.Add(0x01);   // 1
            contentBytes.Add(0x31);   // 49 => '1'

            contentBytes.Add((byte)(widthBytes & 0xFF));         // xL
            contentBytes.Add((byte)((widthBytes >> 8) & 0xFF));  // xH
            contentBytes.Add((byte)(data.Height & 0xFF));        // yL
            contentBytes.Add((byte)((data.Height >> 8) & 0xFF)); // yH

            for (int y = 0; y < data.Height; y++)
            {
                for (int xByte = 0; xByte < widthBytes; xByte++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = xByte * 8 + bit;
                        if (x < data.Width)
                        {
                            int iPos = y * data.Width + x;
                            if (iPos < bitmapArray.Length && bitmapArray[iPos])
                            {
                                b |= (byte)(0x80 >> bit);
                            }
                        }
                    }
                    contentBytes.Add(b);
                }
            }

            // Second command whose parameter length of 2 covers just the two bytes that follow it.
            contentBytes.Add(0x1D);
            contentBytes.Add(Convert.ToByte('('));
            contentBytes.Add(Convert.ToByte('L'));

            contentBytes.Add(0x02); // pL (low byte of 2)
            contentBytes.Add(0x00); // pH (high byte of 2)

            contentBytes.Add(0x30); // fn=48
            contentBytes.Add(0x70); // m=112

            return contentBytes.ToArray();
        }

        /// <summary>
        /// Same image layout as the GS ( L encoder, but in the GS 8 L form, whose length field is
        /// four bytes wide.
        /// </summary>
        private static byte[] GetByteFromBitmap_GS_8_L(BitmapData data)
        {
            // Форм: GS 8 L <p1> <p2> <p3> <p4> ... d1..dn
            var contentBytes = new List<byte>();

            var bitmapArray = data.Dots;
            int widthBytes = (data.Width + 7) / 8;  // округление вверх от (width / 8)
            int dataLen = widthBytes * data.Height;

            contentBytes.Add(0x1B);
            contentBytes.Add(Convert.ToByte('@'));

            int total = dataLen + 10;
            contentBytes.Add(0x1D);
            contentBytes.Add(Convert.ToByte('8'));
            contentBytes.Add(Convert.ToByte('L'));

            // The total is written least significant byte first across four bytes; 7210 becomes 2A
            // 1C 00 00.
            contentBytes.Add((byte)(total & 0xFF));        // p1 (LSB)
            contentBytes.Add((byte)((total >> 8) & 0xFF)); // p2
            contentBytes.Add((byte)((total >> 16) & 0xFF));
            contentBytes.Add((byte)((total >> 24) & 0xFF));

            contentBytes.Add(0x30);   // 48
            contentBytes.Add(0x32);   // 50
            contentBytes.Add(0x30);   // 48
            contentBytes.Add(0x01);   // 1
            contentBytes.Add(0x01);   // 1
            contentBytes.Add(0x31);   // 49 => '1'

            contentBytes.Add((byte)(widthBytes & 0xFF));         // xL
            contentBytes.Add((byte)((widthBytes >> 8) & 0xFF));  // xH
            contentBytes.Add((byte)(data.Height & 0xFF));        // yL
            contentBytes.Add((byte)((data.Height >> 8) & 0xFF)); // yH

            for (int y = 0; y < data.Height; y++)
            {
                for (int xByte = 0; xByte < widthBytes; xByte++)
                {
                    byte b = 0;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = xByte * 8 + bit;
                        if (x < data.Width)
                        {
                            int iPos = y * data.Width + x;
                            if (iPos < bitmapArray.Length && bitmapArray[iPos])
                            {
                                b |= (byte)(0x80 >> bit);
                            }
                        }
                    }
                    contentBytes.Add(b);
                }
            }

            contentBytes.Add(0x1D);
            contentBytes.Add(Convert.ToByte('8'));
            contentBytes.Add(Convert.ToByte('L'));

            contentBytes.Add(0x02); // p1 (low byte of 2)
            contentBytes.Add(0x00);
            contentBytes.Add(0x00);
            contentBytes.Add(0x00); 

            contentBytes.Add(0x30); // fn=48
            contentBytes.Add(0x70); // m=112

            return contentBytes.ToArray();
        }

        /// <summary>
        /// Bitmap counterpart of GetBitmapDataFromElement. It uses the same scale and threshold
        /// rules but reads each sampled pixel with GetPixel instead of from rendered tiles, and
        /// returns a row-major BitArray of targetWidth x targetHeight dots.
        /// </summary>
        private static BitmapData GetBitmapData(Bitmap bitmap, int printWidth, int printScale)
        {
            int defaultScale58 = Settings.Default.ScaleDefault58;
            int defaultScale80 = Settings.Default.ScaleDefault80;
            var threshold = printWidth == 0 ? 175 : 190;

            int currentPosition = 0;

            // Определяем используемый масштаб
            double actualScale = printScale == 0
                ? (printWidth == 0 ? defaultScale58 : defaultScale80)
                : printScale;

            // Коэффициент масштабирования
            double scaleCoef = actualScale / bitmap.Width;

            // Новые размеры (целочисленные)
            int targetHeight = (int)(bitmap.Height * scaleCoef);
            // Example: a 400-pixel-wide bitmap with actualScale 200 gives scaleCoef 0.5 and a
            // width of 200 dots, so the output width follows the configured scale, not the source
            // size.
            int targetWidth = (int)(bitmap.Width * scaleCoef);

            int length = targetWidth * targetHeight;
            var bitmapBoolArray = new BitArray(length);

            // Планируем сканинг по новым размерам
            // (x, y) – координаты в "целевом" (уменьшенном/увеличенном) пространстве
            // detectedX, detectedY – в исходном изображении
            for (int y = 0; y < targetHeight; y++)
            {
                for (int x = 0; x < targetWidth; x++)
                {
                    // Target dot (x, y) takes the source pixel at (x / scaleCoef, y / scaleCoef),
                    // truncated. With scaleCoef 0.5, dot (3, 7) reads pixel (6, 14).
                    int detectedX = (int)(x / scaleCoef);
                    int detectedY = (int)(y / scaleCoef);

                    var pixelColor = bitmap.GetPixel(detectedX, detectedY);
                    // The gray formula and comparison match the element path, so both sources are
                    // thresholded the same way.
                    var check = (int)((pixelColor.R * 0.3) + (pixelColor.G * 0.59) + (pixelColor.B * 0.11));

                    bitmapBoolArray[currentPosition] = check < threshold;
                    currentPosition++;
                }
            }

            // Height and Width repeat the targetHeight and targetWidth expressions, so they match
            // the BitArray size.
            return new BitmapData
            {
                Dots = bitmapBoolArray,
                Height = (int)(bitmap.Height * scaleCoef),
                Width = (int)(bitmap.Width * scaleCoef),
            };
        }

        /// <summary>
        /// Static state shared by every receipt connect callback, across threads and calls. Counter
        /// counts finished callbacks, successful or not; when it reaches CopyNumber it returns to 0
        /// and isShowErrorMessage is set back to true.
        /// </summary>
        public static bool isShowErrorMessage = true;
        public static int CopyNumber = 0;
        public static int Counter = 0;

        /// <summary>
        /// Обработчик подключения
        /// </summary>
        /// <param name="ar">IAsyncResult – результат асинхронного подключения</param>
        /// <param name="bytesValue">Массив байт для печати</param>
        /// <param name="host">Принтерный IP</param>
        private static void ConnectCallback(
            IAsyncResult ar,
            byte[] bytesValue,
            string host,
            bool isCutPaper,
            bool isBeepSound,
            string callId,
            NetworkConnectCallState callState)
        {
            // Runs on an I/O thread when the connect completes. It finishes the connect, sends the
            // image, then the optional cut and beep, releases the waiting caller and disconnects.
            // Exceptions are stored on callState instead of thrown, because nothing would catch
            // them on this thread.
            var cbSw = Stopwatch.StartNew();
            try
            {
                var client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
                try { Log.Information("[RawPrinter] cb CONNECT id={Id} host={Host} thread={Tid}", callId, host, Thread.CurrentThread.ManagedThreadId); } catch { }

                // Send blocks this thread until the bytes are handed off, so the cut and beep
                // below follow the image in order on the same connection.
                Send(client, bytesValue);

                if (isCutPaper)
                {
                    CutPageNetwork(client);
                }

                if (isBeepSound)
                {
                    BeepToneNetwork(client);
                }

                // All bytes are sent, so the caller is released here and the lingering close below
                // does not count toward connectTimeoutMs.
                try { callState.ConnectDone.Set(); } catch (ObjectDisposedException) { }

                DisconnectClient(client);

                // Example with CopyNumber 3: after the third callback, Counter resets to 0 and the
                // error flag is re-armed for the next batch.
                Counter += 1;
                if (Counter == CopyNumber)
                {
                    isShowErrorMessage = true;
                    Counter = 0;
                }

                cbSw.Stop();
                try { Log.Information("[RawPrinter] cb OK id={Id} host={Host} bytes={Bytes} after={Ms}ms — Set()", callId, host, bytesValue?.Length ?? 0, cbSw.ElapsedMilliseconds); } catch { }

                // The event was already set above; calling Set again on a signalled
                // ManualResetEvent has no further effect.
                try { callState.ConnectDone.Set(); } catch (ObjectDisposedException) { }
            }
            catch (Exception ex)
            {
                // Failures count toward CopyNumber too, and the first failure in a batch clears
                // isShowErrorMessage until the batch completes.
                Counter += 1;
                if (isShowErrorMessage)
                {
                    isShowErrorMessage = false;
                }
                if (Counter == CopyNumber)
                {
                    isShowErrorMessage = true;
                    Counter = 0;
                }

                // Stored before the Set below, so for failures before the first Set the caller
                // finds the exception once WaitOne returns.
                callState.ConnectException = ex;

                cbSw.Stop();
                try { Log.Warning("[RawPrinter] cb FAIL id={Id} host={Host} after={Ms}ms ex={Type}: {Msg}", callId, host, cbSw.ElapsedMilliseconds, ex.GetType().Name, ex.Message); } catch { }

                try { callState.ConnectDone.Set(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Every network write in this class goes through here. The per-call SendState carries the
        /// socket and the outcome between this thread and SendCallback. WaitOne has no timeout.
        /// </summary>
        public static void Send(Socket client, byte[] byteData)
        {
            var sendState = new SendState
            {
                Client = client,
                SendDone = new ManualResetEvent(false)
            };
            try
            {
                client.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), sendState);
                // Send blocks until SendCallback runs. An EndSend error recorded by SendCallback
                // is thrown here, as are exceptions thrown by BeginSend itself.
                sendState.SendDone.WaitOne();
                if (sendState.SendException != null)
                {
                    throw sendState.SendException;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Completes the send on an I/O thread and records any EndSend failure for Send to rethrow.
        /// SendDone is set in finally, so Send is released whether or not EndSend throws.
        /// </summary>
        private static void SendCallback(IAsyncResult ar)
        {
            var state = (SendState)ar.AsyncState;
            try
            {
                // Завершаем асинхронную отправку
                var bytesSent = state.Client.EndSend(ar);
            }
            catch (Exception ex)
            {
                state.SendException = ex;
            }
            finally
            {
                try { state.SendDone.Set(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Shutdown with Both tells the printer that no more data follows before Close. With the
        /// five-second linger set in PrinterReceiptNetworkOnce, Close can wait for queued data.
        /// </summary>
        public static void DisconnectClient(Socket client)
        {
            var endpoint = client.RemoteEndPoint.ToString();
            client.Shutdown(SocketShutdown.Both);
            client.Close();
        }

        /// <summary>
        /// Per-send handshake object between Send and SendCallback, created once per call.
        /// </summary>
        private class SendState
        {
            public Socket Client;
            public ManualResetEvent SendDone;
            public Exception? SendException;
        }
    }
}
