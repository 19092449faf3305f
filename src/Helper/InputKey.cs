/*
 * Declares the user32 keyboard calls and virtual-key codes used to inject keystrokes and to turn a
 * WPF key into the character it types. GetCharFromKey chains them: WPF key to virtual key, a
 * snapshot of all 256 key states, virtual key to scan code, then ToUnicode with that snapshot so
 * held Shift or Caps Lock changes the character.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;

namespace solbeto.Helper
{
    /// <summary>
    /// user32 keyboard interop: virtual-key constants, key injection and key-to-character mapping.
    /// </summary>
    public class InputKey
    {
        internal const byte VK_SHIFT = 16;
        internal const byte VK_MENU = 18;
        internal const byte VK_RETURN = 13;
        internal const byte VK_NUMLOCK = 144;
        /// <summary>
        /// Numpad digit keys 0 to 9 are consecutive codes, so VK_NUMPAD0 plus a digit's value gives
        /// that digit's key.
        /// </summary>
        internal const byte VK_NUMPAD0 = 96;
        internal const uint KEYEVENTF_KEYUP = 2u;

        [DllImport("user32.dll")]
        public static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszBuff, int cchBuff, uint wFlags);

        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        [DllImport("user32.dll")]
        internal static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, System.UIntPtr dwExtraInfo);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern short VkKeyScan(char ch);

        /// <summary>
        /// Returns the character the given WPF key produces with the current keyboard state,
        /// or a space when it produces none (dead keys included).
        /// </summary>
        public static char GetCharFromKey(Key key)
        {
            char result = ' ';

            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            byte[] keyboardState = new byte[256];
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, MapType.MAPVK_VK_TO_VSC);
            // Capacity 2 leaves room for a surrogate pair, but only the first UTF-16 unit is
            // returned.
            StringBuilder buffer = new StringBuilder(2);

            switch (ToUnicode((uint)virtualKey, scanCode, keyboardState, buffer, buffer.Capacity, 0u))
            {
                // Negative means a dead key and zero means no translation; both keep the space
                // default.
                case -1:
                case 0:
                    break;
                default:
                    result = buffer[0];
                    break;
            }
            return result;
        }

        public enum MapType : uint
        {
            MAPVK_VK_TO_VSC = 0x0,
            MAPVK_VSC_TO_VK = 0x1,
            MAPVK_VK_TO_CHAR = 0x2,
            MAPVK_VSC_TO_VK_EX = 0x3,
        }
    }
}
