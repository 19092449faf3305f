using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace solbeto.Converter
{
    /// <summary>
    /// One field of a table's saved place on the floor plan, named by the parameter: X, Y, Width or
    /// Height. The values are the table_no, the view model's TablePositions and its
    /// PositionUpdateCounter (not read, it only makes the binding run again when the view model
    /// changes the entries in place), and for Width and Height the cell size (CellWidth or
    /// CellHeight). A table without an entry sits at 0, 0, as the view model moves it from there.
    /// A table without an entry or with a size of 0 gets the cell size, which the view model writes
    /// into such an entry when it saves the layout.
    /// </summary>
    public class TablePositionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2 || !(values[0] is int tableNo))
                return Binding.DoNothing;

            TablePosition position = null;
            (values[1] as Dictionary<int, TablePosition>)?.TryGetValue(tableNo, out position);

            switch (parameter as string)
            {
                case "X":
                    return position?.X ?? 0.0;
                case "Y":
                    return position?.Y ?? 0.0;
                case "Width":
                    if (position != null && position.Width > 0)
                        return position.Width;
                    return CellSize(values);
                case "Height":
                    if (position != null && position.Height > 0)
                        return position.Height;
                    return CellSize(values);
                default:
                    return Binding.DoNothing;
            }
        }

        private static object CellSize(object[] values)
        {
            if (values.Length > 3 && values[3] is int cellSize)
                return (double)cellSize;
            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
