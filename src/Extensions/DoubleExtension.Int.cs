namespace solbeto.Extensions
{
    public static partial class DoubleExtension
    {
        /// <summary>
        /// A whole-number operand (as in qty.Addition(1)) goes to the decimal overload; with only
        /// the double and decimal overloads, an int argument matches both equally.
        /// </summary>
        public static decimal Addition(this double v1, int v2) => Addition(v1, (decimal)v2);

        public static decimal Subtract(this double v1, int v2) => Subtract(v1, (decimal)v2);

        public static decimal Divide(this double v1, int v2) => Divide(v1, (decimal)v2);
    }
}
