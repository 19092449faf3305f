using System;

namespace solbeto.Helper
{
    public class CalculateHelper
    {
        // The quick-sale numpad's calculator keys (+ - * /) on its two operands.
        public double add(double a, double b) { return a + b; }
        public double subtract(double a, double b) { return a - b; }
        public double multiply(double a, double b) { return a * b; }
        public double divide(double a, double b) { return a / b; }

        /// <summary>
        /// Rounds a numpad value to the nearest whole number and keeps it within [min, max]. NaN
        /// reads as min.
        /// </summary>
        public static int ClampToInt(double value, int min, int max)
        {
            if (double.IsNaN(value)) return min;
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded < min) return min;
            if (rounded > max) return max;
            return (int)rounded;
        }
    }
}
