using solbeto.Extensions;
using solbeto.Model;
using System;

namespace solbeto.Helper
{
    /// <summary>
    /// Rounds an amount to a configured step. The double and decimal overloads follow the same
    /// rules, so a change to one belongs in both.
    /// </summary>
    public static class RoundingMath
    {
        // Out-of-range step (tinies, NaN, zero/negative) is treated as a no-op instead
        // of inflating or zeroing the amount.
        public const double MIN_ROUNDING_VALUE = 0.01;

        private static bool IsUsableStep(double step)
        {
            // NaN and infinity fail every comparison, so they are rejected explicitly. The 0.01
            // floor keeps 1/step at no more than 100.
            return !double.IsNaN(step) && !double.IsInfinity(step) && step >= MIN_ROUNDING_VALUE;
        }

        public static double DivideValue(double roundingValue)
        {
            // No guard here: Adjust only calls this after IsUsableStep passes. A step of 0.05
            // gives 20.
            return 1 / roundingValue;
        }

        public static double Adjust(double value, int _type, double roundingValue, bool isDiscount = false)
        {
            var type = (RoundingRuleCondition.Type)_type;

            if (!IsRoundingRule(type))
            {
                return value;
            }

            // discount floors the result instead of rounding
            if (isDiscount)
            {
                // This runs before the step check, so a discount is floored to a whole unit
                // whatever the step or type is (12.7 -> 12).
                return Math.Floor(value);
            }

            if (!IsUsableStep(roundingValue))
            {
                return value;
            }

            // Scale so the step becomes 1, round to an integer, then scale back. With 12.34 and
            // step 0.05: 246.8 becomes 247 (auto or up) or 246 (down), giving 12.35 or 12.30.
            var division = DivideValue(roundingValue);

            switch (type)
            {
                case RoundingRuleCondition.Type.ForceUp:
                    return Math.Ceiling(value.Multiply(division)).Divide(division).ToDouble();
                case RoundingRuleCondition.Type.ForceDown:
                    return Math.Floor(value.Multiply(division)).Divide(division).ToDouble();
                default:
                    // A midpoint goes away from zero: 12.325 with step 0.05 gives 246.5, then 247,
                    // then 12.35.
                    return Math.Round(value.Multiply(division), MidpointRounding.AwayFromZero).Divide(division).ToDouble();
            }
        }

        public static decimal Adjust(decimal value, int _type, double roundingValue, bool isDiscount = false)
        {
            var type = (RoundingRuleCondition.Type)_type;

            if (!IsRoundingRule(type))
            {
                return value;
            }

            // discount floors the result instead of rounding
            if (isDiscount)
            {
                return Math.Floor(value);
            }

            if (!IsUsableStep(roundingValue))
            {
                return value;
            }

            var division = DivideValue(roundingValue);

            switch (type)
            {
                case RoundingRuleCondition.Type.ForceUp:
                    return Math.Ceiling(value.Multiply(division)).Divide(division);
                case RoundingRuleCondition.Type.ForceDown:
                    return Math.Floor(value.Multiply(division)).Divide(division);
                default:
                    return Math.Round(value.Multiply(division), MidpointRounding.AwayFromZero).Divide(division);
            }
        }

        private static bool IsRoundingRule(RoundingRuleCondition.Type type)
        {
            return type == RoundingRuleCondition.Type.ForceUp
                || type == RoundingRuleCondition.Type.ForceDown
                || type == RoundingRuleCondition.Type.ForceAuto;
        }

        // confine a possibly-corrupted stored rule to the domain 0-3
        public static int NormalizeDiscountRule(int rule)
        {
            if (rule < 0 || rule > 3)
            {
                // Any stored value outside 0-3 becomes 2. Values inside the range pass through
                // unchanged.
                return 2;
            }
            return rule;
        }

        public static double NormalizeDiscountStep(double step)
        {
            // unset (0) or any out-of-range / non-finite value falls back to a
            // usable 1.0 step
            if (!IsUsableStep(step))
            {
                return 1.0;
            }
            return step;
        }

        // Resolve a stored pair into a usable (rule, step):
        //   rule=0 with an unusable step -> reset to (2, 1).
        //   otherwise -> rule confined to 0-3, step replaced by 1.0 if not usable.
        public static (int rule, double step) ResolveStoredDiscountRounding(int rule, double step)
        {
            // Only the combination of rule 0 and an unusable step is replaced, and it is replaced
            // as a pair. Rule 0 with a usable step stays 0.
            if (rule == 0 && !IsUsableStep(step))
            {
                // rule declares NO logic but the step is unusable -> closed no-op gate
                return (2, 1.0);
            }
            // rule declares logic (or step is usable) -> normalize rule + step together
            return (NormalizeDiscountRule(rule), NormalizeDiscountStep(step));
        }

        //   1. either gate closed (rule == 0) -> return the raw discount unchanged.
        //   2. otherwise round with the step, then clamp to the cap.
        public static decimal ApplyDiscountRounding(decimal discount, decimal cap, int parentRule, int rule, double step)
        {
            // either gate closed -> verbatim, no rounding, no flooring, no clamp
            if (IsGateClosed(parentRule) || IsGateClosed(rule))
            {
                return discount;
            }
            // Adjust is called without isDiscount, so the step applies rather than flooring. The
            // clamp receives the raw discount, so the cap decision depends on the value before
            // rounding.
            return ClampToCap(Adjust(discount, rule, step), discount, cap);
        }

        public static double ApplyDiscountRounding(double discount, double cap, int parentRule, int rule, double step)
        {
            if (IsGateClosed(parentRule) || IsGateClosed(rule))
            {
                return discount;
            }
            return ClampToCap(Adjust(discount, rule, step), discount, cap);
        }

        private static bool IsGateClosed(int rule)
        {
            return rule == 0;
        }

        private static decimal ClampToCap(decimal rounded, decimal rawDiscount, decimal cap)
        {
            // A raw discount above the cap is returned as rounded; otherwise the
            // rounded value never exceeds the cap (itself taken as at least zero).
            if (rawDiscount > cap)
            {
                return rounded;
            }
            // With raw 9.6, cap 9.7 and step 1, rounding gives 10, which is clamped to 9.7. A
            // negative cap counts as 0.
            return Math.Min(rounded, Math.Max(cap, 0));
        }

        private static double ClampToCap(double rounded, double rawDiscount, double cap)
        {
            // Written as a negation so that a NaN discount or cap returns the rounded value
            // unclamped.
            if (!(rawDiscount <= cap))
            {
                return rounded;
            }
            return Math.Min(rounded, Math.Max(cap, 0));
        }
    }
}
