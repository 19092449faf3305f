using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Converter
{
    /// <summary>
    /// The shop's image (its logo) to its address on the image server:
    /// base image URL + shop database name + "/shop/" + file name. No shop or a blank name gives "".
    /// </summary>
    public class ShopImagePathConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertForSOLVENORhow(value as Shop);
        }

        /// <summary>The full address, as the customer-facing display downloads it.</summary>
        public string ConvertForSOLVENORhow(Shop shop)
        {
            if (shop == null || string.IsNullOrWhiteSpace(shop.image))
                return "";
            return Utility.Instance.GetBaseImageURL() + Utility.Instance.SolveNorettings.DBName + "/shop/" + shop.image;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
