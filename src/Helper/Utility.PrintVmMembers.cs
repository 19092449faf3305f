using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// The print members the shop view model calls: the thermal ESC/POS send of a receipt
    /// snapshot, the page rendering of the WPF printer path and the cart text for sharing.
    /// </summary>
    public sealed partial class Utility
    {
        /// <summary>
        /// Renders the snapshot with the printer's receipt template on the off-screen render thread
        /// and sends the ESC/POS image bytes to the printer, numberOfCopy times. The cash drawer is
        /// left alone (the receipt job opens it before printing). printerInterface ("USB" or
        /// "Network") names the destination in the log. Errors are thrown to the caller.
        /// </summary>
        public async Task PrintEscPosContentAsync(ReceiptSnapshot snapshot, int printWidth, int printScale, int printImageMode, int feedBeforeCut, int numberOfCopy, string printerInterface, Printer printer)
        {
            byte[] imageBytes = await OffScreenRenderDispatcher.Instance.InvokeAsync(() =>
            {
                var receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(printer, snapshot.ShopSetting);
                return OffScreenReceiptRenderer.RenderReceipt(snapshot, receiptTemplate, printWidth, printScale, printImageMode, feedBeforeCut);
            });

            try { Log.Information("[ThermalPrint] {Interface} printer={Name} bytes={Bytes} copies={Copies}", printerInterface, printer.PrinterName, imageBytes?.Length ?? 0, numberOfCopy); } catch { }

            OffScreenReceiptRenderer.SendToPrinter(imageBytes, printer, printImageMode, feedBeforeCut, false, numberOfCopy, false, snapshot.SolveNorettings);
        }

        /// <summary>
        /// Draws each content on one white page bitmap of pageWidthPx x pageHeightPx pixels (A4;
        /// its 210 mm width gives the resolution) at its printed size, marginPx from the top-left
        /// corner. paperSize "A5" takes half the A4 page (pageHeightPx / 2 wide, pageWidthPx high).
        /// With isFitToPage a content larger than the page inside its margins is scaled down to
        /// fit; otherwise it is cut at the page edge. A content that was never laid out (no size)
        /// gives null in its place.
        /// </summary>
        public List<BitmapSource> RenderPrintContentsToBitmaps(IEnumerable<FrameworkElement> contents, int marginPx, int pageHeightPx, int pageWidthPx, string paperSize, bool isFitToPage)
        {
            double dpi = pageWidthPx / (210 / 25.4);
            if (string.Equals(paperSize, "A5", StringComparison.OrdinalIgnoreCase))
            {
                int a4Width = pageWidthPx;
                pageWidthPx = pageHeightPx / 2;
                pageHeightPx = a4Width;
            }
            double areaWidth = pageWidthPx - 2 * marginPx;
            double areaHeight = pageHeightPx - 2 * marginPx;

            var bitmaps = new List<BitmapSource>();
            foreach (var content in contents)
            {
                if (content == null || content.ActualWidth <= 0 || content.ActualHeight <= 0)
                {
                    bitmaps.Add(null);
                    continue;
                }

                // 96 device-independent units are one inch.
                double scale = dpi / 96.0;
                double width = content.ActualWidth * scale;
                double height = content.ActualHeight * scale;
                if (isFitToPage && (width > areaWidth || height > areaHeight))
                    scale *= Math.Min(areaWidth / width, areaHeight / height);

                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidthPx, pageHeightPx));
                    dc.PushClip(new RectangleGeometry(new Rect(marginPx, marginPx, areaWidth, areaHeight)));
                    dc.PushTransform(new TranslateTransform(marginPx, marginPx));
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.DrawRectangle(new VisualBrush(content), null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
                    dc.Pop();
                    dc.Pop();
                    dc.Pop();
                }

                var page = new RenderTargetBitmap(pageWidthPx, pageHeightPx, 96, 96, PixelFormats.Pbgra32);
                page.Render(visual);
                page.Freeze();
                bitmaps.Add(page);
            }
            return bitmaps;
        }

        /// <summary>
        /// The text of the cart that is not yet a transaction (shared from the shop screen): no
        /// payment segment, document code or credit/multi-pay marks apply.
        /// </summary>
        public string[] GetTextOrders(Staff staff, Member member, List<Product> orderList, double totalPaid, double vat, double discountAll, double serviceChargePercent, double serviceChargeValue, MerchantFeeData merchantFeeData, double merchantFee, double roundingAmountDisplay, double roundingAmount, string newPointText, string billNote, TemplateReceiptAbbreviate template, Shop shopSetting, bool isTaxExclusive)
        {
            return GetTextOrders(staff, member, orderList, totalPaid, vat, discountAll, serviceChargePercent, serviceChargeValue, merchantFeeData, merchantFee, roundingAmountDisplay, roundingAmount, newPointText, billNote, template, null, shopSetting, isTaxExclusive, false, false, false, null);
        }
    }
}
