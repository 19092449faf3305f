using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Model;
using solbeto.Model.Enum;

namespace solbeto.Converter
{
    /// <summary>
    /// How a printer is connected, as its PrinterInterface name ("USB" or "IP").
    /// </summary>
    public class GetPrinterOptionsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value as Printer);
        }

        public string Convert(Printer printer)
        {
            if (printer == null)
                return "";
            // The stored number is cast to the enum; a number without a named member prints as the
            // number itself, e.g. 7 gives "7".
            return ((PrinterInterface)printer.PrinterInterface).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
