/*
 * Manages the online-payment segments of the credit-sale numpad dialog and tears the dialog down
 * when it closes. Adding or editing a segment opens a child dialog. That dialog gets the online
 * payments still free, the net total and the amount already allocated elsewhere. Its result
 * replaces or appends a segment, then the online total is recalculated and the submit command
 * re-evaluated. Closing unhooks Beam QR and EDC events, cancels any live Beam intent in the
 * background with audit logging, and stops the remaining timers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog.Core;
using static solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        #region OnlinePaymentSegment

        /// <summary>
        /// The command is built on first access and cached in its backing field, so the same
        /// instance is returned afterwards.
        /// </summary>
        public DelegateCommand<SegmentDetail> EditOnlinePaymentSegmentCommand =>
            _editOnlinePaymentSegmentCommand ?? (_editOnlinePaymentSegmentCommand = new DelegateCommand<SegmentDetail>(OnEditOnlinePaymentSegment));

        public DelegateCommand<SegmentDetail> RemoveOnlinePaymentSegmentCommand =>
            _removeOnlinePaymentSegmentCommand ?? (_removeOnlinePaymentSegmentCommand = new DelegateCommand<SegmentDetail>(OnRemoveOnlinePaymentSegment));

        /// <summary>
        /// Passing null opens the segment dialog in add mode, with no preselected payment.
        /// </summary>
        private void OnAddOnlinePaymentSegment()
        {
            OpenOnlinePaymentSegmentDialog(null);
        }

        private void OnEditOnlinePaymentSegment(SegmentDetail segment)
        {
            if (segment == null) return;
            OpenOnlinePaymentSegmentDialog(segment);
        }

        private void OnRemoveOnlinePaymentSegment(SegmentDetail segment)
        {
            if (segment == null) return;
            // The total is recalculated before raising CanExecuteChanged, so the submit check sees
            // the reduced online amount.
            OnlinePaymentSegmentList.Remove(segment);
            RecalcMixOnlineTotal();
            SubmitPaymentCommand.RaiseCanExecuteChanged();
        }

        private void OpenOnlinePaymentSegmentDialog(SegmentDetail existingSegment)
        {
            // The segment being edited is excluded, so its own payment id stays selectable in the
            // dialog.
            var usedIds = OnlinePaymentSegmentList
                .Where(s => s != existingSegment)
                .Select(s => s.online_pay_id)
                .ToList();

            // Entries whose _id is "-1" are dropped, along with payments already taken by other
            // segments.
            var availableOnlinePayments = OnlinePaymentList
                .Where(p => !p._id.Equals("-1"))
                .Where(p => !usedIds.Contains(p._id))
                .ToList();

            // Empty or unparsable display strings count as 0. No culture is passed, so parsing
            // follows the current culture.
            double ParseDisplay(string s) =>
                double.TryParse(s, out var v) ? v : 0;

            double alreadyAllocated =
                ParseDisplay(DisplayCashNumber) +
                ParseDisplay(DisplayBankNumber) +
                ParseDisplay(DisplayCreditNumber) +
                ParseDisplay(DisplayFoodDeliveryNumber) +
                ParseDisplay(DisplayEDCNumber);

            // The edited segment's own price is left out, so the dialog can reassign that amount.
            double onlineSegmentSlotsTotal = OnlinePaymentSegmentList
                .Where(s => s != existingSegment)
                .Sum(s => s.price);

            // Example: cash 50 and bank 20.5 plus another segment of 10 gives 80.5 sent as
            // AllocatedAmount.
            double allocatedAmount = Math.Round(alreadyAllocated + onlineSegmentSlotsTotal, 2, MidpointRounding.AwayFromZero);

            // The alert only blocks adding. An edit proceeds even when no other payment is free.
            if (existingSegment == null && availableOnlinePayments.Count == 0)
            {
                ShowAlertDialog("PleaseSelectOnlinePaymentBeforePayment".Translate(), "");
                return;
            }


            var parameters = new DialogParameters();
            parameters.Add("OnlinePaymentList", availableOnlinePayments);
            parameters.Add("NetTotal", TotalPaid);
            parameters.Add("AllocatedAmount", allocatedAmount);

            if (existingSegment != null)
            {
                parameters.Add("SelectedOnlinePayment", existingSegment.online_pay_detail);
                parameters.Add("SegmentDetail", existingSegment);
            }

            // The callback does nothing unless the dialog returns OK together with a
            // SegmentDetail.
            _dialogService.ShowDialogSafe("OnlinePaymentSegmentDialogView", parameters, result =>
            {
                if (result.Result != ButtonResult.OK) return;

                var segment = result.Parameters.GetValue<SegmentDetail>("SegmentDetail");
                if (segment == null) return;

                // The old segment is removed first, so switching it to a different payment leaves
                // no stale entry behind.
                if (existingSegment != null)
                    OnlinePaymentSegmentList.Remove(existingSegment);

                // The list is searched for a segment with the same online_pay_id. Replacing it in
                // place keeps at most one segment per payment.
                int index = -1;
                for (int i = 0; i < OnlinePaymentSegmentList.Count; i++)
                {
                    if (OnlinePaymentSegmentList[i].online_pay_id == segment.online_pay_id)
                    {
                        index = i;
                        break;
                    }
                }

                if (index >= 0)
                    OnlinePaymentSegmentList[index] = segment;
                else
                    OnlinePaymentSegmentList.Add(segment);

                RecalcMixOnlineTotal();
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Sums every segment price and writes the result as an invariant-culture string to both
        /// the numpad value and the display. Example: segments of 30 and 12.5 give "42.5".
        /// </summary>
        private void RecalcMixOnlineTotal()
        {
            double total = 0;
            foreach (var segment in OnlinePaymentSegmentList)
                total += segment.price;
            ValueOnlineNumpad = total.ToString(CultureInfo.InvariantCulture);
            DisplayOnlineNumber = total.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Returns true when ValueNumpad is blank or has fewer than two digits after the first dot.
        /// "12.3" gives true, while "12.34" gives false.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad)) return true;
            var split = ValueNumpad.Split('.').ToList();
            return split.Count <= 1 || split[1].Length < 2;
        }

        /// <summary>
        /// Callers cannot await an async void method, so failures from the alert are caught and
        /// logged here instead.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Both analytics helpers send the same event name and differ only in the EventAction
        /// value.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("NumpadForCreditSaleView", new Dictionary<string, string>()
            {
                { "EventAction", eventAction },
            });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("NumpadForCreditSaleView", new Dictionary<string, string>()
            {
                { "EventAction", "Navigate" },
            });
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never refused.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Ends the temporary suspension of the inactivity policy and releases resources and
        /// subscriptions held by the dialog.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
            if (BeamQr != null)
            {
                // Handlers are detached before Dispose, so no Paid or display callback reaches
                // this view model afterwards.
                BeamQr.Paid -= OnBeamQrPaid;
                BeamQr.QrDisplayChanged -= OnBeamQrDisplayChanged;
                BeamQr.Dispose();
            }

            // Clearing the PromptPay image drops the bitmap held for the dialog.
            if (QRCodePromtPayImage != null)
                QRCodePromtPayImage = null;

            EDCReferenceCode = "";
            EDCUniqueID = "";

            // Close-audit: cancel a live Beam intent in the background; a payment
            // that lands after close is logged for manual reconciliation.
            var liveBeamIntent = BeamBoltService.Instance.ActiveIntentId;
            if (!string.IsNullOrWhiteSpace(liveBeamIntent))
            {
                // The logger is copied into a local for the continuation, which runs after this
                // method has returned.
                var boltLog = _log;
                BeamBoltService.Instance.CancelActiveSaleAsync().ContinueWith(t =>
                {
                    // A faulted or cancelled call is logged, since the intent may still have been paid.
                    if (t.Status != TaskStatus.RanToCompletion)
                    {
                        boltLog.Warning($"[Close-Audit] Beam intent {liveBeamIntent} cancel on close did not complete ({t.Status}: {t.Exception?.GetBaseException().Message}) => needs manual reconciliation");
                        return;
                    }
                    // Empty results are dropped without a log entry.
                    if (t.Result == null) return;
                    // A payment approved during the cancel is logged as a warning with its charge
                    // id. Otherwise the cancellation is recorded at information level.
                    if (t.Result.Approved)
                        boltLog.Warning($"[Close-Audit] Beam intent {liveBeamIntent} was PAID after the screen closed => charge {t.Result.ChargeId} needs manual reconciliation");
                    else
                        boltLog.Information($"[Close-Audit] Beam intent {liveBeamIntent} cancelled on dialog close");
                });
            }

            // Polling is cancelled immediately, without waiting for the background intent cancel
            // to finish.
            BeamBoltService.Instance.CancelPolling();

            PublishSOLVENORhowCloseDialogActivity();
            // Passing true to the customer-display calls is made here after close, presumably to
            // clear those screens.
            OnShowPromptPayInCustomerDisplay(true);
            OnShowBankAccountImageInCustomerDisplay(true);
            OnShowQRCODEInCustomerDisplay(true);

            // Every EDC handler is unsubscribed, so serial-port events no longer reach a closed
            // dialog.
            EDCService.Instance.SendCommandSuccessEvent -= SerialPort_SendCommandSuccessEvent;
            EDCService.Instance.DataReceived -= SerialPort_DataReceived;
            EDCService.Instance.RawDataReceived -= SerialPort_RawDataReceived;
            EDCService.Instance.EDCBusyReceived -= SerialPort_EDCBusyReceived;
            EDCService.Instance.ErrorReceived -= SerialPort_ErrorReceived;
            EDCService.Instance.ExceptionEvent -= SerialPort_ExceptionEvent;
            // The EDC timeout is stopped after the handlers are removed, and the KBank QR timeout
            // follows.
            StopEDCTimeout();

            StopQRCodeKbankTimeout();
            _log.Information("Numpad Credit Dialog Closed.\n");
        }
    }
}
