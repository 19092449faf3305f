/*
 * Attached to a Button, this behavior opens the button's ContextMenu directly below the button on
 * each click. It tracks whether that menu is open, so a click while the menu is showing does not
 * open it again. When the menu closes, the flag is reset and the Closed handler removes itself.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace solbeto.Helper
{
    public class DropDownButtonBehavior : Behavior<Button>
    {
        private bool isContextMenuOpen = false;

        protected override void OnAttached()
        {
            base.OnAttached();
            // Passing true makes the handler run even when another handler has already marked the
            // click as handled.
            AssociatedObject.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AssociatedObject_Click), true);
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null && button.ContextMenu != null && !isContextMenuOpen)
            {
                button.ContextMenu.AddHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenu_Closed), true);

                try
                {
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                    // The flag is set only after IsOpen succeeds; if opening throws, it stays
                    // false and the next click tries again.
                    isContextMenuOpen = true;
                }
                catch (Win32Exception)
                {
                    // This can happen if the underlying ContextMenuElement is not alive anymore
                    // We don't need to do anything, the ContextMenu will be reopened by the user once its actually necessary.
                }

            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AssociatedObject_Click));
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            isContextMenuOpen = false;
            ContextMenu contextMenu = sender as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.RemoveHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(ContextMenu_Closed));
            }
        }

    }
}
