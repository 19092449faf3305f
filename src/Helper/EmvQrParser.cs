/*
 * Reads an EMV QR payload as a flat run of tag–length–value entries and builds a one-line debug
 * description of it. Parse walks the string without throwing. Describe runs Parse again on the
 * values of template tags to list their child entries, then appends the result of IsCrcValid.
 * IsCrcValid recomputes a CRC-16 over the payload up to and including the 6304 tag and compares it
 * with the last four characters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace solbeto.Helper
{
    /// <summary>
    /// EMV QR TLV walker: a tag is 2 chars, a length is exactly 2 decimal digits,
    /// then the value.
    /// </summary>
    public static class EmvQrParser
    {
        private static bool IsNested(string tag)
        {
            int n;
            // Tag 62 and the numeric tags 26 through 51 are templates whose value is itself TLV.
            // NumberStyles.None rejects signs and spaces, so only two plain digits can match the
            // range.
            return tag == "62"
                || (int.TryParse(tag, NumberStyles.None, CultureInfo.InvariantCulture, out n)
                    && n >= 26 && n <= 51);
        }

        /// <summary>
        /// Non-throwing TLV pass: stops quietly at the first truncated entry or
        /// non-numeric length.
        /// </summary>
        public static List<KeyValuePair<string, string>> Parse(string payload)
        {
            var entries = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(payload)) return entries;
            int index = 0;
            while (index + 4 <= payload.Length)
            {
                string tag = payload.Substring(index, 2);
                int n;
                // The length must be two plain digits, so " 5" or "-1" ends the walk. A length
                // that runs past the end also stops it, and the entries already read are kept.
                if (!int.TryParse(payload.Substring(index + 2, 2), NumberStyles.None,
                        CultureInfo.InvariantCulture, out n)
                    || index + 4 + n > payload.Length) break;
                entries.Add(new KeyValuePair<string, string>(tag, payload.Substring(index + 4, n)));
                // Example: "000201" gives tag "00", length 2, value "01", and index advances by 6.
                index += 4 + n;
            }
            return entries;
        }

        /// <summary>CRC-over-everything-before-6304, 4 uppercase hex digits at the end.</summary>
        public static bool IsCrcValid(string payload)
        {
            // At least "6304" plus four CRC characters is required.
            if (string.IsNullOrEmpty(payload) || payload.Length < 8) return false;
            string head = payload.Substring(0, payload.Length - 4);
            if (!head.EndsWith("6304", System.StringComparison.Ordinal)) return false;
            // CRC-16 with polynomial 0x1021, starting at 0xFFFF and shifting most-significant bit
            // first, over the ASCII bytes of the head.
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.ASCII.GetBytes(head))
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0
                        ? (ushort)((crc << 1) ^ 0x1021)
                        : (ushort)(crc << 1);
            }
            // The comparison ignores case, so lowercase hex digits also pass.
            return string.Equals(crc.ToString("X4", CultureInfo.InvariantCulture),
                payload.Substring(payload.Length - 4), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Debug line: every tag and value, nested templates expanded, plus the CRC check.</summary>
        public static string Describe(string payload)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var entry in Parse(payload))
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(entry.Key).Append('=');
                    if (IsNested(entry.Key))
                    {
                        sb.Append('{');
                        bool first = true;
                        foreach (var child in Parse(entry.Value))
                        {
                            if (!first) sb.Append(' ');
                            first = false;
                            sb.Append(child.Key).Append('=').Append(child.Value);
                        }
                        sb.Append('}');
                    }
                    else sb.Append(entry.Value);
                }
                sb.Append(" crc=").Append(IsCrcValid(payload) ? "OK" : "BAD");
                return sb.ToString();
            }
            catch (System.Exception ex)
            {
                // Any exception comes back as text instead of propagating, so a debug call cannot
                // fail its caller.
                return "(could not decode: " + ex.Message + ")";
            }
        }
    }
}
