/*
 * Validates and formats the credit-day and credit-limit inputs. Input is stripped down to digits,
 * then parsed with NumberStyles.None, so signs, spaces and separators fail. Days must be 1 to 999.
 * The limit parses as a long, and anything unparsable becomes 0, which BuildBanner shows as
 * unlimited.
 */
using System;
using System.Globalization;
using System.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// กฎสำหรับ dialog แก้ "จำนวนวัน" และ "วงเงินเครดิต"
    /// — เลขล้วนจึงใช้ NumberStyles.None กัน "+5" ผ่าน Parse
    /// — limit เก็บเป็น long: double parse ยอม "1e9" กับ 64 หลัก -> เงินเพี้ยน/Infinity
    /// </summary>
    public static class CreditEnableRules
    {
        public const int DefaultDays = 30;
        public const int MaxDaysLength = 3;   // 1..999 -> เกิน 3 หลักคือรับไม่ได้แล้ว
        /// <summary>
        /// Nine digits cap the limit at 999,999,999, well inside the range of long.
        /// </summary>
        public const int MaxLimitLength = 9;

        /// <summary>ดึงเฉพาะ 0-9 เกิน maxLength ตัดหลังขวา; "0" ไม่ถูกลบทิ้ง</summary>
        public static string NormalizeDigits(string input, int maxLength)
        {
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }
            // The length cut happens before leading zeros are trimmed, so those zeros count toward
            // maxLength. For example, ("a0012b3", 3) gives digits "00123", cut to "001", then "1".
            var digits = new string(input.Where(c => c >= '0' && c <= '9').ToArray());
            if (digits.Length > maxLength)
            {
                digits = digits.Substring(0, maxLength);
            }
            var trimmed = digits.TrimStart('0');
            if (trimmed.Length == 0 && digits.Length > 0)
            {
                return "0"; // ผู้ใช้พิมพ์ "000" ให้คงเป็น "0" แทนหาย
            }
            return trimmed;
        }

        /// <summary>ว่าง/ไม่ใช่เลขล้วน/ศูนย์/เกิน 999 -> false</summary>
        public static bool TryGetDays(string text, out int days)
        {
            days = 0;
            // NumberStyles.None makes "+5", " 5" and "1,000" fail. Null or empty text also fails
            // and leaves days at 0.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                return false;
            }
            if (parsed < 1 || parsed > 999)
            {
                return false;
            }
            days = parsed;
            return true;
        }

        public static bool IsDaysValid(string text)
        {
            return TryGetDays(text, out _);
        }

        /// <summary>long.TryParse แทน double — ค่านอก range/64 หลัก -> 0</summary>
        public static long ParseLimit(string text)
        {
            // Overflow beyond long, null, empty input and any non-digit all give 0.
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>แถบ "เครดิตเปิดอยู่" — limit ≤ 0 = ไม่จำกัด</summary>
        public static string BuildBanner(string enabledText, int days, double limit, string unitDay, string unitBaht, string unlimitedText)
        {
            // For example, days 30 and limit 50000 give "enabledText · 30 unitDay · 50,000
            // unitBaht". N0 with the invariant culture uses comma grouping and no decimals.
            var limitText = limit > 0 ? limit.ToString("N0", CultureInfo.InvariantCulture) + " " + unitBaht : unlimitedText;
            return enabledText + " · " + days.ToString(CultureInfo.InvariantCulture) + " " + unitDay + " · " + limitText;
        }
    }
}
