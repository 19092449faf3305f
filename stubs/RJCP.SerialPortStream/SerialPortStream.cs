// Stand-in for RJCP.SerialPortStream (namespace RJCP.IO.Ports): the serial port class the program
// uses for scales, EDC terminals and cash counters. It hands on to System.IO.Ports.SerialPort, so
// real serial ports are opened, read and written.
using System;
using System.IO.Ports;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// Unlike the library's SerialPortStream, this class is not a Stream, and PortName and BaudRate
    /// cannot be set.
    /// </summary>
    public class SerialPortStream
    {
        private readonly SerialPort _port;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            _port = new SerialPort(port, baud, ToParity(parity), data, ToStopBits(stopbits));
            _port.DataReceived += (s, e) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs(ByName<SerialData>(e.EventType)));
            _port.ErrorReceived += (s, e) => ErrorReceived?.Invoke(this, new SerialErrorReceivedEventArgs(ByName<SerialError>(e.EventType)));
            _port.PinChanged += (s, e) => PinChanged?.Invoke(this, new SerialPinChangedEventArgs(ByName<SerialPinChange>(e.EventType)));
        }

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public event EventHandler<SerialErrorReceivedEventArgs> ErrorReceived;

        public event EventHandler<SerialPinChangedEventArgs> PinChanged;

        public string PortName
        {
            get { return _port.PortName; }
        }

        public int BaudRate
        {
            get { return _port.BaudRate; }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        public int BytesToRead
        {
            get { return _port.BytesToRead; }
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public void Open()
        {
            _port.Open();
        }

        public void Close()
        {
            _port.Close();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _port.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _port.Write(buffer, offset, count);
        }

        public void DiscardInBuffer()
        {
            _port.DiscardInBuffer();
        }

        public void DiscardOutBuffer()
        {
            _port.DiscardOutBuffer();
        }

        private static System.IO.Ports.Parity ToParity(Parity parity)
        {
            switch (parity)
            {
                case Parity.Odd: return System.IO.Ports.Parity.Odd;
                case Parity.Even: return System.IO.Ports.Parity.Even;
                case Parity.Mark: return System.IO.Ports.Parity.Mark;
                case Parity.Space: return System.IO.Ports.Parity.Space;
                default: return System.IO.Ports.Parity.None;
            }
        }

        private static System.IO.Ports.StopBits ToStopBits(StopBits stopbits)
        {
            switch (stopbits)
            {
                case StopBits.One5: return System.IO.Ports.StopBits.OnePointFive;
                case StopBits.Two: return System.IO.Ports.StopBits.Two;
                default: return System.IO.Ports.StopBits.One;
            }
        }

        // The event kinds carry the same names on both sides.
        private static T ByName<T>(Enum value) where T : struct
        {
            T result;
            Enum.TryParse(value.ToString(), out result);
            return result;
        }
    }
}
