using System;
using System.Globalization;
using System.Windows.Data;

namespace solbeto.Converter
{
    /// <summary>
    /// Numpad text to an amount in a foreign currency: the text stays as typed (a trailing "."
    /// included) but keeps no more decimals than the currency has, 2 for most currencies and 0
    /// for those without a minor unit in ISO 4217 (JPY, KRW, VND ...). The result parses back as
    /// a number whenever the input did.
    /// </summary>
    public class NumpadToCurrencyForExchangeRateConverter : IValueConverter
    {
        private static readonly string[] CurrenciesWithoutDecimals =
        {
            "BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value?.ToString(), parameter as string);
        }

        public string Convert(string value, string abbreviation)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            int point = value.IndexOf('.');
            if (point < 0)
                return value;

            int decimals = Array.IndexOf(CurrenciesWithoutDecimals, (abbreviation ?? "").ToUpperInvariant()) >= 0 ? 0 : 2;
            if (decimals == 0)
                return value.Substring(0, point);
            return value.Length - point - 1 > decimals ? value.Substring(0, point + 1 + decimals) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
