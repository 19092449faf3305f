/*
 * Finishes a sale and handles the connection-mode state around it. HandleNumpadForSale sends
 * credit sales down their own path; for other sales it sets the receipt and order queue numbers
 * from a paused sale or a fresh counter, asks for confirmation on serial errors, and then calls
 * OnSubmitTransactionAsync. That method reserves any Beam QR charge references for the length of
 * the core submit and releases them afterwards. HandleLineNotification builds paged notification
 * messages from the stored TransactionReceipt. The hybrid failure list, success streak and
 * isHybridDegraded flag are shared state: failures and successes update them, and the manual
 * online/offline switches reset them.
 */
using Dapper;
using solbeto.Constants;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Realms;
using Serilog;
using Serilog.Events;
using System;
using System.Printing;
using System.Windows.Media;
using System.Linq;
using System.Collections.Concurrent;
using static LibVLCSharp.Shared.MediaPlayer;
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Sentry;
using System.Windows.Interop;

namespace solbeto.ViewModels;

public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
{
    /// <summary>
    /// Set to true by both manual switches (to online and to offline).
    /// </summary>
    private bool _manualOfflineOverride = false;
    /// <summary>
    /// Number of successes in a row, while degraded, that clears the degraded state.
    /// </summary>
    private const int HYBRID_RECOVERY_COUNT = 10;
    /// <summary>
    /// Success streak since the last failure; it only grows while isHybridDegraded is true and goes
    /// back to zero on any failure or reset.
    /// </summary>
    private int _hybridConsecutiveSuccess = 0;
    /// <summary>
    /// Dialog host passed to every dialog shown from these methods.
    /// </summary>
    private const string SHOP_DIALOG_HOST = "ShopDialogHost";
    private readonly IDialogService _dialogService;
    private Serilog.Core.Logger _log;
    private Serilog.Core.Logger _logError;
    /// <summary>
    /// UTC timestamps of recent hybrid failures; each new failure prunes entries older than
    /// HYBRID_WINDOW.
    /// </summary>
    private readonly List<DateTime> _hybridFailures = new List<DateTime>();
    /// <summary>
    /// Two failures inside this 60-minute window put the view model into the degraded state.
    /// </summary>
    private static readonly TimeSpan HYBRID_WINDOW = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Reported in the degraded log message as the submit timeout being switched to.
    /// </summary>
    private static readonly TimeSpan HYBRID_TIMEOUT = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Any exception thrown before the submit is started is logged and shown as an alert. Errors
    /// raised later inside the serial-confirm callback are outside this try block.
    /// </summary>
    private async Task HandleNumpadForSale(List<Product> orders, List<SegmentDetail> segmentDetails, bool isNewTotalPaid, bool isMultiplePay)
    {
        try
        {
            var segmentDetailFirst = segmentDetails[0];
            // Credit sales return here, before any queue number logic runs. With multiple
            // payments, the member comes from the first segment rather than the current selection.
            if (segmentDetailFirst.pay_type == PaymentMethod.Credit)
            {
                this.SelectedMember = isMultiplePay ? segmentDetailFirst.member : this.SelectedMember;
                PrintReceiptType = PrintReceiptType.ReceiptDelivery;
                await CreateTransactionSellOnCreditAsync(orders, segmentDetailFirst, isMultiplePay);
                return;
            }

            if (isNewTotalPaid)
            {
                // Rounding is the entered total minus the computed total; for example,
                // new_total_paid 100 and TotalPaid 99.75 give 0.25.
                this.RoundingAmount = (segmentDetailFirst.new_total_paid.Subtract(this.TotalPaid)).ToDouble();
            }

            bool isGetQueueOrderFromPauseSale = false;
            bool isUseQueuePauseSale = false;
            // The receipt queue needs all three settings. Sources are tried in order: a
            // TmpPauseSale with products, then a PauseSaleWaitUpdate with a createAt value, then a
            // new number. Whichever branch runs, isUseQueuePauseSale ends up true.
            if (SolveNorettings.isEnableQueueReceipt && SolveNorettings.isUseQueuePauseSale && SolveNorettings.isEnableQueuePauseSale)
            {
                if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                {
                    QueueNumber = TmpPauseSale.queue_number;
                    isUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
                else if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt))
                {
                    QueueNumber = PauseSaleWaitUpdate.queue_number;
                    isUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
                else
                {
                    QueueNumber = await OnRunPauseSaleQueueNumber();
                    isUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
            }

            bool isOrderUseQueuePauseSale = false;
            // If the receipt queue was already chosen, the order queue reuses the same number, and
            // only in that case is it pushed to the display system. Otherwise the same
            // three-source order used for the receipt applies.
            if (SolveNorettings.isEnableQueueOrder && SolveNorettings.isOrderUseQueuePauseSale && SolveNorettings.isEnableQueuePauseSale)
            {
                if (isGetQueueOrderFromPauseSale)
                {
                    OrderQueueNumber = this.QueueNumber;
                    if (SolveNorettings.ExtraSettingsObj.isEnableQueueSystem && !isOBLAREXChildMode() && !isPrivateChildMode())
                    {
                        AddQueueToDisplaySystem(OrderQueueNumber.ToString());
                    }
                    isOrderUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
                else if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                {
                    OrderQueueNumber = TmpPauseSale.queue_number;
                    isOrderUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
                else if (PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt))
                {
                    OrderQueueNumber = PauseSaleWaitUpdate.queue_number;
                    isOrderUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
                else
                {
                    OrderQueueNumber = await OnRunPauseSaleQueueNumber();
                    isOrderUseQueuePauseSale = true;
                    isGetQueueOrderFromPauseSale = true;
                }
            }

            // Diagnostic log of the chosen numbers and of which paused-sale source was present.
            LogQueueDiag(nameof(HandleNumpadForSale), $"localSale decided QueueNumber={QueueNumber} OrderQueueNumber={OrderQueueNumber} " +
                $"isUseQueuePauseSale={isUseQueuePauseSale} isOrderUseQueuePauseSale={isOrderUseQueuePauseSale} " +
                $"fromTmpPauseSale={TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list)} " +
                $"fromPauseSaleWaitUpdate={PauseSaleWaitUpdate != null && !string.IsNullOrWhiteSpace(PauseSaleWaitUpdate.createAt)}");

            RemoveItemPauseSale();
            UpdateItemSplitPaymentPauseSale();

            PrintReceiptType = PrintReceiptType.Receipt;
            // Only the first error's product is named in the dialog. Confirming submits anyway and
            // cancelling drops the submit. The method returns without waiting, because the submit
            // runs later inside the callback.
            List<ShoppingCartError> errors = ShopHelper.Instance.CheckSerialError(orders);

            if (errors.Count > 0)
            {
                var error = errors[0].product;

                Utility.Instance.ShowConfirmDialog(
                    "DialogConfirmErrorCommonTitle".Translate(),
                    string.Format("DialogConfirmAddSerialToCartContent".Translate(), error.name),
                    "DialogConfirmBtn".Translate(),
                    "DialogCancelBtn".Translate(),
                    SHOP_DIALOG_HOST,
                    new Action<bool>(async result =>
                    {
                        if (result)
                        {
                            await OnSubmitTransactionAsync(orders, segmentDetails, isUseQueuePauseSale, isOrderUseQueuePauseSale);
                        }
                    }));
            }
            else
            {
                await OnSubmitTransactionAsync(orders, segmentDetails, isUseQueuePauseSale, isOrderUseQueuePauseSale);
            }
        }
        catch (Exception exception)
        {
            _logError.Error(exception, exception.Message);

            await Utility.Instance.ShowAlertDialogAsync(
                "DialogConfirmErrorCommonTitle".Translate(),
                exception.Message,
                "",
                SHOP_DIALOG_HOST,
                null);
        }
    }

    /// <summary>
    /// Because the method is async void, callers cannot await it, so every exception is caught and
    /// logged here. It sends nothing unless notifications and sell-product notifications are
    /// enabled and the token is non-blank.
    /// </summary>
    private async void HandleLineNotification(bool isCreditPayment = false, bool isMultiplePay = false)
    {
        try
        {
            if (ShopSetting.notification_enables && ShopSetting.notification_config.sell_product_enable)
            {
                if (string.IsNullOrWhiteSpace(ShopSetting.notification_token))
                {
                    return;
                }
                // Orders are rebuilt as Product objects by serializing and deserializing the
                // receipt's order_list.
                var orders = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(TransactionReceipt.order_list));

                int version_code = TransactionReceipt.version_code;
                int decimal_places = Utility.Instance.ShopCurrency.decimal_places;

                // Receipts with version_code 2 or higher carry total_vat directly; older receipts
                // recompute VAT from their subtotals and grand total.
                double totalVat = version_code >= 2 ? TransactionReceipt.total_vat
                    : ShopHelper.Instance.GetVatForReceipt(
                        TransactionReceipt.sub_total_exclude_vat,
                        TransactionReceipt.sub_total,
                        TransactionReceipt.grand_total,
                        decimal_places
                    );

                // For version 2 or higher, the ex-VAT rounding is preferred unless it is zero. For
                // example, ex-VAT 0 with rounding_amount 0.25 yields 0.25. Older receipts always
                // use rounding_amount.
                double roundingAmount = version_code >= 2
                    ? (TransactionReceipt.rounding_amount_exclude_vat != 0
                        ? TransactionReceipt.rounding_amount_exclude_vat
                        : TransactionReceipt.rounding_amount)
                    : TransactionReceipt.rounding_amount;

                // The code shown comes from the abbreviated tax invoice reference first, then the
                // credit delivery reference, and otherwise the receipt's own code.
                string? code = "";
                if (TransactionReceipt != null)
                {
                    if (TransactionReceipt.reference_tax_invoice_abbreviate != null)
                    {
                        code = TransactionReceipt.reference_tax_invoice_abbreviate.code;
                    }
                    else if (TransactionReceipt.reference_credit_delivery != null)
                    {
                        code = TransactionReceipt.reference_credit_delivery.code;
                    }
                    else
                    {
                        code = TransactionReceipt.code;
                    }
                }

                // Same fallback as rounding: the ex-VAT merchant fee total is used unless it is
                // zero.
                double merchantFeeTotal = TransactionReceipt.merchant_fee_total_exclude_vat != 0
                    ? TransactionReceipt.merchant_fee_total_exclude_vat
                    : TransactionReceipt.merchant_fee_total;

                var tmpMessage = Utility.Instance.GetTextOrders(
                    TransactionReceipt.staff_detail,
                    TransactionReceipt.buyer_detail,
                    orders,
                    TransactionReceipt.grand_total,
                    totalVat,
                    TransactionReceipt.discount,
                    TransactionReceipt.service_charge_percent,
                    TransactionReceipt.service_charge_total,
                    TransactionReceipt.merchant_fee,
                    merchantFeeTotal,
                    roundingAmount,
                    TransactionReceipt.rounding_amount,
                    "",
                    TransactionReceipt.comment,
                    Template,
                    TransactionReceipt.segment_detail_type,
                    ShopSetting,
                    !TransactionReceipt.setting_shop_tax_inclusive,
                    true,
                    TransactionReceipt.reference_credit_delivery != null,
                    isMultiplePay,
                    code
                );

                // Multi-page output gets a page label of the form i+1/N. Each send, including the
                // first, waits 2 seconds, so three pages take about 6 seconds in total.
                for (int i = 0; i < tmpMessage.Length; i++)
                {
                    var message = tmpMessage[i];
                    if (tmpMessage.Length > 1)
                    {
                        message = $"หน้า {i + 1}/{tmpMessage.Length}\n {message}";
                    }
                    await Task.Delay(2000);
                    Utility.Instance.SendNotify(ShopSetting.notification_name, message, ShopSetting.notification_token, ShopSetting.name);
                }
            }
        }
        catch (Exception exception)
        {
            _logError.Error(exception, exception.Message);
        }
    }

    private ObservableCollection<Order> GetOrderListReceipt(IList<Order> orderList)
    {
        // When the setting is on, only orders with price greater than 0 are kept. Zero-price and
        // negative-price lines are both dropped.
        if (SolveNorettings.hideZeroPriceOrderInReceipt)
        {
            return new ObservableCollection<Order>(orderList.Where((order) => { return order.price > 0; }).ToList());
        }
        return new ObservableCollection<Order>(orderList);
    }

    /// <summary>
    /// Exact, case-sensitive match against the fixed English and Thai labels or the template's
    /// first quick note. A null comment gives false.
    /// </summary>
    bool isAtStoreComment()
    {
        return ReceiptComment != null && (ReceiptComment.Equals("At Store") || ReceiptComment.Equals("ทานที่ร้าน")
            || ReceiptComment.Equals(TemplatePauseSale.quick_note_one.value));
    }

    bool isTakeHomeComment()
    {
        return ReceiptComment != null && (ReceiptComment.Equals("Take Home") || ReceiptComment.Equals("สั่งกลับบ้าน")
            || ReceiptComment.Equals(TemplatePauseSale.quick_note_two.value));
    }

    /// <summary>
    /// True when the comment matches neither label, which includes a null comment.
    /// </summary>
    bool isReceiptCommentOverwritten()
    {
        return !isAtStoreComment() && !isTakeHomeComment();
    }

    /// <summary>
    /// NoteRestaurantType 1 counts only when the comment is not one of the recognised labels. A
    /// recognised take-home comment therefore makes this false even when the type is 1.
    /// </summary>
    bool isAtStore()
    {
        return isAtStoreComment() ||
            (isReceiptCommentOverwritten() && NoteRestaurantType == 1);
    }

    /// <summary>
    /// The mirror of isAtStore: type 2 applies only when the comment matches neither label.
    /// </summary>
    bool isTakeHome()
    {
        return isTakeHomeComment() ||
            (isReceiptCommentOverwritten() && NoteRestaurantType == 2);
    }

    /// <summary>
    /// For example, two failures 50 minutes apart engage the degraded state. With 65 minutes
    /// between them, the older one is pruned first, the count stays at 1, and nothing is engaged.
    /// </summary>
    private void RecordHybridFailure()
    {
        var now = DateTime.UtcNow;
        _hybridFailures.Add(now);
        _hybridFailures.RemoveAll(t => now - t > HYBRID_WINDOW);
        _hybridConsecutiveSuccess = 0;

        // The isHybridDegraded check means the engage message is logged only on the transition,
        // not on later failures.
        if (!isHybridDegraded && _hybridFailures.Count >= 2)
        {
            isHybridDegraded = true;
            _log.Information($"Hybrid degraded ENGAGED: {_hybridFailures.Count} failures in last {HYBRID_WINDOW.TotalMinutes}min, " +
                $"switching submit timeout to {HYBRID_TIMEOUT.TotalSeconds}s");
        }
    }

    /// <summary>
    /// Successes are ignored while not degraded. Ten in a row clear the failure list, the streak
    /// and the flag, and one failure in between restarts the count from zero.
    /// </summary>
    private void RecordHybridSuccess()
    {
        if (!isHybridDegraded)
        {
            return;
        }
        _hybridConsecutiveSuccess++;
        if (_hybridConsecutiveSuccess >= HYBRID_RECOVERY_COUNT)
        {
            _log.Information($"Hybrid RECOVERED: {HYBRID_RECOVERY_COUNT} consecutive success → back to Online (stats reset)");
            ResetHybridStats();
        }
    }

    /// <summary>
    /// Shared by automatic recovery and by both manual mode switches, so a manual change always
    /// starts from clean failure statistics.
    /// </summary>
    private void ResetHybridStats()
    {
        _hybridFailures.Clear();
        _hybridConsecutiveSuccess = 0;
        isHybridDegraded = false;
    }

    /// <summary>
    /// Dispatches on the current mode. Only the switch to offline asks for confirmation.
    /// </summary>
    private void OnToggleOfflineMode()
    {
        if (!isOfflineMode)
        {
            OnSetOfflineMode();
        }
        else
        {
            OnSetOnlineMode();
        }
    }

    /// <summary>
    /// Going online takes effect immediately. It does nothing if the app is already online.
    /// </summary>
    private void OnSetOnlineMode()
    {
        if (!isOfflineMode)
        {
            return;
        }

        _log.Information("Offline mode MANUALLY disabled: offline → online (user)");
        isOfflineMode = false;
        isShowToggleOfflineMode = true;
        _manualOfflineOverride = true;
        ResetHybridStats();
    }

    /// <summary>
    /// State changes only inside the callback and only on confirmation; answering no leaves the
    /// mode unchanged.
    /// </summary>
    private void OnSetOfflineMode()
    {
        if (isOfflineMode)
        {
            return;
        }

        Utility.Instance.ShowConfirmDialog(
            "",
            "Confirm_EnableOfflineMode".Translate(),
            "Yes".Translate(),
            "No".Translate(),
            SHOP_DIALOG_HOST,
            new Action<bool>(result =>
            {
                if (result)
                {
                    _log.Information("Offline mode MANUALLY enabled: online → offline (user confirmed)");
                    isOfflineMode = true;
                    isShowToggleOfflineMode = true;
                    _manualOfflineOverride = true;
                    ResetHybridStats();
                }
            }));
    }

    /// <summary>
    /// Opens the help dialog with empty parameters and ignores its result.
    /// </summary>
    private void OnOpenConnectionModeHelp()
    {
        var dialogParameters = new DialogParameters();
        _dialogService.ShowDialogSafe(nameof(ConnectionModeHelpDialogView), dialogParameters,
                (result) => { });
    }

    /// <summary>
    /// Returns the reference numbers of Beam QR segments, skipping null segments and blank
    /// references. A null input gives an empty list, which is what OnSubmitTransactionAsync
    /// reserves.
    /// </summary>
    private static List<string> BeamQrChargeIds(IEnumerable<SegmentDetail> segmentDetails)
    {
        if (segmentDetails == null)
        {
            return new List<string>();
        }
        return segmentDetails
            .Where(s => s != null && s.pay_type == PaymentMethod.BeamQrpay
                && !string.IsNullOrWhiteSpace(s.reference_number))
            .Select(s => s.reference_number)
            .ToList();
    }

    /// <summary>
    /// Passes the references of every non-null Beam QR segment to the registry. A null input does
    /// nothing.
    /// </summary>
    private static void MarkBeamQrChargesUsed(IEnumerable<SegmentDetail> segmentDetails)
    {
        if (segmentDetails == null)
        {
            return;
        }
        BeamQrPaidRegistry.Instance.MarkUsed(
            segmentDetails
                .Where(s => s != null && s.pay_type == PaymentMethod.BeamQrpay)
                .Select(s => s.reference_number)
                .ToList());
    }

    /// <summary>
    /// When TryReserve returns false, an alert is shown and nothing is submitted. When it succeeds,
    /// the reservation is held only while the core submit runs.
    /// </summary>
    private async Task OnSubmitTransactionAsync(List<Product> orders, List<SegmentDetail> segmentDetails,
        bool isUseQueuePauseSale = false, bool isOrderUseQueuePauseSale = false)
    {
        var beamChargeIds = BeamQrChargeIds(segmentDetails);
        if (!BeamQrPaidRegistry.Instance.TryReserve(beamChargeIds))
        {
            _log.Warning($"QR Beam charge {string.Join(",", beamChargeIds)} already closed (or is closing) a bill => refusing to save a second one");
            await Utility.Instance.ShowAlertDialogAsync(
                "",
                "BeamQrAlreadyUsed".Translate(),
                "",
                SHOP_DIALOG_HOST,
                null
            );
            return;
        }
        try
        {
            // Wrapped in try/finally so the reserved references are released whether the core
            // submit completes or throws.
            await OnSubmitTransactionCoreAsync(orders, segmentDetails, isUseQueuePauseSale, isOrderUseQueuePauseSale);
        }
        finally
        {
            BeamQrPaidRegistry.Instance.Release(beamChargeIds);
        }
    }
}
