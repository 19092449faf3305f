/*
 * Restores a paused sale into the current order and handles several shop actions.
 * SetPauseSaleToOrder fills member, staff, note, discount, service charge, VAT and merchant-fee
 * state from the stored sale. It then loads the stored products and calls
 * UpdateSelectedOrderProductList to move their quantities from BaseProductList stock into the
 * selected stock, before totals and displays are recalculated. The other methods open Prism
 * dialogs for selling on credit, the cash drawer, shipping transactions and payment success,
 * reload shop data, wait before printing, and switch to the document menu. Most of them read
 * ShopSetting and route results back through dialog callbacks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using solbeto.Constants;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Model.Enum;
using solbeto.Views;
using Sentry.Protocol;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Xps;
using System.IO.Ports;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Member loading is awaited, so every step after the member block runs only once the
        /// member has been fetched or the failure alert has finished.
        /// </summary>
        private async Task SetPauseSaleToOrder(PauseSale pauseSale)
        {
            // The sale is kept in TmpPauseSale, and every later step reads from that field rather
            // than from the parameter.
            TmpPauseSale = pauseSale;

            var selected_buffet_promotion_id = TmpPauseSale.selected_buffet_promotion_id;
            if (selected_buffet_promotion_id != null)
            {
                // Every promotion whose _id matches is passed to OnSelectBuffet, so duplicate ids
                // would select the buffet more than once.
                PromotionList.ForEach(promotion =>
                {
                    if (promotion._id.Equals(pauseSale.selected_buffet_promotion_id))
                    {
                        OnSelectBuffet(promotion);
                    }
                });
            }

            // The literal text "null" is rejected as well as blank text, because a serialized null
            // member would otherwise reach the deserializer.
            if (!String.IsNullOrWhiteSpace(TmpPauseSale.member) && !TmpPauseSale.member.Equals("null"))
            {
                try
                {
                    // Only the _id of the stored member is used, and the full record is reloaded
                    // from the repository so SelectedMember holds current data.
                    var memberDummy = Utility.Instance.DeserializeObject<Member>(TmpPauseSale.member);
                    if (memberDummy != null)
                    {
                        ShowLoading();
                        var member = await _repository.LoadMemberByIdAsync(memberDummy._id);
                        SelectedMember = member;
                    }
                    // HideLoading also runs when memberDummy is null, which is the case where
                    // ShowLoading was never called.
                    HideLoading();

                }
                catch (Exception ex)
                {
                    // The loading indicator is hidden before the alert is awaited, and
                    // SelectedMember keeps whatever value it had before the restore.
                    HideLoading();
                    _logError.Error(ex, ex.Message);
                    await Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", SHOP_DIALOG_HOST);
                }
            }

            if (!String.IsNullOrWhiteSpace(TmpPauseSale.actual_staff_detail) && !TmpPauseSale.actual_staff_detail.Equals("null"))
            {
                try
                {
                    var staffDummy = Utility.Instance.DeserializeObject<Staff>(TmpPauseSale.actual_staff_detail);
                    // When isFixedSelectedActualStaffUtilExitSale is set, the staff already chosen
                    // in this session is kept and the paused staff is ignored.
                    if (staffDummy != null && !SolveNorettings.isFixedSelectedActualStaffUtilExitSale)
                    {
                        SelectedActualStaff = staffDummy;
                    }
                }
                catch (Exception ex)
                {
                    // A failure to restore the staff is only logged, with no alert, so the restore
                    // carries on silently.
                    _logError.Error(ex, ex.Message);
                }

            }

            // In restaurant mode the note is mapped to NoteRestaurantType: 1 and 2 for the two
            // quick notes, 3 for any other text.
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                // The note can match either of two fixed labels or the current template text; in
                // every case ReceiptComment is replaced by the template's quick_note_one value.
                if (TmpPauseSale.note != null && (TmpPauseSale.note.Equals("At Store") || TmpPauseSale.note.Equals("ทานที่ร้าน") || TmpPauseSale.note.Equals(TemplatePauseSale.quick_note_one.value)))
                {
                    NoteRestaurantType = 1;
                    ReceiptComment = TemplatePauseSale.quick_note_one.value;
                }
                else if (TmpPauseSale.note != null && (TmpPauseSale.note.Equals("Take Home") || TmpPauseSale.note.Equals("สั่งกลับบ้าน") || TmpPauseSale.note.Equals(TemplatePauseSale.quick_note_two.value)))
                {
                    NoteRestaurantType = 2;
                    ReceiptComment = TemplatePauseSale.quick_note_two.value;
                }
                else
                {
                    // Only this branch sets isShowComment, so types 1 and 2 leave it as it was
                    // before the restore.
                    NoteRestaurantType = 3;
                    isShowComment = !String.IsNullOrWhiteSpace(TmpPauseSale.note);
                    ReceiptComment = TmpPauseSale.note;
                }
            }
            else
            {
                isShowComment = !String.IsNullOrWhiteSpace(TmpPauseSale.note);
                ReceiptComment = TmpPauseSale.note;
            }

            // A stored discount_type of 0 is treated as type 1 (0 becomes 1, 2 stays 2), so a zero
            // value never reaches DiscountBillType.
            DiscountBillType = TmpPauseSale.discount_type == 0 ? 1 : TmpPauseSale.discount_type;
            DiscountBillValue = TmpPauseSale.discount_rate.ToDecimal();
            isUseServiceCharge = TmpPauseSale.is_use_service_charge;
            isEnableAvoidVat = TmpPauseSale.enable_avoid_vat;
            //check exclude vat
            isTaxExclusive = ShopSetting.register_vat && !ShopSetting.product_tax_inclusive && !isEnableAvoidVat;
            BeforeServiceCharge = TmpPauseSale.before_service_charge.ToDecimal();
            // service_charge_percent is stored as a fraction; multiplying by 100 gives the
            // percentage shown, for example 0.1 becomes 10.
            ServiceChargeRate = TmpPauseSale.service_charge_percent * 100;
            // Total rebuilds the amount before discounts by adding the bill, promotion and point
            // discounts back onto the amount before service charge. For example, 900 + 50 + 30 +
            // 20 gives 1000.
            Total =
                TmpPauseSale.before_service_charge
                .Addition(TmpPauseSale.bill_discount)
                .Addition(TmpPauseSale.promotion_discount)
                .Addition(TmpPauseSale.discount_point);

            ServiceChargeValue = TmpPauseSale.service_charge_total.ToDecimal();
            var merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(TmpPauseSale.merchant_fee);
            // When the merchant fee deserializes to null, the previous merchant-fee selection is
            // left as it was.
            if (merchantFee != null)
            {
                _selectedMerchantFeeData = merchantFee;
                SelectedMerchantFeeName = merchantFee.name;
                SelectedMerchantFeeType = merchantFee.type;
                SelectedMerchantFeeValue = merchantFee.value;
            }

            ShopHelper.Instance.HandleRestoreDiscountCoupon(TmpPauseSale.discount_coupon, PromotionList, DiscountCouponList, PromotionCouponDicts);

            List<Product> products = Utility.Instance.DeserializeObjectList<Product>(TmpPauseSale.product_list);

            // Each stored line is normalized before it enters the order collections.
            products.ForEach(order =>
            {
                // A group's sequence is recorded only the first time its group id is seen, so the
                // first product of each group decides that group's sequence.
                if (SolveNorettings.isShowManageGroupOrderLayout && order.group != null && !SequenceGroupDict.ContainsKey(order.group._id))
                {
                    SequenceGroupDict.Add(order.group._id, order.sequence_group);
                }

                // An unset price_before_update (zero or less) takes the current price, unless the
                // line's price was updated. For example, price 120 with price_before_update 0
                // becomes 120.
                if (order.price_before_update <= 0 && !order.is_update_price_order_lines)
                {
                    order.price_before_update = order.price;
                }

                // cost_before_update is backfilled the same way but has no update-flag check, so
                // any cost of zero or less is replaced.
                if (order.cost_before_update <= 0)
                {
                    order.cost_before_update = order.cost;
                }

                // The ?. skips a null note list. Notes are joined with ", ", so ["A","B"] is shown
                // as "A, B".
                if (order.note_in_order?.Count > 0)
                {
                    order.note_display = String.Join(", ", order.note_in_order);
                }
            });

            OrderProductList = new ObservableCollection<Product>(products.ToList());
            if (ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                // The second collection is built only for ListViewTemplate; with any other
                // template it keeps its previous contents.
                OrderProductListForNotiConverter = new ObservableCollection<Product>(products.ToList());
            }

            // Sorting, promotion marking, points and extra discounts are set first. Stock is then
            // moved by UpdateSelectedOrderProductList, and only after that are totals and displays
            // refreshed, so each step works on the restored lines.
            HandleSortIndexOrderProductList();
            MappingHasPromotionInProductList(OrderProductList.ToList(), true);
            UsePointValue = TmpPauseSale.use_point_value.ToDecimal();
            DiscountPointValue = TmpPauseSale.discount_point.ToDecimal();
            SavePointHistoryList();
            SetDataDiscountExtraList();
            UpdateSelectedOrderProductList();
            UpdateTotalPaidAllToOrderView(false);
            UpdateTotalPaidToPaymentView();
            UpdateOrderCustomerDisplay(null, false);
            StartCameraVideoRecording();

            // Timing for the restored sale starts at the moment of restore, not at the time it was
            // paused.
            StartTimestamp = Utility.Instance.GetDateTimeCurrent();
        }

        /// <summary>
        /// Opens the sell-on-credit dialog only when the sale_on_credit_access permission check
        /// passes. An OK result carrying ReorderTransaction puts that transaction's orders back
        /// into the cart, and a Retry result switches to tab 1.
        /// </summary>
        private void ShowSellOnCredit(Member specificMember = null, TransactionData transaction = null, bool isMultiplePay = false)
        {
            try
            {
                // A null Permission counts as having no access.
                if (CheckPermission(Permission?.sale_on_credit_access ?? false))
                {
                    HideFooterMenuPopup();
                    HidePopup();

                    DialogParameters dialogParameters = new DialogParameters();
                    if (specificMember != null)
                    {
                        // The member is passed as the display text "firstname lastname", not as a
                        // Member object.
                        string selectedMember = specificMember.firstname + " " + specificMember.lastname;
                        dialogParameters.Add("SelectedMember", selectedMember);
                    }
                    if (transaction != null)
                        dialogParameters.Add("Transaction", transaction);

                    // The notification token and cancel flag are added only when notifications and
                    // the cancel-bill notification are both enabled.
                    if (ShopSetting.notification_enables && ShopSetting.notification_config.cancel_bill_enable)
                    {
                        dialogParameters.Add("LineNotifyToken", ShopSetting.notification_token);
                        dialogParameters.Add("isNotifyLineWhenCancel", true);
                    }
                    dialogParameters.Add("ShopSetting", ShopSetting);
                    dialogParameters.Add("isMultiplePay", isMultiplePay);
                    if (isMultiplePay)
                    {
                        // The title is set only for multiple-channel payment; a single-channel
                        // payment sends no title.
                        dialogParameters.Add("Title", "แบบหลายช่องทาง");
                    }
                    dialogParameters.Add("EDCPaymentList", EDCPaymentList);
                    dialogParameters.Add("isEDCConnected", isEDCConnected);
                    _dialogService.ShowDialogSafe("SellOnCreditView", dialogParameters, result =>
                    {
                        if (result.Result == ButtonResult.OK)
                        {
                            if (result.Parameters.ContainsKey("ReorderTransaction"))
                            {
                                TransactionData transactionData = result.Parameters.GetValue<TransactionData>("ReorderTransaction");
                                var referenceCreditDeliveryCode = "";
                                // Without a reference credit delivery, an empty reference code is
                                // passed to ReorderThisTransactionOrder.
                                if (transactionData.reference_credit_delivery != null)
                                {
                                    referenceCreditDeliveryCode = "เลขที่ : #" + transactionData.reference_credit_delivery.code;
                                }
                                ReorderThisTransactionOrder(transactionData.order_list, referenceCreditDeliveryCode);
                            }
                        }
                        else if (result.Result == ButtonResult.Retry)
                        {
                            SelectedTabIndex = 1;
                        }
                        // InstallmentsHistory is reset after every dialog result, including OK,
                        // Retry and any other button.
                        InstallmentsHistory = new List<Installment>();
                    });
                    SendTrackAnlytics("SellOnCredit", "LeftView");
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The alert is not awaited, so the method returns before the alert closes.
                Utility.Instance.ShowAlertDialogAsync(
                    StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                    ex.Message,
                    "",
                    SHOP_DIALOG_HOST
                );
            }

        }

        private void OnToggleToolsMenu()
        {
            // Analytics are sent only when the menu opens, not when it closes.
            isShowToolsMenu = !isShowToolsMenu;
            if (isShowToolsMenu)
            {
                SendTrackAnlytics("ShowMenuTools", "LeftView");
            }
        }

        private void OnOpenCashDrawer()
        {
            try
            {
                // The staff who hold this PIN permission are passed to VerifyPinCode together with
                // the current user's own permission flag.
                List<Model.Staff> staffs = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_open_cash_register_edit_access");
                if (VerifyPinCode(Permission?.shop_open_cash_register_edit_access ?? false, staffs, "shop_open_cash_register_edit_access"))
                {
                    HideFooterMenuPopup();
                    HidePopup();

                    DialogParameters parameters = new DialogParameters();
                    parameters.Add("Staff", StaffData);
                    // Each link in the notification chain is null-checked before open_cash_drawer
                    // is read.
                    if (ShopSetting != null && ShopSetting.notification_enables && ShopSetting.notification_config != null && ShopSetting.notification_config.open_cash_drawer)
                    {
                        parameters.Add("isNotifyLineWhenOpenCashDrawer", true);
                    }
                    parameters.Add("ShopSetting", ShopSetting);

                    // The callback is empty, so the cash drawer dialog's result is ignored.
                    _dialogService.ShowDialogSafe("CashDrawerView", parameters, result =>
                    {
                    });

                    SendTrackAnlytics("CashDrawer", "LeftView");
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(
                    StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                    ex.Message,
                    "",
                    SHOP_DIALOG_HOST
                );
            }

        }

        /// <summary>
        /// Opens the shipping transaction list with no parameters and no permission check.
        /// </summary>
        private void OnTransactionShipping()
        {
            HideFooterMenuPopup();
            HidePopup();

            DialogParameters parameters = new DialogParameters();
            _dialogService.ShowDialogSafe("TransactionOfShippingView", parameters, result =>
            {
            });
            SendTrackAnlytics("TransactionShipping", "LeftView");
        }

        /// <summary>
        /// This method is async void, so exceptions must be caught here because callers cannot
        /// observe them.
        /// </summary>
        private async void RefreshLastData()
        {
            try
            {
                TransactionOfflineCount = TransactionHelper.Instance.Count();

                if (SolveNorettings.isEnableRestaurant)
                {
                    // The pause-sale count is refreshed only in restaurant mode with one of these
                    // three modes; otherwise it keeps its old value.
                    if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                    {
                        PauseSaleCount = await PauseSaleHelper.Instance.Count();
                    }
                }
                if (additionalProductToken != null)
                {
                    // A running additional-product load is cancelled so that it does not overlap
                    // the reload below.
                    if (isLoadingAdditionalProduct) { additionalProductToken.Cancel(); }
                }

                // The current order is cleared before reloading, so a refresh discards any unsaved
                // lines.
                OnClearOrderAll("normal");
                await OnLoadDataAsync(true, false, "", true);

                //v2.0.47 Misc - Mode Customer Display.
                SetDefaultCustomerDisplay();

                SendTrackAnlytics("ReloadData", "HeaderView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The loading indicator is hidden here in case the reload failed while it was
                // still shown.
                HideLoading();

                Utility.Instance.ShowAlertDialogAsync(
                     StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                     ex.Message,
                     "",
                     SHOP_DIALOG_HOST
                 );
            }

        }

        /// <summary>
        /// For each order line, looks up the base product by _id, subtracts the line's quantity
        /// from stock, adds it to selected_stock and marks the product as selected. For example,
        /// stock 10 with a line of 3 gives stock 7 and selected_stock 3. A snapshot of
        /// OrderProductList is iterated.
        /// </summary>
        private void UpdateSelectedOrderProductList()
        {
            OrderProductList.ToList().ForEach(order =>
            {
                int productIndex = BaseProductList.FindIndex(product => product._id.Equals(order._id));
                // Order lines whose product is not in BaseProductList are skipped entirely.
                if (productIndex > -1)
                {
                    BaseProductList[productIndex].stock = BaseProductList[productIndex].stock.Subtract(order.stock).ToDouble();

                    // A null serial_numbers list makes this test false and falls through to the
                    // else branch. An empty list resets selected_stock to 0, so after the addition
                    // below it equals this line's quantity alone.
                    if (order.status_serial_number && order.serial_numbers?.Count == 0)
                    {
                        BaseProductList[productIndex].selected_stock = 0;
                    }
                    else if (order.attribute_status)
                    {
                        // Only the first SKU of the line is cloned into the base product's
                        // sku_list, and its balance is adjusted with "sell".
                        if (order.sku_list?.Count > 0)
                        {
                            ProductSKUList orderSKU = ObjectCopier.Clone(order.sku_list[0]);

                            BaseProductList[productIndex].sku_list.Add(orderSKU);
                            AdjustStockBalanceForSKU(BaseProductList[productIndex], orderSKU, "sell");
                        }
                    }

                    // Several lines for the same product add up; lines of 2 and 3 give
                    // selected_stock 5, unless a serial reset occurs in between.
                    var totalStock = BaseProductList[productIndex].selected_stock.Addition(order.stock).ToDouble();
                    BaseProductList[productIndex].selected_stock = totalStock;
                    BaseProductList[productIndex].show_view_selected = true;
                    UpdateUIProductLite(order, totalStock);
                }
            });
        }




        /// <summary>
        /// Shows the success dialog after a credit sale. The transaction is reloaded from the
        /// repository before it is displayed. Choosing installment in that dialog reopens
        /// ShowSellOnCredit with the returned transaction.
        /// </summary>
        private async Task ChoosePrintSellOnCreditAsync(TransactionData transaction, TaxInvoice taxInvoice = null, DeliveryInvoice deliveryInvoice = null)
        {
            PlaySoundPaymentSuccess();

            int segmentPayType = transaction.segment_detail_type.pay_type;
            bool taxVatEnable = ShopSetting.register_vat;
            // && binds tighter than ||, so this is false only for a VAT-registered shop without
            // merge_bill.
            bool previewSecondEnable = ShopSetting.register_vat && ShopSetting.merge_bill || !ShopSetting.register_vat;

            string previewButton = ShopSetting.register_vat && ShopSetting.merge_bill ? "ใบกำกับภาษี (เต็ม)" : "ใบกำกับภาษี/ใบส่งของ/ใบแจ้งหนี้";
            string previewSecondCaption = StringExtenstions.Translate("InvoiceTaxInvoiceFull") ?? "";

            DialogParameters parameters = new DialogParameters();
            parameters.Add("Description", StringExtenstions.Translate("PaidWithCreditSucceed") ?? "");
            parameters.Add("ShowPrintReceiptDeliveryButton", true);
            parameters.Add("ShowDeliveryButton", true);
            parameters.Add("ShowPreviewFirstButton", taxVatEnable);
            parameters.Add("TextPreviewFirstButton", previewButton);
            parameters.Add("PreviewFirstButtonType", PreviewPageType.TaxInvoice);
            parameters.Add("ShowPreviewSecondButton", previewSecondEnable);
            parameters.Add("TextPreviewSecondButton", previewSecondCaption);
            parameters.Add("PreviewSecondButtonType", PreviewPageType.Delivery);

            // With a tax invoice, the reloaded transaction is stored on taxInvoice.transaction and
            // the local variable stays unchanged; otherwise the local variable is replaced.
            if (taxInvoice != null)
            {
                taxInvoice.transaction = await _repository.LoadTransactionByIDAsync(transaction._id);
                parameters.Add("TransactionDataOnBill", taxInvoice.transaction);
            }
            else
            {
                transaction = await _repository.LoadTransactionByIDAsync(transaction._id);
                parameters.Add("TransactionDataOnBill", transaction);
            }

            parameters.Add("TaxInvoice", taxInvoice);
            parameters.Add("DeliveryInvoice", deliveryInvoice);
            parameters.Add("NavigatedFrom", "ShopTabsView");
            parameters.Add("EnableCountDownTimer", false);
            parameters.Add("ShopSetting", ShopSetting);
            parameters.Add("isKioskMode", isKioskMode);

            _dialogService.ShowDialogSafe("TransactionSuccessView", parameters, result =>
            {
                SetDefaultCustomerDisplay();
                if (SolveNorettings.isOpenMemberViewAutomatic)
                {
                    OnAddMemberToOrder(null, 0);
                }

                if (result.Parameters.ContainsKey("ActionType") && result.Parameters.GetValue<string>("ActionType") == "InstallmentButtonClicked")
                {
                    TransactionData transactionData = result.Parameters.GetValue<TransactionData>("Transaction");
                    ShowSellOnCredit(null, transactionData);
                }
            });
        }

        /// <summary>
        /// Shows the success dialog after a normal payment. The description is the change amount
        /// with its currency symbol, and the dialog uses a countdown timer, unlike the credit
        /// dialog.
        /// </summary>
        private void ShowSuccessDialog(TransactionData transaction, List<SegmentDetail> segmentDetails, int queueNumber)
        {
            PlaySoundPaymentSuccess(); //v2.0.18 Misc - Sound when payment done.

            // The payment counts as cash only when there is exactly one segment and its pay_type
            // is 1. Only then is the exchange rate passed to the dialog.
            bool isCashMethod = segmentDetails.Count == 1 && segmentDetails[0].pay_type == 1;

            DialogParameters parameters = new DialogParameters();
            parameters.Add("Description", Utility.Instance.DisplayCurrencyType(transaction.change, DisplayCurrencyType.symbol) ?? "");
            parameters.Add("ShowPrintReceiptButton", true);
            parameters.Add("ShowDeliveryButton", true);
            parameters.Add("EnableCountDownTimer", true);
            parameters.Add("TransactionDataOnBill", transaction);
            parameters.Add("QueueNumber", queueNumber);
            parameters.Add("ShopSetting", ShopSetting);

            parameters.Add("isKioskMode", isKioskMode);
            parameters.Add("isKioskModeForSale", isKioskModeForSale);

            if (isCashMethod)
            {
                parameters.Add("SelectedExchangeRate", segmentDetails[0].selected_exchange_rate);
            }

            _dialogService.ShowDialogSafe("TransactionSuccessView", parameters, result =>
            {
                SetDefaultCustomerDisplay();

                // After the dialog closes, restaurant mode restores the default note type; other
                // modes clear the comment.
                if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                {
                    ApplyDefaultNoteRestaurantType();
                }
                else
                {
                    ReceiptComment = "";
                }

                if (SolveNorettings.isOpenMemberViewAutomatic)
                {
                    OnAddMemberToOrder(null, 0);
                }
            });
        }

        /// <summary>
        /// SetProperty raises a change notification only when the new value differs from the stored
        /// one.
        /// </summary>
        public string TransactionDateTime
        {
            get { return _transactionDateTime; }
            set { SetProperty(ref _transactionDateTime, value); }
        }

        /// <summary>
        /// Waits 0.08 seconds per order line, with initialDelay as the minimum. With initialDelay
        /// 0.5, 10 lines wait 0.8 seconds and 3 lines wait 0.5 seconds. An initialDelay of 0 skips
        /// the wait whatever the count.
        /// </summary>
        private async Task DelayBeforeStartPrinting(int numberOfOrder)
        {
            double initialDelay = _technicalPrinterConfiguration.initialDelay;
            if (initialDelay == 0.0)
            {
                return;
            }

            double serialPortProcessingDelay = 0.08 * numberOfOrder;
            serialPortProcessingDelay = (serialPortProcessingDelay > initialDelay) ? serialPortProcessingDelay : initialDelay;

            await DelayForPrinterInSec(serialPortProcessingDelay);
        }

        /// <summary>
        /// Nothing waits when delay is zero or negative, or when disableDelays is set.
        /// </summary>
        private async Task DelayForPrinterInSec(double delay)
        {
            if (delay > 0.0)
            {
                bool disableDelays = _technicalPrinterConfiguration.disableDelays;
                if (disableDelays)
                {
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(delay));
            }
        }

        /// <summary>
        /// Switches to tab 1 and publishes an OpenMenu event that carries the document menu path.
        /// </summary>
        private void OnShopWebViewAction(ShopWebViewAction data)
        {
            SelectedTabIndex = 1;
            _ea.GetEvent<ShopSentEvent>().Publish(new StringData() { name = "OpenMenu", value = "core/doc/alldoc" });
        }
    }
}
