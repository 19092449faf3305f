/*
 * Checks keypad input for a cash amount one key at a time. TryApply either returns the next text
 * or refuses the key and leaves the text unchanged. TryParse turns the accepted text into a
 * decimal using the invariant culture.
 */
using System.Globalization;

namespace solbeto.Helper
{
    /// <summary>
    /// Shared rules for the cash-tendered amount field: a dot as decimal separator, at most
    /// nine integer digits and two decimals.
    /// </summary>
    public static class CashAmountInput
    {
        public const string Backspace = "Back";
        public const int MaxIntegerDigits = 9;
        public const int MaxDecimalPlaces = 2;

        public static bool TryApply(string current, string key, out string next)
        {
            // A null current value is treated as an empty field, so a first key press works
            // without special handling by the caller.
            current = current ?? string.Empty;
            next = current;
            if (string.IsNullOrEmpty(key)) return false;

            if (key == Backspace)
            {
                if (current.Length == 0) return false;
                next = current.Substring(0, current.Length - 1);
                return true;
            }

            if (key == ".")
            {
                if (current.IndexOf('.') >= 0) return false;
                // An empty field becomes "0." so the text never starts with a bare dot.
                next = current.Length == 0 ? "0." : current + ".";
                return true;
            }

            if (key.Length != 1 || key[0] < '0' || key[0] > '9') return false;

            var dotIdx = current.IndexOf('.');
            if (dotIdx >= 0)
            {
                // Counts the digits after the dot. For "12.34", dotIdx is 2 and 5 - 2 - 1 = 2, so
                // a third decimal is refused.
                if (current.Length - dotIdx - 1 >= MaxDecimalPlaces) return false;
                next = current + key;
                return true;
            }

            // A lone zero is replaced rather than extended, so "0" then "5" gives "5", and "0"
            // then "0" is refused.
            if (current == "0")
            {
                if (key == "0") return false;
                next = key;
                return true;
            }

            // Only the integer part is capped here, because text containing a dot has already
            // returned in the branch above.
            if (current.Length >= MaxIntegerDigits) return false;

            next = current + key;
            return true;
        }

        public static bool TryParse(string text, out decimal amount)
        {
            return decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);
        }
    }
}
