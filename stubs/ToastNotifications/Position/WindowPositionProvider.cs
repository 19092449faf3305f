// Stand-in for ToastNotifications (ToastNotifications.Position): WindowPositionProvider, places the
// toasts in a corner of a window's client area and follows the window when it moves or resizes.
// GetPosition throws InvalidOperationException while the window is not shown.
using System;
using System.Windows;

namespace ToastNotifications.Position
{
    public class WindowPositionProvider : IPositionProvider
    {
        private readonly Corner _corner;
        private readonly double _offsetX;
        private readonly double _offsetY;

        public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            ParentWindow = parentWindow;
            _corner = corner;
            _offsetX = offsetX;
            _offsetY = offsetY;

            ParentWindow.LocationChanged += OnParentWindowChanged;
            ParentWindow.SizeChanged += OnParentWindowSizeChanged;
            ParentWindow.StateChanged += OnParentWindowChanged;
        }

        public Window ParentWindow { get; }

        public EjectDirection EjectDirection =>
            _corner == Corner.TopLeft || _corner == Corner.TopRight ? EjectDirection.ToBottom : EjectDirection.ToTop;

        public Point GetPosition(double actualPopupWidth, double actualPopupHeight)
        {
            var source = PresentationSource.FromVisual(ParentWindow);
            if (source == null)
                throw new InvalidOperationException("The parent window is not shown.");

            // Client area of the parent window, in device-independent units on the screen.
            var fromDevice = source.CompositionTarget.TransformFromDevice;
            FrameworkElement client = ParentWindow.Content as FrameworkElement ?? ParentWindow;
            var topLeft = fromDevice.Transform(client.PointToScreen(new Point(0, 0)));
            var width = client.ActualWidth;
            var height = client.ActualHeight;

            switch (_corner)
            {
                case Corner.TopLeft:
                    return new Point(topLeft.X + _offsetX, topLeft.Y + _offsetY);
                case Corner.TopRight:
                    return new Point(topLeft.X + width - actualPopupWidth - _offsetX, topLeft.Y + _offsetY);
                case Corner.BottomRight:
                    return new Point(topLeft.X + width - actualPopupWidth - _offsetX, topLeft.Y + height - actualPopupHeight - _offsetY);
                default:
                    return new Point(topLeft.X + _offsetX, topLeft.Y + height - actualPopupHeight - _offsetY);
            }
        }

        public double GetHeight()
        {
            return ParentWindow.ActualHeight;
        }

        public event EventHandler UpdatePositionRequested;

        public event EventHandler UpdateEjectDirectionRequested;

        public event EventHandler UpdateHeightRequested;

        private void OnParentWindowChanged(object sender, EventArgs e)
        {
            UpdatePositionRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnParentWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHeightRequested?.Invoke(this, EventArgs.Empty);
            UpdatePositionRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            ParentWindow.LocationChanged -= OnParentWindowChanged;
            ParentWindow.SizeChanged -= OnParentWindowSizeChanged;
            ParentWindow.StateChanged -= OnParentWindowChanged;
        }
    }
}
