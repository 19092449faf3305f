/*
 * Provides decimal arithmetic as extension methods. Each operation has one overload taking a
 * decimal right operand and one taking a double. A double operand is cast to decimal first, so the
 * result is always decimal.
 */
namespace solbeto.Extensions
{
    public static class DecimalExtensions
    {
        /* Addition */
        public static decimal Addition(this decimal v1, decimal v2)
        {
            return decimal.Add(v1, v2);
        }
        public static decimal Addition(this decimal v1, double v2)
        {
            // The explicit double-to-decimal cast throws OverflowException for NaN, either
            // infinity, or any value outside decimal's range. The same applies to every double
            // overload here.
            return decimal.Add(v1, (decimal)v2);
        }

        /* Subtract */
        public static decimal Subtract(this decimal v1, decimal v2)
        {
            return decimal.Subtract(v1, v2);
        }
        public static decimal Subtract(this decimal v1, double v2)
        {
            return decimal.Subtract(v1, (decimal)v2);
        }

        /* Multiply */
        public static decimal Multiply(this decimal v1, decimal v2)
        {
            return decimal.Multiply(v1, v2);
        }
        public static decimal Multiply(this decimal v1, double v2)
        {
            
            return decimal.Multiply(v1, (decimal)v2);
        }

        /* Divide */
        public static decimal Divide(this decimal v1, decimal v2)
        {
            // decimal.Divide throws DivideByZeroException when v2 is zero.
            return decimal.Divide(v1, v2);
        }
        public static decimal Divide(this decimal v1, double v2)
        {
            return decimal.Divide(v1, (decimal)v2);
        }

        /* Modulus */
        public static decimal Modulus(this decimal v1, decimal v2)
        {
            // A zero divisor also throws DivideByZeroException. The result takes the sign of v1,
            // so -7 % 3 gives -1.
            return v1 % v2;
        }
        public static decimal Modulus(this decimal v1, double v2)
        {
            return v1 % (decimal)v2;
        }

        /* ToDouble */
        public static double ToDouble(this decimal v1)
        {
            // Large or finely scaled decimals round to the nearest double, so they may not convert
            // back exactly.
            return decimal.ToDouble(v1);
        }
    }
}
