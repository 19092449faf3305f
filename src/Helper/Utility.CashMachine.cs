/*
 * Partial helper for the point-of-sale client. Its members build plain-text sale summaries split
 * into chunks, readable durations, the web-view start URL, QR bitmaps and PromptPay payloads. It
 * also compares two objects field by field and backs up and restores display settings. The
 * remaining methods talk to a cash machine over HTTP using a CashMachineConfiguration. Most
 * members read the shared SolveNorettings settings object. OnBackupShopSettings and
 * RestoreSettings also share Settings.Default.BackupSettings: a backup is written only while that
 * slot is blank, and a successful restore blanks it again.
 */
using Microsoft.ML.OnnxRuntime;
using Newtonsoft.Json;
using Nanoid = NanoidDotNet;
using Prism.Regions;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using PropertyChanged;
using Serilog;
using System;
using System.Collections.Generic;
using solbeto.Properties;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.Printing;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Builds the text of a sale notification and returns it cut into pieces of at most 900
        /// characters. Item lines come first, then optional discount, service-charge, bill-total,
        /// merchant-fee and rounding lines, then a separator. After that, isTransaction picks one
        /// of two layouts. The transaction layout ends with total paid, payment type, staff,
        /// customer and document number. The other layout ends with net total and the customer's
        /// point text. Every label except the Thai headings and the "TotalPrice"/"TotalPaid" keys
        /// comes from the template.
        /// </summary>
        public string[] GetTextOrders(
            Staff staff,
            Member member,
            List<Product> orderList,
            double totalPaid,
            double vat,
            double discountAll,
            double serviceChargePercent,
            double serviceChargeValue,
            MerchantFeeData merchantFeeData,
            double merchantFee,
            double roundingAmountDisplay,
            double roundingAmount,
            string newPointText,
            string billNote,
            TemplateReceiptAbbreviate template,
            SegmentDetail segmentDetailType,
            Shop shopSetting,
            bool isTaxExclusive,
            bool isTransaction,
            bool isCreditDelivery,
            bool isMultiplePay,
            string code
        )
        {
            try
            {
                // sendLineText is the final message; orderDetial gathers the item and summary
                // lines that go into it.
                string sendLineText = "";
                string orderDetial = "";
                int index = 1;
                // The amount shown as paid includes the rounding adjustment; for example,
                // totalPaid 99.75 with roundingAmount 0.25 gives 100.
                double realTotalPaid = totalPaid.Addition(roundingAmount).ToDouble();

                // One numbered line per product, in list order, starting at 1. Serial numbers,
                // topping and note each go on their own indented line, and only when they are not
                // blank.
                orderList.ForEach(order =>
                {
                    string serialText = GetSerialNumberName(order.serial_numbers);
                    serialText = !string.IsNullOrWhiteSpace(serialText) ? $"\n   S/N: {serialText}" : "";
                    string skuText = GetSKUName(order.sku_list);

                    string toppingTextDesc = !string.IsNullOrWhiteSpace(order.topping_display) ? $"\n   {template.product_topping.value}: {order.topping_display}" : "";
                    string noteTextDesc = !string.IsNullOrWhiteSpace(order.note_display) ? $"\n   {template.product_note.value}: {order.note_display}" : "";

                    orderDetial += $"{index++}. {order.name}{skuText} x{order.stock} {order.unit.name} {"TotalPrice".Translate()} {DisplayCurrencyType(order.total_paid, solbeto.Model.Enum.DisplayCurrencyType.symbol)}{serialText}{toppingTextDesc}{noteTextDesc}\n";
                });

                if (discountAll > 0)
                {
                    orderDetial += "\n" + template.discount_total.value + " " + DisplayCurrencyType(discountAll, solbeto.Model.Enum.DisplayCurrencyType.symbol);
                }

                if (serviceChargeValue > 0)
                {
                    // The percent is stored as a fraction, so 0.1 prints as "10%", followed by the
                    // service charge amount.
                    orderDetial += $"\n{template.service_charge.value} {serviceChargePercent * 100}% {DisplayCurrencyType(serviceChargeValue, solbeto.Model.Enum.DisplayCurrencyType.symbol)}";
                }

                // The bill-total line appears only when a service charge or a rounding value is
                // present. It lets the reader see the pre-charge sum next to the adjusted total.
                if (serviceChargeValue > 0 || roundingAmountDisplay != 0 || roundingAmount != 0)
                {
                    // The bill total is the sum of total_price_include_discount across all
                    // products, starting from 0. It does not use totalPaid, so the service charge
                    // and rounding are left out.
                    var totalPay = orderList.Aggregate(0.0, (sum, item) => (sum.Addition(item.total_price_include_discount)).ToDouble());
                    orderDetial += "\n" + template.bill_total.value + " " + DisplayCurrencyType(totalPay, solbeto.Model.Enum.DisplayCurrencyType.symbol);
                }

                // The merchant fee line needs fee data with a positive value. The printed amount
                // is merchantFee, not merchantFeeData.value.
                if (merchantFeeData != null && merchantFeeData.value > 0)
                {
                    orderDetial += "\n" + merchantFeeData.name + " " + DisplayCurrencyType(merchantFee, solbeto.Model.Enum.DisplayCurrencyType.symbol);
                }

                // The displayed rounding figure is roundingAmountDisplay, even when only
                // roundingAmount is non-zero.
                if (roundingAmountDisplay != 0 || roundingAmount != 0)
                {
                    orderDetial += "\n" + template.bill_rounding.value + " " + DisplayCurrencyType(roundingAmountDisplay, solbeto.Model.Enum.DisplayCurrencyType.symbol);
                }

                // The VAT line is shown only for tax-exclusive sales when the shop's vat_layout is
                // 2. It is placed after the separator in both layouts.
                bool isVAT = isTaxExclusive == true && shopSetting.vat_layout == 2;

                // Transaction layout: a fixed Thai heading, totals, payment type, staff and
                // optional customer name, then the document label with the code.
                if (isTransaction)
                {
                    string docText = "ใบเสร็จ: #" + code;
                    // When isCreditDelivery is set, the document label switches from the receipt
                    // wording to the invoice wording; the code is unchanged.
                    if (isCreditDelivery)
                    {
                        docText = $"ใบแจ้งหนี้: #{code}";
                    }
                    string paymentName = GetPaymentTypeName(segmentDetailType, shopSetting, isMultiplePay);

                    string staffName = ShopHelper.Instance.GetFullNameStaffOnReceipt(staff);
                    // Only the member's full name is shown here; newPointText is used in the
                    // non-transaction layout alone.
                    string memberScore = member != null ? "\n" + template.customer.value + ": " + ShopHelper.Instance.GetFullNameMember(member) : "";

                    orderDetial += "\n-------------------------------";
                    if (isVAT)
                    {
                        orderDetial += $"\nVAT {shopSetting.vat_rate}% {DisplayCurrencyType(vat, solbeto.Model.Enum.DisplayCurrencyType.symbol)}";
                    }
                    sendLineText = "มีรายการขาย: \n" + orderDetial + "\n" + "TotalPaid".Translate() + ": " + DisplayCurrencyType(realTotalPaid, solbeto.Model.Enum.DisplayCurrencyType.symbol) + "\n" + template.payment_type.value + ": " + paymentName + "\n" + template.staff.value + ": " + staffName + memberScore + "\n" + docText + "\n";

                    // The bill note follows the document line and ends with a newline.
                    if (!string.IsNullOrWhiteSpace(billNote))
                    {
                        sendLineText += template.bill_note.value + ": " + billNote + "\n";
                    }
                }
                else
                {
                    // Non-transaction layout: net total after the separator, then the customer
                    // block with the point text when a member is given.
                    orderDetial += "\n-------------------------------";
                    if (isVAT)
                    {
                        orderDetial += $"\nVAT {shopSetting.vat_rate}% {DisplayCurrencyType(vat, solbeto.Model.Enum.DisplayCurrencyType.symbol)}";
                    }
                    orderDetial += "\n" + template.net_total.value + " " + DisplayCurrencyType(realTotalPaid, solbeto.Model.Enum.DisplayCurrencyType.symbol);
                    if (member != null)
                    {
                        orderDetial += "\n-------------------------------";
                        orderDetial += "\n" + template.customer.value + " " + ShopHelper.Instance.GetFullNameMember(member) + "\n" + newPointText;
                    }

                    sendLineText += orderDetial;
                    // Here the note gets a leading newline because orderDetial does not end with
                    // one.
                    if (!string.IsNullOrWhiteSpace(billNote))
                    {
                        sendLineText += "\n" + template.bill_note.value + ": " + billNote + "\n";
                    }
                }
                // Splits the text by character index into groups of 900. For example, a
                // 2,000-character message becomes three strings of 900, 900 and 200 characters. A
                // chunk boundary can fall inside a word or a line.
                var bodyMessageText = sendLineText.Select((s, i) => new { Value = s, Index = i }).GroupBy(x => x.Index / 900).Select(grp => new string(grp.Select(x => x.Value).ToArray())).ToArray();
                return bodyMessageText;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Formats the span from startDate to endDate as day, hour and minute parts, each followed
        /// by a Thai unit suffix and a trailing space. Seconds are never shown.
        /// </summary>
        public string GetDurationBetweenDateTime(DateTime startDate, DateTime endDate)
        {
            TimeSpan diff = endDate - startDate;
            int days = diff.Days;
            int hours = diff.Hours;
            int minutes = diff.Minutes;
            int seconds = diff.Seconds;
            // Any span under one minute returns the fixed one-minute text. For example, 45 seconds
            // gives that text instead of an empty string.
            if (days == 0 && hours == 0 && minutes == 0)
            {
                return "1 นาที";
            }
            // Zero parts are dropped. 1 day 2 hours 0 minutes gives only the day and hour parts. A
            // negative span has no positive parts and is not all zero, so it returns "".
            string daysText = days > 0 ? $"{days} วัน " : "";
            string hoursText = hours > 0 ? $"{hours} ชม. " : "";
            string minutesText = minutes > 0 ? $"{minutes} น. " : "";
            return daysText + hoursText + minutesText;
        }
        
        /// <summary>
        /// Builds the start URL for the embedded web view. GetBaseUrlWebview's format string
        /// receives token, device type, database name, the clear flag, path and branch as arguments
        /// 0 to 5. The remaining query parameters are appended after it.
        /// </summary>
        public async Task<string> GetBaseAddressWebview(string path)
        {
            bool isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
            bool isEnableDigitalScale = SolveNorettings.isEnableDigitalScale && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale);
            bool isEnableDigitalScaleTruck = SolveNorettings.isEnableTruckMode;
            string settingCCTVEnable = "";
            // The CCTV flag reads only the first stored entry. If the list is empty or the lookup
            // fails, the parameter is left out entirely rather than sent as false.
            try
            {
                var cctvResult = await SQLiteHelper.Instance.GetCCTVList();
                if (cctvResult.Count > 0)
                {
                    string enable = cctvResult[0].isEnable ? "true" : "false";
                    settingCCTVEnable = "&settingCCTVEnable=" + enable;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            var getbaseUrl = GetBaseUrlWebview();
            var token = SolveNorettings.Token;
            var tokenExpiredAt = SolveNorettings.TokenExpiredAt;
            var deviceType = "windows";
            var DBname = SolveNorettings.DBName;
            var clearText = "&clear=true";
            var cashRegisterText = "";

            // SelectedCashRegister holds JSON for a CashRegister; when it deserializes to null, no
            // cash_register parameter is added.
            var cashRegister = DeserializeObject<CashRegister>(SolveNorettings.SelectedCashRegister);
            if (cashRegister != null)
            {
                cashRegisterText = "&cash_register=" + cashRegister._id;
            }

            var branch = "";
            // Both the digital-scale setting and truck mode add the same
            // settingDigitalScaleEnable=true parameter.
            var digitalScaleEnable = isEnableDigitalScale ? "&settingDigitalScaleEnable=true" : "";
            var digitalScaleEnableTruck = isEnableDigitalScaleTruck ? "&settingDigitalScaleEnable=true" : "";

            var overrideBackendUrl = "";
            // Private-connect mode passes the backend address with its final character removed.
            // That address must be non-empty, or Substring throws.
            if (isEnablePrivateConnect)
            {
                var baseUrl = GetBaseURL();
                overrideBackendUrl = "&backendURL=" + baseUrl.Substring(0, baseUrl.Length - 1);
            }
            return $"{string.Format(getbaseUrl, token, deviceType, DBname, clearText, path, branch)}&token_expired_at={tokenExpiredAt}{cashRegisterText}&version={Version}{overrideBackendUrl}{digitalScaleEnable}{digitalScaleEnableTruck}{settingCCTVEnable}";
        }
        /// <summary>
        /// Renders code as a 400 x 400 QR image with the highest error-correction level. With
        /// withLogo set, a logo is drawn over the centre. Returns a frozen-in-memory BitmapImage,
        /// or null on any failure.
        /// </summary>
        public BitmapImage GenerateQRcodeURL(string code, bool withLogo = false)
        {
            try
            {
                string logoPath = "pack://application:,,,/OBLAREX;component/Images/logo.png";

                using (MemoryStream fileSaveStream = new MemoryStream())
                {
                    var encodeOptions = new EncodingOptions
                    {
                        Height = 400,
                        Width = 400,
                        Margin = 0,
                        PureBarcode = false
                    };

                    // Level H lets the code still decode with part of it hidden, which is what
                    // makes room for the centred logo.
                    encodeOptions.Hints.Add(EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.H);

                    var barcodeWriter = new BarcodeWriter
                    {
                        Format = BarcodeFormat.QR_CODE,
                        Options = encodeOptions
                    };


                    using (Bitmap qrCodeBitmap = barcodeWriter.Write(code))
                    {
                        // Load the Cafe logo
                        if (withLogo)
                        {
                            using (Stream resourceStream = Application.GetResourceStream(new Uri(logoPath))?.Stream)
                            {
                                using (Bitmap cafeLogo = new Bitmap(resourceStream))
                                {
                                    // Calculate the position to center the cafe logo in the QR code
                                    int cafeLogoWidth = qrCodeBitmap.Width / 5;
                                    // The logo is a fifth of the QR width, and a white square 6
                                    // pixels wider on every side sits behind it. At 400 pixels:
                                    // logo 80, square 92, square at 154,154, logo at 160,160.
                                    int box = 6;
                                    int paddingWithMargin = cafeLogoWidth + (box * 2);

                                    // Draw the Cafe logo onto the QR code bitmap

                                    using (Graphics graphics = Graphics.FromImage(qrCodeBitmap))
                                    {
                                        graphics.CompositingQuality = CompositingQuality.HighQuality;
                                        graphics.SmoothingMode = SmoothingMode.AntiAlias;

                                        Rectangle boxPaddingRatio = new Rectangle((qrCodeBitmap.Width - paddingWithMargin) / 2, (qrCodeBitmap.Height - paddingWithMargin) / 2, paddingWithMargin, paddingWithMargin);

                                        graphics.FillRectangle(System.Drawing.Brushes.White, boxPaddingRatio);

                                        Rectangle cafeLogoBitmap = new Rectangle((qrCodeBitmap.Width - cafeLogoWidth) / 2, (qrCodeBitmap.Height - cafeLogoWidth) / 2, cafeLogoWidth, cafeLogoWidth);

                                        graphics.DrawImage(cafeLogo, cafeLogoBitmap);
                                    }
                                }
                            }
                        }
                        // Save the final bitmap
                        qrCodeBitmap.Save(fileSaveStream, ImageFormat.Jpeg);
                        // The JPEG is written to the memory stream. Position must go back to 0, or
                        // BitmapImage would read from the end and find nothing.
                        fileSaveStream.Position = 0; //reset postion for stream access
                    }

                    BitmapImage imageResult = new BitmapImage();
                    imageResult.BeginInit();
                    imageResult.CreateOptions = BitmapCreateOptions.PreservePixelFormat; // DPI fixs
                    // OnLoad decodes the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the MemoryStream.
                    imageResult.CacheOption = BitmapCacheOption.OnLoad;
                    imageResult.UriSource = null;
                    imageResult.StreamSource = fileSaveStream;
                    imageResult.EndInit();
                    return imageResult;
                }

            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// compareObjectsProperties
        /// </summary>
        public bool HasDifferencesUsingReflection(object oldObj, object newObj)
        {
            // Returns true when the objects differ in any compared property. It also returns true
            // when either one is null, and false when an exception occurs. Properties are taken
            // from oldObj's type and read from newObj too, so a newObj of another type throws and
            // yields false.
            try
            {
                if (oldObj == null || newObj == null)
                {
                    return true;
                }
                PropertyInfo[] properties = oldObj.GetType().GetProperties();
                foreach (PropertyInfo property in properties)
                {
                    // Skips the DynamicApi and IsValid properties, properties typed Realm or
                    // ObjectSchema, and any name listed in ignoreComparisonKeys.
                    if (property.Name.Equals("DynamicApi") || property.Name.Equals("IsValid") || property.PropertyType.Name.Equals("Realm")
                        || property.PropertyType.Name.Equals("ObjectSchema") || ignoreComparisonKeys.IndexOf(property.Name) > -1
                    )
                    {
                        continue;
                    }

                    var oldItem = property.GetValue(oldObj);
                    var curItem = property.GetValue(newObj);
                    if (property.Name.Equals("staff") || property.Name.Equals("actual_staff_detail")) // ไม่ใส่ address เพราะตัว address จะ lock ตอน render
                    {
                        oldItem = Instance.SerializeAndChangeType<StaffLite>(oldItem);
                        curItem = Instance.SerializeAndChangeType<StaffLite>(curItem);
                    }
                    else if (!property.PropertyType.Name.Equals("String") && !property.PropertyType.Name.Equals("Int32") && !property.PropertyType.Name.Equals("Double") && !property.PropertyType.Name.Equals("Boolean"))
                    {
                        // Properties that are not string, int, double or bool are serialized. Two
                        // separate instances with the same content then compare equal as strings
                        // instead of differing by reference.
                        oldItem = Instance.SerializeObject(oldItem);
                        curItem = Instance.SerializeObject(curItem);
                    }
                    else if (property.Name.Equals("alert_list") || property.Name.Equals("point_history_list"))
                    {
                        oldItem = oldItem == null ? "[]" : oldItem;
                        curItem = curItem == null ? "[]" : curItem;
                    }
                    else if (property.Name.Equals("product_list"))
                    {
                        oldItem = Instance.SerializeAndChangeTypeList<List<OrderLiteForDiffPauseSale>>(oldItem);
                        curItem = Instance.SerializeAndChangeTypeList<List<OrderLiteForDiffPauseSale>>(curItem);
                    }

                    // Boxed values are never the same reference, so this only spots identical
                    // references and two nulls. Equals below settles the rest; a null old value
                    // with a non-null new one counts as a difference.
                    var oldItemHash = !(oldItem == curItem);
                    var oldItemEqual = oldItem != null ? oldItem.Equals(curItem) : false;

                    if (oldItemHash && !oldItemEqual)
                    {
                        return true;
                    }
                }
                // Reached only when every compared property matched.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Chooses the PromptPay target type from the number's length: 10 digits is a mobile
        /// number, 13 a national ID, and 15 an e-wallet. Any other length returns "". A null number
        /// throws.
        /// </summary>
        public string GetQRCodePromtpayFormat(string promptPayNumber, double value)
        {
            if (promptPayNumber.Length == 10)
            {
                var qrcodeString = Saladpuk.PromptPay.Facades.PPay.StaticQR.MobileNumber(promptPayNumber)
                    .Amount(value)
                    .CreateCreditTransferQrCode();
                return qrcodeString;
            }
            else if (promptPayNumber.Length == 13)
            {
                var qrcodeString = Saladpuk.PromptPay.Facades.PPay.StaticQR.NationalId(promptPayNumber)
                    .Amount(value)
                    .CreateCreditTransferQrCode();
                return qrcodeString;
            }
            else if (promptPayNumber.Length == 15)
            {
                var qrcodeString = Saladpuk.PromptPay.Facades.PPay.StaticQR.EWallet(promptPayNumber)
                    .Amount(value)
                    .CreateCreditTransferQrCode();
                return qrcodeString;
            }
            return "";
        }

        public bool isPortraitDisplay()
        {
            // Equal height and width counts as landscape.
            bool isPortrait = Application.Current.MainWindow.ActualHeight > Application.Current.MainWindow.ActualWidth;
            return isPortrait;
        }

        /// <summary>
        /// Returns the saved shop display template, or "GridViewCleanNoImageTemplate" when none is
        /// set. In kiosk mode "ListViewTemplate" is swapped for "GridViewTemplate"; every other
        /// value passes through unchanged.
        /// </summary>
        public string GetEffectiveShopDisplayTemplate()
        {
            var tpl = SolveNorettings != null ? SolveNorettings.ShopDisplayTemplate : null;
            if (string.IsNullOrWhiteSpace(tpl))
                tpl = "GridViewCleanNoImageTemplate";
            if (!isKioskMode)
                return tpl;
            if (!"ListViewTemplate".Equals(tpl))
                return tpl;
            return "GridViewTemplate";
        }

        /// <summary>
        /// Saves a snapshot of the current display and behaviour settings as JSON in
        /// Settings.Default.BackupSettings so RestoreSettings can put them back. Errors are
        /// swallowed.
        /// </summary>
        public void OnBackupShopSettings()
        {
            try
            {
                // A non-blank slot means a backup is still waiting for restore. Writing again
                // would overwrite the user's earlier values with temporary ones.
                if (!string.IsNullOrWhiteSpace(Settings.Default.BackupSettings))
                {
                    return; // don't save again if user changed before save this setting
                }
                // backup settings
                var backupData = new
                {
                    ShopDisplayTemplate = SolveNorettings.ShopDisplayTemplate,
                    OrderTemplate = SolveNorettings.OrderTemplate,

                    isShowProductImage = SolveNorettings.isShowProductImage,
                    isShowOrderImage = SolveNorettings.isShowOrderImage,
                    isShowProductCode = SolveNorettings.isShowProductCode,
                    isShowProductStock = SolveNorettings.isShowProductStock,

                    isEnableQueueReceipt = SolveNorettings.isEnableQueueReceipt,
                    isEnablePaymentSuccessSound = SolveNorettings.isEnablePaymentSuccessSound,
                    isEnableIDCard = SolveNorettings.isEnableIDCard,
                    isShowPromotionLayout = SolveNorettings.isShowPromotionLayout,
                    isShowManageGroupOrderLayout = SolveNorettings.isShowManageGroupOrderLayout,
                    isShowOnlySelectedCategory = SolveNorettings.isShowOnlySelectedCategory,
                    CategoryLayoutType = SolveNorettings.CategoryLayoutType,

                    isPaymentSuccessSoundDefault = SolveNorettings.isPaymentSuccessSoundDefault,
                    isEnableQueueOrder = SolveNorettings.isEnableQueueOrder,
                    isEnableQueuePauseSale = SolveNorettings.isEnableQueuePauseSale,
                    isOpenMemberViewAutomatic = SolveNorettings.isOpenMemberViewAutomatic,
                    isSaveStaffInBill = SolveNorettings.isSaveStaffInBill,

                    ContentModeProductImage = SolveNorettings.ContentModeProductImage,
                    RoundingRule = SolveNorettings.RoundingRule,
                    OrderPriceRoundingRule = SolveNorettings.OrderPriceRoundingRule,
                    RoundingRuleValue = SolveNorettings.RoundingRuleValue,
                    OrderPriceRoundingRuleValue = SolveNorettings.OrderPriceRoundingRuleValue,

                    FontSizeScale = SolveNorettings.FontSizeScale,
                    FontFamily = SolveNorettings.FontFamily,
                    ColumnProductType = SolveNorettings.ColumnProductType,
                    ShopPanelRatio = SolveNorettings.ShopPanelRatio,
                    ColumnProductWidth = SolveNorettings.ColumnProductWidth,
                    ColumnProductHeight = SolveNorettings.ColumnProductHeight,
                    ProductImageHeight = SolveNorettings.ProductImageHeight,
                    isHideZeroSummarySaleChannel = SolveNorettings.isHideZeroSummarySaleChannel,
                };
                Settings.Default.BackupSettings = Instance.SerializeObject(backupData);
                Settings.Default.Save();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Asks Prism to show viewName in the region named "ContentRegion", which the shell must
        /// have registered.
        /// </summary>
        public void NavigateToView(IRegionManager manager, string viewName, NavigationParameters parameters = null)
        {
            manager.RequestNavigate("ContentRegion", viewName, parameters);
        }

        /// <summary>
        /// Copies the backed-up values into SolveNorettings, saves it to SQLite and then blanks the
        /// backup slot. Being async void, callers cannot await it, and every exception is
        /// swallowed.
        /// </summary>
        public async void RestoreSettings()
        {
            try
            {
                // A blank slot means there is nothing to restore or it was already restored.
                // Returning here keeps a second call from doing anything.
                if (string.IsNullOrWhiteSpace(Settings.Default.BackupSettings))
                {
                    return; // don't restore again if current user cancel print bill and cause double restore
                }
                // Only the fields assigned below are copied back. Other backed-up values, such as
                // ShopDisplayTemplate, FontSizeScale, FontFamily and the column and panel sizes,
                // keep their current values.
                var orderSetting = Instance.DeserializeObject<SolveNorettings>(Settings.Default.BackupSettings);
                SolveNorettings.OrderTemplate = orderSetting.OrderTemplate;
                SolveNorettings.isShowProductImage = orderSetting.isShowProductImage;
                SolveNorettings.isShowOrderImage = orderSetting.isShowOrderImage;
                SolveNorettings.isShowProductCode = orderSetting.isShowProductCode;
                SolveNorettings.isShowProductStock = orderSetting.isShowProductStock;
                SolveNorettings.isEnableQueueReceipt = orderSetting.isEnableQueueReceipt;
                SolveNorettings.isEnablePaymentSuccessSound = orderSetting.isEnablePaymentSuccessSound;
                SolveNorettings.isEnableIDCard = orderSetting.isEnableIDCard;
                SolveNorettings.isShowPromotionLayout = orderSetting.isShowPromotionLayout;
                SolveNorettings.isShowManageGroupOrderLayout = orderSetting.isShowManageGroupOrderLayout;
                SolveNorettings.isShowOnlySelectedCategory = orderSetting.isShowOnlySelectedCategory;
                SolveNorettings.isPaymentSuccessSoundDefault = orderSetting.isPaymentSuccessSoundDefault;
                SolveNorettings.isEnableQueueOrder = orderSetting.isEnableQueueOrder;
                SolveNorettings.isEnableQueuePauseSale = orderSetting.isEnableQueuePauseSale;
                SolveNorettings.isOpenMemberViewAutomatic = orderSetting.isOpenMemberViewAutomatic;
                SolveNorettings.isSaveStaffInBill = orderSetting.isSaveStaffInBill;
                SolveNorettings.ContentModeProductImage = orderSetting.ContentModeProductImage;
                SolveNorettings.RoundingRule = orderSetting.RoundingRule;
                SolveNorettings.OrderPriceRoundingRule = orderSetting.OrderPriceRoundingRule;
                SolveNorettings.RoundingRuleValue = orderSetting.RoundingRuleValue;
                SolveNorettings.OrderPriceRoundingRuleValue = orderSetting.OrderPriceRoundingRuleValue;
                SolveNorettings.ColumnProductType = orderSetting.ColumnProductType;
                SolveNorettings.isHideZeroSummarySaleChannel = orderSetting.isHideZeroSummarySaleChannel;

                // The slot is cleared only after the database update succeeds. If the update
                // throws, the backup stays and a later call can try again.
                await SQLiteHelper.Instance.Update(SolveNorettings);
                Settings.Default.BackupSettings = "";
                Settings.Default.Save();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Supplies the HttpClientHandler for every cash-machine HttpClient in this file.
        /// </summary>
        public HttpClientHandler GetSelfSignClientHandler()
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback =
                delegate (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                {
                    return true;
                }
            };
            return httpClientHandler;
        }

        /// <summary>
        /// Reports whether a cash machine is configured: WebHookJSONConfig must be non-blank and
        /// parse as CashMachineConfiguration. JSON that fails to parse gives false. A literal JSON
        /// null parses without error and gives true.
        /// </summary>
        public bool isEnableCashMachine()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Instance.SolveNorettings.WebHookJSONConfig))
                {
                    Newtonsoft.Json.JsonConvert.DeserializeObject<CashMachineConfiguration>(Instance.SolveNorettings.WebHookJSONConfig);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the machine's balances and returns false as soon as any entry has inStacker
        /// below stackerMin. An empty data list returns true. Any failure also returns false: a
        /// timeout, a header the request collection rejects, or an unreadable body.
        /// </summary>
        public async Task<bool> CashBox_VerifyStackMin_creatus(CashMachineConfiguration config)
        {
            try
            {
                using (var client = new HttpClient(GetSelfSignClientHandler()))
                {
                    // config.timeout is in seconds and must be positive; 0 makes the setter throw,
                    // which ends in the catch.
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    foreach (Header header in config.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }

                    var path = config.get_balances_path;
                    // Host and path are joined as plain strings, so exactly one of them has to
                    // carry the separating slash.
                    var url = config.host + path;
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    using (HttpContent content = response.Content)
                    {
                        // The body is parsed whatever the status code; an error body that doesn't
                        // fit the response type throws and is treated as failure.
                        var res = await content.ReadAsAsync<PaymentWebhookGetBalanceResponse_creatus>();
                        foreach (PaymentWebhookGetBalanceData_creatus item in res.data)
                        {
                            if (item.inStacker < item.stackerMin)
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same request as CashBox_VerifyStackMin_creatus, but each entry's inStacker is checked
        /// against refillPoint instead of stackerMin. False means at least one entry is below its
        /// refill point, or the call failed.
        /// </summary>
        public async Task<bool> CashBox_VerifyRefillPoint_creatus(CashMachineConfiguration config)
        {
            try
            {
                using (var client = new HttpClient(GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    foreach (Header header in config.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }
                    var path = config.get_balances_path;
                    var url = config.host + path;
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    using (HttpContent content = response.Content)
                    {
                        var res = await content.ReadAsAsync<PaymentWebhookGetBalanceResponse_creatus>();
                        foreach (PaymentWebhookGetBalanceData_creatus item in res.data)
                        {
                            if (item.inStacker < item.refillPoint)
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // --------- tigerb ---------
        public async Task<PaymentWebhookCreateResponse_tiger> TestCreateOrder_tiger(CashMachineConfiguration config)
        {
            try
            {
                var headerDict = new Dictionary<string, string>
                    {
                        { "Content-Type", "application/json" },
                    };
                // Each test order gets a fresh 10-character ID drawn from digits, letters,
                // underscore and dash, so repeated tests don't reuse an order number.
                var orderNoGen = Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10);
                // The "o" format gives an ISO 8601 UTC timestamp with a trailing Z.
                var timestamp = DateTime.UtcNow.ToString("o");
                var backOfficeUsername = "oblarex";
                using (var client = new HttpClient(GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    foreach (Header header in config.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }

                    // Fixed test values: 10 to dispense, 10 to refill, no change. The same
                    // back-office name is used for both pickupCode and activeUser.
                    var body = new
                    {
                        deviceModel = "",
                        deviceName = "TestLink",
                        deviceType = 1,
                        orderStatus = "new",
                        orderNo = orderNoGen,
                        pickupCode = backOfficeUsername,
                        activeUser = backOfficeUsername,
                        toDispenseAmount = 10,
                        changeAmount = 0,
                        refillAmount = 10,
                        orderDateTime = timestamp
                    };

                    var path = config.post_order_path;
                    var url = config.host + path;
                    using (HttpResponseMessage response = await client.PostAsJsonAsync(url, body))
                    using (HttpContent content = response.Content)
                    {
                        var contentStr = await content.ReadAsStringAsync();
                        // Parses the reply as the create response; any exception, including a
                        // parse failure, makes the method return null.
                        return await content.ReadAsAsync<PaymentWebhookCreateResponse_tiger>();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // --------- CREATUS ---------
        public async Task<PaymentWebhookGetBalanceResponse_creatus> CashBox_GetBalance_creatus(CashMachineConfiguration config)
        {
            // Returns the balance response exactly as parsed from the configured host and path, or
            // null on any failure. Callers must check for null before reading data.
            try
            {
                using (var client = new HttpClient(GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    foreach (Header header in config.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }

                    var path = config.get_balances_path;
                    var url = config.host + path;
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    using (HttpContent content = response.Content)
                    {
                        return await content.ReadAsAsync<PaymentWebhookGetBalanceResponse_creatus>();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // --------- generic ---------
        public async Task<PaymentWebhookGetBalanceResponse_generic> CashBox_GetBalance_generic(CashMachineConfiguration config)
        {
            // Same request as the _creatus balance call, but the reply is parsed into the generic
            // response type; any failure returns null.
            try
            {
                using (var client = new HttpClient(GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    foreach (Header header in config.header)
                    {
                        client.DefaultRequestHeaders.Add(header.key, header.value);
                    }

                    var path = config.get_balances_path;
                    var url = config.host + path;
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    using (HttpContent content = response.Content)
                    {
                        return await content.ReadAsAsync<PaymentWebhookGetBalanceResponse_generic>();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
