using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Model;

namespace solbeto.Converter
{
    /// <summary>
    /// The payment due date of a credit invoice: its creation date plus the member's credit days
    /// (member_credit), as dd/MM/yyyy in the Gregorian calendar. "" without a date or a member.
    /// </summary>
    public class GetDeadLineDateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value as TaxInvoice);
        }

        public string Convert(TaxInvoice taxInvoice)
        {
            if (taxInvoice == null || string.IsNullOrWhiteSpace(taxInvoice.create) || taxInvoice.member_detail == null)
                return "";
            DateTime dueDate = DateTime.Parse(taxInvoice.create).AddDays(taxInvoice.member_detail.member_credit);
            return dueDate.ToString("dd/MM/yyyy", new CultureInfo("en-US"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
