/*
 * Turns a PrintReceipt and the shop view-model into a ReceiptSnapshot holding everything a receipt
 * needs to render. Build runs first and synchronously. It copies settings and flags, recomputes
 * prices on a serialised copy of the orders, picks the payment segments, and derives totals and
 * VAT for receipt-type prints. The async helpers GenerateImagesAsync, GeneratePromptPayQRCodeAsync
 * and LoadInstallmentAsync then read fields that Build set, such as TransactionReceipt,
 * SegmentDetailTypeList and InstallmentsHistory, and fill image or installment fields on the same
 * snapshot. Every image comes from GenerateBarcodeImageAsync, which encodes off the UI thread and
 * builds a frozen BitmapImage on the dispatcher.
 */
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.ViewModels;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace solbeto.Helper
{
    /// <summary>
    /// Assembles a frozen <see cref="ReceiptSnapshot"/> off the live view-model and
    /// provides the async barcode/installment work for it. Works on a deep copy of
    /// the orders, so it never mutates the caller's data.
    /// </summary>
    public static class ReceiptSnapshotBuilder
    {
        /// <summary>
        /// Build a snapshot from a copied receipt and the shared VM configuration.
        /// </summary>
        public static ReceiptSnapshot Build(PrintReceipt receipt, ShopTabsViewModel vm)
        {
            var tx = receipt.transaction;
            // The version code decides below whether VAT and rounding are taken from the server
            // values or computed locally.
            int calculateVersionCode = tx.version_code;

            var snapshot = new ReceiptSnapshot
            {
                // Shared config
                ShopSetting = vm.ShopSetting,
                Template = vm.Template,
                SolveNorettings = vm.SolveNorettings,

                // Per-print transaction data
                SelectedCashRegister = tx.cash_register,
                TransactionReceipt = tx,
                CalculateVersionCode = calculateVersionCode,

                // Flags
                isUseRegisterVat = tx.register_vat,
                isTaxExclusive = !tx.setting_shop_tax_inclusive,
                isKioskMode = vm.isKioskMode,
                isReceiptCopied = receipt.isReceiptCopied,
                isEnableQueueReceipt = vm.isEnableQueueReceipt,
                isShowPricePerUnitForReceipt = false,

                // Receipt context
                QueueNumber = receipt.queueNumber,
                QueueReceiptPrefix = vm.QueueReceiptPrefix,
                PrintCounter = 0,
                PrintReceiptType = receipt.type,
                TransactionDateTime = "",
                ReceiptDateTime = !string.IsNullOrEmpty(receipt.receiptDateTimeOverride)
                    ? receipt.receiptDateTimeOverride
                    : DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US")),
                FoodDeliveryNumber = null,
                KioskOrderReceivingNote = vm.KioskOrderReceivingNote,
                ETaxCode = "",

                // Pre-generated images (populated by GenerateImagesAsync)
                ETaxQRCodeImage = null,
                TransactionBarCodeImage = null,
                FooterQRCodeImage = vm.FooterQRCodeImage,
                BarcodeHeight = vm.BarcodeHeight,
                QRcodeHeight = vm.QRcodeHeight,
                VatPercentDisplay = vm.VatPercentDisplay,

                // Installment state copied from user action (avoid re-querying historical data)
                InstallmentsHistory = receipt.installmentsHistory,
                InstallmentReceipt = receipt.installmentReceiptOverride,
                ReceiptContentList = vm.ReceiptTemplates?.ToList()
            };

            // For webview receipts the queue number is forced to -1, and TransactionDateTime is
            // filled from timestamp when status is exactly "success", otherwise from return_date,
            // both reformatted as dd/MM/yyyy HH:mm:ss.
            if (receipt.isViaWebview)
            {
                snapshot.QueueNumber = -1;
                var timestamp = tx.timestamp;
                var returnDate = tx.return_date;
                snapshot.TransactionDateTime = tx.status.Equals("success")
                    ? DateTime.Parse(timestamp).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"))
                    : DateTime.Parse(returnDate).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));
            }

            var buyerObj = tx.buyer_detail;
            // Deep-copy so the recomputation below never touches the live transaction's orders.
            var orderList = Utility.Instance.DeserializeObjectList<Order>(
                Utility.Instance.SerializeObject(tx.order_list));
            bool ceilingStatus = tx.ceiling_status;
            bool isTaxInclusive = tx.setting_shop_tax_inclusive;
            int roundType = tx.order_price_rounding_rule;
            double roundPrice = tx.order_price_rounding_rule_value;

            // Prices are recomputed on the copy using the transaction's own rounding, ceiling,
            // tax-inclusive and discount-rounding settings, so the receipt reflects how the
            // transaction was priced.
            ShopHelper.Instance.HandleUpdateOrderListForReceipt(orderList, buyerObj, roundType, roundPrice, ceilingStatus, isTaxInclusive, tx.order_discount_rounding_rule, tx.order_discount_rounding_rule_value);

            // Orders shown on the receipt (excludes zero-price items when the setting is on).
            snapshot.OrderListReceipt = vm.SolveNorettings.hideZeroPriceOrderInReceipt
                ? new List<Order>(orderList.Where(order => order.price > 0).ToList())
                : new List<Order>(orderList);

            // Without a segment list, a one-item list wrapping segment_detail_type is used; that
            // item may be null, which is why later searches skip null entries.
            if (tx.segment_detail_type_list != null && tx.segment_detail_type_list.Count > 0)
            {
                snapshot.SegmentDetailTypeList = new List<SegmentDetail>(tx.segment_detail_type_list);
            }
            else
            {
                var segmentDetailTypeList = new List<SegmentDetail>() { tx.segment_detail_type };
                snapshot.SegmentDetailTypeList = new List<SegmentDetail>(segmentDetailTypeList);
            }

            // Takes the first non-null segment with pay_type 12; a blank reference_number leaves
            // FoodDeliveryNumber null.
            var foodDeliverySegment = snapshot.SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == 12);
            if (foodDeliverySegment != null)
            {
                snapshot.FoodDeliveryNumber = !string.IsNullOrWhiteSpace(foodDeliverySegment.reference_number)
                    ? foodDeliverySegment.reference_number
                    : null;
            }

            // Highest stock among the copied orders, 0 when there are none, so Max never runs on
            // an empty list.
            snapshot.StockOrderMax = orderList.Count > 0
                ? orderList.Max(order => order.stock)
                : 0;

            // The first enabled printer with receipt, cash-drawer or default flags decides
            // price-per-unit display. It is applied only when some order's stock is not 1, so
            // orders with stocks 1, 1, 3 take the printer's setting, while all-1 stocks keep
            // false.
            var defaultPrinter = vm.PrinterList?.Where(printer => printer.isEnablePrinter && (printer.isEnableReceipt || printer.isEnableCashDrawer || printer.isDefault)).FirstOrDefault();
            if (defaultPrinter != null)
            {
                foreach (var item in orderList)
                {
                    if (item.stock != 1)
                    {
                        snapshot.isShowPricePerUnitForReceipt = defaultPrinter.isEnablePricePerUnit;
                        break;
                    }
                }
            }

            // Sub-totals, grand total and VAT depend only on tx fields and the copied orders.
            if (receipt.type == PrintReceiptType.Receipt || receipt.type == PrintReceiptType.ReceiptSellOnCredit || receipt.type == PrintReceiptType.ReceiptDelivery)
            {
                snapshot.SubTotalExcludeVatValue = tx.sub_total_exclude_vat;
                snapshot.GrandTotalBeforeTax = tx.sub_total;

                if (tx.vat_layout == 2)
                {
                    // Layout 2 shows sub_total_exclude_vat and sub_total combined through the
                    // Addition extension; other layouts show grand_total as is.
                    snapshot.SubTotalAll = (tx.sub_total_exclude_vat.Addition(tx.sub_total)).ToDouble();
                }
                else
                {
                    snapshot.SubTotalAll = tx.grand_total;
                }

                // From version 2 the server's VAT is used, and the excluding-VAT rounding amount
                // is preferred unless it is 0, in which case rounding_amount is used.
                if (calculateVersionCode >= 2)
                {
                    snapshot.TaxVat = tx.total_vat; // server vat
                    snapshot.RoundingAmountReceipt = tx.rounding_amount_exclude_vat != 0
                        ? tx.rounding_amount_exclude_vat
                        : tx.rounding_amount; // Exclude Vat
                }
                else
                {
                    var decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                    // Older versions compute VAT locally from the three totals, rounded to the
                    // shop currency's decimal places.
                    snapshot.TaxVat = ShopHelper.Instance.GetVatForReceipt(tx.sub_total_exclude_vat, tx.sub_total, tx.grand_total, decimalPlaces);
                    snapshot.RoundingAmountReceipt = tx.rounding_amount;
                }
            }

            return snapshot;
        }

        public static async Task GenerateImagesAsync(ReceiptSnapshot snapshot, Shop shopSetting)
        {
            // A CODE_128 barcode of the transaction code, 200x50, is made only when the shop
            // enables barcodes and the code is not blank.
            if (shopSetting.barcode_status && !string.IsNullOrWhiteSpace(snapshot.TransactionReceipt.code))
            {
                snapshot.TransactionBarCodeImage = await GenerateBarcodeImageAsync(
                    snapshot.TransactionReceipt.code, BarcodeFormat.CODE_128, 200, 50);
            }

            if (snapshot.TransactionReceipt.reference_tax_invoice_abbreviate != null &&
                !string.IsNullOrWhiteSpace(snapshot.TransactionReceipt.reference_tax_invoice_abbreviate.etax_code))
            {
                // The e-tax code is upper-cased before it is both stored for display and embedded,
                // with the shop's dbname, in the share URL that the 200x200 QR encodes.
                snapshot.ETaxCode = snapshot.TransactionReceipt.reference_tax_invoice_abbreviate.etax_code.ToUpper();
                var content = "https://go.receipt-share.example/share/e-tax/" + snapshot.ETaxCode + "?shopId=" + shopSetting.dbname;
                snapshot.ETaxQRCodeImage = await GenerateBarcodeImageAsync(
                    content, BarcodeFormat.QR_CODE, 200, 200);
            }
        }

        public static bool IsPromptPayQRCodeInReceiptEnabled()
        {
            var settings = Utility.Instance.SolveNorettings;
            // Reports false when no settings are loaded.
            return settings != null && settings.ExtraSettingsObj.isShowPromptPayQRCodeInReceipt;
        }

        public static void SetPromptPayQRCodeInReceiptEnabled(bool isEnabled)
        {
            var settings = Utility.Instance.SolveNorettings;
            // With no settings loaded the call does nothing, and nothing is saved.
            if (settings == null) return;

            var extraSettings = settings.ExtraSettingsObj;
            // Returns early when the value is unchanged, so no database write happens.
            if (extraSettings.isShowPromptPayQRCodeInReceipt == isEnabled) return;

            extraSettings.isShowPromptPayQRCodeInReceipt = isEnabled;
            // The modified object is assigned back through the ExtraSettingsObj property rather
            // than only mutated in place.
            settings.ExtraSettingsObj = extraSettings;

            // The save is not awaited: this method returns before the write completes, and a
            // failure is only logged by the OnlyOnFaulted continuation.
            SQLiteHelper.Instance.Update(settings)
                .ContinueWith(t => Serilog.Log.Error(t.Exception, "ReceiptSnapshotBuilder: Failed to save isShowPromptPayQRCodeInReceipt"),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        public static async Task GeneratePromptPayQRCodeAsync(ReceiptSnapshot snapshot, List<BankAccount> bankAccounts)
        {
            try
            {
                // Only Receipt and ReceiptSellOnCredit prints with the setting on get a PromptPay
                // QR.
                if (!IsPromptPayQRCodeInReceiptEnabled()) return;
                if (snapshot.PrintReceiptType != PrintReceiptType.Receipt && snapshot.PrintReceiptType != PrintReceiptType.ReceiptSellOnCredit) return;
                if (snapshot.SegmentDetailTypeList == null) return;

                var transferSegment = snapshot.SegmentDetailTypeList
                    .FirstOrDefault(item => item != null && item.pay_type == 4);
                // Needs a non-null segment with pay_type 4 and a positive price; its price becomes
                // the amount encoded in the QR.
                if (transferSegment == null || transferSegment.price <= 0) return;

                string promptPayNumber;
                string accountNumber;
                Bank bankInfo;

                var bankAccount = FindBankAccount(transferSegment, bankAccounts);
                // A matching shop bank account with a PromptPay number takes precedence; otherwise
                // the segment's own bank_detail is used, and with neither the QR is skipped.
                if (bankAccount != null && !string.IsNullOrWhiteSpace(bankAccount.prompt_pay_number))
                {
                    promptPayNumber = bankAccount.prompt_pay_number;
                    accountNumber = bankAccount.account_number;
                    bankInfo = bankAccount.bank_id;
                }
                else if (transferSegment.bank_detail != null)
                {
                    promptPayNumber = transferSegment.bank_detail.prompt_pay_number;
                    accountNumber = transferSegment.bank_detail.account_number;
                    bankInfo = transferSegment.bank_detail.bank_id;
                }
                else
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(promptPayNumber)) return;

                var bankName = bankInfo != null ? bankInfo.name_th : "";
                // With bank name "X" and account "123" the label is "X (123)"; an empty bank name
                // gives "(123)" after Trim, and a blank account leaves just the bank name.
                snapshot.PromptPayBankName = !string.IsNullOrWhiteSpace(accountNumber)
                    ? $"{bankName} ({accountNumber})".Trim()
                    : bankName;

                // Dashes are stripped from the number, so "12-34" is passed as "1234".
                var payload = Utility.Instance.GetQRCodePromtpayFormat(
                    promptPayNumber.Replace("-", ""),
                    transferSegment.price);

                // A blank payload leaves PromptPayQRCodeImage unset.
                if (string.IsNullOrWhiteSpace(payload)) return;

                snapshot.PromptPayQRCodeImage = await GenerateBarcodeImageAsync(
                    payload, BarcodeFormat.QR_CODE, 300, 300);
            }
            catch (Exception ex)
            {
                // Non-critical: leave image null so receipt renders without QR
                snapshot.PromptPayQRCodeImage = null;
                // Every exception here is caught, so a failed QR never stops the receipt from
                // being built.
                Serilog.Log.Error(ex, "ReceiptSnapshotBuilder: Failed to generate PromptPay QR code for receipt");
            }
        }

        private static BankAccount FindBankAccount(SegmentDetail segment, List<BankAccount> bankAccounts)
        {
            if (bankAccounts == null) return null;

            // bank_id is preferred; the nested bank_detail._id is the fallback. A null list or a
            // blank id means no match.
            var bankAccountId = !string.IsNullOrWhiteSpace(segment.bank_id)
                ? segment.bank_id
                : segment.bank_detail?._id;

            if (string.IsNullOrWhiteSpace(bankAccountId)) return null;

            // Matches by exact _id and skips null entries, returning the first hit.
            return bankAccounts.FirstOrDefault(item => item != null && item._id == bankAccountId);
        }

        public static async Task LoadInstallmentAsync(ReceiptSnapshot snapshot, IShopsRepository repository)
        {
            // Nothing is loaded without installment history, or when Build already copied an
            // installment record from the user action.
            if (snapshot.InstallmentsHistory == null) return;
            if (snapshot.InstallmentReceipt != null) return; // Copied from user action

            try
            {
                // Fetched by transaction _id; any failure, including a missing response, is caught
                // below and leaves InstallmentReceipt null.
                var response = await repository.LoadInstallmentsByTransactionIdAsync(snapshot.TransactionReceipt._id);

                if (response.data.Count > 0)
                {
                    // Match by installment number; fall back to the last record.
                    var receiptInstallment = snapshot.InstallmentsHistory.LastOrDefault();
                    // Example: if the last history entry has installment_number 3 and the response
                    // holds numbers 1 and 2, no match is found and the last record, number 2, is
                    // used.
                    snapshot.InstallmentReceipt =
                        response.data.FirstOrDefault(item => receiptInstallment != null && item.installment_number == receiptInstallment.installment_number)
                        ?? response.data[response.data.Count - 1];
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "ReceiptSnapshotBuilder: Failed to load installment data");
            }
        }

        private static async Task<BitmapImage> GenerateBarcodeImageAsync(
            string content, BarcodeFormat format, int width, int height)
        {
            BitmapImage result = null;
            // Encoding and JPEG saving run on a thread-pool thread; result is assigned inside the
            // dispatcher call, which blocks this worker until it finishes.
            await Task.Run(() =>
            {
                using (var ms = new MemoryStream())
                {
                    // PureBarcode with zero margin renders only the symbol, with no human-readable
                    // text and no quiet zone, at the requested width and height.
                    var writer = new BarcodeWriter
                    {
                        Format = format,
                        Options = new EncodingOptions
                        {
                            Height = height,
                            Width = width,
                            Margin = 0,
                            PureBarcode = true
                        }
                    };
                    using (var bitmap = writer.Write(content))
                    {
                        bitmap.Save(ms, ImageFormat.Jpeg);
                        // Rewinds the stream so the BitmapImage reads the JPEG from the start.
                        ms.Position = 0;
                    }

                    // BitmapImage must be created on the UI thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        // OnLoad reads the whole stream during EndInit, so the image stays valid
                        // after the using block disposes the MemoryStream.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.UriSource = null;
                        bitmapImage.StreamSource = ms;
                        bitmapImage.EndInit();
                        // Freezing makes the image read-only and usable from threads other than
                        // the UI thread that created it.
                        bitmapImage.Freeze();
                        result = bitmapImage;
                    });
                }
            });
            return result;
        }
    }
}
