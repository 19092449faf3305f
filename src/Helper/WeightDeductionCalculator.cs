using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// Net weight after deductions. Each percentage applies to the gross weight, not to what is
    /// left after earlier entries.
    /// </summary>
    public static class WeightDeductionCalculator
    {
        public static double Deduction(double gross, IEnumerable<WeightDeductionEntry> entries)
        {
            double total = 0;
            foreach (WeightDeductionEntry entry in entries ?? Enumerable.Empty<WeightDeductionEntry>())
            {
                if (entry == null) continue;
                total += entry.IsPercent ? gross * entry.Value / 100.0 : entry.Value;
            }
            return total;
        }

        /// <summary>
        /// Valid when the gross is positive, no amount is negative or not a number, no percentage
        /// exceeds 100 and something is left after the deductions.
        /// </summary>
        public static bool IsValid(double gross, IEnumerable<WeightDeductionEntry> entries)
        {
            if (double.IsNaN(gross) || double.IsInfinity(gross) || gross <= 0) return false;
            List<WeightDeductionEntry> list = (entries ?? Enumerable.Empty<WeightDeductionEntry>()).Where(e => e != null).ToList();
            foreach (WeightDeductionEntry entry in list)
            {
                if (double.IsNaN(entry.Value) || double.IsInfinity(entry.Value) || entry.Value < 0) return false;
                if (entry.Unit != 0 && entry.Unit != 1) return false;
                if (entry.IsPercent && entry.Value > 100) return false;
            }
            return gross - Deduction(gross, list) > 0;
        }

        public static double Net(double gross, IEnumerable<WeightDeductionEntry> entries)
        {
            return gross - Deduction(gross, entries);
        }

        /// <summary>
        /// "prefix 2.5 kg (reason) note" per entry, entries joined by ", ". Empty when no entry has
        /// an amount.
        /// </summary>
        public static string Describe(IEnumerable<WeightDeductionEntry> entries, string unitName, string prefix)
        {
            List<string> parts = new List<string>();
            foreach (WeightDeductionEntry entry in entries ?? Enumerable.Empty<WeightDeductionEntry>())
            {
                if (entry == null || entry.Value <= 0) continue;
                string amount = entry.Value.ToString("0.###", CultureInfo.InvariantCulture)
                    + (entry.IsPercent ? "%" : (string.IsNullOrWhiteSpace(unitName) ? "" : " " + unitName.Trim()));
                string text = amount;
                if (!string.IsNullOrWhiteSpace(entry.Reason)) text += " (" + entry.Reason.Trim() + ")";
                if (!string.IsNullOrWhiteSpace(entry.Note)) text += " " + entry.Note.Trim();
                parts.Add(text);
            }
            if (parts.Count == 0) return "";
            string body = string.Join(", ", parts);
            return string.IsNullOrWhiteSpace(prefix) ? body : prefix.Trim() + " " + body;
        }
    }
}
