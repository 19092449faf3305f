using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Helper;

namespace solbeto.Converter
{
    /// <summary>
    /// The file name of a bank account's QR image to its address on the image server:
    /// base image URL + shop database name + "/bank_account/" + file name. A blank name gives "".
    /// </summary>
    public class BankAccountImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value as string);
        }

        public string Convert(string image)
        {
            if (string.IsNullOrWhiteSpace(image))
                return "";
            return Utility.Instance.GetBaseImageURL() + Utility.Instance.SolveNorettings.DBName + "/bank_account/" + image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
