using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using Serilog;

namespace solbeto.Helper
{
    /// <summary>
    /// Emulates a USB HID barcode scanner by injecting synthetic keystrokes through
    /// user32!keybd_event (declared in InputKey.cs), the same input path a real scanner uses.
    /// </summary>
    public static class BarcodeScanSimulator
    {
        /// <summary>
        /// Lets the WPF dispatcher finish closing the calling dialog before keystrokes are injected.
        /// </summary>
        private const int DialogCloseDelayMs = 150;

        /// <summary>
        /// Waited after activating the main window before the first keystroke, so the first
        /// characters do not land in whichever window still had focus.
        /// </summary>
        private const int FocusSettleDelayMs = 250;

        /// <summary>
        /// Pause after NumLock is forced on. With NumLock off, injected Numpad0-9 are interpreted
        /// as numpad navigation keys. NumLock is turned back off once the scan finishes.
        /// </summary>
        private const int NumLockSettleDelayMs = 30;

        /// <summary>
        /// Emulates a barcode scan on the main window.
        /// </summary>
        /// <param name="barcode">The barcode string that a real scanner would have decoded.</param>
        /// <param name="mode">How the characters are injected — see ScanEmulationMode.</param>
        /// <param name="interKeyDelayMs">
        /// Pause between characters, in ms. 0 sends the whole barcode back-to-back.
        /// </param>
        /// <param name="appendEnter">If true, sends VK_RETURN after the barcode.</param>
        public static async Task SendAsync(string barcode, ScanEmulationMode mode, int interKeyDelayMs, bool appendEnter)
        {
            // Null or empty input returns at once: nothing is logged, focus is not touched and no
            // keys are sent.
            if (string.IsNullOrEmpty(barcode))
            {
                return;
            }
            // Negative delays are treated as 0, so keys go back-to-back.
            if (interKeyDelayMs < 0)
            {
                interKeyDelayMs = 0;
            }

            // Records whether this call turned NumLock on, so the finally block only undoes its
            // own change.
            bool numLockForcedOn = false;
            try
            {
                Log.Information("[BarcodeSim] Sending '{Barcode}' mode={Mode} delay={Delay}ms enter={Enter}",
                    barcode, mode, interKeyDelayMs, appendEnter);

                // ConfigureAwait(false) lets the rest run on a pool thread, so UI objects are
                // reached only through the Dispatcher in ActivateMainWindow.
                await Task.Delay(DialogCloseDelayMs).ConfigureAwait(false);
                ActivateMainWindow();
                await Task.Delay(FocusSettleDelayMs).ConfigureAwait(false);

                if (mode == ScanEmulationMode.AltNumpad && !IsNumLockOn())
                {
                    Tap(InputKey.VK_NUMLOCK);
                    numLockForcedOn = true;
                    await Task.Delay(NumLockSettleDelayMs).ConfigureAwait(false);
                }

                // Characters go out one at a time in string order, and a dropped character still
                // waits out the inter-key pause.
                foreach (char ch in barcode)
                {
                    if (mode == ScanEmulationMode.AltNumpad)
                    {
                        SendCharAltNumpad(ch);
                    }
                    else
                    {
                        SendCharNormal(ch);
                    }
                    if (interKeyDelayMs > 0)
                    {
                        await Task.Delay(interKeyDelayMs).ConfigureAwait(false);
                    }
                }

                if (appendEnter)
                {
                    // Enter always comes after a short pause, even when interKeyDelayMs is 0.
                    await Task.Delay(1).ConfigureAwait(false);
                    Tap(InputKey.VK_RETURN);
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and not rethrown, so an awaiting caller never sees an
                // exception.
                Log.Warning(exc, "[BarcodeSim] SendAsync failed");
            }
            finally
            {
                // This also runs on success, and it sends key-ups for Alt and Shift even when
                // neither is held.
                ReleaseModifiers();
                if (numLockForcedOn)
                {
                    Tap(InputKey.VK_NUMLOCK);
                }
            }
        }

        /// <summary>
        /// Types a normal key via VkKeyScan, pressing Shift explicitly for characters that need it.
        /// </summary>
        private static void SendCharNormal(char ch)
        {
            // Characters the active keyboard layout cannot produce are dropped and logged.
            short scan = InputKey.VkKeyScan(ch);
            if (scan == -1)
            {
                Log.Information("[BarcodeSim] '{Char}' has no key on the active keyboard layout — dropped", ch);
                return;
            }

            // On a US layout, 'A' gives 0x0141, so vk is 0x41 and the shift state is 1.
            byte vk = (byte)(scan & 0xFF);                    // low byte: virtual key
            int shiftState = (scan >> 8) & 0xFF;              // high byte: required modifiers
            bool needsShift = (shiftState & 1) != 0;          // bit 0 = Shift

            if (needsShift)
            {
                KeyDown(InputKey.VK_SHIFT);
            }
            Tap(vk);
            if (needsShift)
            {
                KeyUp(InputKey.VK_SHIFT);
            }
        }

        /// <summary>
        /// Types one character through ALT+Numpad: hold VK_MENU, tap VK_NUMPAD0–9 for the
        /// zero-padded 4-digit character code, then release ALT to commit the character.
        /// </summary>
        private static void SendCharAltNumpad(char ch)
        {
            int code = (int)ch;
            // ALT+0NNN only reaches codes 0–255; larger characters are logged and skipped.
            if (code > 255)
            {
                Log.Information("[BarcodeSim] '{Char}' (U+{Code:X4}) is outside the ALT+0NNN range — dropped",
                    ch, code);
                return;
            }

            KeyDown(InputKey.VK_MENU);
            // 'A' (65) becomes "0065", which is tapped as Numpad0, Numpad0, Numpad6, Numpad5. The
            // leading zero makes Windows use its ANSI code page rather than the OEM one.
            string digits = code.ToString("D4", CultureInfo.InvariantCulture); // "0xxx"
            foreach (char digit in digits)
            {
                // Offset from VK_NUMPAD0, so '7' gives 96 + 7 = 103.
                Tap((byte)(InputKey.VK_NUMPAD0 + (digit - '0'))); // '0'..'9'
            }
            // Releasing Alt commits the character, so this must come after all four digits.
            KeyUp(InputKey.VK_MENU);
        }

        /// <summary>
        /// Brings the application's main window to the foreground so it receives the keystrokes.
        /// </summary>
        private static void ActivateMainWindow()
        {
            try
            {
                Application app = Application.Current;
                if (app == null)
                {
                    return;
                }
                // Invoke blocks until activation has run, so the focus delay starts only after it.
                app.Dispatcher.Invoke(() =>
                {
                    Window main = app.MainWindow;
                    if (main != null)
                    {
                        main.Activate();
                        main.Focus();
                    }
                });
            }
            catch (Exception exc)
            {
                Log.Warning(exc, "[BarcodeSim] Could not activate the main window");
            }
        }

        /// <summary>
        /// NumLock state as reported by Console.NumberLock.
        /// </summary>
        private static bool IsNumLockOn()
        {
            // Any failure reports NumLock as on, so SendAsync then leaves NumLock alone.
            try
            {
                return Console.NumberLock;
            }
            catch (Exception)
            {
                // API unavailable — assume NumLock is on.
                return true;
            }
        }

        /// <summary>
        /// Safety net: guarantees VK_MENU/VK_SHIFT are not left logically stuck down after a
        /// scan, even on an exception path.
        /// </summary>
        private static void ReleaseModifiers()
        {
            try
            {
                KeyUp(InputKey.VK_MENU);
                KeyUp(InputKey.VK_SHIFT);
            }
            catch (Exception exc)
            {
                Log.Warning(exc, "[BarcodeSim] Failed to release modifier keys");
            }
        }

        /// <summary>
        /// MapType.MAPVK_VK_TO_VSC — the hardware scan code for a virtual key.
        /// </summary>
        private static byte ScanCode(byte virtualKey)
        {
            // MapVirtualKey returns 0 when there is no scan code, and the cast keeps only the low
            // byte.
            return (byte)InputKey.MapVirtualKey(virtualKey, InputKey.MapType.MAPVK_VK_TO_VSC);
        }

        private static void KeyDown(byte virtualKey)
        {
            InputKey.keybd_event(virtualKey, ScanCode(virtualKey), 0, System.UIntPtr.Zero);
        }

        private static void KeyUp(byte virtualKey)
        {
            InputKey.keybd_event(virtualKey, ScanCode(virtualKey), InputKey.KEYEVENTF_KEYUP, System.UIntPtr.Zero);
        }

        /// <summary>
        /// A complete press+release of one virtual key.
        /// </summary>
        private static void Tap(byte virtualKey)
        {
            KeyDown(virtualKey);
            KeyUp(virtualKey);
        }
    }
}
