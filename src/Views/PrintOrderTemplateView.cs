using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Base of the receipt templates that the shop view lists per printer (ReceiptTemplateView).
    /// The print path reads the same "ReceiptContent" element first as ReceiptTemplateView and
    /// then as PrintOrderTemplateView.
    /// </summary>
    public class PrintOrderTemplateView : UserControl
    {
    }
}
