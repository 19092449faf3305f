using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace solbeto.Helper
{
    /// <summary>
    /// Prints page bitmaps on A4 through the Windows print system (PrintDialog, not shown), as the
    /// program's other PrintDialog paths do.
    /// </summary>
    public static class A4Printer
    {
        /// <summary>
        /// Prints the bitmap as one A4 page, fitted to the page, numberOfCopy times (at least once)
        /// on the print queue named printerName; the default queue when no queue has that name.
        /// </summary>
        public static async Task PrintA4BitmapWithSystemDialogAsync(BitmapSource bitmap, string printerName, int numberOfCopy)
        {
            var printDialog = CreatePrintDialog(printerName, PageMediaSizeName.ISOA4);
            await Task.Delay(300);

            double pageWidth = printDialog.PrintableAreaWidth;
            double pageHeight = printDialog.PrintableAreaHeight;
            int copies = numberOfCopy > 0 ? numberOfCopy : 1;
            for (int copy = 0; copy < copies; copy++)
            {
                var image = new Image { Source = bitmap, Width = pageWidth, Height = pageHeight, Stretch = Stretch.Uniform };
                var page = new FixedPage { Width = pageWidth, Height = pageHeight };
                page.Children.Add(image);
                page.Measure(new Size(pageWidth, pageHeight));
                page.Arrange(new Rect(0, 0, pageWidth, pageHeight));

                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                var document = new FixedDocument();
                document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
                document.Pages.Add(content);

                printDialog.PrintDocument(document.DocumentPaginator, "OBLAREX Receipt");
            }
        }

        /// <summary>
        /// A print dialog (not shown) for paper of the given size on the print queue named
        /// printerName; the default queue when no queue has that name.
        /// </summary>
        internal static PrintDialog CreatePrintDialog(string printerName, PageMediaSizeName mediaSize)
        {
            var printDialog = new PrintDialog();
            printDialog.PrintTicket.PageMediaSize = new PageMediaSize(mediaSize);

            PrintQueueCollection printQueues;
            using (var printServer = new PrintServer())
            {
                printQueues = printServer.GetPrintQueues();
            }
            var printQueue = printQueues.FirstOrDefault(item => item.Name.Equals(printerName));
            if (printQueue != null)
                printDialog.PrintQueue = printQueue;
            return printDialog;
        }
    }
}
