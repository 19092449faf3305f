/*
 * Prepares the data for printing a paused sale or order list. It filters and deep-copies the
 * products, restores the member, discounts and merchant fee from serialized pause-sale fields, and
 * recomputes the summary through ShopHelper. It then packs totals, display flags, staff, queue
 * numbers, title, time and the target printers with their templates into an OrderListSnapshot.
 * FilterPrinters picks printers for a print type and is also public on its own, and
 * GenerateQRAsync can later fill the snapshot's PromptPay QR image. Build changes the passed
 * rawSummaryReceipt in place.
 */
using solbeto;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using solbeto.Extensions;
using ScreenHelper = WpfScreenHelper.Screen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace solbeto.Helper
{
    public static class OrderListSnapshotBuilder
    {
        /// <summary>
        /// request.PauseSale is dereferenced at once, so it must be set. The serialized member,
        /// staff and fee fields are turned into objects through Utility.Instance.DeserializeObject.
        /// </summary>
        public static OrderListSnapshot Build(
            OrderListPrintRequest request,
            List<Printer> printerList,
            Shop shopSetting,
            SolveNorettings solveNorettings,
            RawSummaryReceipt rawSummaryReceipt,
            TemplatePauseSale templatePauseSale)
        {
            var pauseSale = request.PauseSale;
            var enable_avoid_vat = pauseSale.enable_avoid_vat;
            // Prices count as tax exclusive only when the shop is VAT registered, product prices
            // exclude tax, and this sale is not marked to avoid VAT.
            var isTaxExclusive = shopSetting.register_vat && !shopSetting.product_tax_inclusive && !enable_avoid_vat;

            var orderList = request.ProductList;
            // The filter keeps price > 0, so negative-priced lines are dropped as well as
            // zero-priced ones.
            if (request.hideZeroPriceOrders)
            {
                orderList = orderList.Where(p => p.price > 0).ToList();
            }
            // Later steps, including the HandleUpdateOrder calls below, work on the objects
            // returned by CreateDeepCopy rather than on the request's products.
            orderList = orderList.Select(p => p.CreateDeepCopy()).ToList();

            var member = Utility.Instance.DeserializeObject<Member>(pauseSale.member);
            var discountPromotions = ShopHelper.Instance.GetDiscountPromotionList(rawSummaryReceipt.Promotions, orderList);
            var discountCoupons = new List<DiscountExtra>();
            // Restored coupons are appended to discountCoupons; the new empty dictionary is not
            // kept after the call.
            ShopHelper.Instance.HandleRestoreDiscountCoupon(pauseSale.discount_coupon, rawSummaryReceipt.Promotions, discountCoupons, new Dictionary<string, string>());

            // Promotions come first, then coupons, which fixes their order in the snapshot's
            // DiscountPromotions.
            var discountAdditions = new List<DiscountExtra>();
            discountAdditions.AddRange(discountPromotions);
            discountAdditions.AddRange(discountCoupons);
            var merchantFeeForPauseSale = Utility.Instance.DeserializeObject<MerchantFeeData>(pauseSale.merchant_fee);

            // These assignments change the caller's rawSummaryReceipt object itself.
            rawSummaryReceipt.Member = member;
            rawSummaryReceipt.Orders = orderList;
            rawSummaryReceipt.isUseServiceCharge = pauseSale.is_use_service_charge;
            rawSummaryReceipt.isEnableAvoidVat = pauseSale.enable_avoid_vat;
            rawSummaryReceipt.MerchantFee = merchantFeeForPauseSale;
            rawSummaryReceipt.DiscountBillType = pauseSale.discount_type;
            rawSummaryReceipt.DiscountBillValue = pauseSale.discount_rate;
            rawSummaryReceipt.UsePointValue = pauseSale.use_point_value;
            rawSummaryReceipt.DiscountPointValue = pauseSale.discount_point;

            // The summary is recomputed from the pause sale and the filtered orders, and
            // isUseServiceCharge is then set again on the new result.
            var rawSummaryReceiptNew = ShopHelper.Instance.GetRawSummaryReceipt(pauseSale, orderList, rawSummaryReceipt.Promotions, discountCoupons, rawSummaryReceipt.SolveNorettings, rawSummaryReceipt.ShopSetting, false, rawSummaryReceipt.RelationPriceParentDict, rawSummaryReceipt.RelationPriceDict, rawSummaryReceipt.MerchantFeeList, merchantFeeForPauseSale);
            rawSummaryReceiptNew.isUseServiceCharge = pauseSale.is_use_service_charge;

            var summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceiptNew);
            var subTotalExcludeVat = summaryReceipt.SubTotalExcludeVat;
            var subTotalIncludeVat = summaryReceipt.SubTotalIncludeVat;

            // With a service charge, the total before discount is before_service_charge plus
            // discount_all. For tax-exclusive shops with vat_layout 2, it is both subtotals plus
            // discount_all. Otherwise it is the pause-sale total plus discount_all, so a total of
            // 900 with discount_all 100 gives 1000.
            double totalBeforeDiscountForPauseSale;
            if (pauseSale.service_charge_total > 0)
            {
                totalBeforeDiscountForPauseSale = pauseSale.before_service_charge.Addition(pauseSale.discount_all).ToDouble();
            }
            else if (isTaxExclusive && shopSetting.vat_layout == 2)
            {
                totalBeforeDiscountForPauseSale = subTotalIncludeVat.Addition(subTotalExcludeVat).Addition(pauseSale.discount_all).ToDouble();
            }
            else
            {
                totalBeforeDiscountForPauseSale = pauseSale.total.Addition(pauseSale.discount_all).ToDouble();
            }

            // For vat_layout 2 the two subtotals are summed; otherwise the pause-sale total is
            // used as is.
            double subTotalAll;
            if (shopSetting.vat_layout == 2)
            {
                subTotalAll = subTotalExcludeVat.Addition(subTotalIncludeVat).ToDouble();
            }
            else
            {
                subTotalAll = pauseSale.total;
            }

            // The exclude-VAT figure is used whenever it is nonzero, else the general figure; the
            // merchant fee on the next line follows the same rule.
            var roundingAmountDisplayForPauseSale = pauseSale.rounding_amount_exclude_vat != 0 ? pauseSale.rounding_amount_exclude_vat : pauseSale.rounding_amount;
            var merchantFeeDisplayForPauseSale = pauseSale.merchant_fee_total_exclude_vat != 0 ? pauseSale.merchant_fee_total_exclude_vat : pauseSale.merchant_fee_total;

            var isShowPricePerUnit = false;
            // Per-line display flags come from the first enabled default printer; when there is
            // none, a new Printer supplies its default settings.
            var defaultPrinter = printerList.FirstOrDefault(p => p.isEnablePrinter && p.isDefault);
            var printer = defaultPrinter ?? new Printer();
            // Per-unit prices are shown only if the printer enables them, product prices are
            // shown, and at least one line has a stock other than 1; the loop stops at the first
            // such line.
            if (printer.isEnablePricePerUnit)
            {
                foreach (var p in orderList)
                {
                    if (p.stock != 1 && request.isShowPriceProduct)
                    {
                        isShowPricePerUnit = true;
                        break;
                    }
                }
            }

            foreach (var p in orderList)
            {
                // Each line is updated against the whole order list, after the summary above has
                // already been computed.
                ShopHelper.Instance.HandleUpdateOrder(p, orderList, member, solveNorettings, shopSetting, isTaxExclusive, rawSummaryReceipt.RelationPriceParentDict, rawSummaryReceipt.RelationPriceDict, true);
            }

            var actualStaffDeserialize = Utility.Instance.DeserializeObject<Staff>(pauseSale.actual_staff_detail);
            var staffDeserialize = Utility.Instance.DeserializeObject<Staff>(pauseSale.staff);

            // The actual staff wins whenever it deserializes to a non-null object.
            var pauseSaleStaff = actualStaffDeserialize != null ? actualStaffDeserialize : staffDeserialize;

            var requestStaffDeserialize = Utility.Instance.DeserializeObject<Staff>(pauseSale.request_staff);

            var queueNumber = pauseSale.queue_number;

            // The templates list lines up with the filtered printers by index, one template per
            // printer.
            var printerListCopy = FilterPrinters(printerList, request.PrintType, request.isForcePrint);

            var templates = printerListCopy
                .Select(p => ShopHelper.Instance.GetReceiptTemplate(p, shopSetting))
                .ToList();

            DateTime dt;
            string receiptDateTime;
            try
            {
                // A missing or unparsable timestamp falls back to the current local time instead
                // of failing the build; both paths format as day/month/year with 24-hour time in
                // en-US.
                dt = DateTime.Parse(pauseSale.timestamp);
                receiptDateTime = dt.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
            }
            catch
            {
                dt = DateTime.Now;
                receiptDateTime = dt.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
            }

            // PrintPauseSaleType prefers request.ViewPrintPauseSaleType, while OrderType and
            // printer filtering use request.PrintType. Both queue fields get the same
            // queue_number. GrandTotalBeforeTax is the absolute include-VAT subtotal.
            // PropmtPayQRCodeHeight scales 250 by ScaleBarcodeInReceipt and truncates, so a scale
            // of 1.5 gives 375.
            var snapshot = new OrderListSnapshot
            {
                PauseSaleProductList = new ObservableCollection<Product>(orderList),
                PrintPauseSaleType = request.ViewPrintPauseSaleType ?? request.PrintType,
                isShowPriceProduct = request.isShowPriceProduct,
                isShowPricePerUnit = isShowPricePerUnit,
                isShowDiscountPerUnit = printer.isEnableDiscountPerUnit,
                isShowBillDiscount = request.isShowBillDiscount,
                isShowQRCodePromtPay = request.isShowQRCodePromtPay,
                isTaxExclusive = isTaxExclusive,
                isKioskMode = Utility.Instance.isKioskMode,
                isEnableAvoidVat = enable_avoid_vat,
                isEnableRestaurant = solveNorettings.isEnableRestaurant,
                QueueNumberPauseSale = queueNumber,
                isEnableQueuePauseSale = solveNorettings.isEnableQueuePauseSale,
                QueuePauseSalePrefix = solveNorettings.QueuePausePrefix,
                OrderQueueNumber = queueNumber,
                isEnableQueueOrder = solveNorettings.isEnableQueueOrder,
                QueueOrderPrefix = solveNorettings.QueueOrderPrefix,
                showQueueBarCodeInOrderReceipt = solveNorettings.ExtraSettingsObj != null ? solveNorettings.ExtraSettingsObj.showQueueBarCodeInOrderReceipt : false,
                OrderType = request.PrintType == PrintPauseSaleType.Order ? "OrderReceipt" : "OrderPauseSale",
                TotalBeforeDiscountForPauseSale = totalBeforeDiscountForPauseSale,
                SubTotalAll = subTotalAll,
                SubTotalExcludeVatValue = subTotalExcludeVat,
                GrandTotalBeforeTax = Math.Abs(subTotalIncludeVat),
                VatPercentDisplay = shopSetting.register_vat ? shopSetting.vat_rate : 0,
                TaxVat = pauseSale.total_vat,
                RoundingAmountDisplayForPauseSale = roundingAmountDisplayForPauseSale,
                MerchantFeeForPauseSale = merchantFeeForPauseSale,
                MerchantFeeDisplayForPauseSale = merchantFeeDisplayForPauseSale,
                DiscountPromotions = discountAdditions,
                PauseSaleForPrint = pauseSale,
                PauseSaleMember = member,
                PauseSaleStaff = pauseSaleStaff,
                RequestPauseSaleStaff = requestStaffDeserialize,
                TableName = pauseSale.name,
                TitlePauseSale = GetTitle(request.PrintType, solveNorettings, templatePauseSale),
                ReceiptDateTime = receiptDateTime,
                KioskOrderReceivingNote = "",
                isReceiptCopied = request.isReceiptCopied,
                PrintCounter = request.PrintCounter,
                ShopSetting = shopSetting,
                SolveNorettings = solveNorettings,
                TemplatePauseSale = templatePauseSale,
                QRCodePromtPayImage = request.QRCodePromtPayImage,
                PropmtPayQRCodeHeight = (int)(solveNorettings.ScaleBarcodeInReceipt * 250),
                Templates = templates,
                PrinterList = printerListCopy
            };
            return snapshot;
        }

        /// <summary>
        /// Payment selects enabled printers doing receipts, the cash drawer, or acting as default.
        /// Order selects enabled order printers, plus the default printer when forced, even if it
        /// is disabled. Any other type selects enabled pause-sale printers, falling back to enabled
        /// defaults when none qualify. A new list is returned each time.
        /// </summary>
        public static List<Printer> FilterPrinters(List<Printer> printerList, PrintPauseSaleType printType, bool isForcePrint = false)
        {
            List<Printer> printerListCopy;
            if (printType == PrintPauseSaleType.Payment)
            {
                printerListCopy = printerList.Where(p =>
                    p.isEnablePrinter && (p.isEnableReceipt || p.isEnableCashDrawer || p.isDefault)).ToList();
            }
            else if (printType == PrintPauseSaleType.Order)
            {
                printerListCopy = printerList.Where(p => (p.isEnablePrinter && p.isEnableOrder) || (p.isDefault && isForcePrint)).ToList();
            }
            else
            {
                printerListCopy = printerList.Where(p => p.isEnablePrinter && p.isEnablePauseSale).ToList();
                if (printerListCopy.Count == 0)
                {
                    printerListCopy = printerList.Where(p => p.isEnablePrinter && p.isDefault).ToList();
                }
            }
            return printerListCopy;
        }

        /// <summary>
        /// Fills the QR image only when QR display is on, no image is set yet, and the bank account
        /// has a PromptPay number. Encoding runs on a pool thread, while the image is initialized,
        /// frozen and assigned on the application dispatcher; any exception leaves the image null.
        /// </summary>
        public static async Task GenerateQRAsync(OrderListSnapshot snapshot, BankAccount bankAccount)
        {
            if (!snapshot.isShowQRCodePromtPay || snapshot.QRCodePromtPayImage != null)
            {
                return;
            }

            if (bankAccount == null || string.IsNullOrWhiteSpace(bankAccount.prompt_pay_number))
            {
                return;
            }

            try
            {
                var tmpQRCodeImage = new BitmapImage();
                var code = Utility.Instance.GetQRCodePromtpayFormat(bankAccount.prompt_pay_number, snapshot.PauseSaleForPrint.total);
                await Task.Run(() =>
                {
                    using (var ms = new MemoryStream())
                    {
                        var qrWriter = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions { Height = 300, Width = 300, Margin = 0, PureBarcode = true }
                        };
                        using (var bitmap = qrWriter.Write(code))
                        {
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            // Rewinding lets the BitmapImage read the JPEG from its start.
                            ms.Position = 0;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            tmpQRCodeImage.BeginInit();
                            tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            // OnLoad reads the whole stream during EndInit, so the image stays
                            // valid after the using block disposes the MemoryStream.
                            tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            tmpQRCodeImage.UriSource = null;
                            tmpQRCodeImage.StreamSource = ms;
                            tmpQRCodeImage.EndInit();
                            // Freezing makes the image readable from threads other than the one
                            // that built it.
                            tmpQRCodeImage.Freeze();
                            snapshot.QRCodePromtPayImage = tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception)
            {
                snapshot.QRCodePromtPayImage = null;
            }
        }

        /// <summary>
        /// The restaurant title is used only when restaurant support is on and ModeType is exactly
        /// "Restaurant"; otherwise the order receipt title is used, whatever printType is.
        /// </summary>
        private static string GetTitle(PrintPauseSaleType printType, SolveNorettings solveNorettings, TemplatePauseSale templatePauseSale)
        {
            if (solveNorettings.isEnableRestaurant && solveNorettings.ModeType.Equals("Restaurant"))
            {
                return templatePauseSale.restaurant_title.value;
            }
            return templatePauseSale.order_receipt_title.value;
        }
    }
}
