using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// The operator's list of weight-deduction reasons: built-in codes plus added labels, each with
    /// an optional default amount. Every edit returns a Result; the lists change only on Ok.
    /// </summary>
    public static class WeightDeductionReasons
    {
        /// <summary>
        /// Longest label accepted for a reason.
        /// </summary>
        public const int MaxLabelLength = 40;

        /// <summary>
        /// Built-in reasons are stored by code. Display text comes from the caller's labelOf.
        /// </summary>
        private static readonly string[] BuiltIn = { "impurity", "moisture", "dirt", "other" };

        public enum Result
        {
            Ok,
            Empty,
            TooLong,
            Duplicate,
            LastReason,
            InvalidAmount,
            NotFound
        }

        /// <summary>
        /// A reason's default amount: Value in the weight's unit (Unit 0) or a percentage (Unit 1).
        /// </summary>
        public class ReasonDefault
        {
            public ReasonDefault(double value, int unit)
            {
                this.value = value;
                this.unit = unit;
            }

            public double value { get; set; }
            public int unit { get; set; }
        }

        /// <summary>
        /// A fresh copy each time, so callers may edit it without touching BuiltIn.
        /// </summary>
        public static List<string> Defaults()
        {
            return new List<string>(BuiltIn);
        }

        /// <summary>
        /// The stored list without blanks and repeats; the built-in list when nothing usable is stored.
        /// </summary>
        public static List<string> Resolve(List<string> stored)
        {
            List<string> codes = new List<string>();
            foreach (string code in stored ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(code)) continue;
                // Duplicates are matched case-insensitively in the current culture, and the first
                // spelling is kept: "Dirt" after "dirt" is dropped.
                if (codes.Any(c => string.Equals(c, code, StringComparison.CurrentCultureIgnoreCase))) continue;
                codes.Add(code);
            }
            // An empty or all-blank stored list falls back to the built-in reasons, so the list is
            // never empty.
            return codes.Count > 0 ? codes : Defaults();
        }

        /// <summary>
        /// Keeps the stored defaults of listed codes whose amount is valid.
        /// </summary>
        public static Dictionary<string, ReasonDefault> ResolveDefaults(Dictionary<string, ReasonDefault> stored, List<string> codes)
        {
            Dictionary<string, ReasonDefault> result = new Dictionary<string, ReasonDefault>();
            if (stored == null || codes == null) return result;
            foreach (KeyValuePair<string, ReasonDefault> pair in stored)
            {
                // codes.Contains is an exact, case-sensitive match, so a default stored under
                // "Dirt" is dropped when the code is "dirt".
                if (pair.Key != null && codes.Contains(pair.Key) && IsValidAmount(pair.Value))
                    result[pair.Key] = pair.Value;
            }
            return result;
        }

        public static bool IsValidAmount(ReasonDefault amount)
        {
            if (amount == null) return false;
            // A default must be positive. Zero is not a usable default.
            if (double.IsNaN(amount.value) || double.IsInfinity(amount.value) || amount.value <= 0) return false;
            if (amount.unit != 0 && amount.unit != 1) return false;
            return amount.unit != 1 || amount.value <= 100;
        }

        public static Result Add(List<string> codes, string input, Func<string, string> labelOf, Dictionary<string, ReasonDefault> defaults, ReasonDefault amount)
        {
            string label = (input ?? "").Trim();
            // Everything is checked before anything changes, so on any result other than Ok
            // neither list is touched.
            Result check = CheckLabel(codes, label, null, labelOf, amount);
            if (check != Result.Ok) return check;
            // A new reason's code is its trimmed label.
            codes.Add(label);
            SetDefault(defaults, label, amount);
            return Result.Ok;
        }

        /// <summary>
        /// A label equal to the reason's current label keeps its code, so a built-in reason keeps
        /// its code when only its default changes.
        /// </summary>
        public static Result Rename(List<string> codes, string code, string input, Func<string, string> labelOf, Dictionary<string, ReasonDefault> defaults, ReasonDefault amount)
        {
            int index = codes.IndexOf(code);
            if (index < 0) return Result.NotFound;
            string label = (input ?? "").Trim();
            // The reason's own code is skipped in the duplicate check, so keeping its label is not
            // a Duplicate.
            Result check = CheckLabel(codes, label, code, labelOf, amount);
            if (check != Result.Ok) return check;
            // The comparison is case-sensitive: changing only the case of a built-in label turns
            // it into a new code, e.g. "dirt" shown as "dirt" renamed "Dirt" gets code "Dirt".
            string newCode = string.Equals(label, LabelOf(labelOf, code), StringComparison.CurrentCulture) ? code : label;
            if (newCode != code)
            {
                codes[index] = newCode;
                // The default moves with the reason: it is dropped from the old code and set again
                // under the new one.
                defaults?.Remove(code);
            }
            // A null amount clears the reason's default.
            SetDefault(defaults, newCode, amount);
            return Result.Ok;
        }

        public static Result Move(List<string> codes, string code, int offset)
        {
            int index = codes.IndexOf(code);
            if (index < 0) return Result.NotFound;
            int target = index + offset;
            // Offset 0 and moves past either end also answer NotFound. In [a, b, c], moving c by
            // -1 gives [a, c, b], and moving it by +1 fails.
            if (offset == 0 || target < 0 || target >= codes.Count) return Result.NotFound;
            codes.RemoveAt(index);
            codes.Insert(target, code);
            return Result.Ok;
        }

        public static Result Remove(List<string> codes, string code, Dictionary<string, ReasonDefault> defaults)
        {
            int index = codes.IndexOf(code);
            if (index < 0) return Result.NotFound;
            // The last reason cannot be removed, so the operator always has one to pick.
            if (codes.Count <= 1) return Result.LastReason;
            codes.RemoveAt(index);
            defaults?.Remove(code);
            return Result.Ok;
        }

        /// <summary>
        /// "2.5 kg" or "3%"; empty without a default.
        /// </summary>
        public static string DescribeDefault(ReasonDefault amount, string unitName)
        {
            if (amount == null) return "";
            string value = amount.value.ToString("0.###", CultureInfo.InvariantCulture);
            // Any unit other than 1 is shown as a weight with unitName.
            if (amount.unit == 1) return value + "%";
            return string.IsNullOrWhiteSpace(unitName) ? value : value + " " + unitName.Trim();
        }

        private static Result CheckLabel(List<string> codes, string label, string exceptCode, Func<string, string> labelOf, ReasonDefault amount)
        {
            if (label.Length == 0) return Result.Empty;
            // The limit applies to the trimmed label.
            if (label.Length > MaxLabelLength) return Result.TooLong;
            foreach (string other in codes)
            {
                if (other == exceptCode) continue;
                // A label may match neither another code nor its shown label, so a new reason
                // cannot look like a built-in one.
                if (string.Equals(other, label, StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(LabelOf(labelOf, other), label, StringComparison.CurrentCultureIgnoreCase))
                    return Result.Duplicate;
            }
            // A null amount is allowed and means "no default". Only a given amount must be valid.
            if (amount != null && !IsValidAmount(amount)) return Result.InvalidAmount;
            return Result.Ok;
        }

        private static void SetDefault(Dictionary<string, ReasonDefault> defaults, string code, ReasonDefault amount)
        {
            if (defaults == null) return;
            if (amount == null) defaults.Remove(code);
            else defaults[code] = amount;
        }

        private static string LabelOf(Func<string, string> labelOf, string code)
        {
            // With no labelOf, or when it returns null, the code itself is the label.
            return labelOf != null ? labelOf(code) ?? code : code;
        }
    }
}
