// Stand-in for PCSC (pcsc-sharp): the context and reader calls the ID-card reader makes. No
// smart-card service is reached here: a context lists no reader, and a reader reports no card, so
// no command ever reaches a card and no card data is ever returned.
using System;

namespace PCSC
{
    /// <summary>
    /// The PC/SC result codes the program meets (the values PC/SC gives them).
    /// </summary>
    public enum SCardError
    {
        Success = 0,
        UnknownReader = unchecked((int)0x80100009),
        NoSmartcard = unchecked((int)0x8010000C),
        NoReadersAvailable = unchecked((int)0x8010002E)
    }

    public enum SCardShareMode
    {
        Exclusive = 1,
        Shared = 2,
        Direct = 3
    }

    [Flags]
    public enum SCardProtocol
    {
        Unset = 0,
        T0 = 1,
        T1 = 2,
        Any = T0 | T1
    }

    public enum SCardReaderDisposition
    {
        Leave = 0,
        Reset = 1,
        Unpower = 2,
        Eject = 3
    }

    /// <summary>
    /// A connection to the smart-card service.
    /// </summary>
    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
    }

    public class ContextFactory
    {
        public static readonly ContextFactory Instance = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext();
        }
    }

    /// <summary>
    /// Lists no reader: no smart-card service is reached.
    /// </summary>
    public class SCardContext : ISCardContext
    {
        public string[] GetReaders()
        {
            return new string[0];
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The protocol header a transmit sends with; none is needed here.
    /// </summary>
    public static class SCardPCI
    {
        public static IntPtr GetPci(SCardProtocol protocol)
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// A reader of the context. No reader is known, so connecting reports an unknown reader and
    /// every card call reports that no card is there.
    /// </summary>
    public class SCardReader : IDisposable
    {
        public SCardReader(ISCardContext context)
        {
        }

        public SCardProtocol ActiveProtocol { get; private set; }

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            return SCardError.UnknownReader;
        }

        public SCardError Status(out string[] readerNames, out SCRState state, out SCardProtocol protocol, out byte[] atr)
        {
            readerNames = new string[0];
            state = SCRState.Absent;
            protocol = SCardProtocol.Unset;
            atr = new byte[0];
            return SCardError.NoSmartcard;
        }

        public SCardError Transmit(IntPtr sendPci, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            receiveBuffer = new byte[0];
            return SCardError.NoSmartcard;
        }

        public SCardError Disconnect(SCardReaderDisposition disposition)
        {
            return SCardError.Success;
        }

        public void Dispose()
        {
        }
    }
}
