/*
 * Contract for an EDC link: Connect takes a port name and baud rate, SendData writes a string
 * payload, and Close and isOpen manage the link. Four events carry success flags, cancel flags,
 * received text and error text back to subscribers.
 */
using System;

namespace solbeto.EDCLib.Services
{
    public interface IEDCService
    {
        event Action<bool> SendCommandSuccessEvent;
        event Action<bool> CommunicationCancelEvent;
        event Action<string> DataReceived;
        event Action<string> ErrorReceived;
        bool isOpen();
        void Connect(string portName, int baudrate);
        void SendData(string payload);
        void Close();
    }
}
