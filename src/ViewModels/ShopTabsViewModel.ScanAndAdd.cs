/*
 * Routes each scanned code or tapped product in the shop tab to the right add path and toggles the
 * bill-wide discount between an amount and a percent. A scan is lowercased for matching, but the
 * original casing is kept for the queue prefix and the serial lookup. It is checked in a fixed
 * order: promotion barcode, "sku-" code, queue-display code, 13-digit scale label, then a normal
 * catalogue search that falls back to a serial lookup. Products found in BaseProductList go
 * through ObjectCopier.Clone before they get fresh order ids and the group and sequence stamps
 * from HandleAddSequenceGroup. Queue codes change the queueDisplayHistory in
 * SolveNorettings.ExtraSettingsObj, then save it, publish events and may speak the number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Sets the bill discount unit from a numeric string: "1" gives DiscountBillType 1 (Baht)
        /// and any other number gives 2 (Percent). The value is reset to zero. When initial is true
        /// the payment view and customer display are not refreshed, but the analytics event is
        /// still sent.
        /// </summary>
        private void OnChangeTypeDiscountAll(string type, bool initial = false)
        {
            string typeName;
            // int.Parse throws on a null or non-numeric string, and this method has no try block.
            // "01" also parses as 1 and selects Baht.
            if (int.Parse(type) == 1)
            {
                DiscountBillType = 1;
                typeName = "Baht";
            }
            else
            {
                DiscountBillType = 2;
                typeName = "Percent";
            }
            // Clearing the value stops an amount typed in one unit from being read in the other,
            // so 10 Baht does not silently become 10 percent.
            DiscountBillValue = decimal.Zero;
            // The initial call can run before the totals are ready, so only a user-driven change
            // refreshes both displays.
            if (!initial)
            {
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
            }
            SendTrackAnlytics("DiscountOnTopType " + typeName, "PaymentView");
        }
        /// <summary>
        /// Flips the discount unit: type 1 becomes 2, and any other value, including 2, becomes 1.
        /// The value is cleared, both totals are refreshed and a notice names the new unit.
        /// Exceptions are logged and shown in a dialog that is not awaited.
        /// </summary>
        private void OnToggleTypeDiscountAll()
        {
            try
            {
                // Any open popup is closed first, so the notice and the refreshed totals are not
                // hidden behind it.
                HidePopup();
                string typeName;
                string notifyContent;
                if (this.DiscountBillType == 1)
                {
                    this.DiscountBillType = 2;
                    typeName = "Percent";
                    notifyContent = "ปรับส่วนลดเป็น % (เปอร์เซ็นต์)";
                }
                else
                {
                    this.DiscountBillType = 1;
                    typeName = "Baht";
                    if (ShopCurrency != null)
                    {
                        // For the THB currency the native name goes into the notice, and for
                        // others the plain name. A null code throws here, and the catch below
                        // handles it.
                        var currencyName = ShopCurrency.code.Equals("THB") ? ShopCurrency.name_native : ShopCurrency.name;
                        notifyContent = "ปรับส่วนลดเป็น " + ShopCurrency.symbol + " (" + currencyName + ")";
                    }
                    else
                    {
                        // Without a ShopCurrency the notice falls back to a fixed baht text.
                        notifyContent = "ปรับส่วนลดเป็น ฿ (บาท)";
                    }
                }
                DiscountBillValue = decimal.Zero;
                this.UpdateTotalPaidToPaymentView();
                this.UpdateTotalPaidCustomerDisplay();
                notifier.ShowInformation(notifyContent);
                SendTrackAnlytics("DiscountOnTopType " + typeName, "PaymentView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Takes a dash-split scan and drops the first element. The first result also drops the
        /// last element, and the second keeps it. Example: "sku-abc-12-red" splits into four parts,
        /// giving ("abc-12", "abc-12-red"). GetRange needs at least two parts, and with exactly two
        /// the first result is empty, so the caller only passes arrays longer than two.
        /// </summary>
        private (string, string) GetScanSKUCode(string[] skuSplitArray)
        {
            string scanCode = String.Join("-", skuSplitArray.ToList().GetRange(1, skuSplitArray.Length - 2).ToArray());
            string originalScanCode = String.Join("-", skuSplitArray.ToList().GetRange(1, skuSplitArray.Length - 1).ToArray());
            return (scanCode, originalScanCode);
        }

        /// <summary>
        /// Same slicing as GetScanSKUCode on a dash-split queue code. For ["q","a","7"] it returns
        /// ("a", "a-7").
        /// </summary>
        private (string, string) GetQueueDisplayCode(string[] queueDisplaySplitArray)
        {
            string scanCode = String.Join("-", queueDisplaySplitArray.ToList().GetRange(1, queueDisplaySplitArray.Length - 2).ToArray());
            string originalScanCode = String.Join("-", queueDisplaySplitArray.ToList().GetRange(1, queueDisplaySplitArray.Length - 1).ToArray());
            return (scanCode, originalScanCode);
        }


        /// <summary>
        /// Entry point for a scanned code. It acts only when the ContentRegion journal is on
        /// ShopTabsView and tab 0 is selected; otherwise the scan is dropped with no message. Each
        /// matching branch returns, so a code that fits none of the special formats ends in
        /// SearchProductNormal.
        /// </summary>
        public async Task OnScanBarcodeAddProductToOrderListAsync(string tmpCode)
        {
            // A null tmpCode throws here, outside the try block, so the exception reaches the
            // caller instead of the error dialog.
            string code = tmpCode.ToLower();
            string codeOriginal = tmpCode; // prevent convert to lowercase
            // While the full product list is still loading, the scan is rejected, not queued. A
            // toast is shown when the PLU numpad is open, because a dialog would cover it;
            // otherwise an alert dialog is shown.
            if (isLoadingAdditionalProduct)
            {
                if (isOpenPLUNumpad)
                {
                    ToastMessage("กำลังโหลดข้อมูลสินค้าทั้งหมด กรุณารอสักครู่...", true, "info");
                }
                else
                {
                    await Utility.Instance.ShowAlertDialogAsync("กำลังโหลดข้อมูลสินค้าทั้งหมด กรุณารอสักครู่...", "", "", SHOP_DIALOG_HOST);
                }
                return;
            }
            var scanType = SolveNorettings.ScanBarcodeType;
            var currntEntryUri = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
            if (currntEntryUri.Equals("ShopTabsView") && this.SelectedTabIndex == 0)
            {
                try
                {
                    // Popups and the product detail view are closed before routing, so whatever
                    // the scan opens or adds is visible.
                    HideFooterMenuPopup();
                    HidePopup();
                    OnCloseViewProductDetail();
                    // Promotion barcodes start with "ppp". The lowercased code is compared
                    // case-sensitively, so a stored barcode with capitals never matches. A "ppp"
                    // code that matches no promotion goes on to the later checks.
                    if (code.ToLower().StartsWith("ppp") && PromotionList.Count > 0)
                    {
                        int promoFoundIndex = this.PromotionList.FindIndex(promotion => promotion.barcode != null && promotion.barcode.Equals(code));
                        if (promoFoundIndex > -1)
                        {
                            OnViewPromotionDetail(this.PromotionList[promoFoundIndex]);
                            return;
                        }
                    }

                    // An "sku-" code needs at least three dash parts. "sku-abc" has only two and
                    // falls through to the queue, scale and normal checks.
                    if (code.ToLower().StartsWith("sku-"))
                    {
                        var skuSplitArray = code.Split('-');

                        if (skuSplitArray.Length > 2)
                        {
                            var (scanCode, originalScanCode) = GetScanSKUCode(skuSplitArray);
                            // The middle part is searched as the product code and the full
                            // remainder as the SKU code. skipDialog makes SearchProductNormal add
                            // that SKU directly instead of opening the SKU picker.
                            SearchProductNormal(scanCode.ToLower(), codeOriginal, skipDialog: true, skuChildCode: originalScanCode.ToLower());
                            return;
                        }
                    }

                    // The queue prefix is compared with the original casing, since the lowercased
                    // code might not match it. A code that is only the prefix, or prefix plus
                    // spaces, falls through.
                    string queuePrefix = GetQueueBarcodePrefix() + "-";
                    if (codeOriginal.StartsWith(queuePrefix))
                    {
                        string queueNumber = codeOriginal.Substring(queuePrefix.Length);
                        if (!string.IsNullOrWhiteSpace(queueNumber))
                        {
                            UpdateQueueToReady(queueNumber);
                            return;
                        }
                    }

                    // An empty code throws on Substring here. The catch below logs it and shows
                    // the error.
                    string isDigitalScanCode = code.Substring(0, 1);
                    // A scale label is exactly 13 characters and starts with "2", and it is only
                    // read as one when the scan type setting is ScaleProduct or ALL. Other
                    // 13-digit codes go to the normal search.
                    if ((scanType == (int)Utility.ScanBarcodeType.ScaleProduct || scanType == (int)Utility.ScanBarcodeType.ALL) && isDigitalScanCode.Equals("2") && code.Length == 13)
                    {
                        // The label after the leading digit holds ProductCodeDigit characters of
                        // product code, then PriceDigit characters of price, whose last
                        // DecimalPriceDigit are decimals. With settings 5, 5, 2 the code
                        // "2123450012345" gives product "12345", integer part "001" and decimals
                        // "23", so 1.23. The two trailing characters are not read.
                        var startCodeDigit = 1;
                        var digitProductCode = SolveNorettings.ProductCodeDigit;
                        var digitPrice = SolveNorettings.PriceDigit;
                        var digitDecimalPrice = SolveNorettings.DecimalPriceDigit;
                        var productCode = code.Substring(startCodeDigit, digitProductCode);
                        var priceProduct = code.Substring(startCodeDigit + digitProductCode, digitPrice - digitDecimalPrice);
                        var decimalPrice = code.Substring(startCodeDigit + digitProductCode + (digitPrice - digitDecimalPrice), digitDecimalPrice);
                        // A non-numeric price section makes Double.Parse throw, and the catch
                        // reports it.
                        var weightPrice = Double.Parse(string.Format("{0}.{1}", priceProduct, decimalPrice));
                        // A product matches on its trimmed, lowercased code, or, for
                        // barcode_input_type 2, on barcode_code with spaces removed and
                        // lowercased. The first match in list order wins.
                        int foundIndex = this.BaseProductList.FindIndex(prod =>
                        {
                            var p1 = prod.code.Trim().ToLower();
                            var found1 = p1.Equals(productCode);
                            var found2 = false;
                            if (prod.barcode_input_type == 2 && !string.IsNullOrWhiteSpace(prod.barcode_code))
                            {
                                var removeNumberMarkBarcodeCode = prod.barcode_code.Replace(" ", "");
                                found2 = removeNumberMarkBarcodeCode.ToLower().Equals(productCode);
                            }

                            return found1 || found2;
                        });
                        if (foundIndex > -1)
                        {
                            // When isScanBarcodeContinue is off, a matched scale label is ignored
                            // without any message.
                            if (!isScanBarcodeContinue)
                            {
                                return;
                            }

                            var foundProduct = this.BaseProductList[foundIndex];
                            if (!VerifyProductStock(foundProduct))
                            {
                                return;
                            }

                            if (foundProduct.not_ready_for_sale)
                            {
                                notifier.ShowWarning("NotReadyForSale".Translate());
                                return;
                            }

                            PlaySoundSuccess();

                            // Each weighed scan gets a fresh GUID as both digital_weight_code and
                            // order_id. Two labels of the same product therefore become separate
                            // lines, each with its own price.
                            var newProduct = ObjectCopier.Clone(foundProduct);
                            HandleAddSequenceGroup(newProduct);
                            newProduct.status_digital_weight = true;
                            newProduct.digital_weight_code = System.Guid.NewGuid().ToString();
                            newProduct.order_id = newProduct.digital_weight_code;
                            // The price read from the label goes to the scale add path, together
                            // with the scan type and the catalogue index.
                            OnAddProductToOrderForDigitalWeight(newProduct, weightPrice, scanType, foundIndex);
                        }
                        else
                        {
                            // A scale-shaped code with no matching product is still searched as an
                            // ordinary barcode using the whole code.
                            SearchProductNormal(code, codeOriginal);
                        }

                    }
                    else
                    {
                        SearchProductNormal(code, codeOriginal);
                    }

                }
                catch (Exception ex)
                {
                    // The scanned code is logged with the error. The message then goes to a toast
                    // when the numpad is open, or to a dialog otherwise.
                    _logError.Error(ex, ex.Message + "\ncode: " + code);
                    if (isOpenPLUNumpad)
                    {
                        ToastMessage(ex.Message, true, "error");
                    }
                    else
                    {
                        await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a queue number forward in the display history. The states are currentPreparing,
        /// upcomingQueues and readyQueues, and ready numbers are kept newest first. The method is
        /// async void and catches its own errors, so the scan handler returns before the optional
        /// speech finishes.
        /// </summary>
        public async void UpdateQueueToReady(string queueDisplayNumber)
        {
            try
            {
                // Warn when the package does not include the extra features
                if (Utility.Instance.ShopPackageInfo != null &&
                    !Utility.Instance.ShopPackageInfo.oblarex_extra_enable &&
                    !Utility.Instance.isDemoAccount())
                {
                    // A package without the extra features only triggers an upgrade warning. The
                    // update still runs.
                    Utility.Instance.AlertUpgradePackageWarning(SHOP_DIALOG_HOST, "Queue Display");
                }

                // Extract prefix from Utility settings
                string prefix = Utility.Instance.SolveNorettings.QueueReceiptPrefix ?? "";
                // A null prefix becomes empty, and the translated "NotShow" text is removed from
                // it. The number is matched against the prefixed form the history stores.
                prefix = prefix.Replace("NotShow".Translate(), "");

                // Format queue number to match stored format
                if (string.IsNullOrEmpty(queueDisplayNumber))
                {
                    return;
                }

                // Add prefix to queue number for comparison
                string formattedQueueNumber = queueDisplayNumber.StartsWith(prefix) ? queueDisplayNumber : prefix + queueDisplayNumber;


                // Validate ExtraSettings and queueDisplayHistory
                if (this.SolveNorettings == null ||
                    this.SolveNorettings.ExtraSettingsObj == null)
                {
                    // Missing settings are reported as "not found" for the formatted number rather
                    // than as an error.
                    ToastMessage(string.Format("QueueNotFoundMessage".Translate(), formattedQueueNumber), true, "warning");
                    return;
                }

                ExtraSettings extraSettings = this.SolveNorettings.ExtraSettingsObj;
                if (extraSettings.queueDisplayHistory == null)
                {
                    // An absent history is created empty so the checks below can run. A number
                    // scanned into an empty history ends in the not-found toast.
                    extraSettings.queueDisplayHistory = new QueueDisplayData();
                }

                QueueDisplayData queueData = extraSettings.queueDisplayHistory;
                bool queueFound = false;

                // Priority 1: Check Current Preparing
                if (queueData.currentPreparing == formattedQueueNumber)
                {
                    // When the number is the one being prepared, it goes to the front of the ready
                    // list with a timestamp, and the first upcoming number takes its place.
                    // Example: preparing "A5" and upcoming ["A6","A7"] become ready ["A5",…],
                    // preparing "A6" and upcoming ["A7"].
                    if (queueData.readyQueues == null)
                    {
                        queueData.readyQueues = new List<string>();
                    }
                    queueData.readyQueues.Insert(0, formattedQueueNumber);
                    Utility.Instance.ReadyQueueTimestamps[formattedQueueNumber] = DateTime.Now;

                    // Move next queue from upcoming to current preparing
                    if (queueData.upcomingQueues != null && queueData.upcomingQueues.Count > 0)
                    {
                        queueData.currentPreparing = queueData.upcomingQueues[0];
                        queueData.upcomingQueues.RemoveAt(0);
                    }
                    else
                    {
                        // With nothing upcoming, the preparing slot is left empty.
                        queueData.currentPreparing = string.Empty;
                    }
                    queueFound = true;
                }
                // Priority 2: Check Upcoming Queues
                else if (queueData.upcomingQueues != null &&
                        queueData.upcomingQueues.Contains(formattedQueueNumber))
                {
                    // An upcoming number is taken out first, then either moved into preparing or
                    // marked ready, depending on queueStatusUpdateMode.
                    queueData.upcomingQueues.Remove(formattedQueueNumber);

                    // Hybrid mode (2-Steps): upcoming → preparing → ready
                    // Normal mode (1-Step): upcoming → ready
                    bool isHybridMode = extraSettings.queueStatusUpdateMode == 2;

                    // In mode 2 the previous preparing number goes back to the head of upcoming
                    // and the scanned one becomes preparing. Example: preparing "A5", upcoming
                    // ["A6","A7"], scanning "A7" gives upcoming ["A5","A6"] and preparing "A7". It
                    // saves, publishes and returns before the sound and the ready toast.
                    if (isHybridMode)
                    {
                        // Move previous preparing to front of upcoming if exists
                        if (!string.IsNullOrEmpty(queueData.currentPreparing))
                        {
                            if (queueData.upcomingQueues == null)
                            {
                                queueData.upcomingQueues = new List<string>();
                            }
                            queueData.upcomingQueues.Insert(0, queueData.currentPreparing);
                        }

                        // Set this queue to current preparing
                        queueData.currentPreparing = formattedQueueNumber;

                        // Save and publish (does NOT play sound)
                        SaveQueueDisplayDataAndPublishMQTT(queueData);
                        // The widget is told to refresh because this branch returns before the
                        // shared save and publish below.
                        _ea.GetEvent<QueueDisplayDataUpdatedEvent>().Publish();

                        ToastMessage(string.Format("QueuePreparingMessage".Translate(), formattedQueueNumber), true, "info");
                        return; // Stop here in hybrid mode
                    }
                    else
                    {
                        // Normal mode: go directly to ready state
                        if (queueData.readyQueues == null)
                        {
                            queueData.readyQueues = new List<string>();
                        }
                        // In any other mode an upcoming number jumps straight to the front of the
                        // ready list with a timestamp.
                        queueData.readyQueues.Insert(0, formattedQueueNumber);
                        Utility.Instance.ReadyQueueTimestamps[formattedQueueNumber] = DateTime.Now;
                        queueFound = true;
                    }
                }
                // Priority 3: Check existing Ready Queues (re-call)
                else if (queueData.readyQueues != null &&
                         queueData.readyQueues.Contains(formattedQueueNumber))
                {
                    // Remove from current position and move to top
                    queueData.readyQueues.Remove(formattedQueueNumber);
                    // Scanning a number that is already ready calls it again: it moves to the top,
                    // its timestamp is refreshed and a speak request is published.
                    queueData.readyQueues.Insert(0, formattedQueueNumber);

                    // Update timestamp
                    Utility.Instance.ReadyQueueTimestamps[formattedQueueNumber] = DateTime.Now;

                    queueFound = true;

                    // This recall path publishes an MQTT speak request and then goes on to the
                    // shared save. It can therefore also play the local sound below when queue
                    // sound is enabled.
                    _ea.GetEvent<MQTTQueueDisplaySpeakRequestEvent>().Publish(formattedQueueNumber);
                }

                // A number found in no list, or found only in upcoming under mode 2, never reaches
                // here as found. It produces a warning toast and changes nothing.
                if (!queueFound)
                {
                    ToastMessage(string.Format("QueueNotFoundMessage".Translate(), formattedQueueNumber), true, "warning");
                    return;
                }

                // Save to SOLVENORettings and publish MQTT
                SaveQueueDisplayDataAndPublishMQTT(queueData);

                // Notify Queue Display Widget to update display
                _ea.GetEvent<QueueDisplayDataUpdatedEvent>().Publish();

                // Play queue sound if enabled (after save and UI update)
                if (extraSettings.isEnableQueueSound)
                {
                    // The number is spoken only after the data is saved and the widget notified,
                    // so the screen already shows it. The using block disposes the helper after
                    // speaking.
                    using (var audioHelper = new QueueAudioHelper())
                    {
                        await audioHelper.SpeakQueueNumberAsync(formattedQueueNumber);
                    }
                }

                // The same success toast is shown for a new ready number and for a recall.
                ToastMessage(string.Format("QueueReadyMessage".Translate(), formattedQueueNumber), true, "success");
            }
            catch (Exception ex)
            {
                // Errors here go to the static Serilog logger rather than _logError, with a
                // generic message and toast.
                Log.Error(ex, "ShopTabsViewModel: Error updating queue to ready");
                ToastMessage("QueueUpdateError".Translate(), true, "error");
            }
        }

        /// <summary>
        /// Finds a product by code through ShopHelper, then checks the continue flag, stock and
        /// sale readiness in that order. It dispatches by type: topping, then attributes (SKU),
        /// then quick sale, then serial number, then scale or plain. An unknown code is tried as a
        /// serial number.
        /// </summary>
        public async void SearchProductNormal(string code, string codeOriginal, bool skipDialog = false, string skuChildCode = "")
        {
            int foundIndex = ShopHelper.Instance.FindIndexBaseProducts(BaseProductList, code);

            if (foundIndex > -1)
            {
                if (!isScanBarcodeContinue)
                {
                    return;
                }

                var foundProduct = BaseProductList[foundIndex];
                if (!VerifyProductStock(foundProduct))
                {
                    return;
                }

                if (foundProduct.not_ready_for_sale)
                {
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }

                PlaySoundSuccess();

                // SelectedProduct is set to the catalogue item itself. Each branch then builds its
                // own clone for the order line.
                SelectedProduct = BaseProductList[foundIndex];
                if (foundProduct.enable_topping)
                {
                    var newProduct = ObjectCopier.Clone(foundProduct);
                    HandleAddSequenceGroup(newProduct);
                    newProduct.topping_code = System.Guid.NewGuid().ToString();
                    newProduct.order_id = newProduct.topping_code;
                    OnAddProductToppingToOrder(newProduct);
                }
                else if (foundProduct.attribute_status)
                {
                    var newProduct = ObjectCopier.Clone(foundProduct);
                    newProduct.order_id = System.Guid.NewGuid().ToString();
                    HandleAddSequenceGroup(newProduct);
                    // In the direct-SKU path, an unknown product id or an unmatched SKU code
                    // returns without adding anything and without a message.
                    if (skipDialog)
                    {
                        if (ProductSKUDict.ContainsKey(newProduct._id))
                        {
                            var productSKUList = ProductSKUDict[newProduct._id];
                            // SKU codes are compared case-insensitively against the full code
                            // remainder from the scan, for example "abc-12-red".
                            var foundIndex2 = productSKUList.FindIndex(item => item.sku.ToLower().Equals(skuChildCode.ToLower()));
                            if (foundIndex2 > -1)
                            {
                                var sku = ObjectCopier.Clone(productSKUList[foundIndex2]);
                                // The search looks for an existing order line whose first SKU has
                                // the same id. A repeat scan is checked against the stock already
                                // in the cart.
                                int foundOrderIndex = OrderProductList.ToList().FindIndex(order =>
                                {
                                    if (order.attribute_status)
                                    {
                                        if (order.sku_list?.Count > 0)
                                        {
                                            return order.sku_list[0]._id.ValueOrDefault().Equals(sku._id.ValueOrDefault());
                                        }
                                    }
                                    return false;
                                });
                                if (foundOrderIndex > -1)
                                {
                                    var orderItem = OrderProductList[foundOrderIndex];
                                    double skuStock = orderItem.sku_list[0].stock_balance;
                                    // The line's stock field holds the quantity, and stock_balance
                                    // holds the SKU's remaining stock. With 3 in the cart and a
                                    // balance of 3, another unit (4 > 3) is refused unless
                                    // show_out_of_stock is set.
                                    if ((orderItem.stock + 1) > skuStock && !ShopSetting.show_out_of_stock)
                                    {
                                        if (isOpenPLUNumpad)
                                        {
                                            ToastMessage("ProductOutOfStock".Translate(), true, "warning");
                                        }
                                        else
                                        {
                                            Utility.Instance.ShowAlertDialogAsync("ProductOutOfStock".Translate(), "", "", "RootDialogHost");
                                        }
                                        return;
                                    }
                                }
                                else
                                {
                                    // For a SKU not yet in the cart, a stock of zero or less is
                                    // refused. This check does not look at show_out_of_stock.
                                    if (sku.stock <= 0)
                                    {
                                        if (isOpenPLUNumpad)
                                        {
                                            ToastMessage("ProductOutOfStock".Translate(), true, "warning");
                                        }
                                        else
                                        {
                                            Utility.Instance.ShowAlertDialogAsync("ProductOutOfStock".Translate(), "", "", "RootDialogHost");
                                        }
                                        return;
                                    }
                                }

                                // The SKU's stock moves into stock_balance, and stock becomes the
                                // line quantity 1. That is why the repeat check above reads
                                // stock_balance.
                                sku.stock_balance = sku.stock;
                                sku.stock = 1;
                                newProduct.stock = 1;
                                // Price, special price, discount cost, discount status and type
                                // are copied from the SKU, so the line is priced by the variant,
                                // not the parent product.
                                newProduct.price = sku.price;
                                newProduct.special_price = sku.price;
                                newProduct.cost_discount_price = sku.cost_discount_price;
                                newProduct.discount_status = sku.discount_status;
                                newProduct.discount_type = sku.discount_type;
                                // Cost is copied only when the SKU cost is greater than -1;
                                // otherwise the product's own cost stays.
                                if (sku.cost > -1)
                                {
                                    newProduct.cost = sku.cost;
                                }
                                // The line carries only the scanned SKU, and the -2 index lets it
                                // be added beside existing lines.
                                newProduct.sku_list.Clear();
                                newProduct.sku_list.Add(sku);
                                AddProductSKUToOrder(newProduct, -2); // allow add duplicate
                            }
                        }
                        return;
                    }
                    // Without skipDialog, the attribute product goes to the normal SKU add path
                    // with its catalogue index.
                    OnAddProductSKUToOrder(newProduct, foundIndex);
                }
                else if (foundProduct.quick_sale_status)
                {
                    var newProduct = ObjectCopier.Clone(foundProduct);
                    newProduct.quick_sale_code = System.Guid.NewGuid().ToString();
                    newProduct.order_id = newProduct.quick_sale_code;

                    // SelectedProduct gets another clone taken after the quick-sale GUID is
                    // stamped, so it carries the same order_id as the added line.
                    SelectedProduct = ObjectCopier.Clone(newProduct);
                    HandleAddSequenceGroup(newProduct);
                    OnAddProductQuickSaleToOrder(newProduct);
                }
                else if (foundProduct.status_serial_number)
                {
                    var newProduct = ObjectCopier.Clone(foundProduct);
                    HandleAddSequenceGroup(newProduct);
                    OnAddProductSerialToOrder(newProduct);
                }
                else
                {
                    // On the scan path, weighing also needs isSupportScanBarcode. "DigitalScale"
                    // mode needs a COM port, "Custom" mode needs none, and neither the product nor
                    // its category may be exempt from weighing.
                    if (SolveNorettings.isEnableDigitalScale && SolveNorettings.isSupportScanBarcode)
                    {
                        if ((SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale)) || SolveNorettings.DigitalScaleModeType.Equals("Custom"))
                        {
                            if (!foundProduct.category.is_exempt_from_weighting && !foundProduct.is_exempt_from_weighting)
                            {
                                var newProduct = ObjectCopier.Clone(foundProduct);
                                HandleAddSequenceGroup(newProduct);
                                OnAddProductDigitalScaleToOrder(newProduct, false);
                                return;
                            }
                        }
                    }

                    // A plain product gets a new order_id. FindIndexOrder then decides between a
                    // new line of quantity 1 and adding 1 to the matching line.
                    var orderProduct = ObjectCopier.Clone(foundProduct);
                    orderProduct.order_id = System.Guid.NewGuid().ToString();
                    HandleAddSequenceGroup(orderProduct);
                    var foundProductIndex = Utility.Instance.FindIndexOrder(orderProduct, OrderProductList);
                    if (foundProductIndex == -1)
                    {
                        OnAddProductToOrder(orderProduct, foundIndex, 1, false);
                    }
                    else
                    {
                        OnAddOrderQty(orderProduct, foundIndex, foundProductIndex, 1);
                    }
                }

            }
            else
            {
                // check serial
                await OnAddProductSerialToOrderByCode(code, codeOriginal);
            }

        }

        /// <summary>
        /// Returns the full catalogue product with the same _id as the lite item, or null when
        /// there is none.
        /// </summary>
        public Product GetBaseProductListForLiteMode(ProductLite product)
        {
            return this.BaseProductList.Find(item => item._id.Equals(product._id));

        }

        /// <summary>
        /// Lite-mode items are resolved to their full product and then take the same path as a tap.
        /// An id missing from BaseProductList is ignored.
        /// </summary>
        public void OnAddProductLiteMode(ProductLite product)
        {
            var foundProductIndex = this.BaseProductList.FindIndex(item => item._id.Equals(product._id));
            if (foundProductIndex > -1)
            {
                OnCheckBeforeAddProductToOrderLine(this.BaseProductList[foundProductIndex]);
            }
        }

        /// <summary>
        /// Blocks products with zero or negative stock unless the shop allows selling out of stock,
        /// and shows a warning. It returns false so callers can stop.
        /// </summary>
        private bool VerifyProductStock(Product product)
        {
            if (product.stock <= 0 && !ShopSetting.allow_sell_out_of_stock)
            {
                notifier.ShowWarning("ProductOutOfStockAlert".Translate());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tap and lite-mode path. Unlike the scan path, it checks serial numbers before quick
        /// sale, and it routes service-charge products to a staff picker. The stock check runs
        /// before the popups close, so a refused product leaves them open.
        /// </summary>
        public void OnCheckBeforeAddProductToOrderLine(Product product, bool isGridTemplate = true)
        {
            if (!VerifyProductStock(product))
            {
                return;
            }

            this.HideFooterMenuPopup();
            this.HidePopup();
            this.OnCloseViewProductDetail();

            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            // In the list template, nothing is added unless SelectedProductForListTemplate is set.
            // The selection is still cleared at the end.
            if (isGridTemplate || (!isGridTemplate && SelectedProductForListTemplate != null))
            {
                var newProduct = ObjectCopier.Clone(product);
                // Here SelectedProduct is the clone, with the group and sequence stamps applied
                // just after.
                this.SelectedProduct = newProduct;
                HandleAddSequenceGroup(newProduct);
                if (product.enable_topping)
                {
                    newProduct.topping_code = System.Guid.NewGuid().ToString();
                    newProduct.order_id = newProduct.topping_code;
                    OnAddProductToppingToOrder(newProduct);
                }
                else if (product.attribute_status)
                {
                    newProduct.order_id = System.Guid.NewGuid().ToString();
                    // Attribute products always go to the SKU add path with -2 here, so no
                    // catalogue index is passed.
                    OnAddProductSKUToOrder(newProduct, -2);
                }
                else if (product.status_serial_number)
                {
                    OnAddProductSerialToOrder(newProduct);
                }
                else if (product.quick_sale_status)
                {
                    newProduct.quick_sale_code = System.Guid.NewGuid().ToString();
                    newProduct.order_id = newProduct.quick_sale_code;
                    OnAddProductQuickSaleToOrder(newProduct);
                }
                else
                {
                    bool addedByDigitalScale = false;
                    // Unlike the scan path, weighing a tapped product does not need
                    // isSupportScanBarcode.
                    if (this.SolveNorettings.isEnableDigitalScale)
                    {
                        if ((SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale)) || SolveNorettings.DigitalScaleModeType.Equals("Custom"))
                        {
                            if (!product.category.is_exempt_from_weighting && !product.is_exempt_from_weighting)
                            {
                                this.OnAddProductDigitalScaleToOrder(newProduct, false);
                                addedByDigitalScale = true;
                            }
                        }
                    }

                    if (!addedByDigitalScale)
                    {
                        // Service-charge products get a GUID as service_charge_code and order_id,
                        // and then go through the staff dialog instead of being added at once.
                        if (product.enable_service_charge)
                        {
                            newProduct.service_charge_code = System.Guid.NewGuid().ToString();
                            newProduct.order_id = newProduct.service_charge_code;
                            this.OnAddProductStaffToOrder(newProduct);
                        }
                        else
                        {
                            newProduct.order_id = System.Guid.NewGuid().ToString();
                            // Every other product gets a fresh order_id and goes through
                            // OnAddProductBase, which merges it into a matching line when there is
                            // one.
                            this.OnAddProductBase(newProduct);
                        }
                    }
                }
            }

            // The list-template selection is cleared after every call in that template, including
            // calls that added nothing.
            if (!isGridTemplate)
            {
                this.SelectedProductForListTemplate = null;
            }
        }

        /// <summary>
        /// When the group layout is on and a group is selected, the product gets the group and its
        /// name. The first product added to a group stores the current Unix millisecond time as
        /// that group's key, and later products reuse it, so lines of one group share a
        /// sequence_group. Every product gets a new sequence_order time.
        /// </summary>
        private void HandleAddSequenceGroup(Product newProduct)
        {
            if (SolveNorettings.isShowManageGroupOrderLayout == true && SelectedProductGroup != null)
            {
                newProduct.group_name = SelectedProductGroup.name;
                newProduct.group = SelectedProductGroup;
                if (
                    SolveNorettings.isShowManageGroupOrderLayout == true
                 && SelectedProductGroup != null)
                {
                    if (!SequenceGroupDict.ContainsKey(SelectedProductGroup._id))
                    {
                        var timeStampNew = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                        SequenceGroupDict.Add(SelectedProductGroup._id, timeStampNew);
                    }
                    newProduct.sequence_group = SequenceGroupDict[SelectedProductGroup._id];
                }
            }
            newProduct.sequence_order = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

        }

        /// <summary>
        /// Refuses products not ready for sale, then either adds a new line with orderStock or adds
        /// orderStock to the matching line. When a matching line exists and the call sets a scale
        /// price, the change is refused with a message, because an existing line's price is not
        /// changed here.
        /// </summary>
        private void OnAddProductBase(Product newProduct, double orderStock = 1, bool isUpdatePriceForDigitalScale = false)
        {
            try
            {
                if (newProduct.not_ready_for_sale)
                {
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }
                // The catalogue index is looked up by _id, so a clone from any path maps back to
                // its source product. It is -1 when the id is unknown.
                int foundIndex = this.BaseProductList.FindIndex(prod => prod._id.Equals(newProduct._id));
                var foundProductIndex = Utility.Instance.FindIndexOrder(newProduct, this.OrderProductList);
                if (foundProductIndex == -1)
                {
                    this.OnAddProductToOrder(newProduct, foundIndex, orderStock, isUpdatePriceForDigitalScale);
                }
                else
                {
                    if (isUpdatePriceForDigitalScale == true)
                    {
                        if (isOpenPLUNumpad)
                        {
                            ToastMessage("DialogConfirmCannotChangePriceInCart".Translate(), true, "warning");
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "DialogConfirmCannotChangePriceInCart".Translate(), "", SHOP_DIALOG_HOST);
                        }
                    }
                    else
                    {
                        this.OnAddOrderQty(newProduct, foundIndex, foundProductIndex, orderStock);
                    }

                }
            }
            catch (Exception ex)
            {
                // The product code and name are logged with the error. The message then goes to a
                // toast or a dialog, depending on whether the numpad is open.
                _logError.Error(ex, ex.Message + "\n" + newProduct.code + ": " + newProduct.name);
                if (isOpenPLUNumpad)
                {
                    ToastMessage(ex.Message, true, "error");
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Starts camera recording and the order timestamp, then opens the staff picker with the
        /// product, package balance, staff list, member (if one is selected) and relation price
        /// dictionaries. The line is added only when the dialog returns OK with a staff member.
        /// </summary>
        private void OnAddProductStaffToOrder(Product newProduct)
        {
            if (newProduct.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            this.StartCameraVideoRecording();
            this.StartTimestamp = Utility.Instance.GetDateTimeCurrent();
            var parameters = new DialogParameters
            {
                { "Product", newProduct },
                { "PackageBalance", PackageBalance },
                { "StaffList", StaffList }
            };
            if (SelectedMember != null)
            {
                parameters.Add("Member", SelectedMember);
            }
            parameters.Add("RelationPriceParentDict", RelationPriceParentDict);
            parameters.Add("RelationPriceDict", RelationPriceDict);

            _dialogService.ShowDialogSafe("StaffInOrderView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        var selectedStaff = r.Parameters.GetValue<Staff>("SelectedStaff");
                        if (selectedStaff != null)
                        {
                            // The pre-charge price and cost are saved first, then the service
                            // charge is added to price, special price and cost. Example: price
                            // 300, cost 100 and a charge of 50 give price 350, special price 350
                            // and cost 150.
                            newProduct.price_before_update = newProduct.price;
                            newProduct.cost_before_update = newProduct.cost;

                            newProduct.price = newProduct.price_before_update + newProduct.service_charge_amount;
                            newProduct.special_price = newProduct.price_before_update + newProduct.service_charge_amount;
                            newProduct.cost = newProduct.cost + newProduct.service_charge_amount;

                            newProduct.is_update_price_order_lines = true;
                            newProduct.status_edited_price = true;
                            newProduct.staff_in_charge = selectedStaff;
                            // The line is added through the scale-or-massage path with quantity 1
                            // and index -2, with the price marked as edited so it is kept.
                            this.AddProductToOrderForDigitalScaleOrMassage(newProduct, 1, -2, true);

                            WriteLogInfomationFile("Add Order Staff => " + selectedStaff.code + " " + selectedStaff.firstname + " " + selectedStaff.lastname + " " + selectedStaff.phonenumber);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, ex.Message + "\n" + newProduct.code + ": " + newProduct.name);
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                    }
                }
                else if (OrderProductList.Count == 0 && CCTVSetting != null && CCTVSetting.isEnable)
                {
                    // Recording that started for this dialog is stopped on cancel only when the
                    // cart is still empty and CCTV is enabled. Otherwise it keeps running for the
                    // existing order.
                    OnCancelRecordCamera();
                }
            });
        }
    }
}
