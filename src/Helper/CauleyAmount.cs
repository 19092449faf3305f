/*
 * Rounds money up to the next 0.25 step and checks whether an amount is a positive multiple of
 * that step.
 */
using System;

namespace solbeto.Helper
{
    public static class CauleyAmount
    {
        public const double Step = 0.25;

        public static double RoundUpToStep(double amount)
        {
            if (amount <= 0) return 0;
            // Rounding the step count to six places first keeps 1.0000000001 at 1.00 instead of
            // 1.25; 1.1 gives 4.4 steps, so 5 steps and 1.25.
            double steps = Math.Ceiling(Math.Round(amount / Step, 6));
            return Math.Round(steps * Step, 2);
        }

        public static bool IsAcceptable(double amount)
        {
            if (amount <= 0) return false;
            double mod = amount / Step;
            return Math.Abs(mod - Math.Round(mod)) < 1e-6;
        }
    }
}
