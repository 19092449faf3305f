// Stand-in for ToastNotifications (ToastNotifications.Position): IPositionProvider, what places the
// toasts window (screen position in device-independent units) and tells when to place it again.
using System;
using System.Windows;

namespace ToastNotifications.Position
{
    public interface IPositionProvider : IDisposable
    {
        Window ParentWindow { get; }

        EjectDirection EjectDirection { get; }

        Point GetPosition(double actualPopupWidth, double actualPopupHeight);

        double GetHeight();

        event EventHandler UpdatePositionRequested;

        event EventHandler UpdateEjectDirectionRequested;

        event EventHandler UpdateHeightRequested;
    }
}
