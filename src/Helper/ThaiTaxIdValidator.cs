using System.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// Thai 13-digit tax / national id numbers.
    /// </summary>
    public static class ThaiTaxIdValidator
    {
        /// <summary>
        /// The id's digits only (dashes, spaces and other separators dropped); "" for null.
        /// </summary>
        public static string Normalize(string taxId)
        {
            if (string.IsNullOrEmpty(taxId)) return "";
            return new string(taxId.Where(c => c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// 13 digits whose last digit is the check digit: (11 - (sum of digit i times (13 - i) over
        /// the first 12 digits) mod 11) mod 10.
        /// </summary>
        public static bool IsValid(string taxId)
        {
            if (taxId == null || taxId.Length != 13 || !taxId.All(c => c >= '0' && c <= '9')) return false;
            int sum = 0;
            for (int i = 0; i < 12; i++)
                sum += (taxId[i] - '0') * (13 - i);
            int check = (11 - sum % 11) % 10;
            return check == taxId[12] - '0';
        }
    }
}
