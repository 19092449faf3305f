/*
 * Provides the sale dialog's amount-entry and payment-side actions, and all of them share the
 * amount state held in ValueNumpad, DisplayNumber and tempNumber. Typed keys, quick-price keys,
 * backspace and clear edit that state, and each of them returns early while IsBeamQrAmountLocked
 * is true. They also drop any selected exchange rate first. Mixed online payments live in
 * OnlinePaymentSegmentList: adding, editing and removing segments rebuilds the amount from the
 * segment prices and re-evaluates SubmitPaymentCommand. Beam QR handlers mirror the QR on the
 * customer display and release a locked amount only after the cashier confirms. OnDialogClosed
 * detaches every handler, stops timers and polling, and clears the displays.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Each command is built on first access and kept in its backing field, so every binding
        /// gets the same instance.
        /// </summary>
        public DelegateCommand AddOnlinePaymentSegmentCommand =>
            _addOnlinePaymentSegmentCommand ?? (_addOnlinePaymentSegmentCommand = new DelegateCommand(OnAddOnlinePaymentSegment));

        public DelegateCommand<SegmentDetail> EditOnlinePaymentSegmentCommand =>
            _editOnlinePaymentSegmentCommand ?? (_editOnlinePaymentSegmentCommand = new DelegateCommand<SegmentDetail>(OnEditOnlinePaymentSegment));

        public DelegateCommand<SegmentDetail> RemoveOnlinePaymentSegmentCommand =>
            _removeOnlinePaymentSegmentCommand ?? (_removeOnlinePaymentSegmentCommand = new DelegateCommand<SegmentDetail>(OnRemoveOnlinePaymentSegment));

        /// <summary>
        /// A null segment tells OpenOnlinePaymentSegmentDialog to create a new segment instead of
        /// editing one.
        /// </summary>
        private void OnAddOnlinePaymentSegment() { OpenOnlinePaymentSegmentDialog(null); }
        private void OnEditOnlinePaymentSegment(SegmentDetail segment) { if (segment == null) return; OpenOnlinePaymentSegmentDialog(segment); }
        /// <summary>
        /// After the removal, the numpad amount is rebuilt from the remaining segment prices, and
        /// submit availability is checked again.
        /// </summary>
        private void OnRemoveOnlinePaymentSegment(SegmentDetail segment)
        {
            if (segment == null) return;
            OnlinePaymentSegmentList.Remove(segment);
            RecalcMixOnlineTotal();
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        private void OpenOnlinePaymentSegmentDialog(SegmentDetail existingSegment)
        {
            // The segment being edited is left out here, so its own payment type stays selectable
            // in the dialog.
            var usedIds = OnlinePaymentSegmentList
                .Where(s => s != existingSegment)
                .Select(s => s.online_pay_id)
                .ToList();

            // The entry whose id is "-1" is never offered, and neither is any payment already used
            // by another segment.
            var availablePayments = OnlinePaymentList
                .Where(p => !p._id.Equals("-1") && !usedIds.Contains(p._id))
                .ToList();

            // Only adding is blocked when nothing is left. An edit goes ahead even with an empty
            // list, because the segment's own payment is passed as SelectedOnlinePayment.
            if (existingSegment == null && availablePayments.Count == 0)
            {
                ShowAlertDialog("", "PleaseSelectOnlinePaymentBeforePayment".Translate());
                return;
            }

            // Remaining amount not yet allocated to other segments
            var allocatedToOthers = Math.Round(
                OnlinePaymentSegmentList.Where(s => s != existingSegment).Sum(s => s.price), 2, MidpointRounding.AwayFromZero);

            // As an example, with NetTotal 500 and two other segments priced 120.25 and 79.75, the
            // dialog receives AllocatedAmount 200.
            var parameters = new DialogParameters();
            parameters.Add("OnlinePaymentList", availablePayments);
            parameters.Add("NetTotal", NetTotal);
            parameters.Add("AllocatedAmount", allocatedToOthers);

            if (existingSegment != null)
            {
                parameters.Add("SelectedOnlinePayment", existingSegment.online_pay_detail);
                parameters.Add("SegmentDetail", existingSegment);
            }

            _dialogService.ShowDialogSafe("OnlinePaymentSegmentDialogView", parameters, r =>
            {
                // A cancelled or empty result leaves the list untouched, including the segment
                // that was being edited.
                if (r.Result != ButtonResult.OK) return;
                var segment = r.Parameters.GetValue<SegmentDetail>("SegmentDetail");
                if (segment == null) return;

                // The old segment is removed before the merge, so a changed payment type does not
                // leave its previous entry behind.
                if (existingSegment != null)
                    OnlinePaymentSegmentList.Remove(existingSegment);

                // Smart merge: if a segment exists for the same payment type,
                // replace it in-place instead of duplicating
                int existingIndex = -1;
                // This is a linear search for the first segment with the same online_pay_id. A
                // match is overwritten at its position. Otherwise the segment is appended, so an
                // edited segment that matches nothing moves to the end of the list.
                for (int i = 0; i < OnlinePaymentSegmentList.Count; i++)
                {
                    if (OnlinePaymentSegmentList[i].online_pay_id == segment.online_pay_id)
                    {
                        existingIndex = i;
                        break;
                    }
                }

                if (existingIndex >= 0)
                    OnlinePaymentSegmentList[existingIndex] = segment;
                else
                    OnlinePaymentSegmentList.Add(segment);

                RecalcMixOnlineTotal();
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
            );
        }

        /// <summary>
        /// The prices are summed without rounding, and the sum is written as invariant-culture text
        /// to both ValueNumpad and DisplayNumber, which replaces any typed amount. For example,
        /// 100.5 and 49.5 give "150".
        /// </summary>
        private void RecalcMixOnlineTotal()
        {
            double total = 0;
            foreach (var seg in OnlinePaymentSegmentList)
                total += seg.price;

            ValueNumpad = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
            DisplayNumber = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles BeamQr.QrDisplayChanged. A null image clears the QR from the displays, and any
        /// exception is logged instead of being raised back to the event source.
        /// </summary>
        private void OnBeamQrDisplayChanged(string rawData, BitmapImage image, double amount)
        {
            try
            {
                if (image == null)
                {
                    ClearBeamQrFromCustomerDisplay();
                    return;
                }

                if (Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    // The creation time is set back by 600 minus SecondsRemaining seconds. For
                    // example, with 540 seconds remaining the timestamp is 60 seconds before now.
                    var promptPayData = new PromptPayData()
                    {
                        promptPayAmt = amount,
                        promptPayBitmap = image,
                        qrcodeType = "QRCodeBeam",
                        qrcodeCreateAt = DateTime.Now.AddSeconds(-(600 - BeamQr.SecondsRemaining)),
                        kbankAccountName = BeamQr.VerifiedMerchantId
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt()
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    });
                }

                // The image can be shown on its own; raw QR text is forwarded only when it is not
                // blank.
                if (!string.IsNullOrWhiteSpace(rawData))
                    PublishSOLVENORhowPromtPay(rawData, amount);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Removes Beam QR from CDS/bill-option UI safely.
        /// </summary>
        private void ClearBeamQrFromCustomerDisplay()
        {
            // An empty PromptPayData is published only while the LCD display is running. The close
            // activity below is published in every case.
            if (Utility.Instance.isCustomerDisplayLCDStarted)
            {
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                    promptPayData = new PromptPayData() { promptPayAmt = 0, promptPayBitmap = null, qrcodeType = null }
                });
            }
            PublishSOLVENORhowCloseDialogActivity();
        }

        /// <summary>
        /// Generates the Beam QR code when Beam is available.
        /// </summary>
        private void EnterBeamQrMode()
        {
            // isAddMoreView is reset before the availability check, so it is cleared even when
            // Beam is unavailable.
            isAddMoreView = false;
            if (!BeamQrAvailable) return;
            // The call is not awaited, so EnterBeamQrMode returns before QR generation finishes.
            BeamQr.AutoGenerateAsync();
        }

        /// <summary>
        /// The dialog closes as Cancel only when abandoning reports Closed. CouldNotAsk shows a
        /// network error and keeps the dialog open, and any other result does nothing.
        /// </summary>
        private async Task CloseKioskBeamQrAsync()
        {
            try
            {
                var result = await BeamQr.AbandonAsync();
                if (result == BeamQrAbandonResult.Closed)
                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                else if (result == BeamQrAbandonResult.CouldNotAsk)
                    await BeamQr.ShowNetworkErrorAsync();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        private async Task LoadBeamMerchantIdAsync()
        {
            try
            {
                var loaded = await _repository.LoadPaymentGateWaySettingAsync("BEAM", true, false);
                // A missing response, missing data or null beam_mid all produce an empty string,
                // and a real value is trimmed.
                BeamMerchantId = loaded != null && loaded.data != null ? (loaded.data.beam_mid ?? "").Trim() : "";
            }
            catch (Exception ex)
            {
                _log.Information("QR Beam merchant id not loaded => " + ex.Message);
                BeamMerchantId = "";
            }
        }

        /// <summary>
        /// Best-effort server cancellation of the latest KBank QR.
        /// Failures are only logged.
        /// </summary>
        private async Task CancelLatestKbankQrAsync()
        {
            try
            {
                // A blank id means there is nothing to cancel, so only the log line is written.
                var partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                _log.Information($"QR API Close Dialog => totalPaid: {ValueNumpad}, partnerTxnUid: {partnerTxnUid}");

                if (!string.IsNullOrWhiteSpace(partnerTxnUid))
                {
                    await _repository.CancelQRCodeKbank(partnerTxnUid);
                }
            }
            catch (Exception ex)
            {
                // The id is read again from the shared Utility instance for the error log, not
                // taken from the local copy.
                _log.Information($"QR API Close Dialog Error => msg: {ex.Message}, totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Confirms the cashier really wants to drop the Beam-locked amount,
        /// then asks the server to release it. Returns false when the user
        /// backs out or when the release did not close the QR.
        /// </summary>
        private async Task<bool> ConfirmAndReleaseBeamQrAsync()
        {
            // The TaskCompletionSource turns the dialog's result callback into something
            // awaitable. TrySetResult ignores any second callback instead of throwing.
            var answer = new TaskCompletionSource<bool>();
            await Utility.Instance.ShowConfirmDialogAsync(
                "เปลี่ยนช่องทางชำระเงิน", "BeamQrConfirmCancel".Translate(),
                "Confirm".Translate(), "Cancel".Translate(),
                NUMPAD_FOR_SALE_DIALOG_HOST, result => answer.TrySetResult(result));

            // A false answer means the cashier backed out, so the server is never contacted.
            if (!await answer.Task) return false;

            // Only Closed counts as released. CouldNotAsk also shows a network error, and every
            // other result returns false without a message.
            var result = await BeamQr.AbandonAsync();
            if (result == BeamQrAbandonResult.Closed)
                return true;
            if (result == BeamQrAbandonResult.CouldNotAsk)
                await BeamQr.ShowNetworkErrorAsync();
            return false;
        }

        /// <summary>
        /// Releases the Beam-locked amount (with confirmation) and then runs
        /// <paramref name="next"/> — used to leave Beam for another gateway.
        /// </summary>
        private async Task ReleaseBeamQrThenAsync(Action next)
        {
            try
            {
                // next runs only after a confirmed release. Exceptions from the confirmation, the
                // release or next itself are all logged here.
                if (await ConfirmAndReleaseBeamQrAsync()) next();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        private void OnCancel()
        {
            _log.Information($"[Close-Audit] USER pressed CANCEL button (CancelCommand) => isKiosk: {isKioskMode}, SelectedTab: {SelectedPaymentType}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', CanCloseDialogForEDC: {CanCloseDialogForEDC}");
            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// For example, "12.3" followed by "4" gives "12.34", and a further digit is ignored. Text
        /// is accepted only while it is at most 9 characters, so "123456789" plus "0" becomes
        /// "1234567890" and the next key is ignored. "0" followed by "." gives "0.", because only
        /// digits replace a leading zero.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (IsBeamQrAmountLocked) return;
            if (string.IsNullOrWhiteSpace(keyContent)) return;
            if (SelectedExchangeRate != null)
            {
                OnClearExchangeRate();
            }

            // Resetting tempNumber makes quick-price buttons start again from zero after manual
            // typing.
            tempNumber = 0;
            if (ValueNumpad.Length <= 9)
            {
                if (!keyContent.Equals("."))
                {
                    // A digit replaces a bare "0" or "0.00" instead of being appended after it.
                    if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                    {
                        ValueNumpad = keyContent;
                    }
                    else if (CheckLengthDecimalLessTwoDigit())
                    {
                        ValueNumpad += keyContent;
                    }
                }
                else
                {
                    if (!ValueNumpad.Contains("."))
                    {
                        ValueNumpad += ".";
                    }
                }
            }

            DisplayNumber = ValueNumpad;
        }
        /// <summary>
        /// "Full" sets the amount to NetTotal after the shop's rounding rule, then rounds it to two
        /// places away from zero. Any other key is parsed as an integer and added to the running
        /// tempNumber, so pressing 100 and then 500 gives 600. A non-numeric key throws a
        /// FormatException, which is logged and shown as an alert.
        /// </summary>
        private void OnClickPrice(string keyContent)
        {
            if (IsBeamQrAmountLocked) return;
            try
            {
                if (SelectedExchangeRate != null)
                    OnClearExchangeRate();

                if (keyContent.Equals("Full"))
                {
                    var value = Utility.Instance.AdjustRoundingNumber(NetTotal, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                    tempNumber = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                    SendTrackAnlytics("NumpadType Full");
                }
                else
                {
                    tempNumber += int.Parse(keyContent);
                    SendTrackAnlytics("NumpadType " + keyContent);
                }

                // The default ToString uses the current culture, unlike the invariant text written
                // by RecalcMixOnlineTotal.
                ValueNumpad = tempNumber.ToString();
                DisplayNumber = ValueNumpad;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        /// <summary>
        /// With two decimals the last character is simply removed, so "12.34" becomes "12.3". In
        /// every other case the shortened text is parsed back to a number: "12.3" becomes "12." and
        /// then "12", "120" becomes "12", and "5" becomes "0".
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (IsBeamQrAmountLocked) return;
            if (SelectedExchangeRate != null)
            {
                OnClearExchangeRate();
            }

            tempNumber = 0;

            if (!CheckLengthDecimalLessTwoDigit())
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }

                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            else
            {
                // Blank text is first turned into "0", so the removal below yields an empty
                // string, which then becomes "0".
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }

                var valueAfterEdit = ValueNumpad.Remove(ValueNumpad.Length - 1);

                if (valueAfterEdit.Length.Equals(0))
                    ValueNumpad = "0";
                else
                    ValueNumpad = double.Parse(valueAfterEdit).ToString();
            }

            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Resets the exchange-rate fields, the amount and tempNumber. Each numpad handler calls
        /// this first, so any foreign-currency amount is dropped as soon as the cashier edits.
        /// </summary>
        private void OnClearExchangeRate()
        {
            SelectedExchangeRate = null;
            ExchangeRatePaid = 0;
            ExchangeRateSymbol = "";
            ExchangeRateImage = "pack://application:,,,/OBLAREX;component/Images/ic_exchange_rate.png";

            ValueNumpad = "0";
            tempNumber = 0;
            DisplayNumber = ValueNumpad;
        }

        private void OnOpenCashCounter()
        {
            // Check if the cash machine vendor supports full payment
            var cashMachineConfig = Utility.Instance.GetCashMachineConfiguration();
            // A full-payment vendor gets CashMachineView, which returns an order id. Other
            // machines get CashCountDialogView, with NetTotal as the minimum amount.
            var isVendorInklab = cashMachineConfig != null && Utility.Instance.IsCashMachineFullPaymentVendor(cashMachineConfig.vendor_id);

            if (isVendorInklab)
            {
                // Use CashMachineView for full-payment vendors
                var parameters = new DialogParameters();
                parameters.Add("NetTotal", NetTotal);
                parameters.Add("dbname", ShopSetting.dbname);

                // The title is the first product's name, with ".." appended when the order has
                // more than one product.
                if (OrderProductList.Count > 1)
                    parameters.Add("OrderTitle", OrderProductList[0].name + "..");
                else
                    parameters.Add("OrderTitle", OrderProductList[0].name);

                _dialogService.ShowDialogSafe("CashMachineView", parameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var orderId = r.Parameters.GetValue<string>("order_id");
                        var cashIn = r.Parameters.GetValue<double>("cashin");

                        DisplayNumber = cashIn.ToString();
                        ValueNumpad = cashIn.ToString();

                        // The flag is cleared right before OnSubmitPayment, so the submission sees
                        // it as false.
                        _isActionPerformed = false;
                        OnSubmitPayment(orderId);
                    }
                    else
                    {
                        // Any result other than OK cancels the whole sale dialog through OnCancel,
                        // not just the machine dialog.
                        OnCancel();
                    }
                });
            }
            else
            {
                // Use existing CashCountDialogView for standard cash machines
                var parameters = new DialogParameters
                {
                    { "title", "CashCountingMachine".Translate() ?? "" },
                    { "ShowGetTotalButton", true },
                    { "MinimumPaymentAmount", NetTotal }
                };

                _dialogService.ShowDialogSafe("CashCountDialogView", parameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var totalCash = r.Parameters.GetValue<double>("TotalValue");

                        DisplayNumber = totalCash.ToString();
                        ValueNumpad = totalCash.ToString();
                        _isActionPerformed = false;
                        // The fixed text "cash counting machine" is passed where the other branch
                        // passes the machine's order id.
                        OnSubmitPayment("cash counting machine");
                    }
                    else
                    {
                        OnCancel();
                    }
                });
            }
        }

        private void OnClearNumpad()
        {
            if (IsBeamQrAmountLocked) return;
            if (SelectedExchangeRate != null)
            {
                OnClearExchangeRate();
            }

            tempNumber = 0;
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
        }

        private void OnOpenCalendar()
        {
            try
            {
                // A blank SelectedDate falls back to the current date and time. A date string that
                // cannot be parsed is caught below and shown as an alert.
                var customDate = !string.IsNullOrWhiteSpace(SelectedDate) ? SelectedDate : Utility.Instance.GetDateTimeCurrent();
                var currentDate = Convert.ToDateTime(customDate);

                var parameters = new DialogParameters();
                parameters.Add("CurrentDate", currentDate);

                _dialogService.ShowDialogSafe("CalendarView", parameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var updatedDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        // The picked date is stored as the formatted string from
                        // GetDateTimeCurrent, and submit availability is checked again.
                        SelectedDate = Utility.Instance.GetDateTimeCurrent(updatedDate);
                        SubmitPaymentCommand?.RaiseCanExecuteChanged();
                    }
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private void OnClearCalendar()
        {
            SelectedDate = "";
            SubmitPaymentCommand?.RaiseCanExecuteChanged();
        }

        #region Handler BankAccount to QR PromtPay
        /// <summary>
        /// Returns false only when the text after the first "." already has two or more digits. For
        /// example, "12" and "12.5" give true, while "12.50" gives false. Blank text also gives
        /// true. Typing uses this to allow appending, and backspace uses it to choose its branch.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad))
                return true;

            var splitter = ValueNumpad.Split('.').ToList();
            if (splitter.Count > 1)
            {
                if (splitter[1].Length >= 2)
                    return false;
            }

            return true;
        }
        #endregion

        #region Handler Member
        /// <summary>
        /// Builds the default member from the shop's country id. One id gets Member(true) with no
        /// names set here. A second id gets the fixed first and last name literals below. Every
        /// other country gets "General Member".
        /// </summary>
        private Member MemberDataFromLocale()
        {
            string locale = ShopSetting.country._id;

            if (locale.Equals("5a8e9be55e843e9239e91b76"))
                return new Member(true);
            else if (locale.Equals("5a8e9be55e843e9239e91ae6"))
            {
                return new Member(true)
                {
                    firstname = "ລູກຄ້າ",
                    lastname = "ທົ່ວໄປ"
                };
            }
            else
            {
                return new Member(true)
                {
                    firstname = "General",
                    lastname = "Member"
                };
            }
        }
        #endregion

        /// <summary>
        /// Duplicate alerts are suppressed by keying on "title|content". The same pair is dropped
        /// while its dialog is open, and the key is cleared when that dialog closes or the call
        /// throws.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                var alertKey = $"{title}|{content}";
                if (_currentAlertKey == alertKey)
                {
                    return;
                }

                _currentAlertKey = alertKey;

                // In kiosk mode a "Port not found" error also sends a notification on the KIOSK
                // channel. It carries the shop name, the package name in parentheses when known,
                // the app version and the error.
                if (isKioskMode && content != null && content.Contains("Port not found"))
                {
                    var appVersion = Utility.Instance.Version;
                    var packageName = PackageBalance != null && PackageBalance.main_package != null ? $"({PackageBalance.main_package.package.name})" : "";
                    var content_ = string.Format("{0}", ShopSetting.name + packageName + $"\nจาก OBLAREX-Windows v{appVersion}");
                    content_ += $"\n\nError {content}";

                    Utility.Instance.NotifyTelegramCodeMobiles(content_, TelegramChannel.KIOSK, "");
                }

                await Utility.Instance.ShowAlertDialogAsync(title, content, "", NUMPAD_FOR_SALE_DIALOG_HOST, () =>
                {
                    _currentAlertKey = null;
                });
            }
            catch (Exception ex)
            {
                _currentAlertKey = null;
                _logError.Error(ex, ex.Message);
            }
        }

        #region Analytics
        /// <summary>
        /// Both helpers send an App Center event named "NumpadForSaleView" with a single
        /// EventAction property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", $"{eventAction}" }
            };

            Analytics.TrackEvent("NumpadForSaleView", properties);
        }
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };

            Analytics.TrackEvent("NumpadForSaleView", properties);
        }
        #endregion

        #region IDialogAware
        /// <summary>
        /// Prism's dialog service subscribes to this event to close the dialog window.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Returns true unconditionally, so this method never vetoes a close.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            _log.Information($"[Close-Audit] OnDialogClosed => releasing inactivity lock (isInactivityPolicyTemporarilyDisabled=false) & clearing EDCReferenceCode (was '{EDCReferenceCode}'), isKiosk: {isKioskMode}");

            // Release inactivity-timeout lock when dialog closes
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;

            // The handlers are detached before Dispose, so neither can run against a disposed
            // BeamQr.
            if (BeamQr != null)
            {
                BeamQr.Paid -= OnBeamQrPaid;
                BeamQr.QrDisplayChanged -= OnBeamQrDisplayChanged;
                BeamQr.Dispose();
            }

            // Clear QR code by setting to null
            if (QRCodePromtPayImage != null)
                QRCodePromtPayImage = null;

            EDCReferenceCode = "";
            EdcUniqueID = "";

            // Cancel any in-flight Beam intent server-side too. The outcome
            // matters — a late approval must be reported, never silently dropped.
            var liveBeamIntent = BeamBoltService.Instance.ActiveIntentId;
            // The cancel is not awaited, so the dialog closes at once. A faulted or cancelled call
            // is logged, since the intent may still have been paid; an empty result logs nothing.
            if (!string.IsNullOrWhiteSpace(liveBeamIntent))
            {
                // The logger is captured for the continuation, which runs after the dialog has
                // already closed.
                var closeLog = _log;
                BeamBoltService.Instance.CancelActiveSaleAsync().ContinueWith(t =>
                {
                    if (t.Status != TaskStatus.RanToCompletion)
                    {
                        closeLog.Warning($"[Close-Audit] Beam intent {liveBeamIntent} cancel on close did not complete ({t.Status}: {t.Exception?.GetBaseException().Message}) => needs manual reconciliation");
                        return;
                    }
                    if (t.Result == null) return;
                    // An approved result means the customer paid after closing, and the charge id
                    // is logged for reconciliation.
                    if (t.Result.Approved)
                        closeLog.Warning($"[Close-Audit] Beam intent {liveBeamIntent} was PAID after the screen closed => charge {t.Result.ChargeId} needs manual reconciliation");
                    else
                        closeLog.Information($"[Close-Audit] Beam intent {liveBeamIntent} cancelled on dialog close");
                });
            }
            BeamBoltService.Instance.CancelPolling();
            CancelEdcQrPollingIfActive();
            // The controller is stopped and its reference dropped, and the flag is cleared, so
            // nothing treats the QR polling as still running.
            if (_qrPollingController != null)
            {
                _qrPollingController.Stop();
                _qrPollingController = null;
            }
            _edcQrPollingActive = false;

            PublishSOLVENORhowCloseDialogActivity(); // for OBLAREX LCD
            OnShowPromptPayInCustomerDisplay(true); // for Customer Display
            OnShowBankAccountImageInCustomerDisplay(true);
            OnShowQRCODEInCustomerDisplay(true);

            // clear event handlers
            EDCService.Instance.SendCommandSuccessEvent -= SerialPort_SendCommandSuccessEvent;
            // EDCService.Instance outlives this dialog. Leaving these handlers attached would keep
            // this view model reachable and still receiving serial-port events.
            EDCService.Instance.DataReceived -= SerialPort_DataReceived;
            EDCService.Instance.RawDataReceived -= SerialPort_RawDataReceived;
            EDCService.Instance.EDCBusyReceived -= SerialPort_EDCBusyReceived;
            EDCService.Instance.ErrorReceived -= SerialPort_ErrorReceived;
            EDCService.Instance.ExceptionEvent -= SerialPort_ExceptionEvent;

            // The EDC timeout, the QR timeout and the connection timer are stopped, so none of
            // them fires after the close.
            StopEDCTimeout();
            StopQRCodeKbankTimeout();
            timerEDCConnected.Stop();

            // Unsubscribing with the stored token stops payment-gateway MQTT messages from
            // reaching the closed dialog.
            _mqttPaymentGatewaySentEvent.Unsubscribe(_mqttPaymentGatewayToken);
            _log.Information("Numpad Dialog Closed.\n");
        }
        #endregion
    }
}
