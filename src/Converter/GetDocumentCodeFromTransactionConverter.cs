using System;
using System.Globalization;
using System.Windows.Data;
using solbeto.Model;

namespace solbeto.Converter
{
    /// <summary>
    /// The code of the document a sale printed: the abbreviated tax invoice's code if there is
    /// one, else the credit delivery document's code, else the transaction's own code.
    /// </summary>
    public class GetDocumentCodeFromTransactionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetCode(value as TransactionHistory);
        }

        public string GetCode(TransactionHistory transaction)
        {
            if (transaction == null)
                return "";
            if (transaction.reference_tax_invoice_abbreviate != null)
                return transaction.reference_tax_invoice_abbreviate.code;
            if (transaction.reference_credit_delivery != null)
                return transaction.reference_credit_delivery.code;
            return transaction.code;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
