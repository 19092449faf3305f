using System;
using System.Runtime.InteropServices;

namespace solbeto.Helper
{
    /// <summary>
    /// Thin wrapper around the Win32 MessageBox API so dialogs can be raised from contexts where
    /// using the WPF MessageBox.Show is not ideal — e.g. an Action&lt;string&gt; callback handed over
    /// from another ViewModel that just needs a one-line error/notice popup.
    /// </summary>
    public static class NativeHelper
    {
        private const uint MB_ICONERROR = 0x00000010;     // Stop icon + OK
        private const uint MB_ICONWARNING = 0x00000030;   // Warning icon + OK
        private const uint MB_ICONINFORMATION = 0x00000040; // Info icon + OK
        private const uint MB_YESNO = 0x00000004;          // Yes / No buttons
        private const int IDYES = 6;

        /// <summary>
        /// Unicode entry point, so strings are passed as UTF-16 with no code-page conversion.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        public static void ShowError(string text, string caption = "OBLAREX")
        {
            // A zero owner handle means the box has no owner window, and the call blocks the
            // calling thread until it is dismissed.
            MessageBoxW(IntPtr.Zero, text, caption, MB_ICONERROR);
        }

        public static void ShowWarning(string text, string caption = "OBLAREX")
        {
            MessageBoxW(IntPtr.Zero, text, caption, MB_ICONWARNING);
        }

        public static void ShowInfo(string text, string caption = "OBLAREX")
        {
            MessageBoxW(IntPtr.Zero, text, caption, MB_ICONINFORMATION);
        }

        /// <summary>
        /// Yes/No prompt with an error icon, returning true only when the user clicks Yes.
        /// </summary>
        public static bool ShowConfirmError(string text, string caption = "OBLAREX")
        {
            // 0x04 | 0x10 = 0x14 gives Yes/No buttons with the stop icon. Any result other than
            // IDYES (6), such as No (7), returns false.
            int result = MessageBoxW(IntPtr.Zero, text, caption, MB_YESNO | MB_ICONERROR);
            return result == IDYES;
        }
    }
}
