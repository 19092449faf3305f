using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace solbeto.Helper
{
    /// <summary>
    /// Lays a rendered element out on fixed pages for PrintDialog.PrintDocument.
    /// </summary>
    public static class PrinterHelper
    {
        /// <summary>
        /// One page the size of the element (a receipt roll has no page breaks).
        /// </summary>
        public static FixedDocument GetFixedDocumentForTermal(FrameworkElement element, PrintDialog printDialog)
        {
            double width = element.ActualWidth;
            double height = element.ActualHeight;

            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new Size(width, height);
            document.Pages.Add(CreatePage(element, width, height, new Rect(0, 0, width, height), new Thickness(0)));
            return document;
        }

        /// <summary>
        /// The element scaled to the printable width and cut into pages; each page break falls on a
        /// multiple of the row height, so a row is never split between two pages.
        /// </summary>
        public static FixedDocument GetFixedDocumentForA4(FrameworkElement element, PrintDialog printDialog, Thickness margin, double rowHeight)
        {
            double pageWidth = printDialog.PrintableAreaWidth;
            double pageHeight = printDialog.PrintableAreaHeight;
            double contentWidth = pageWidth - margin.Left - margin.Right;
            double contentHeight = pageHeight - margin.Top - margin.Bottom;

            double scale = contentWidth / element.ActualWidth;
            // Height of the element (unscaled) that fits on one page.
            double sliceHeight = contentHeight / scale;
            if (rowHeight > 0 && sliceHeight >= rowHeight)
            {
                sliceHeight = Math.Floor(sliceHeight / rowHeight) * rowHeight;
            }

            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new Size(pageWidth, pageHeight);
            for (double top = 0; top < element.ActualHeight; top += sliceHeight)
            {
                double height = Math.Min(sliceHeight, element.ActualHeight - top);
                var viewbox = new Rect(0, top, element.ActualWidth, height);
                document.Pages.Add(CreatePage(element, pageWidth, pageHeight, viewbox, margin, contentWidth, height * scale));
            }
            return document;
        }

        private static PageContent CreatePage(FrameworkElement element, double pageWidth, double pageHeight, Rect viewbox, Thickness margin, double contentWidth = double.NaN, double contentHeight = double.NaN)
        {
            var brush = new VisualBrush(element)
            {
                Viewbox = viewbox,
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill
            };
            var rectangle = new Rectangle
            {
                Width = double.IsNaN(contentWidth) ? viewbox.Width : contentWidth,
                Height = double.IsNaN(contentHeight) ? viewbox.Height : contentHeight,
                Fill = brush
            };
            FixedPage.SetLeft(rectangle, margin.Left);
            FixedPage.SetTop(rectangle, margin.Top);

            var page = new FixedPage { Width = pageWidth, Height = pageHeight };
            page.Children.Add(rectangle);

            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(page);
            return content;
        }
    }
}
