/*
 * Mirrors the decimal helpers for a double left operand. Both operands are converted to decimal
 * before the decimal operation runs, so every result is decimal. A NaN, infinite or out-of-range
 * double throws OverflowException at the cast. ToDecimal exposes that cast on its own. ToInt casts
 * to int and, if OverflowException is raised, falls back to parsing text.
 */
using System;

namespace solbeto.Extensions
{
    public static partial class DoubleExtension
    {
        /* Addition */
        public static decimal Addition(this double v1, double v2)
        {
            // Example: 0.1.Addition(0.2) adds the decimals 0.1 and 0.2, giving 0.3.
            return decimal.Add((decimal)v1, (decimal)v2);
        }
        public static decimal Addition(this double v1, decimal v2)
        {
            return decimal.Add((decimal)v1, v2);
        }

        /* Subtract */
        public static decimal Subtract(this double v1, double v2)
        {
            return decimal.Subtract((decimal)v1, (decimal)v2);
        }
        public static decimal Subtract(this double v1, decimal v2)
        {
            return decimal.Subtract((decimal)v1, v2);
        }

        /* Multiply */
        public static decimal Multiply(this double v1, double v2)
        {
            return decimal.Multiply((decimal)v1, (decimal)v2);
        }
        public static decimal Multiply(this double v1, decimal v2)
        {
            return decimal.Multiply((decimal)v1, v2);
        }

        /* Divide */
        public static decimal Divide(this double v1, double v2)
        {
            // A zero divisor throws DivideByZeroException.
            return decimal.Divide((decimal)v1, (decimal)v2);
        }
        public static decimal Divide(this double v1, decimal v2)
        {
            // A zero decimal divisor also throws DivideByZeroException.
            return decimal.Divide((decimal)v1, v2);
        }

        /* Modulus */
        public static decimal Modulus(this double v1, double v2)
        {
            // The remainder keeps the sign of v1, so -7.5 % 2 gives -1.5.
            return (decimal)v1 % (decimal)v2;
        }
        public static decimal Modulus(this double v1, decimal v2)
        {
            return (decimal)v1 % v2;
        }

        /* ToDecimal */
        public static decimal ToDecimal(this double v1)
        {
            return (decimal)v1;
        }

        /* ToInt */
        public static int ToInt(this double v1)
        {
            try
            {
                return (int)v1;
            }
            catch (OverflowException)
            {
                // Takes the part of the value's default string form before any 'E' exponent marker
                // and converts that text with Convert.ToInt32.
                return Convert.ToInt32(v1.ToString().Split('E')[0]);
            }
        }
    }
}
