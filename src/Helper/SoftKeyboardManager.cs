using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using solbeto.Views;
using Serilog;

namespace solbeto.Helper
{
    /// <summary>
    /// Shared soft-keyboard state. The keyboard window is a single instance (_window).
    /// </summary>
    public static class SoftKeyboardManager
    {
        /// <summary>
        /// The one keyboard window. The Closed handler in Show clears it, so the next Show builds a
        /// new window instead of reusing a closed one.
        /// </summary>
        private static SoftKeyboardView? _window;

        // Focused editable and its caret.
        private static TextBoxBase? _target;
        /// <summary>
        /// Last-known insertion point. It is used when the editable has a selection, because
        /// CaretIndex is not read in that case.
        /// </summary>
        private static int _caret;

        /// <summary>The editable that currently receives input (for framework keys).</summary>
        public static TextBoxBase? Target => _target;

        /// <summary>True while the keyboard window is showing.</summary>
        public static bool IsKeyboardVisible => _window != null && _window.IsVisible;

        /// <summary>
        /// Focus handler: records the editable that last received focus.
        /// </summary>
        public static void OnAnyTextBoxFocused(object sender, RoutedEventArgs e)
        {
            // Senders that are not TextBoxBase are ignored and leave the current target as it is.
            if (sender is not TextBoxBase tb) return;
            if (!ReferenceEquals(tb, _target))
            {
                // Re-focus of the SAME element does not move the caret, so only reset
                // to end for a genuinely new target.
                _caret = tb is TextBox t && t.Text != null ? t.Text.Length : 0;
            }
            // This runs after the ReferenceEquals check, so the caret reset compares against the
            // previous target.
            _target = tb;
        }

        /// <summary>Shows the keyboard window, or hides it when it is showing.</summary>
        public static void Toggle()
        {
            if (_window == null || !_window.IsVisible)
            {
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>Shows the keyboard window, owned by the target's window.</summary>
        public static void Show()
        {
            try
            {
                if (_window == null)
                {
                    _window = new SoftKeyboardView();
                    _window.Closed += (s, e) => _window = null;
                }

                var owner = ResolveOwnerWindow();
                // A window cannot own itself, so Owner is not set when the resolver returns the
                // keyboard window.
                if (owner != null && !ReferenceEquals(owner, _window))
                {
                    _window.Owner = owner;
                }

                _window.Show();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.Show failed: " + ex.Message);
            }
        }

        /// <summary>Hides the keyboard window, keeping the same instance.</summary>
        public static void Hide()
        {
            try
            {
                if (_window != null && _window.IsVisible)
                {
                    _window.Hide();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.Hide failed: " + ex.Message);
            }
        }

        /// <summary>Inserts text at the last-known caret in the focused editable.</summary>
        public static void Insert(string text)
        {
            // Only a TextBox is typed into. For a RichTextBox target, or for null or empty text,
            // nothing happens.
            if (ResolveTarget() is not TextBox tb || string.IsNullOrEmpty(text)) return;
            try
            {
                var cur = tb.Text ?? string.Empty;
                // With a selection the stored caret is kept. The text goes in at that point and
                // the selected text is not replaced.
                if (tb.SelectionLength == 0) _caret = tb.CaretIndex;
                // Clamp the caret in case the text changed since it was recorded. For example,
                // caret 10 in "abc" becomes 3.
                if (_caret < 0) _caret = 0;
                if (_caret > cur.Length) _caret = cur.Length;

                // Replacing Text does not keep the caret, so CaretIndex is set again afterwards.
                tb.Text = cur.Insert(_caret, text);
                _caret += text.Length;
                tb.CaretIndex = _caret;
                CloseOwningDropDown(tb);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.Insert failed: " + ex.Message);
            }
        }

        /// <summary>Removes the character before the caret in the focused editable.</summary>
        public static void Backspace()
        {
            if (ResolveTarget() is not TextBox tb) return;
            try
            {
                var cur = tb.Text ?? string.Empty;
                if (tb.SelectionLength == 0) _caret = tb.CaretIndex;
                if (_caret < 0) _caret = 0;
                if (_caret > cur.Length) _caret = cur.Length;

                // At position 0 nothing is removed, but the drop-down is still closed.
                if (_caret > 0)
                {
                    tb.Text = cur.Remove(_caret - 1, 1);
                    _caret -= 1;
                    tb.CaretIndex = _caret;
                }
                CloseOwningDropDown(tb);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.Backspace failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Raises a key-down event for the given key on the focused editable, so its
        /// handlers respond as if the key was pressed.
        /// </summary>
        public static void RaiseKey(Key key)
        {
            var element = ResolveTarget();
            if (element == null) return;
            try
            {
                var src = PresentationSource.FromVisual(element);
                // An element that is not connected to a presentation source gets no key event.
                if (src == null) return;
                // Only the bubbling KeyDown is raised, directly on the element. No PreviewKeyDown
                // or KeyUp is raised, and the timestamp is 0.
                var e = new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, key)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                element.RaiseEvent(e);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.RaiseKey failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Enter key behavior:
        ///  - If the editable lives inside a ComboBox, open that drop‑down.
        ///  - Otherwise raise the Enter key on the editable.
        /// </summary>
        public static void Enter()
        {
            var tb = ResolveTarget() as TextBox;
            // Set when the target is the editable text part of a ComboBox template.
            ComboBox? combo = tb?.TemplatedParent as ComboBox;

            Log.Information("[SoftKbd] Enter() called | target={Target} combo={Combo}",
                tb == null ? "null" : (string.IsNullOrEmpty(tb.Name) ? tb.GetType().Name : tb.Name),
                combo == null ? "null" : "ComboBox");

            if (combo != null)
            {
                // Deferred at Background priority so the current key handler has
                // unwound before the window is activated.
                var comboRef = combo;
                comboRef.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var win = Window.GetWindow(comboRef);
                        // Activation and focus happen before IsDropDownOpen is set. The combo's
                        // window is activated, not the keyboard window.
                        if (win != null) win.Activate();
                        comboRef.Focus();
                        comboRef.IsDropDownOpen = true;

                        // Log one cycle later to observe capture/owner state.
                        comboRef.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Log.Information("[SoftKbd] Enter opened | open={Open} captured={Cap} mainActive={Active}",
                                comboRef.IsDropDownOpen,
                                Mouse.Captured == null ? "null" : Mouse.Captured.GetType().Name,
                                win != null && win.IsActive);
                        }), DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "SoftKeyboardManager.Enter open failed: " + ex.Message);
                    }
                }), DispatcherPriority.Background);
            }
            else
            {
                Log.Information("[SoftKbd] Enter() -> RaiseKey fallback");
                RaiseKey(Key.Return);
            }
        }

        /// <summary>
        /// Closes the drop‑down of the ComboBox owning the editable after text input.
        /// The drop‑down is reopened only by the Enter key.
        /// </summary>
        private static void CloseOwningDropDown(TextBox textBox)
        {
            try
            {
                if (textBox.TemplatedParent is ComboBox cb && cb.IsDropDownOpen)
                {
                    cb.IsDropDownOpen = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.CloseOwningDropDown failed: " + ex.Message);
            }
        }

        private static TextBoxBase? ResolveTarget()
        {
            // Once recorded, the target is kept even after focus moves to a non-text element.
            // Keyboard.FocusedElement is only consulted while there is no target.
            if (_target != null) return _target;
            if (Keyboard.FocusedElement is TextBoxBase tb)
            {
                _target = tb;
            }
            return _target;
        }

        /// <summary>
        /// Order of preference: the target's window, then any active application window, then
        /// MainWindow. The keyboard window itself is never returned. Returns null on failure, and
        /// Show then leaves Owner unchanged.
        /// </summary>
        private static Window? ResolveOwnerWindow()
        {
            try
            {
                if (_target != null)
                {
                    var owner = Window.GetWindow(_target);
                    if (owner != null && !ReferenceEquals(owner, _window) && PresentationSource.FromVisual(owner) != null) return owner;
                }

                if (Application.Current != null)
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w != null && w.IsActive && !ReferenceEquals(w, _window)) return w;
                    }
                    var main = Application.Current.MainWindow;
                    if (main != null && !ReferenceEquals(main, _window)) return main;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SoftKeyboardManager.ResolveOwnerWindow failed: " + ex.Message);
            }
            return null;
        }
    }
}
