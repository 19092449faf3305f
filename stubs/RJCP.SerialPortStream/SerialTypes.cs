// Stand-in for RJCP.SerialPortStream (namespace RJCP.IO.Ports): the settings enums and event
// arguments that go with SerialPortStream. The event kinds carry the names System.IO.Ports gives
// them, which SerialPortStream passes on.
using System;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None,
        Odd,
        Even,
        Mark,
        Space
    }

    public enum StopBits
    {
        One,
        One5,
        Two
    }

    public enum SerialData
    {
        NoData,
        Chars,
        Eof
    }

    public enum SerialError
    {
        NoError,
        TXFull,
        RXOver,
        Overrun,
        RXParity,
        Frame
    }

    public enum SerialPinChange
    {
        NoChange,
        CtsChanged,
        DsrChanged,
        CDChanged,
        Ring,
        Break
    }

    public class SerialDataReceivedEventArgs : EventArgs
    {
        public SerialDataReceivedEventArgs(SerialData eventType)
        {
            EventType = eventType;
        }

        public SerialData EventType { get; private set; }
    }

    public class SerialErrorReceivedEventArgs : EventArgs
    {
        public SerialErrorReceivedEventArgs(SerialError eventType)
        {
            EventType = eventType;
        }

        public SerialError EventType { get; private set; }
    }

    public class SerialPinChangedEventArgs : EventArgs
    {
        public SerialPinChangedEventArgs(SerialPinChange eventType)
        {
            EventType = eventType;
        }

        public SerialPinChange EventType { get; private set; }
    }
}
