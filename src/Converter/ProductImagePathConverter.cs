using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Helper;

namespace solbeto.Converter
{
    /// <summary>
    /// A product's image file name to its address on the image server:
    /// base image URL + shop database name + "/product/" + file name. A blank name gives "".
    /// </summary>
    public class ProductImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertForSOLVENORhow(value as string);
        }

        /// <summary>The full address, as the customer-facing display downloads it.</summary>
        public string ConvertForSOLVENORhow(string image)
        {
            if (string.IsNullOrWhiteSpace(image))
                return "";
            return Utility.Instance.GetBaseImageURL() + Utility.Instance.SolveNorettings.DBName + "/product/" + image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
