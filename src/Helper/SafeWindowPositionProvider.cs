/*
 * Positions toast popups by delegating to the library's WindowPositionProvider. Once that provider
 * throws InvalidOperationException, GetPosition places popups against SystemParameters.WorkArea at
 * the configured corner and offsets for the rest of this object's life. GetHeight falls back per
 * call instead. The three events, EjectDirection, ParentWindow and Dispose pass straight through
 * to the inner provider, so event subscribers stay attached to it even in fallback mode.
 */
using System;
using System.Windows;
using ToastNotifications.Position;

namespace solbeto.Helper
{
    /// <summary>
    /// Wraps toastnotifications' WindowPositionProvider so a toast can't kill the whole app. Once the inner provider
    /// throws an InvalidOperationException we fall back to the primary screen's WorkArea for positioning.
    /// </summary>
    public class SafeWindowPositionProvider : IPositionProvider
    {
        private readonly WindowPositionProvider _inner;

        private readonly Corner _corner;

        private readonly double _offsetX;
        private readonly double _offsetY;
        /// <summary>
        /// Set once and never cleared, so after the first failure GetPosition stops calling the
        /// inner provider.
        /// </summary>
        private bool _isFallback;

        public SafeWindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
        {
            _corner = corner;
            _offsetX = offsetX;
            _offsetY = offsetY;
            _inner = new WindowPositionProvider(parentWindow, corner, offsetX, offsetY);
        }

        public Point GetPosition(double actualPopupWidth, double actualPopupHeight)
        {
            if (!_isFallback)
            {
                try
                {
                    return _inner.GetPosition(actualPopupWidth, actualPopupHeight);
                }
                catch (InvalidOperationException)
                {
                    // Only InvalidOperationException switches to fallback; any other exception
                    // from the inner provider still propagates.
                    _isFallback = true;
                }
            }

            var area = SystemParameters.WorkArea;

            switch (_corner)
            {
                case Corner.BottomLeft:
                    // X is the offset alone, not added to area.Left, while Y is measured up from
                    // the work area's bottom edge.
                    return new Point(_offsetX, area.Bottom - actualPopupHeight - _offsetY);
                case Corner.BottomRight:
                    // For example, a 300×80 popup with offsets 10 and 10 on a 1920×1040 work area
                    // starting at 0,0 lands at (1920 - 300 - 10, 1040 - 80 - 10) = (1610, 950).
                    return new Point(area.Right - actualPopupWidth - _offsetX, area.Bottom - actualPopupHeight - _offsetY);
                case Corner.TopLeft:
                    return new Point(_offsetX, _offsetY);
                case Corner.TopRight:
                    return new Point(area.Right - actualPopupWidth - _offsetX, _offsetY);
                default:
                    // Other corner types fall back to the bottom-left of the work area.
                    return new Point(_offsetX, area.Bottom - actualPopupHeight - _offsetY);
            }
        }

        public double GetHeight()
        {
            try
            {
                // Unlike GetPosition, this tries the inner provider on every call regardless of
                // _isFallback. On failure it reports the full work-area height.
                return _inner.GetHeight();
            }
            catch (InvalidOperationException)
            {
                return SystemParameters.WorkArea.Height;
            }
        }

        public event EventHandler UpdatePositionRequested
        {
            add { _inner.UpdatePositionRequested += value; }
            remove { _inner.UpdatePositionRequested -= value; }
        }

        public event EventHandler UpdateEjectDirectionRequested
        {
            add { _inner.UpdateEjectDirectionRequested += value; }
            remove { _inner.UpdateEjectDirectionRequested -= value; }
        }

        public event EventHandler UpdateHeightRequested
        {
            add { _inner.UpdateHeightRequested += value; }
            remove { _inner.UpdateHeightRequested -= value; }
        }

        public EjectDirection EjectDirection => _inner.EjectDirection;

        public Window ParentWindow => _inner.ParentWindow;

        public void Dispose()
        {
            _inner.Dispose();
        }
    }
}
