using System;

namespace solbeto.Helper
{
    public static class CalculateHelper
    {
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
