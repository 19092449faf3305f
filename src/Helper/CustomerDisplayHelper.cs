/*
 * Formats order amounts for a customer-facing serial display and sends them in the background.
 * Callers pick either a two-line, 20-character dot-matrix display or an 8-character seven-segment
 * display. The Set methods right-align amounts by padding with spaces, then hand the text to one
 * of the two send methods. Each send with a non-blank port name starts its own thread, opens the
 * port, writes, and disposes it. A shared lock makes these writes run one at a time. Failures
 * inside the Set methods and the send threads are caught and shown as an alert dialog instead of
 * being thrown to the caller.
 */
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Model.Enum;
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace solbeto.Helper
{
    public class CustomerDisplayHelper 
    {
        /// <summary>
        /// Copies the collection into a new Product array in the collection's enumeration order.
        /// Length must be at least the collection's count and every element must be a Product, or
        /// CopyTo throws. Any extra slots stay null.
        /// </summary>
        public static Product[] getOrderedDictionary(ICollection values, int length)
        {
            Product[] newValues = new Product[length];
            values.CopyTo(newValues, 0);
            return newValues;
        }





        /// <summary>
        /// Width of each dot-matrix line; amounts are right-aligned to end at this column.
        /// </summary>
        private static int DOT_MATRIX_MAX_LENGTH_DISPLAY = 20; // characters
        /// <summary>
        /// Width of the seven-segment display; longer text is cut to this many leftmost characters
        /// before sending.
        /// </summary>
        private static int SEVEN_SEGMENT_MAX_LENGTH_DISPLAY = 8; // characters
        /// <summary>
        /// Shared by both send methods so that only one background thread has a serial port open
        /// and is writing at a time.
        /// </summary>
        private static readonly object serialPortLock = new object();
        /// <summary>
        /// Shows one product row and the order total; an empty or null order blanks the display
        /// instead.
        /// </summary>
        public static void SetDataCustomerDisplay(CurrentOrder currentOrder, string portName, CustomerDisplay type)
        {
            // A null order and an order with zero items both take the else branch, because a null
            // count is not greater than zero.
            if (currentOrder.order?.Count > 0)
            {
                try
                {
                    var orderArray = getOrderedDictionary(currentOrder.order.Values, currentOrder.order.Keys.Count);
                    // The product shown is whichever comes first in the collection's enumeration
                    // order.
                    var lastProduct = orderArray[0];

                    // Quantity is read from stock and rounded to three places with halves away
                    // from zero; the format below then drops trailing zeros.
                    var qty = Math.Round(lastProduct.stock, 3, MidpointRounding.AwayFromZero);

                    if (type == CustomerDisplay.DotMatrix)
                    {
                        // The left part is the quantity, with group separators and up to three
                        // decimals, followed by the product code, e.g. quantity 2 and code A1 give
                        // "2 #A1".
                        string lineFirst = qty.ToString("#,##0.###") + " #" + lastProduct.code;
                        var priceString = Utility.Instance.DisplayCurrencyType(lastProduct.price.Multiply(lastProduct.stock).ToDouble(), DisplayCurrencyType.symbol);
                        // Pads with spaces until the left part plus the price fills 20 columns:
                        // with "2 #A1" (5 characters) and a 5-character price string, padding
                        // stops at 15 and appending the price gives 20. A left part already longer
                        // than 20 minus the price length gets no padding, so the line runs past
                        // 20.
                        for (int i = priceString.Length; lineFirst.Length < DOT_MATRIX_MAX_LENGTH_DISPLAY - i; lineFirst += " ") { }

                        lineFirst += priceString;

                        string lineSecond = "Total:";
                        // The total shown is grand_total plus rounding_amount, with the currency
                        // symbol, right-aligned the same way as the price above.
                        var totalString = Utility.Instance.DisplayCurrencyType((currentOrder.grand_total + currentOrder.rounding_amount), DisplayCurrencyType.symbol);
                        for (int i = totalString.Length; lineSecond.Length < DOT_MATRIX_MAX_LENGTH_DISPLAY - i; lineSecond += " ") { }

                        lineSecond += totalString;
                        sendDataToSerialPort(portName, lineFirst, lineSecond);

                    }
                    else
                    {
                        // Seven-segment text has no currency symbol and is left-padded to 8
                        // characters, e.g. "12.50" becomes three spaces followed by "12.50".
                        var totalString = Utility.Instance.DisplayCurrencyType((currentOrder.grand_total + currentOrder.rounding_amount), DisplayCurrencyType.none);
                        var len = totalString.Length;
                        var line = "";
                        for (; line.Length < SEVEN_SEGMENT_MAX_LENGTH_DISPLAY - len; line += " ") { }

                        line += totalString;

                        sendDataToSerialPortSevenSegment(portName, line);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown through the UI dispatcher; if there is no current
                    // Application or dispatcher, nothing is shown.
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                        }));
                    }));
                }

            }
            else
            {
                // Empty texts are padded to full width, which blanks the display.
                SetDefaultCustomerDisplay("", "", portName, type);
            }
        }


        /// <summary>
        /// Shows the paid amount and the change after payment. Only the dot-matrix type is handled,
        /// so nothing is sent to a seven-segment display.
        /// </summary>
        public static void SetTotalChangeCustomerDisplay(CurrentOrder currentOrder, string portName, CustomerDisplay type)
        {
            try
            {
                if (type == CustomerDisplay.DotMatrix)
                {
                    string lineFirst = "Paid:";
                    string paidString = Utility.Instance.DisplayCurrencyType(currentOrder.paid, DisplayCurrencyType.symbol);
                    // Same right-alignment as the order line: label, spaces, then the amount
                    // ending at column 20.
                    for (int i = paidString.Length; lineFirst.Length < DOT_MATRIX_MAX_LENGTH_DISPLAY - i; lineFirst += " ") { }
                    lineFirst += paidString;

                    string lineSecond = "Change:";
                    string totalString = Utility.Instance.DisplayCurrencyType(currentOrder.change, DisplayCurrencyType.symbol);
                    for (int i = totalString.Length; lineSecond.Length < DOT_MATRIX_MAX_LENGTH_DISPLAY - i; lineSecond += " ") { }

                    lineSecond += totalString;
                    sendDataToSerialPort(portName, lineFirst, lineSecond);

                }

            }
            catch (Exception ex)
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                    
                }));
            }
            
      
        }


        /// <summary>
        /// Pads both texts to the display width and sends them. The seven-segment path ignores both
        /// texts and sends a blank 8-character line.
        /// </summary>
        public static void SetDefaultCustomerDisplay(string textLineFirst, string textLineSecond, string portName, CustomerDisplay type)
        {
            try
            {
                int count = type == CustomerDisplay.DotMatrix ? DOT_MATRIX_MAX_LENGTH_DISPLAY : SEVEN_SEGMENT_MAX_LENGTH_DISPLAY;

                var firstLine = AddWhiteSpace(textLineFirst, count);
                var secondLine = AddWhiteSpace(textLineSecond, count);

                if (type == CustomerDisplay.DotMatrix)
                {
                    sendDataToSerialPort(portName, firstLine, secondLine);

                }
                else
                {
                    sendDataToSerialPortSevenSegment(portName, AddWhiteSpace("", count));
                }


            }
            catch (Exception ex)
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {

                    Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
              
                }));
            }
        }

        /// <summary>
        /// Writes both lines on a new thread so the caller does not wait on the port; a blank port
        /// name sends nothing.
        /// </summary>
        private static void sendDataToSerialPort(string portName , string textLine1, string textLine2)
        {
            if (string.IsNullOrWhiteSpace(portName)) return;
            Thread thread = new Thread(delegate ()
            {
                // The lock covers the whole try statement, so the port is opened, written to and
                // disposed before another thread can open one.
                lock (serialPortLock)
                try
                {
                    using (SerialPort port = new SerialPort())
                    {
                        var line = "";
                        port.PortName = portName; /// Set your board COM
                        // The port runs at 9600 baud, 8 data bits, no parity, one stop bit.
                        port.BaudRate = 9600; /// Set your board BaudRate
                        port.Parity = Parity.None;
                        port.DataBits = 8;
                        port.StopBits = StopBits.One;
                        port.Open(); //Open communication 
                        port.Write(Convert.ToString((char)12));//Char 12 is function clear display
                        char[] vfdChars = { (char)31, '\n' };
                        // Only the array's second element, the line feed, is written.
                        port.Write(vfdChars, 1, 1);// Sends char 10 (line feed)
                        // The second line's text is concatenated before the first and written as
                        // one string followed by the port's NewLine; two padded lines make 40
                        // characters.
                        line = textLine2 + textLine1;
                        port.WriteLine(line);///Send data
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
                        }));
                    }));
                }
                
            });
            thread.Start();

        }

        /// <summary>
        /// Builds the frame ESC, 'Q', 'A', then the ASCII bytes of the text, then a carriage
        /// return, e.g. 8 characters give a 12-byte command. Characters outside ASCII are encoded
        /// as '?'.
        /// </summary>
        private static byte[] CreateCommandForSevenSegment(string data)
        {
            byte[] header = new byte[] { 0x1B, (byte)'Q', (byte)'A' }; // `Q`: display command / `A`: mode
            byte[] commandData = Encoding.ASCII.GetBytes(data);
            byte[] carriageReturn = new byte[] { 0x0D }; // Carriage return

            // Concatenate all parts of the command
            byte[] commandBytes = new byte[header.Length + commandData.Length + carriageReturn.Length];
            Buffer.BlockCopy(header, 0, commandBytes, 0, header.Length);
            Buffer.BlockCopy(commandData, 0, commandBytes, header.Length, commandData.Length);
            Buffer.BlockCopy(carriageReturn, 0, commandBytes, header.Length + commandData.Length, carriageReturn.Length);


            return commandBytes;

        }
        /// <summary>
        /// Sends one line at 2400 baud, 8 data bits, no parity, one stop bit, on a new thread; a
        /// blank port name sends nothing.
        /// </summary>
        private static void sendDataToSerialPortSevenSegment(string portName, string textLine)
        {
            if (string.IsNullOrWhiteSpace(portName)) return;

            Thread t = new Thread(() =>
            {       
                // The lock is taken before the port is constructed and is held until the port is
                // disposed.
                lock (serialPortLock)
                using (SerialPort serialPort = new SerialPort(portName, 2400, Parity.None, 8, StopBits.One))
                {
                    try
                    {
                      
                        // Open the serial port
                        serialPort.Open();

                        // Limit the text to at most 8 characters

                        string textToWrite = textLine.Length > SEVEN_SEGMENT_MAX_LENGTH_DISPLAY ? textLine.Substring(0, SEVEN_SEGMENT_MAX_LENGTH_DISPLAY) : textLine;

                        // Create the command
                        byte[] commandBytes = CreateCommandForSevenSegment(textToWrite);

                        // Send the command
                        serialPort.Write(commandBytes, 0, commandBytes.Length);

                    }
                    catch (Exception ex)
                    {

                        Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");

                    }
                    finally
                    {
                        // Closes the port when opening succeeded but a later step threw; the using
                        // block then disposes it.
                        if (serialPort.IsOpen)
                        {
                            serialPort.Close();
                        }
                    }
                }

                
            });

       

            t.Start();
        }
        /// <summary>
        /// Right-pads with spaces up to maxLength, e.g. "Hi" with 8 gives "Hi" plus six spaces.
        /// Longer text comes back unchanged, and null text throws on Length.
        /// </summary>
        private static string AddWhiteSpace(string text, int maxLength)
        {
            var line = text;
            for (; line.Length < maxLength; line = $"{line} ") { }
            return line;
        }
    }
}
