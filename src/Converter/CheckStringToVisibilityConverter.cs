using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace solbeto.Converter
{
    /// <summary>
    /// Visible for a text that holds more than white space, Collapsed for null, empty or blank.
    /// </summary>
    public class CheckStringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
