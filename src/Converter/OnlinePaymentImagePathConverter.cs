using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Helper;

namespace solbeto.Converter
{
    /// <summary>
    /// The file name of an online payment channel's QR image to its address on the image server:
    /// base image URL + shop database name + "/online_payment/" + file name. A blank name gives "".
    /// </summary>
    public class OnlinePaymentImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value as string);
        }

        public string Convert(string image)
        {
            if (string.IsNullOrWhiteSpace(image))
                return "";
            return Utility.Instance.GetBaseImageURL() + Utility.Instance.SolveNorettings.DBName + "/online_payment/" + image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
