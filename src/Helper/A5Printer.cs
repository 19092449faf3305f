using System.Collections.Generic;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Helper
{
    /// <summary>
    /// Prints receipt contents as normal documents on A5 through the Windows print system
    /// (PrintDialog, not shown): the laid-out element itself, with its own styles, not a bitmap.
    /// </summary>
    public static class A5Printer
    {
        /// <summary>
        /// Prints each laid-out content scaled to the A5 printable width and cut into pages,
        /// numberOfCopy times (at least once), on the print queue named printerName; the default
        /// queue when no queue has that name. Contents without a size (never laid out) are skipped.
        /// </summary>
        public static async Task PrintOrderContentsWithStyle(IEnumerable<FrameworkElement> contents, string printerName, int numberOfCopy)
        {
            int copies = numberOfCopy > 0 ? numberOfCopy : 1;
            var printDialog = A4Printer.CreatePrintDialog(printerName, PageMediaSizeName.ISOA5);
            await Task.Delay(300);
            foreach (var content in contents)
            {
                if (content == null || content.ActualWidth <= 0 || content.ActualHeight <= 0)
                    continue;

                for (int copy = 0; copy < copies; copy++)
                {
                    var fixedDocument = PrinterHelper.GetFixedDocumentForA4(content, printDialog, new Thickness(0), 0);
                    printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");
                }
            }
        }
    }
}
