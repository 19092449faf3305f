// Stand-in for PCSC (pcsc-sharp), namespace PCSC.Monitoring: the reader and card monitors the
// program subscribes to. No smart-card service is reached here: the device monitor reports that
// no reader is attached, and the card monitor never sees a card.
using System;
using System.Collections.Generic;

namespace PCSC.Monitoring
{
    public delegate void DeviceMonitorEvent(object sender, DeviceChangeEventArgs e);

    public delegate void CardInsertedEvent(object sender, CardStatusEventArgs e);

    public delegate void CardRemovedEvent(object sender, CardStatusEventArgs e);

    public delegate void CardInitializedEvent(object sender, CardStatusEventArgs e);

    /// <summary>
    /// The readers known to a device monitor, and which of them came or went.
    /// </summary>
    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(IEnumerable<string> allReaders, IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AllReaders = allReaders;
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }

        public IEnumerable<string> AllReaders { get; private set; }

        public IEnumerable<string> AttachedReaders { get; private set; }

        public IEnumerable<string> DetachedReaders { get; private set; }
    }

    /// <summary>
    /// The state of the card in one reader.
    /// </summary>
    public class CardStatusEventArgs : EventArgs
    {
        public CardStatusEventArgs(SCRState state)
        {
            State = state;
        }

        public SCRState State { get; private set; }
    }

    /// <summary>
    /// Watches the attached card readers.
    /// </summary>
    public interface IDeviceMonitor : IDisposable
    {
        event DeviceMonitorEvent Initialized;

        event DeviceMonitorEvent StatusChanged;

        void Start();
    }

    /// <summary>
    /// Watches the card in a reader.
    /// </summary>
    public interface ISCardMonitor : IDisposable
    {
        event CardInitializedEvent Initialized;

        event CardInsertedEvent CardInserted;

        event CardRemovedEvent CardRemoved;

        void Start(string readerName);

        void Cancel();
    }

    public class DeviceMonitorFactory
    {
        public static readonly DeviceMonitorFactory Instance = new DeviceMonitorFactory();

        public IDeviceMonitor Create(SCardScope scope)
        {
            return new DeviceMonitor();
        }
    }

    public class MonitorFactory
    {
        public static readonly MonitorFactory Instance = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope)
        {
            return new SCardMonitor();
        }
    }

    /// <summary>
    /// Reports, once started, that no reader is attached. No reader ever comes or goes.
    /// </summary>
    public class DeviceMonitor : IDeviceMonitor
    {
        public event DeviceMonitorEvent Initialized;

        public event DeviceMonitorEvent StatusChanged;

        public void Start()
        {
            var none = new string[0];
            Initialized?.Invoke(this, new DeviceChangeEventArgs(none, none, none));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// No card is ever seen, so none of its events is raised.
    /// </summary>
    public class SCardMonitor : ISCardMonitor
    {
        public event CardInitializedEvent Initialized;

        public event CardInsertedEvent CardInserted;

        public event CardRemovedEvent CardRemoved;

        public void Start(string readerName)
        {
        }

        public void Cancel()
        {
        }

        public void Dispose()
        {
        }
    }
}
