/*
 * Turns a WPF Key into the character it would type, using the live Caps Lock and Shift state and
 * fixed character pairs. It returns '\0' when Alt or Ctrl is held or when the key is not mapped.
 */
using System.Windows.Input;
using System.Windows;
using System;

namespace solbeto.Helper
{
    public class KeyboardHelper
    { 
        public static char KeyToChar(Key key)
        {
            // if any of the control keys are pressed, we want to skip all processing
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // The same '\0' is returned for unmapped keys, so callers cannot tell a modifier
                // chord from an unknown key.
                return '\0';
            }

            // get the variables for whether or not the keyboard shift and capslock is on
            bool isCapsLockOn = Console.CapsLock;
            bool isShiftOn = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // letters are upper case when exactly one of caps lock and shift is on
            bool toUpper = ((isCapsLockOn && !isShiftOn) || (!isCapsLockOn && isShiftOn));

            // Worked case: with Caps Lock on and Shift held, toUpper is false, so Key.A gives 'a';
            // with only one of them on, it gives 'A'.
            switch (key)
            {
                case Key.Return:
                    // Enter maps to a single line feed, not a carriage return.
                    return '\n';
                case Key.A: return toUpper ? 'A' : 'a';
                case Key.B: return toUpper ? 'B' : 'b';
                case Key.C: return toUpper ? 'C' : 'c';
                case Key.D: return toUpper ? 'D' : 'd';
                case Key.E: return toUpper ? 'E' : 'e';
                case Key.F: return toUpper ? 'F' : 'f';
                case Key.G: return toUpper ? 'G' : 'g';
                case Key.H: return toUpper ? 'H' : 'h';
                case Key.I: return toUpper ? 'I' : 'i';
                case Key.J: return toUpper ? 'J' : 'j';
                case Key.K: return toUpper ? 'K' : 'k';
                case Key.L: return toUpper ? 'L' : 'l';
                case Key.M: return toUpper ? 'M' : 'm';
                case Key.N: return toUpper ? 'N' : 'n';
                case Key.O: return toUpper ? 'O' : 'o';
                case Key.P: return toUpper ? 'P' : 'p';
                case Key.Q: return toUpper ? 'Q' : 'q';
                case Key.R: return toUpper ? 'R' : 'r';
                case Key.S: return toUpper ? 'S' : 's';
                case Key.T: return toUpper ? 'T' : 't';
                case Key.U: return toUpper ? 'U' : 'u';
                case Key.V: return toUpper ? 'V' : 'v';
                case Key.W: return toUpper ? 'W' : 'w';
                case Key.X: return toUpper ? 'X' : 'x';
                case Key.Y: return toUpper ? 'Y' : 'y';
                case Key.Z: return toUpper ? 'Z' : 'z';

                // Numbers & symbols
                case Key.D0: return isShiftOn ? ')' : '0';
                // The digit row depends on Shift alone, and Caps Lock has no effect: with Caps
                // Lock on, D1 still gives '1', while Shift+D1 gives '!'. These shifted symbols are
                // fixed US-layout pairs, whatever input language is active.
                case Key.D1: return isShiftOn ? '!' : '1';
                case Key.D2: return isShiftOn ? '@' : '2';
                case Key.D3: return isShiftOn ? '#' : '3';
                case Key.D4: return isShiftOn ? '$' : '4';
                case Key.D5: return isShiftOn ? '%' : '5';
                case Key.D6: return isShiftOn ? '^' : '6';
                case Key.D7: return isShiftOn ? '&' : '7';
                case Key.D8: return isShiftOn ? '*' : '8';
                case Key.D9: return isShiftOn ? '(' : '9';

                // Common punctuation
                case Key.OemPlus: return isShiftOn ? '+' : '=';
                // The Oem keys are matched to their US-layout characters; Shift picks the second
                // character of each pair.
                case Key.OemMinus: return isShiftOn ? '_' : '-';
                case Key.Oem2: return isShiftOn ? '?' : '/';
                case Key.OemComma: return isShiftOn ? '<' : ',';
                case Key.OemPeriod: return isShiftOn ? '>' : '.';
                case Key.Oem4: return isShiftOn ? '{' : '[';
                case Key.Oem7: return isShiftOn ? '"' : '\'';
                case Key.Oem1: return isShiftOn ? ':' : ';';
                case Key.Oem3: return isShiftOn ? '~' : '`';
                case Key.Oem5: return isShiftOn ? '|' : '\\';
                case Key.Oem6: return isShiftOn ? '}' : ']';

                // Special characters
                case Key.Tab: return '\t';
                // Tab and Space give the same character whether Shift is held or not.
                case Key.Space: return ' ';

                // Numpad numbers
                case Key.NumPad0: return '0';
                // Numpad digits ignore Shift and always map to their digit.
                case Key.NumPad1: return '1';
                case Key.NumPad2: return '2';
                case Key.NumPad3: return '3';
                case Key.NumPad4: return '4';
                case Key.NumPad5: return '5';
                case Key.NumPad6: return '6';
                case Key.NumPad7: return '7';
                case Key.NumPad8: return '8';
                case Key.NumPad9: return '9';

                // Numpad operators
                case Key.Subtract: return '-';
                // Numpad operators likewise ignore Shift and give the same symbols as the matching
                // main-keyboard characters.
                case Key.Add: return '+';
                case Key.Decimal: return '.';
                case Key.Divide: return '/';
                case Key.Multiply: return '*';

                // Default case for unhandled keys
                default: return '\0';
            }
        }
    }
}
