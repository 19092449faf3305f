/*
 * Attached behavior that stops an element from acting on mouse-wheel input and passes the wheel on
 * as a new bubbling MouseWheel event. This lets containers around the element still scroll.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace solbeto.Helper
{
    public sealed class IgnoreMouseWheelBehavior : Behavior<UIElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // Paired with the removal in OnDetaching so a detached element keeps no handler.
            this.AssociatedObject.PreviewMouseWheel += AssociatedObject_PreviewMouseWheel;
        }
        protected override void OnDetaching()
        {
            this.AssociatedObject.PreviewMouseWheel -= AssociatedObject_PreviewMouseWheel;
            base.OnDetaching();
        }
        private void AssociatedObject_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // prevent wheel from being acted on by the current element
            e.Handled = true;

            // clone the MouseWheelEventArgs and fire from the element
            MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            // The copy is the bubbling MouseWheel event rather than the preview, so it travels up
            // through ancestors instead of tunnelling down again.
            e2.RoutedEvent = UIElement.MouseWheelEvent;
            this.AssociatedObject.RaiseEvent(e2);
        }
    }
}
